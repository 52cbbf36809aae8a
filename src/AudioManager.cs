/*
 * Plays one clip at a time from a serialized list through one AudioSource, which is taken from
 * this object when none is assigned.
 */
using System.Collections.Generic;
using UnityEngine;

public class AudioManager : MonoBehaviour
{
    [SerializeField] private List<AudioClip> clips;
    public AudioSource GetAudioSource;

    void Awake()
    {
        if (!GetAudioSource) { GetAudioSource = GetComponent<AudioSource>(); }
    }

    public void Play(int clipID)
    {
        GetAudioSource.Stop();

        // Out-of-range IDs are clamped to the ends, so 7 with five clips plays index 4.
        clipID = Mathf.Clamp(clipID, 0, clips.Count - 1);

        GetAudioSource.clip = clips[clipID];
        GetAudioSource.Play();
    }
}
