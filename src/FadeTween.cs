/*
 * Fades the CanvasGroup in with LeanTween in WhenEnabled. WhenDisabled starts at full alpha,
 * reissues a fade-out tween each frame until alpha reaches zero, then deactivates the object.
 */
using System.Collections;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(CanvasGroup))]
public class FadeTween : Tween
{
    private CanvasGroup Group;

    private void Awake()
    {
        Group = GetComponent<CanvasGroup>();
    }

    protected sealed override void WhenEnabled()
    {
        Group.alpha = 0f;
        Group.LeanAlpha(1f, TimeIn).setEase(EaseTypeIn).setDelay(DelayIn);
    }

    protected sealed override IEnumerator WhenDisabled()
    {
        Group.alpha = 1f;
        while(Group.alpha > 0f) {
            Group.LeanAlpha(0f, this.TimeOut).setEase(EaseTypeOut).setDelay(DelayOut);
            yield return null;
        }

        gameObject.SetActive(false);
    }
}
