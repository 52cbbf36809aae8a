/*
 * Applies the shared Settings volumes to the music and sound-effect sources each time the
 * component is enabled.
 */
using UnityEngine;

public class SyncAudioSettings : MonoBehaviour
{
    private static SyncAudioSettings m_Instance;

    public Settings settings;
    public AudioSource music;
    public AudioSource SFX;

    public static SyncAudioSettings Instance
    {
        get { return m_Instance; }
        private set { m_Instance = value; }
    }

    private void Awake()
    {
        // Each Awake overwrites Instance, so the last component to awaken is the one exposed.
        Instance = this;
    }
    /// <summary>
    /// Volume changes made later reach the sources only when the component is enabled again.
    /// </summary>
    private void OnEnable()
    {
        if (music)
            music.volume = settings.MusicVolume;
        if (SFX)
            SFX.volume = settings.SFXVolume;
    }
}
