/*
 * Moves the camera to a target transform's position and rotation. The MoveTo variants tween there
 * with LeanTween, and SetTransform snaps there at once.
 */
using UnityEngine;

public class CameraBehaviour : MonoBehaviour
{
    public float[] Time;
    public LeanTweenType[] EaseType;

    /// <summary>
    /// MoveTo, MoveTo1 and MoveTo2 read index 0, 1 and 2 of Time and EaseType, so calling MoveTo2
    /// needs both arrays to hold three entries.
    /// </summary>
    public void MoveTo(Transform target)
    {
        transform.LeanMove(target.position, Time[0]).setEase(EaseType[0]);
        transform.LeanRotate(target.eulerAngles, Time[0]).setEase(EaseType[0]);
    }
    public void MoveTo1(Transform target)
    {
        transform.LeanMove(target.position, Time[1]).setEase(EaseType[1]);
        transform.LeanRotate(target.eulerAngles, Time[1]).setEase(EaseType[1]);
    }
    public void MoveTo2(Transform target)
    {
        transform.LeanMove(target.position, Time[2]).setEase(EaseType[2]);
        transform.LeanRotate(target.eulerAngles, Time[2]).setEase(EaseType[2]);
    }
    public void SetTransform(Transform target)
    {
        transform.SetPositionAndRotation(target.position,target.rotation);
    }
}
