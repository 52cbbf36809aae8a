/*
 * Stores the vibration flag and the two volume levels as a serialized asset that scripts share.
 */
using UnityEngine;

public class Settings : ScriptableObject
{
    [SerializeField] bool vibration;
    [SerializeField] float musicVolume, sfxVolume;

    public bool Vibration { get => vibration; set => vibration = value; }
    public float MusicVolume { get => musicVolume; set => musicVolume = value; }
    public float SFXVolume { get => sfxVolume; set => sfxVolume = value; }
    public void NegateVibration()
    {
        // The assignment flips the flag, and the device vibrates only when vibration has just been
        // turned on.
        if (Vibration = !Vibration)
            Handheld.Vibrate();
    }
}
