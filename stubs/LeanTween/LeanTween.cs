// Stand-in for the LeanTween library, written for this project: tweens of position, rotation, scale
// and alpha that advance every frame with scaled time, with an ease and a delay.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public enum LeanTweenType
{
    notUsed = 0, linear = 1, easeOutQuad = 2, easeInQuad = 3, easeInOutQuad = 4,
    easeInCubic = 5, easeOutCubic = 6, easeInOutCubic = 7,
    easeInBack = 26, easeOutBack = 27, easeInOutBack = 28,
}

public class LTDescr
{
    internal UnityEngine.Object target;
    internal Func<float> read;
    internal Action<float, float> apply;   // (eased fraction, raw fraction)
    internal float time, delay, elapsed;
    internal bool started;
    internal LeanTweenType ease = LeanTweenType.linear;

    public LTDescr setEase(LeanTweenType type) { ease = type; return this; }
    public LTDescr setDelay(float seconds) { delay = seconds; return this; }

    internal static float Ease(LeanTweenType type, float t)
    {
        const float s = 1.70158f, s2 = s * 1.525f;
        switch (type)
        {
            case LeanTweenType.easeOutQuad: return -t * (t - 2);
            case LeanTweenType.easeInQuad: return t * t;
            case LeanTweenType.easeInOutQuad: return t < 0.5f ? 2 * t * t : -1 + (4 - 2 * t) * t;
            case LeanTweenType.easeInCubic: return t * t * t;
            case LeanTweenType.easeOutCubic: { var u = t - 1; return u * u * u + 1; }
            case LeanTweenType.easeInOutCubic: return t < 0.5f ? 4 * t * t * t : (t - 1) * (2 * t - 2) * (2 * t - 2) + 1;
            case LeanTweenType.easeInBack: return t * t * ((s + 1) * t - s);
            case LeanTweenType.easeOutBack: { var u = t - 1; return u * u * ((s + 1) * u + s) + 1; }
            case LeanTweenType.easeInOutBack:
                {
                    var u = t * 2;
                    if (u < 1) return 0.5f * (u * u * ((s2 + 1) * u - s2));
                    u -= 2;
                    return 0.5f * (u * u * ((s2 + 1) * u + s2) + 2);
                }
            // Eases not listed here run linear in this stub; LeanTween gives each of them its own
            // curve.
            default: return t;
        }
    }
}

public static class LeanTween
{
    static readonly List<LTDescr> tweens = new();
    public static int Count => tweens.Count;

    public static LTDescr scale(Transform target, Vector3 to, float time) => target.LeanScale(to, time);

    internal static LTDescr Add(UnityEngine.Object target, float time, Action<LTDescr> setup)
    {
        var d = new LTDescr { target = target, time = time };
        setup(d);
        tweens.Add(d);
        return d;
    }

    /// <summary>Advances every tween by the frame's scaled time, newest first, so of two tweens on one value
    /// the older one has the last word until it ends; the engine calls it once a frame.</summary>
    internal static void Update()
    {
        foreach (var d in Enumerable.Reverse(tweens.ToArray()))
        {
            if (!d.target) { tweens.Remove(d); continue; }
            d.elapsed += Time.deltaTime;
            if (d.elapsed < d.delay) continue;
            if (!d.started) { d.started = true; d.read?.Invoke(); }
            float raw = d.time <= 0 ? 1f : Mathf.Clamp01((d.elapsed - d.delay) / d.time);
            d.apply(LTDescr.Ease(d.ease, raw), raw);
            if (raw >= 1f) tweens.Remove(d);
        }
    }
}

public static class LeanTweenExt
{
    public static LTDescr LeanMove(this Transform t, Vector3 to, float time) => LeanTween.Add(t, time, d =>
    {
        Vector3 from = default;
        d.read = () => { from = t.position; return 0; };
        d.apply = (e, _) => t.position = from + (to - from) * e;
    });

    public static LTDescr LeanRotate(this Transform t, Vector3 to, float time) => LeanTween.Add(t, time, d =>
    {
        Quaternion from = default, target = Quaternion.Euler(to);
        d.read = () => { from = t.rotation; return 0; };
        d.apply = (e, raw) => t.rotation = raw >= 1f ? target : Quaternion.Slerp(from, target, e);
    });

    public static LTDescr LeanScale(this Transform t, Vector3 to, float time) => LeanTween.Add(t, time, d =>
    {
        Vector3 from = default;
        d.read = () => { from = t.localScale; return 0; };
        d.apply = (e, _) => t.localScale = from + (to - from) * e;
    });

    public static LTDescr LeanAlpha(this CanvasGroup g, float to, float time) => LeanTween.Add(g, time, d =>
    {
        float from = 0;
        d.read = () => from = g.alpha;
        d.apply = (e, raw) => g.alpha = raw >= 1f ? to : from + (to - from) * e;
    });
}
