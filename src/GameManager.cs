/*
 * Holds the current game mode in a static field and logs every change to the console.
 */
using UnityEngine;

public static class GameManager
{
    static GameMode _mode;
    public static GameMode Mode
    {
        get { return _mode; }
        set
        {
            _mode = value;
            Debug.Log($"<color=#FF0032>Mode changed to: <color=#32FFFF>{_mode}</color></color>");
        }
    }
}
