// The engine's part: registers the scenes, runs the frame loop at about 60 frames a second, takes
// the player's pointer as typed commands from standard input and prints what the screen shows.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

static class Program
{
    const double FrameSeconds = 1.0 / 60.0;
    static readonly Dictionary<UnityEngine.Object, string> shown = new(), heard = new();

    static int Main(string[] args)
    {
        // Sets the invariant culture on the main thread and as the default for new threads, so
        // numbers print and parse with a dot, for example "0.8" and never "0,8".
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var lines = new BlockingCollection<string>();
        // Console.ReadLine blocks, so a background reader thread feeds lines into the queue and
        // marks it complete at end of input, which later lets the loop end; being a background
        // thread, it does not keep the process alive.
        new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();

        // The scenes must be registered before LoadScene names one of them.
        Scenes.Register();
        // Subscribed before the first load, so the first scene's name is printed as well.
        SceneManager.sceneLoaded += (scene, _) => Console.WriteLine($"Scene: {scene.name}");
        SceneManager.LoadScene(args.Length > 0 ? args[0] : "Main Menu");

        var clock = Stopwatch.StartNew();
        // One frame and one print run before any command, so the starting screen is shown before
        // input is acted on.
        Engine.Frame();
        Screen();
        // The running command, stepped once per loop pass with a frame rendered after each step,
        // so one command spreads over several frames; it is null when a new line may be taken.
        IEnumerator<bool> command = null;
        while (true)
        {
            if (command == null)
            {
                // A line is taken only when no command is running, so commands run strictly one
                // after another; while the queue is empty but input is still open, frames keep
                // being rendered.
                if (lines.TryTake(out var line)) command = Run(line.Trim()).GetEnumerator();
                else if (lines.IsCompleted) break;
            }
            // A finished command frees the slot; a step that yields false ends the program at once
            // with exit code 1, skipping the final frame.
            if (command != null && !command.MoveNext()) command = null;
            else if (command != null && command.Current == false) return 1;

            // The frame and the printing count against the 1/60 s budget; for example, if they
            // take 5 ms, the loop sleeps about 11.7 ms, and after an overrun it does not sleep at
            // all.
            var start = clock.Elapsed.TotalSeconds;
            Engine.Frame();
            Screen();
            var rest = FrameSeconds - (clock.Elapsed.TotalSeconds - start);
            if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
        }
        // After input ends and the last command finishes, one more frame and print show the final
        // state before exit code 0.
        Engine.Frame();
        Screen();
        return 0;
    }

    /// <summary>Prints each text on screen when it appears or changes, each slider's value and each sound's volume.</summary>
    static void Screen()
    {
        // Collects every text and slider seen in this pass; entries for ones not seen are dropped
        // below, so one that returns is printed again.
        var visible = new HashSet<UnityEngine.Object>();
        foreach (var t in UnityEngine.Object.FindObjectsOfType<TMP_Text>().Where(t => t.enabled))
        {
            visible.Add(t);
            // Strips rich-text tags and joins lines with " | ", so "<b>Hi</b>\nThere" prints as
            // "Hi | There" on one line.
            var text = Regex.Replace(t.text, "<[^>]*>", "").Replace("\n", " | ").Trim();
            // Unchanged text is skipped; text cleared to empty is recorded but not printed.
            if (shown.TryGetValue(t, out var before) && before == text) continue;
            shown[t] = text;
            if (text.Length > 0) Console.WriteLine($"{t.name}: {text}");
        }
        foreach (var s in UnityEngine.Object.FindObjectsOfType<Slider>())
        {
            visible.Add(s);
            // One decimal, so a move from 0.81 to 0.84 reads 0.8 both times and prints nothing.
            var value = s.value.ToString("0.0");
            if (shown.TryGetValue(s, out var before) && before == value) continue;
            shown[s] = value;
            Console.WriteLine($"{s.name}: {value}");
        }
        // The keys are copied with ToArray first, because the dictionary cannot be changed while
        // it is being enumerated.
        foreach (var gone in shown.Keys.Where(k => !visible.Contains(k)).ToArray()) shown.Remove(gone);
        // The speakers: a sound source's volume, when it changes.
        foreach (var a in UnityEngine.Object.FindObjectsOfType<AudioSource>())
        {
            var volume = a.volume.ToString("0.00");
            // The first sighting of a source only records its volume; only later differences
            // print, and entries here are never removed.
            if (heard.TryGetValue(a, out var before) && before != volume) Console.WriteLine($"{a.name} volume: {volume}");
            heard[a] = volume;
        }
    }

    /// <summary>
    /// Uses the same tag stripping and line joining as Screen, without Trim; await searches these
    /// strings.
    /// </summary>
    static IEnumerable<string> VisibleTexts() =>
        UnityEngine.Object.FindObjectsOfType<TMP_Text>().Where(t => t.enabled).Select(t => Regex.Replace(t.text, "<[^>]*>", "").Replace("\n", " | "));

    /// <summary>
    /// Among active objects with this name, the last one in Engine.SceneObjects wins; withCollider
    /// also requires an enabled collider, and null comes back when nothing matches.
    /// </summary>
    static GameObject Find(string name, bool withCollider = false) => Engine.SceneObjects
        .Where(o => o.activeInHierarchy && o.name == name && (!withCollider || o.GetComponents<Collider>().Any(c => c.enabled)))
        .LastOrDefault();

