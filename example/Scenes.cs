// The engine's part: the scenes and prefabs the engine would load, built in code. Art is blank
// placeholders; values are plausible ones. Each field set here is what the inspector would hold,
// and each persistent listener is the wiring a scene would carry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

static class Scenes
{
    /// <summary>
    /// Each level name is registered with the same builder, and LocalUtils gets this list as its
    /// available levels.
    /// </summary>
    public static readonly string[] Levels = { "3. Market", "4. House", "5. Alley" };
    /// <summary>
    /// These are layer numbers; masks are built as 1 &lt;&lt; layer, so the ground mask is 8 and
    /// the marble mask is 64.
    /// </summary>
    const int Ground = 3, Marbles = 6;
    /// <summary>
    /// State shared by every scene build: one settings asset, placeholder art, and prefabs made
    /// once in Register.
    /// </summary>
    static Settings settings;
    static Material[] skins;
    static Sprite[] avatars;
    static AudioClip[] clips;
    static GameObject marble, flock, distanceText, arrow;
    /// <summary>
    /// Set by the first Persistent call; its being set also tells later calls the persistent
    /// objects already exist.
    /// </summary>
    static AudioManager audio;
    static SyncAudioSettings sync;

    public static void Register()
    {
        settings = ScriptableObject.CreateInstance<Settings>();
        settings.Vibration = true; settings.MusicVolume = 0.8f; settings.SFXVolume = 1f;
        skins = new[] { new Material { name = "Blue" }, new Material { name = "Green" }, new Material { name = "Red" } };
        avatars = new[] { new Sprite { name = "Cat" }, new Sprite { name = "Dog" }, new Sprite { name = "Fox" }, new Sprite { name = "Owl" } };
        clips = new[] { new AudioClip { name = "Click" }, new AudioClip { name = "Launch" }, new AudioClip { name = "Hit" } };
        // Only prefab building is wrapped in Engine.Building; scene builders run later and outside
        // it.
        Engine.Building = true;
        Prefabs();
        Engine.Building = false;
        SceneManager.Register("Main Menu", Menu);
        // Every level name maps to the same Level builder, so all three levels are laid out
        // identically.
        foreach (var level in Levels) SceneManager.Register(level, Level);
    }

    // ---------------------------------------------------------------- helpers: the inspector

    /// <summary>Sets a serialized field, private ones too, as the scene file would.</summary>
    static void Set(object target, string field, object value)
    {
        // Walks up the base types, because DeclaredOnly finds only fields declared on that exact
        // type, and private base fields are not reachable from the derived type; the first match
        // wins, so a derived field hides a base one of the same name.
        for (var t = target.GetType(); t != null; t = t.BaseType)
        {
            var f = t.GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (f != null) { f.SetValue(target, value); return; }
        }
        // A misspelled field name throws instead of being ignored silently.
        throw new MissingFieldException(target.GetType().Name, field);
    }

