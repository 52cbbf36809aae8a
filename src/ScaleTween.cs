/*
 * Scales the object up from zero on each enable and, on disable, back down to zero, deactivating
 * it only once that tween and its delay have run.
 */
using System.Collections;
using UnityEngine;

[DisallowMultipleComponent]
public class ScaleTween : Tween
{
    protected sealed override void WhenEnabled()
    {
        // Scale is reset to 0 so every enable scales in from nothing.
        transform.localScale = Vector3.zero;
        transform.LeanScale(Vector3.one, TimeIn).setEase(EaseTypeIn).setDelay(DelayIn);
    }

    protected sealed override IEnumerator WhenDisabled()
    {
        transform.LeanScale(Vector3.zero, TimeOut).setEase(EaseTypeOut).setDelay(DelayOut);
        yield return new WaitForSeconds(TimeOut + DelayOut);

        gameObject.SetActive(false);
    }
}
