using UnityEngine;
[RequireComponent(typeof(RectTransform))]
public abstract class Tween : MonoBehaviour
{
    public LeanTweenType EaseTypeIn;
    public LeanTweenType EaseTypeOut;
    public float TimeIn;
    public float TimeOut;
    public float DelayIn;
    public float DelayOut;
    protected abstract void WhenEnabled();
    protected abstract System.Collections.IEnumerator WhenDisabled();
    public void OnEnable()
    {
        WhenEnabled();
    }
    /// <summary>
    /// Activating the object makes Unity call OnEnable, which starts the subclass's in-animation.
    /// </summary>
    public void Enable()
    {
        gameObject.SetActive(true);
    }
    /// <summary>
    /// Runs the subclass's out-coroutine; Unity starts coroutines only on an active object, so
    /// calling this while inactive does nothing.
    /// </summary>
    public void Disable()
    {
        StartCoroutine(WhenDisabled());
    }
    protected Tween() : base() { }
}