    /// <summary>Adds a component as the engine deserializes it: empty events, lists and arrays, then the given values.</summary>
    static T Add<T>(GameObject go, params (string field, object value)[] values) where T : Component
    {
        var c = go.AddComponent<T>();
        // Only types from the component's own assembly are visited, stopping before MonoBehaviour,
        // so engine base classes are left untouched.
        for (var t = typeof(T); t != null && t.Assembly == typeof(T).Assembly && t != typeof(MonoBehaviour); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                // Skips fields that already hold a value (value-type fields are never null, so
                // always skipped), readonly fields, and non-public fields without SerializeField.
                if (f.GetValue(c) != null || f.IsInitOnly || !(f.IsPublic || f.GetCustomAttribute<SerializeField>() != null)) continue;
                var ft = f.FieldType;
                // Events and List<> fields get new empty instances and arrays get zero-length
                // ones, so reading them never yields null; other reference fields stay null unless
                // given.
                if (typeof(UnityEventBase).IsAssignableFrom(ft) || ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>))
                    f.SetValue(c, Activator.CreateInstance(ft));
                else if (ft.IsArray) f.SetValue(c, Array.CreateInstance(ft.GetElementType(), 0));
            }
        // Given values are applied last, so they replace the empty defaults.
        foreach (var (field, value) in values) Set(c, field, value);
        return c;
    }

    static GameObject Obj(string name, Transform parent = null, Vector3? at = null, bool active = true, bool ui = false)
    {
        var go = ui ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
        // Passing false keeps local values, so the localPosition set next is relative to the
        // parent.
        if (parent) go.transform.SetParent(parent, false);
        if (at.HasValue) go.transform.localPosition = at.Value;
        go.SetActive(active);
        return go;
    }
    static GameObject UI(string name, Transform parent, bool active = true) => Obj(name, parent, null, active, true);
    /// <summary>
    /// A yaw of 180 looks along -Z, toward the pocket, and a positive pitch tilts the view down.
    /// </summary>
    static Transform View(string name, Vector3 at, float pitch) { var t = Obj(name, null, at).transform; t.rotation = Quaternion.Euler(pitch, 180f, 0f); return t; }

    static TextMeshProUGUI Text(string name, Transform parent, string text = "", bool active = true)
    {
        var t = UI(name, parent, active).AddComponent<TextMeshProUGUI>();
        t.text = text;
        return t;
    }

    static Image Image(string name, Transform parent, bool active = true) => UI(name, parent, active).AddComponent<Image>();

    /// <summary>A button that pops when pressed and clicks through the AudioManager before its own listeners.</summary>
    static Button Button(string name, Transform parent, params UnityAction[] onClick)
    {
        var go = UI(name, parent);
        var b = go.AddComponent<Button>();
        b.targetGraphic = go.AddComponent<Image>();
        // The pop component is added with the button, so every button built here has it with the
        // same distance and speed.
        Add<ButtonPop>(go, ("distance", 12f), ("speed", 120f));
        // Added first, so the click sound runs before the given calls; the lambda reads the static
        // audio field at click time.
        b.onClick.AddPersistentListener(() => audio.Play(0));
        foreach (var call in onClick) b.onClick.AddPersistentListener(call);
        return b;
    }

    static Slider Slider(string name, Transform parent) => UI(name, parent).AddComponent<Slider>();

    static FadeTween Panel(string name, Transform parent, bool active = false)
    {
        var go = UI(name, parent, active);
        go.AddComponent<CanvasGroup>();
        // Panels start inactive unless asked otherwise, and fade in and out over 0.25 s each.
        return Add<FadeTween>(go, ("TimeIn", 0.25f), ("TimeOut", 0.25f), ("EaseTypeIn", LeanTweenType.easeOutQuad), ("EaseTypeOut", LeanTweenType.easeInQuad));
    }

    static ScaleTween Popup(string name, Transform parent) =>
        Add<ScaleTween>(UI(name, parent, false), ("TimeIn", 0.3f), ("TimeOut", 0.2f), ("EaseTypeIn", LeanTweenType.easeOutBack), ("EaseTypeOut", LeanTweenType.easeInBack));

    static Camera MainCamera(Transform view)
    {
        var go = Obj("Main Camera");
        // The MainCamera tag is what Camera.main finds, which the tap, drag and look commands use.
        go.tag = "MainCamera";
        go.transform.SetPositionAndRotation(view.position, view.rotation);
        return go.AddComponent<Camera>();
    }

    // ---------------------------------------------------------------- prefabs

    static GameObject MarblePrefab(string name, bool networked)
    {
        var go = Obj(name, null, null);
        // The marble layer makes every marble mask built from 1 << Marbles match this object.
        go.layer = Marbles;
        go.transform.localScale = Vector3.one * 0.2f;
        go.AddComponent<SphereCollider>().isTrigger = true;
        go.AddComponent<Rigidbody>().useGravity = false;
        go.AddComponent<MeshRenderer>();
        go.AddComponent<AudioSource>();
        go.AddComponent<TrailRenderer>();
        // Only networked copies get a PhotonView and rigidbody sync.
        if (networked) { go.AddComponent<PhotonView>(); Add<PhotonRigidbodyView>(go); }
        // Each marble prefab gets its own drag feedback prefab.
        var feedback = Engine.Prefab(Obj("DragFeedback"));
        // Clips are picked by index from Register's order: 1 is Launch and 2 is Hit.
        Add<Marble>(go, ("velocityForRest", 0.05f), ("minimumScale", new Vector2(-400, 30)), ("maximumScale", new Vector2(400, 450)),
            ("precision", 0.018f), ("feebackPrefab", feedback), ("feedbackOffset", 0.5f), ("a_launch", clips[1]), ("a_onHitGround", clips[2]));
        return Engine.Prefab(go);
    }

    static GameObject FlockPrefab(string name, GameObject member, bool networked)
    {
        var go = Obj(name);
        var trigger = go.AddComponent<SphereCollider>();
        trigger.isTrigger = true; trigger.radius = 0.01f;
        go.AddComponent<AudioSource>();
        if (networked) go.AddComponent<PhotonView>();
        // The flock's member is the prefab passed in, so the plain flock uses the plain marble.
        Add<Flock>(go, ("Marble", member), ("Spread", 0.12f), ("minimumScale", new Vector2(-400, 30)), ("maximumScale", new Vector2(400, 450)),
            ("precision", 0.018f), ("a_onLaunch", clips[1]));
        return Engine.Prefab(go);
    }

    static void Prefabs()
    {
        marble = MarblePrefab("Marble", false);
        flock = FlockPrefab("Flock", marble, false);
        // Photon prefabs are looked up by these keys; the networked flock uses the networked
        // Default marble as its member.
        PhotonNetwork.Prefabs["Default"] = MarblePrefab("Default", true);
        PhotonNetwork.Prefabs["Flock"] = FlockPrefab("Flock", PhotonNetwork.Prefabs["Default"], true);
        // The distance prefab is a UI root holding a child text named Distance.
        distanceText = Obj("DistanceText", null, null, true, true);
        Text("Distance", distanceText.transform);
        Engine.Prefab(distanceText);
        arrow = Engine.Prefab(Obj("TargetArrow"));
    }

    // ---------------------------------------------------------------- what lives across scenes

    static void Persistent()
    {
        // The body runs once: after the first call, audio is set and later calls return at once
        // without building anything.
        if (audio) return;
        var loading = UI("LoadingManager", null);
        Add<LoadingManager>(loading, ("loadingBar", Slider("LoadingBar", loading.transform)), ("maximumLoadingTime", 1.5f));
        Add<DND>(loading);

        var music = Obj("Music").AddComponent<AudioSource>();
        music.clip = new AudioClip { name = "Theme" };
        Add<DND>(music.gameObject);
        var sounds = Obj("AudioManager");
        // The source added here plays the clips and is also handed to SyncAudioSettings as SFX
        // below, so the two share one source.
        audio = Add<AudioManager>(sounds, ("clips", new List<AudioClip>(clips)), ("GetAudioSource", sounds.AddComponent<AudioSource>()));
        Add<DND>(sounds);
        sync = Add<SyncAudioSettings>(Obj("SyncAudioSettings"), ("settings", settings), ("music", music), ("SFX", audio.GetAudioSource));
        Add<DND>(sync.gameObject);

        var popup = UI("Popup", null);
        Add<DND>(popup);
        var box = Panel("ErrorPopup", popup.transform);
        var message = Text("PopupText", box.transform);
        // Closing only disables the error box; the Popup root stays.
        Button("ClosePopup", box.transform, box.Disable);
        Add<Popup>(popup, ("errorMessagePopup", box.gameObject), ("textMeshProGUI", message));
    }

    // ---------------------------------------------------------------- the menu

    static void Menu()
    {
        // Persistent runs first, so audio exists before any button's click sound can fire.
        Persistent();
        MainCamera(View("MenuView", new Vector3(0, 1, 5), 0));
        Add<ApplicationManager>(Obj("ApplicationManager"));
        Add<MainMenu>(Obj("MainMenu"));
        Add<NetworkingManager>(Obj("NetworkingManager"));
        var canvas = UI("Canvas", null).transform;
        var utils = Add<LocalUtils>(Obj("LocalUtils"), ("AvailableLevels", Levels));

        var searching = Panel("SearchPanel", canvas);
        var search = Add<SearchHandler>(searching.gameObject);
        Text("SearchText", searching.transform, "Searching for an opponent...");
        // Listener order on cancel is click sound, leave the search, then hide the panel.
        Button("CancelSearch", searching.transform, search.Leave, searching.Disable);

        var friends = Panel("FriendsPanel", canvas);
        var code = Text("RoomCode", friends.transform);
        var input = UI("CodeInput", friends.transform).AddComponent<TMP_InputField>();
        var lobby = Add<LobbyHandler>(friends.gameObject, ("UID_Display", code), ("UID_Input", input));
        var join = Button("Join", friends.transform, lobby.JoinIDRoom);
        // Join starts disabled; each change to the input calls VerifyInputTextLength, and the new
        // text itself is discarded.
        join.interactable = false;
        var check = Add<JoinLobbyInputCheck>(friends.gameObject, ("inputBox", input), ("joinRoomButton", join));
        input.onValueChanged.AddPersistentListener(_ => check.VerifyInputTextLength());
        Button("Create", friends.transform, lobby.CreateIDRoom);
        Button("Leave", friends.transform, lobby.LeaveRoom, friends.Disable);

        var panel = Panel("SettingsPanel", canvas);
        var vibration = Button("Vibration", panel.transform);
        var label = Text("VibrationText", vibration.transform);
        var musicSlider = Slider("MusicSlider", panel.transform);
        var sfxSlider = Slider("SFXSlider", panel.transform);
        // The private nested type is reached by reflection, and State fills its Tint and Text
        // fields for the ON and OFF looks.
        var state = typeof(SettingsHandler).GetNestedType("Vibration", BindingFlags.NonPublic);
        object State(Color tint, string text) { var s = Activator.CreateInstance(state); Set(s, "Tint", tint); Set(s, "Text", text); return s; }
        // "enabled" and "disabled" name fields declared in SettingsHandler; Set reaches only
        // fields, never the Behaviour.enabled property.
        var handler = Add<SettingsHandler>(panel.gameObject, ("GetSettings", settings), ("v_buttonImage", vibration.image), ("v_Text", label),
            ("enabled", State(Color.white, "Vibration: ON")), ("disabled", State(new Color(0.5f, 0.5f, 0.5f, 1f), "Vibration: OFF")),
            ("music", musicSlider), ("sfx", sfxSlider));
        // The toggle runs before OnEnable, so OnEnable sees the new vibration value.
        vibration.onClick.AddPersistentListener(settings.NegateVibration);
        vibration.onClick.AddPersistentListener(handler.OnEnable);
        // Slider moves write straight into the shared settings asset.
        musicSlider.onValueChanged.AddPersistentListener(v => settings.MusicVolume = v);
        sfxSlider.onValueChanged.AddPersistentListener(v => settings.SFXVolume = v);
        foreach (var slider in new[] { musicSlider, sfxSlider })
        {
            // After each slider change, sync is disabled and then re-enabled within the same
            // event, in that order, after the settings value is written.
            slider.onValueChanged.AddPersistentListener(_ => sync.enabled = false);
            slider.onValueChanged.AddPersistentListener(_ => sync.enabled = true);
        }
        Button("CloseSettings", panel.transform, panel.Disable);

        // Each mode button sets the mode, then scene syncing, then loads a random level; Online
        // instead starts a search and shows its panel, and Friends shows the friends panel.
        Button("Tutorial", canvas, () => utils.ChangeGameMode((int)GameMode.None), () => utils.SetSceneSyncing(false), utils.LoadRandomLevel);
        Button("Local", canvas, () => utils.ChangeGameMode((int)GameMode.PlayingLocally), () => utils.SetSceneSyncing(false), utils.LoadRandomLevel);
        Button("Bot", canvas, () => utils.ChangeGameMode((int)GameMode.PlayingWithBots), () => utils.SetSceneSyncing(false), utils.LoadRandomLevel);
        var online = Button("Online", canvas, () => utils.ChangeGameMode((int)GameMode.PlayingOnline), () => utils.SetSceneSyncing(true), search.SearchGame, searching.Enable);
        var withFriends = Button("Friends", canvas, () => utils.ChangeGameMode((int)GameMode.PlayingWithFriends), () => utils.SetSceneSyncing(true), friends.Enable);
        Button("Settings", canvas, panel.Enable);
        Add<CheckConnectivity>(canvas.gameObject, ("Online", online), ("Friends", withFriends));
    }

    // ---------------------------------------------------------------- a level

    static void Level()
    {
        Persistent();
        // Three camera poses along z: the challenge view at 9.8, behind the spawn at 8, then loop
        // and target views nearer the pocket and higher.
        var challengeView = View("ChallengeView", new Vector3(0, 1.5f, 9.8f), 30);
        var loopView = View("LoopView", new Vector3(0, 1.6f, -3f), 30);
        var targetView = View("TargetView", new Vector3(0, 2.6f, -6f), 50);
        var cam = MainCamera(challengeView);
        // Time and EaseType are parallel arrays with one entry each, three in all.
        var camera = Add<CameraBehaviour>(cam.gameObject, ("Time", new[] { 0.8f, 0.8f, 0.6f }),
            ("EaseType", new[] { LeanTweenType.easeInOutQuad, LeanTweenType.easeInOutQuad, LeanTweenType.easeOutQuad }));

        // The challenge spawns 4 m before its line and 17 m before the pocket: its strongest throw, straight
        // or aimed, rests within 14.5 m, short of the pocket and on the ground.
        var ground = Obj("Ground", null, new Vector3(0, -0.5f, -6f));
        ground.layer = Ground;
        // The box is centred at z -6 and 36 deep, so the ground runs from z 12 to z -24; at y -0.5
        // and 1 high, its top lies at y 0.
        ground.AddComponent<BoxCollider>().size = new Vector3(20, 1, 36);
        var boundary = Obj("Boundary", null, new Vector3(0, 0, 4f)).transform;
        var loopBoundary = Obj("LoopBoundary", null, new Vector3(0, 0, -6f)).transform;
        var pocket = Obj("Pocket", null, new Vector3(0, 0.05f, -9f));
        pocket.tag = "Pocket";
        var hole = pocket.AddComponent<BoxCollider>();
        // The pocket is tagged "Pocket" and holds a small trigger box for the hole.
        hole.isTrigger = true; hole.size = new Vector3(0.5f, 0.3f, 0.5f);
        Add<Hole>(pocket);
        var challengeSpawn = Obj("ChallengeSpawn", null, new Vector3(0, 0.6f, 8f)).transform;
        var loopSpawn = Obj("LoopSpawn", null, new Vector3(0, 0.6f, -5f)).transform;
        // Both spawns face 180 degrees, toward -Z and the pocket.
        challengeSpawn.rotation = loopSpawn.rotation = Quaternion.Euler(0, 180, 0);
        var holder = Obj("Marbles").transform;
        var line = Obj("Trajectory").AddComponent<LineRenderer>();
        line.enabled = false;
        // Trajectory hits test only the ground layer, mask 1 << 3 = 8.
        var trajectory = Add<Trajectory>(line.gameObject, ("Path", line), ("Resolution", 20), ("hitMask", (LayerMask)(1 << Ground)));

        // The screen: messages, the players' panels, the results board, pause.
        var canvas = UI("Canvas", null).transform;
        var utils = Add<LocalUtils>(canvas.gameObject, ("AvailableLevels", Levels));
        var messageBG = UI("MessageBG", canvas, false);
        var message = Text("Message", messageBG.transform);
        // EaseTypeOut is left at its default; KanchaBOT later takes this same tween via
        // GetComponent.
        Add<ScaleTween>(message.gameObject, ("TimeIn", 0.3f), ("EaseTypeIn", LeanTweenType.easeOutBack), ("TimeOut", 0.2f));
        Image[] border = new Image[2], avatar = new Image[2];
        TMP_Text[] score = new TMP_Text[2];
        Transform[] panelOf = new Transform[2];
        for (int i = 0; i < 2; i++)
        {
            panelOf[i] = UI($"UI_P{i + 1}", canvas).transform;
            border[i] = Image($"Border_P{i + 1}", panelOf[i], false);
            avatar[i] = Image($"Avatar_P{i + 1}", panelOf[i]);
            avatar[i].sprite = avatars[i];
            // Score texts start mirrored: "x 0" for player one, "0 x" for player two.
            score[i] = Text($"ScoreP{i + 1}", UI($"Emoji_P{i + 1}", panelOf[i]).transform, i == 0 ? "x 0" : "0 x");
        }
        var board = Panel("Board", canvas);
        var names = new[] { "NameWinner", "NameLoser", "ScoreWinner", "ScoreLoser" };
        // Texts are created in the order of names, and indices 0 to 3 below rely on that order.
        var boardTexts = Array.ConvertAll(names, n => (TMP_Text)Text(n, board.transform));
        Button("BoardMenu", board.transform, () => utils.Load("Main Menu"));
        var ui = Add<UIAssets>(canvas.gameObject, ("Board", board.gameObject), ("NameWinner", boardTexts[0]), ("NameLoser", boardTexts[1]),
            ("ScoreWinner", boardTexts[2]), ("ScoreLoser", boardTexts[3]),
            ("AvatarWinner", Image("AvatarWinner", board.transform)), ("AvatarLoser", Image("AvatarLoser", board.transform)),
            ("Border_P1", border[0]), ("Border_P2", border[1]), ("UI_P1", panelOf[0]), ("UI_P2", panelOf[1]),
            ("Color_P1", new Color(0.2f, 0.5f, 1f, 1f)), ("Color_P2", new Color(1f, 0.4f, 0.2f, 1f)),
            ("Avatar_P1", avatar[0]), ("Avatar_P2", avatar[1]), ("AvailableAvatars", avatars), ("messageBG", messageBG), ("gameMessages", message));
        // This scene arrow is separate from the arrow prefab given to KanchaLoop, and it starts
        // inactive.
        var arrowIndicator = Obj("TargetArrow", null, null, false);

        // The modes: one root each, ModeSelector turns on the one for the current mode.
        var local = Obj("Local", null, null, false).transform;
        var bot = Obj("Bot", null, null, false).transform;
        var online = Obj("Online", null, null, false).transform;
        var tutorial = Obj("Tutorial", null, null, false).transform;
        Add<ModeSelector>(Obj("ModeSelector"), ("Local", local.gameObject), ("Bot", bot.gameObject), ("Online", online.gameObject), ("Tutorial", tutorial.gameObject));

        // Local: two players on one device.
        var dynamicSpawn = Obj("DynamicSpawn", local, challengeSpawn.position).transform;
        var gm = Add<GameplayManager>(Obj("GameplayManager", local), ("GetSettings", settings), ("Marble", marble), ("Flock", flock),
            ("DynamicSpawnPoint", dynamicSpawn), ("ValidMarbleSkins", skins), ("singleTurnDuration", 10f));
        var challenging = Add<Challenging>(Obj("Challenging", local), ("distanceText", distanceText), ("phaseBoundary", boundary), ("spawnTransform", challengeSpawn));
        // The loop starts inactive and is switched on only by a size button.
        var loop = Add<KanchaLoop>(Obj("KanchaLoop", local, null, false), ("gameplay_Target", targetView), ("assigner", arrow),
            ("scoreP1", score[0]), ("scoreP2", score[1]), ("firstDelay", 1.5f), ("delayBetweenEachTurn", 1.5f), ("marbleMask", (LayerMask)(1 << Marbles)));
        var localSizes = Popup("SizePopup", local);
        // Local flow: the challenge ends, scores are computed, then the size popup shows.
        challenging.OnStart.AddPersistentListener(() => camera.SetTransform(challengeView));
        challenging.OnChallengeEnd.AddPersistentListener(challenging.CalculateScores);
        challenging.OnChallengeEnd.AddPersistentListener(localSizes.Enable);
        foreach (var size in new[] { 4, 6, 8 })
            Button($"Size{size}", localSizes.transform, () => loop.SetRoundLength(size), () => challenging.gameObject.SetActive(false),
                () => loop.gameObject.SetActive(true), localSizes.Disable);
        // At loop start the spawner moves to the loop spawn.
        loop.OnStart.AddPersistentListener(() => gm.SetSpawner(loopSpawn));
        loop.OnStart.AddPersistentListener(() => camera.MoveTo1(loopView));
        loop.OnTargetAssignment.AddPersistentListener(() => camera.MoveTo2(targetView));
        loop.OnTargetPractice.AddPersistentListener(() => camera.MoveTo1(loopView));
        // Results are set before the board shows, and then the loop deactivates itself.
        loop.OnEnd.AddPersistentListener(loop.SetResults);
        loop.OnEnd.AddPersistentListener(board.Enable);
        loop.OnEnd.AddPersistentListener(() => loop.gameObject.SetActive(false));

        // Bot: the player against the computer.
        var botSizes = Popup("SizePopup", bot);
        var botPractice = Practice("PracticeMarble", bot, loopSpawn);
        var kb = Add<KanchaBOT>(Obj("KanchaBOT", bot), ("GetSettings", settings), ("readyUpTime", 1f), ("messageBG", messageBG), ("gameMessenger", message),
            ("messageTween", message.GetComponent<ScaleTween>()), ("marble", marble), ("flock", flock),
            ("spawnTransform_Challenge", challengeSpawn), ("spawnTransform_Loop", loopSpawn), ("marblesTransfrom", holder),
            ("boundary_Challenge", boundary), ("boundary_Loop", loopBoundary), ("holeTransform", pocket.transform),
            ("distanceText", distanceText), ("bettingPopup", botSizes.gameObject), ("validMarbleSkins", skins), ("cam", cam),
            ("arrowIndicator", arrowIndicator), ("scoreCount_P1", score[0]), ("scoreCount_BOT", score[1]),
            ("turnInterval", 4f), ("turnDuration", 10f), ("maxTurnTime", 5f), ("trajectory", trajectory),
            ("challengeMin", new Vector3(-0.3f, 0, -3.6f)), ("challengeMax", new Vector3(0.3f, 0, -4.3f)),
            ("flockMin", new Vector3(-0.2f, 0, -4.0f)), ("flockMax", new Vector3(0.2f, 0, -4.6f)),
            ("gameplay_Target", targetView), ("practiceMarble", botPractice), ("marbleMask", (LayerMask)(1 << Marbles)),
            ("powerMin", 0.8f), ("powerMax", 1.6f));
        // Bot size buttons only pick the flock size; the popup is not hidden here as it is in the
        // other modes.
        foreach (var size in new[] { 4, 6, 8 }) Button($"Size{size}", botSizes.transform, () => kb.SelectFlockSize(size));
        kb.OnStart.AddPersistentListener(() => camera.SetTransform(challengeView));
        kb.OnEnd_Challenge.AddPersistentListener(kb.CalculateWinner_Challenge);
        kb.OnStart_Loop.AddPersistentListener(() => camera.MoveTo1(loopView));
        kb.OnTargetAssignment.AddPersistentListener(() => camera.MoveTo2(targetView));
        kb.OnTargetPractice.AddPersistentListener(() => camera.MoveTo1(loopView));
        kb.OnEnd_Loop.AddPersistentListener(board.Enable);

        // Online: two devices through the game server.
        var onlineMarbles = Obj("OnlineMarbles", online);
        // The two scene PhotonViews use the fixed ids 1 and 2.
        onlineMarbles.AddComponent<PhotonView>().ViewID = 2;
        var onlineSizes = Popup("SizePopup", online);
        var disconnected = Text("StatusDisconnected", canvas, "Opponent Disconnected", false);
        var onlineGo = Obj("KanchaOnline", online);
        onlineGo.AddComponent<PhotonView>().ViewID = 1;
        var ko = Add<KanchaOnline>(onlineGo, ("GetSettings", settings), ("cam", cam), ("boundary_Challenge", boundary), ("marblesTransform", onlineMarbles.transform),
            ("spawnPoint_Challenge", challengeSpawn), ("spawnPoint_Loop", loopSpawn), ("loop_Target", targetView),
            ("distanceText", distanceText), ("arrowIndicator", arrowIndicator), ("gameMessenger", message), ("bettingPopup", onlineSizes.gameObject),
            ("delayBeforeStart", 2.5f), ("singleTurnDuration", 10f), ("intervalBetweenEachTurn", 1.5f), ("marbleMask", (LayerMask)(1 << Marbles)),
            ("validMarbleSkins", skins), ("border_P1", border[0]), ("border_P2", border[1]), ("UI_P1", panelOf[0]), ("UI_P2", panelOf[1]),
            ("color_P1", ui.Color_P1), ("color_P2", ui.Color_P2), ("avatar_P1", avatar[0]), ("avatar_P2", avatar[1]), ("availableAvatars", avatars),
            ("scoreCount_P1", score[0]), ("scoreCount_P2", score[1]), ("statusDisconnected", disconnected.gameObject));
        // An online size choice changes the game phase and then hides the popup.
        foreach (var size in new[] { 4, 6, 8 }) Button($"Size{size}", onlineSizes.transform, () => ko.ChangeGamePhase(size), onlineSizes.Disable);
        // Input control is turned on while playing and off while waiting.
        ko.WhenPlaying.AddPersistentListener(() => ko.Control(true));
        ko.WhenWaiting.AddPersistentListener(() => ko.Control(false));
        ko.OnChallengeStart.AddPersistentListener(() => camera.SetTransform(challengeView));
        ko.OnChallengeEnd.AddPersistentListener(ko.CalculateWinner_Challenge);
        ko.OnLoopStart.AddPersistentListener(() => camera.MoveTo1(loopView));
        ko.OnTargetAssignment.AddPersistentListener(() => camera.MoveTo2(targetView));
        ko.OnTargetPractice.AddPersistentListener(() => camera.MoveTo1(loopView));

        // Tutorial.
        var finger = UI("DragFinger", canvas, false).transform;
        var tutorialScore = Text("TutorialScore", UI("TutorialEmoji", tutorial).transform, "x 0");
        var winner = Panel("WinnerPopup", tutorial);
        Text("WinnerText", winner.transform, "You are ready to play!");
        Button("WinnerMenu", winner.transform, () => utils.Load("Main Menu"));
        var tutorialSizes = Popup("SizePopup", tutorial);
        var kt = Add<KanchaTutorial>(Obj("KanchaTutorial", tutorial), ("GetSettings", settings), ("actualMarble", marble), ("flockPrefab", flock),
            ("intervalDuration", 2f), ("marbleMask", (LayerMask)(1 << Marbles)), ("dragFinger", finger), ("dragSpeed", 600f),
            ("messageBackground", messageBG), ("gameMessages", message), ("distanceText", distanceText), ("tutorialScore", tutorialScore),
            ("winnerPopup", winner.gameObject), ("practiceMarble", Practice("PracticeMarble", tutorial, loopSpawn)), ("marbleHolder", holder),
            ("boundary_Challenge", boundary), ("spawn_Challenge", challengeSpawn), ("spawn_Loop", loopSpawn), ("view_TargetAssignment", targetView),
            ("assignmentArrow", arrowIndicator.transform));
        foreach (var size in new[] { 4, 6, 8 })
            Button($"Size{size}", tutorialSizes.transform, () => kt.MakeFlock(size), () => kt.ModifyMessage("Aim For The Hole"), tutorialSizes.Disable);
        kt.OnStart.AddPersistentListener(() => camera.SetTransform(challengeView));
        kt.OnLoopPhase.AddPersistentListener(() => camera.MoveTo1(loopView));
        // The size popup opens on the delayed loop-phase event, not at the start of the loop
        // phase.
        kt.OnLoopPhaseDelayed.AddPersistentListener(tutorialSizes.Enable);
        kt.OnTargetAssignment.AddPersistentListener(() => camera.MoveTo2(targetView));
        kt.OnTargetPractice.AddPersistentListener(() => camera.MoveTo1(loopView));

        // Pause and the way back to the menu, in every mode.
        var paused = Panel("PausePanel", canvas);
        Text("PausedText", paused.transform, "Paused");
        // Pause goes through the GameplayManager built under the Local root, whichever mode is
        // active.
        Button("PauseButton", canvas, () => gm.SetPause(true), paused.Enable);
        Button("Resume", paused.transform, () => gm.SetPause(false), paused.Disable);
        Button("MenuButton", paused.transform, () => utils.Load("Main Menu"));
    }

    /// <summary>The scene's practice marble: a marble held for target practice, hidden until its phase.</summary>
    static Marble Practice(string name, Transform parent, Transform spawn)
    {
        // The practice marble is a copy of the plain marble, placed at the spawn with identity
        // rotation and parented under the mode root.
        var m = Instantiate(marble, parent, spawn.position);
        m.name = name;
        // It is deactivated before its flags are set and stays hidden until its phase turns it on.
        m.gameObject.SetActive(false);
        Set(m, "allowCollisionCode", false);
        Set(m, "MarkAsPractice", true);
        Set(m, "LastReset", true);
        return m;
    }

    static Marble Instantiate(GameObject prefab, Transform parent, Vector3 at)
    {
        // The position is given in world space, and the copy then becomes a child of the parent.
        var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity, parent);
        return go.GetComponent<Marble>();
    }
}