    /// <summary>One typed command, a frame at a time; yields false to fail the run.</summary>
    static IEnumerable<bool> Run(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Splitting ignores runs of spaces; a blank line or one starting with # does nothing.
        if (words.Length == 0 || words[0].StartsWith("#")) yield break;
        // rest is everything after the first word, so "type CodeInput AB 12" gives "CodeInput AB
        // 12".
        string rest = words.Length > 1 ? line.Substring(line.IndexOf(' ') + 1).Trim() : "";
        switch (words[0])
        {
            case "click":
            {
                var go = Find(rest);
                // A missing target prints a note and ends the command without failing the run.
                if (!go) { Console.WriteLine($"No active {rest}"); yield break; }
                // The press happens on one frame and the release on the next, so handlers see them
                // on separate frames.
                Engine.PointerDown(go);
                yield return true;
                Engine.PointerUp(go);
                yield return true;
                break;
            }
            case "type":
            {
                var name = words.Length > 1 ? words[1] : "";
                // The text after the field name, so it may hold spaces: "type CodeInput AB 12"
                // gives name CodeInput and text "AB 12".
                var text = words.Length > 2 ? rest.Substring(name.Length).Trim() : "";
                var go = Find(name);
                // An input field takes the text as is; a slider parses it as a number, as in "type
                // MusicSlider 0.5".
                if (go && go.GetComponent<TMP_InputField>() is TMP_InputField field) field.text = text;
                else if (go && go.GetComponent<Slider>() is Slider slider) slider.value = float.Parse(text, CultureInfo.InvariantCulture);
                else Console.WriteLine($"No active input {name}");
                yield return true;
                break;
            }
            case "drag":
            case "tap":
            {
                var name = words.Length > 1 ? words[1] : "";
                var at = name.Split(',');   // NAME, or a screen point X,Y (as `look` prints)
                // A point needs no object; a name must match an active object with an enabled
                // collider, and there must be a main camera either way.
                var go = at.Length == 2 ? null : Find(name, true);
                if (at.Length != 2 && !go || !Camera.main) { Console.WriteLine($"No active {name}"); yield break; }
                var from = at.Length == 2 ? new Vector3(float.Parse(at[0], CultureInfo.InvariantCulture), float.Parse(at[1], CultureInfo.InvariantCulture), 0)
                    : Camera.main.WorldToScreenPoint(go.transform.position);
                // WorldToScreenPoint puts camera depth in z, and it is zeroed so only the screen
                // position counts.
                from.z = 0;
                Engine.SetPointer(from, true);
                yield return true;
                if (words[0] == "drag")
                {
                    // The drag offset in screen pixels comes from the third and fourth words, as
                    // in "drag Marble 0 -200".
                    var by = new Vector3(float.Parse(words[2], CultureInfo.InvariantCulture), float.Parse(words[3], CultureInfo.InvariantCulture), 0);
                    yield return true;
                    // The pointer moves in ten equal steps, one per frame, so an offset of (0,
                    // -200) passes -20, -40 and on to -200; the extra frames around the steps hold
                    // the start and end positions before release.
                    for (int i = 1; i <= 10; i++) { Engine.SetPointer(from + by * (i / 10f), true); yield return true; }
                    yield return true;
                    Engine.SetPointer(from + by, false);
                }
                else Engine.SetPointer(from, false);
                yield return true;
                break;
            }
            case "wait":
            {
                // Unscaled time keeps counting while the game's time scale is paused; "wait 1.5"
                // spans 1.5 s of frames.
                var until = Time.unscaledTime + float.Parse(rest, CultureInfo.InvariantCulture);
                while (Time.unscaledTime < until) yield return true;
                break;
            }
            case "await":
            {
                // The condition is polled once per frame for up to 90 unscaled seconds, until any
                // visible text contains rest.
                var until = Time.unscaledTime + 90f;
                while (!VisibleTexts().Any(t => t.Contains(rest)))
                {
                    // Yielding false makes Main exit with code 1.
                    if (Time.unscaledTime > until) { Console.WriteLine($"Timed out waiting for: {rest}"); yield return false; }
                    yield return true;
                }
                break;
            }
            case "look":
                // Lists each marble's world position and rounded screen point, which tap and drag
                // accept as X,Y; a tag is appended only when it is not Untagged, and without a
                // camera the point reads (0, 0).
                var marbles = UnityEngine.Object.FindObjectsOfType<Marble>();
                Console.WriteLine($"Marbles: {marbles.Length}");
                foreach (var m in marbles)
                {
                    var p = m.transform.position;
                    var s = Camera.main ? Camera.main.WorldToScreenPoint(p) : Vector3.zero;
                    Console.WriteLine($"Marble {m.name} at {p} on screen ({s.x:0}, {s.y:0}){(m.CompareTag("Untagged") ? "" : " " + m.tag)}");
                }
                break;
            default:
                // Unknown words are reported but do not fail the run.
                Console.WriteLine($"Unknown command: {line}");
                break;
        }
    }
}
