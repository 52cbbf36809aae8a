using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>One run of the example, driven with typed commands; what it prints is read back line by line.</summary>
public sealed class Game : IDisposable
{
    static readonly string Dir = AppContext.BaseDirectory;
    readonly Process process;
    readonly List<string> lines = new();
    int read;

    public Game(string scene = null, string server = null, int seed = 7)
    {
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(Dir, "Example.dll")}\" {(scene == null ? "" : $"\"{scene}\"")}")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        start.Environment["UNITY_RANDOM_SEED"] = seed.ToString();
        start.Environment["KANCHA_SERVER"] = server ?? "localhost:1";
        process = Process.Start(start);
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add("stderr: " + e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Output { get { lock (lines) return string.Join("\n", lines); } }

    public void Send(params string[] commands)
    {
        foreach (var c in commands) process.StandardInput.WriteLine(c);
        process.StandardInput.Flush();
    }

    /// <summary>Waits for the next printed line (after the ones already read) that matches the pattern.</summary>
    public Match Expect(string pattern, int seconds = 60)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        var regex = new Regex(pattern);
        while (DateTime.UtcNow < until)
        {
            lock (lines)
                for (; read < lines.Count; read++)
                {
                    var m = regex.Match(lines[read]);
                    if (m.Success) { read++; return m; }
                }
            if (process.HasExited) { Thread.Sleep(200); lock (lines) if (read >= lines.Count) break; }
            Thread.Sleep(20);
        }
        throw new Xunit.Sdk.XunitException($"No line matched /{pattern}/ in time. Output:\n{Output}");
    }

    /// <summary>The marbles `look` prints: name, world position, tag.</summary>
    public List<(string name, float x, float y, float z, string tag)> Look()
    {
        Send("look");
        int count = int.Parse(Expect(@"^Marbles: (\d+)$").Groups[1].Value);
        var found = new List<(string, float, float, float, string)>();
        while (found.Count < count)
        {
            var l = Expect(@"^Marble (\S+) at \((\S+), (\S+), (\S+)\) on screen \(\S+, \S+\)\s*(\S*)$");
            float F(int i) => float.Parse(l.Groups[i].Value, CultureInfo.InvariantCulture);
            found.Add((l.Groups[1].Value, F(2), F(3), F(4), l.Groups[5].Value));
        }
        return found;
    }

    public void AssertNoException() => Assert.DoesNotContain("Exception:", Output);

    public void Dispose()
    {
        try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { }
        process.Dispose();
    }
}

/// <summary>What a player works out by eye: the drag that throws a held marble onto a point on the ground.</summary>
public static class Aim
{
    const float Precision = 0.018f, Friction = 3f, Fall = 0.32f;

    /// <summary>The drag (pixels) that sends a marble held at (fx, fz) past (tx, tz) by `beyond` metres.</summary>
    public static string Drag(string name, float fx, float fz, float tx, float tz, float beyond = 2.5f)
    {
        float ox = tx - fx, oz = tz - fz, d = MathF.Sqrt(ox * ox + oz * oz) + beyond;
        // reach = v * Fall + v² / (2 * Friction): solve for v.
        float v = (-Fall + MathF.Sqrt(Fall * Fall + 4 * d / (2 * Friction))) / (2 / (2 * Friction));
        float vx = v * ox / (d - beyond), vz = v * oz / (d - beyond);
        return FormattableString.Invariant($"drag {name} {2 * vx / Precision:0} {vz / Precision:0}");
    }
}
