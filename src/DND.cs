/*
 * Keeps this component's GameObject alive across scene loads once it has awoken.
 */
using UnityEngine;

public class DND : MonoBehaviour
{
    private void Awake()
    {
        DontDestroyOnLoad(gameObject);
    }
}
