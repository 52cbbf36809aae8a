/*
 * Copies stored settings into the settings screen each time it is enabled: the vibration flag
 * picks one of two tint-and-label presets, and the volumes go to the sliders.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class SettingsHandler : MonoBehaviour
{
    public Settings GetSettings;
    [SerializeField] private Image v_buttonImage;

    [SerializeField] private TMP_Text v_Text;
    [SerializeField] private Vibration enabled;
    [SerializeField] private Vibration disabled;

    [SerializeField] private Slider music;
    [SerializeField] private Slider sfx;

    public void OnEnable() {
        v_buttonImage.color = GetSettings.Vibration?  enabled.Tint : disabled.Tint;
        v_Text.text         = GetSettings.Vibration? enabled.Text : disabled.Text;

        // Assigning a different value raises each slider's onValueChanged event.
        music.value = GetSettings.MusicVolume;
        sfx.value = GetSettings.SFXVolume;


    }

    [System.Serializable]
    private struct Vibration
    {
        public Color  Tint;
        public string Text;
    }
    
}
