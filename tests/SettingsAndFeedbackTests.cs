/*
 * SettingsTests drives the whole game through the settings panel and checks vibration, the volume
 * sliders and that the values hold when the panel is reopened. FeedbackTests build GameObjects
 * directly, advance the engine with Run, and check ButtonPop, AudioManager, FadeTween and
 * ScaleTween, CameraBehaviour and Popup. Objects start inactive, so private fields set by
 * reflection and tween times are in place before the objects are activated.
 */
using System.Reflection;
using TMPro;
using UnityEngine;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void SettingsShowTheStateFlipVibrationAndGiveTheSourcesTheirVolumes()
    {
        using var game = new Game();
        game.Send("click Settings");
        // The panel opens with vibration on and the music slider at 0.8.
        game.Expect("^VibrationText: Vibration: ON$");
        game.Expect("^MusicSlider: 0.8$");
        game.Send("click Vibration");
        game.Expect("^VibrationText: Vibration: OFF$");
        game.Send("click Vibration");
        game.Expect(@"^\(the device vibrates\)$");
        game.Expect("^VibrationText: Vibration: ON$");
        // The music slider value is reported as the music volume and the SFX slider value as the
        // AudioManager volume, both with two decimals.
        game.Send("click Vibration", "type MusicSlider 0.3", "type SFXSlider 0.5");
        game.Expect("^Music volume: 0.30$");
        game.Expect("^AudioManager volume: 0.50$");
        // After closing and reopening, the panel still shows OFF and 0.3.
        game.Send("click CloseSettings", "wait 1", "click Settings");
        game.Expect("^VibrationText: Vibration: OFF$");
        game.Expect("^MusicSlider: 0.3$");
        game.Send("click CloseSettings", "click Tutorial");
        game.Expect("^Message: Drag the Marble$");
        Assert.Single(game.Output.Split('\n'), l => l == "(the device vibrates)");
        game.AssertNoException();
    }
}

/// <summary>The feedback parts' rules, on objects made directly in the engine stand-in.</summary>
public class FeedbackTests
{
    /// <summary>
    /// Frames the engine until the given unscaled time has passed, sleeping 5 ms between frames so
    /// that time can move on.
    /// </summary>
    static void Run(float seconds)
    {
        var until = Time.unscaledTime + seconds;
        while (Time.unscaledTime < until) { Engine.Frame(); Thread.Sleep(5); }
    }

    /// <summary>
    /// The RectTransform makes the object a UI element, and starting inactive lets a test set
    /// fields before activation.
    /// </summary>
    static GameObject Inactive(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.SetActive(false);
        return go;
    }

    [Fact]
    public void ButtonRisesWhilePressedThenSettlesAtItsFirstRestHeight()
    {
        var go = Inactive("Button");
        go.transform.localPosition = new Vector3(0, 100, 0);
        var pop = go.AddComponent<ButtonPop>();
        // Pressed, the button should rise 10 units from its rest height of 100 to about 110. The
        // upper bound of 111.5 leaves room for overshoot.
        pop.distance = 10; pop.speed = 100;
        go.SetActive(true);
        Engine.PointerDown(go);
        Run(0.4f);
        Assert.InRange(go.transform.localPosition.y, 110f, 111.5f);
        Engine.PointerUp(go);
        // A second press while the button is still raised must not make 110 the new rest height,
        // because it still settles back toward 100.
        Engine.PointerDown(go);
        Engine.PointerUp(go);
        Run(0.4f);
        Assert.InRange(go.transform.localPosition.y, 98.5f, 100f);
        go.SetActive(false);
        go.SetActive(true);
        // Re-enabling puts the button exactly at the first rest height it recorded.
        Assert.Equal(100f, go.transform.localPosition.y);
    }

    [Fact]
    public void AudioManagerClampsTheClipId()
    {
        var go = Inactive("Sounds");
        var source = go.AddComponent<AudioSource>();
        var sounds = go.AddComponent<AudioManager>();
        var clips = new List<AudioClip> { new(), new(), new() };
        // Three clips are placed in the private list, so Play(9) is clamped to the last index, 2,
        // and Play(-1) to index 0.
        typeof(AudioManager).GetField("clips", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(sounds, clips);
        go.SetActive(true);
        sounds.Play(9);
        Assert.Same(clips[2], source.clip);
        sounds.Play(-1);
        Assert.Same(clips[0], source.clip);
        Assert.True(source.isPlaying);
    }

    [Fact]
    public void PanelsFadeAndMessagesScaleInThenOutBeforeHiding()
    {
        var panel = Inactive("Panel");
        var fade = panel.AddComponent<FadeTween>();
        var message = Inactive("Message");
        var scale = message.AddComponent<ScaleTween>();
        // All four tween times are 0.2 s, so 0.4 s of frames is enough to finish showing or
        // hiding.
        fade.TimeIn = fade.TimeOut = scale.TimeIn = scale.TimeOut = 0.2f;
        fade.Enable();
        scale.Enable();
        // Enable starts from a fully faded panel and a zero-scale message.
        Assert.Equal(0f, panel.GetComponent<CanvasGroup>().alpha);
        Assert.Equal(Vector3.zero, message.transform.localScale);
        Run(0.4f);
        Assert.Equal(1f, panel.GetComponent<CanvasGroup>().alpha);
        Assert.Equal(Vector3.one, message.transform.localScale);
        fade.Disable();
        scale.Disable();
        Run(0.1f);
        // 0.1 s into hiding, both objects are still active because the tweens are still running.
        Assert.True(panel.activeSelf && message.activeSelf);
        Run(0.5f);
        // Once hiding ends, both are deactivated and left at alpha 0 and scale zero.
        Assert.False(panel.activeSelf || message.activeSelf);
        Assert.Equal(0f, panel.GetComponent<CanvasGroup>().alpha);
        Assert.Equal(Vector3.zero, message.transform.localScale);
    }

    [Fact]
    public void CameraMovesToAViewWithItsOwnTimeAndPopupShowsItsMessage()
    {
        var cam = new GameObject("Camera").AddComponent<CameraBehaviour>();
        // Arrive within 0.4 s is only possible with the third entry, so MoveTo2 uses the 0.2 s
        // easeOutQuad setting and not the 5 s ones.
        cam.Time = new[] { 5f, 5f, 0.2f };
        cam.EaseType = new[] { LeanTweenType.linear, LeanTweenType.linear, LeanTweenType.easeOutQuad };
        var view = new GameObject("View").transform;
        view.SetPositionAndRotation(new Vector3(1, 2, 3), Quaternion.Euler(30, 180, 0));
        cam.MoveTo2(view);
        Run(0.4f);
        Assert.Equal(view.position, cam.transform.position);
        // Rotations are compared by their forward vectors within 1e-3, so small float error cannot
        // fail the check.
        Assert.True((cam.transform.rotation * Vector3.forward - view.rotation * Vector3.forward).magnitude < 1e-3f);

        var host = Inactive("Popup");
        var box = Inactive("Box");
        var text = Inactive("Text").AddComponent<TextMeshProUGUI>();
        var popup = host.AddComponent<Popup>();
        // The popup box and text are private fields set before activation. Popup.Instance is read
        // only after the host is activated.
        typeof(Popup).GetField("errorMessagePopup", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(popup, box);
        typeof(Popup).GetField("textMeshProGUI", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(popup, text);
        host.SetActive(true);
        Popup.Instance.ShowPopup("Could not join Room");
        Assert.True(box.activeSelf);
        Assert.Equal("Could not join Room", text.text);
    }
}
