using UnityEngine;
using UnityEngine.Events;

public class ApplicationManager : MonoBehaviour
{
    public UnityEvent OnStart;
    void Awake()
    {
        // Asks for a very high frame rate cap, which is in effect uncapped on most displays.
        Application.targetFrameRate = 360;
    }

    // Start is called before the first frame update
    void Start()
    {
        // Listeners run before Mode is reset, so any mode they set is overwritten with None.
        OnStart.Invoke();

        GameManager.Mode = GameMode.None;
    }
}
