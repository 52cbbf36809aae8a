/*
 * Lazily resolves one scene instance of T. If exactly one is found, it is cached. If several are
 * found, a warning is logged and Instance stays null. If none are found, a hidden, unsaved
 * GameObject holding a new T is created.
 */
using UnityEngine;

public abstract class Singleton<T> : MonoBehaviour where T : Component
{
    protected static T _instance;
    public static T Instance
    {
        get
        {
            if (_instance == null)
            {
                T[] objs = FindObjectsOfType<T>();
                
                if (objs.Length == 1)
                {
                    _instance = objs[0];
                }
                else if (objs.Length > 1)
                {
                    Debug.LogWarning("More than one " + typeof(T).Name + " was found in the scene.");
                }
                else if (_instance == null)
                {
                    GameObject s = new GameObject();
                    s.hideFlags = HideFlags.HideAndDontSave;
                    _instance = (T)s.AddComponent(typeof(T));
                }
            }
            return _instance;
        }
    }
    
    protected virtual void Awake()
    {
        // Clears the cache first so this Awake re-runs the lookup instead of keeping a stale
        // reference.
        _instance = default(T);
        var i = Instance;
    }
}
