/*
 * Runs a single-player marble game against a bot as one singleton component that holds all match
 * state. A challenge comes first: each side throws one marble, the smallest non-negative distance
 * past the boundary wins, and a throw that stops short loses outright. The challenge winner picks
 * a flock size, P1 through a popup and the bot at random. The loop then cycles flock throw, target
 * assignment and target practice, switching sides at each step, and the game ends on a target hit
 * or when the flock runs out. Control passes through setters: a launch schedules
 * TurnExecuteRoutine, which moves RemainingTurns or RoundsOccured, and their setters hand over the
 * turn by setting P1 and BOT, which start P1's clock or a bot routine.
 */
using UnityEngine;
using UnityEngine.Events;
using TMPro;
using System.Collections;
using System.Collections.Generic;

public class KanchaBOT : MonoBehaviour {
    private static KanchaBOT ct;
    /// <summary>
    /// Seconds each bot throw routine waits before its aim starts to move.
    /// </summary>
    [SerializeField] private float readyUpTime = 1f;
    [SerializeField] private PlayerStatus _p1, _bot;
    public static KanchaBOT Instance { get => ct; private set => ct = value; }
    /// <summary>
    /// Setting Playing hands P1 the turn: it shows the countdown border and starts the clock, and
    /// in the challenge it enables the current marble and tags it so DrawDistance_Challenge credits
    /// P1. Setting Waiting stops that clock, so a launched turn can't time out.
    /// </summary>
    public PlayerStatus P1 {
        get => _p1;
        set {
            _p1 = value;
            if (_p1 == PlayerStatus.Playing) {
                UIAssets.UI.Border_P1.gameObject.SetActive(true);
                UIAssets.UI.UI_P1.LeanScale(Vector3.one, 0.325f).setEase(LeanTweenType.easeInOutBack);
                UIAssets.UI.UI_P2.LeanScale(Vector3.one * 0.725f, 0.325f).setEase(LeanTweenType.easeInOutBack);
                Vibrate();
                if (isChallenging) {
                    marbleInView.Enable = true;
                    marbleInView.tag = "Player1";
                }
                coroutine_P1 = StartCoroutine(BeginTimer());
                UIAssets.UI.WriteMessage("Your Turn");
            } else if (_p1 == PlayerStatus.Waiting) {
                if (coroutine_P1 != null) {
                    StopCoroutine(coroutine_P1);
                }
                UIAssets.UI.Border_P1.gameObject.SetActive(false);
            }
        }
    }
    /// <summary>
    /// Setting Playing gives the bot the turn. This setter starts the bot's throw only in the
    /// challenge, because loop rounds start their own bot routines from RoundStatusInt. Setting
    /// Waiting stops the running bot routine.
    /// </summary>
    public PlayerStatus BOT {
        get => _bot;
        set {
            _bot = value;
            if (_bot == PlayerStatus.Playing) {
                trajectory.Direction = new Vector3(Random.Range(flockMin.x, flockMax.x), 0f, Random.Range(challengeMin.z, challengeMax.z));
                UIAssets.UI.UI_P1.LeanScale(Vector3.one * 0.725f, 0.37f).setEase(LeanTweenType.easeInOutBack);
                UIAssets.UI.UI_P2.LeanScale(Vector3.one, 0.37f).setEase(LeanTweenType.easeInOutBack);
                if (isChallenging) {
                    marbleInView.Enable = false;
                    marbleInView.tag = "Player2";
                    coroutine_BOT = StartCoroutine(BOTPlay_Challenge());
                }
                UIAssets.UI.WriteMessage("BOT's Turn");
            } else if (_bot == PlayerStatus.Waiting) {
                if (coroutine_BOT != null) {
                    StopCoroutine(coroutine_BOT);
                }
            }
        }
    }
    /// <summary>
    /// P1 is set before BOT. The ints are cast straight to PlayerStatus, so their meaning follows
    /// that enum's order; (0, 0) idles both sides between turns.
    /// </summary>
    private void SetPlayerStatus(int player, int bot) {
        P1 = (PlayerStatus)player;
        BOT = (PlayerStatus)bot;
    }
    
    public Settings GetSettings;
    public UnityEvent OnStart;
    public UnityEvent OnTurnSkipped;
    public UnityEvent OnEnd_Challenge, OnStart_Loop, OnEnd_Loop, OnTargetAssignment, OnTargetPractice, OnTargetHit;
    [SerializeField] private GameObject messageBG;
    [SerializeField] private TMP_Text gameMessenger;
    [SerializeField] private ScaleTween messageTween;
    [SerializeField] private GameObject marble, flock;
    [SerializeField] private Transform spawnTransform_Challenge, spawnTransform_Loop, marblesTransfrom;
    [SerializeField] private Transform boundary_Challenge, boundary_Loop,  holeTransform;
    [SerializeField] private List<Marble> everyMarbleInField;
    [SerializeField] private GameObject distanceText, bettingPopup;
    [SerializeField] private Material[] validMarbleSkins;
    [SerializeField] private Camera cam;
    [SerializeField] private GameObject arrowIndicator;
    [SerializeField] private int buttonIndex;
    [SerializeField] private TMP_Text scoreCount_P1, scoreCount_BOT;
    /// <summary>
    /// These hold the challenge distances during the challenge. Start_Loop then resets them, and in
    /// the loop they count scored marbles.
    /// </summary>
    [SerializeField] private float score_P1, score_BOT;
    [SerializeField] private Coroutine coroutine_P1, coroutine_BOT;
    /// <summary>
    /// True while Update should read a tap as P1's choice of target.
    /// </summary>
    [SerializeField] private bool isAssigning;
    private GameObject messageObject;

    [SerializeField] private bool isChallenging;
    [SerializeField] private int remainingTurns;
    /// <summary>
    /// Counts challenge throws down. Each value above zero activates marble value - 1 and gives the
    /// turn by parity: with randomWinner One, 2 gives P1 marble 1 and 1 gives the bot marble 0, and
    /// with Two the order swaps. Zero idles both sides and schedules End_Challenge, e.g. 2 s later
    /// when turnInterval is 3.
    /// </summary>
    public int RemainingTurns {
        get => remainingTurns;
        set {
            remainingTurns = value;
            if (value > 0) {
                marbleInView = everyMarbleInField[value - 1];
                marbleInView.gameObject.SetActive(true);
                if (remainingTurns % 2 == 0) {
                    if (randomWinner == Contestant.One) {
                        SetPlayerStatus(1, 0);
                    }
                    if (randomWinner == Contestant.Two) {
                        SetPlayerStatus(0, 1);
                    }
                } else {
                    if (randomWinner == Contestant.One) {
                        SetPlayerStatus(0, 1);
                    }
                    if (randomWinner == Contestant.Two) {
                        SetPlayerStatus(1, 0);
                    }
                }
            } else {
                // Stops the timers and bot routines so nothing acts on the finished challenge.
                StopAllCoroutines();
                SetPlayerStatus(0, 0);
                Invoke("End_Challenge", turnInterval/1.5f);
            }
        }
    }

    [SerializeField] private int roundsOccured;
    /// <summary>
    /// Counts loop steps upward. Even values give the turn to the challenge winner and odd values
    /// to the other side, and the same number picks the round modulo 3. With challengeWinner One:
    /// at 0 P1 throws the flock, at 1 the bot assigns a target, at 2 P1 shoots at it, and at 3 the
    /// bot throws.
    /// </summary>
    public int RoundsOccured {
        get => roundsOccured;
        set {
            roundsOccured = value;
            bool m = challengeWinner == Contestant.One;
            if (value % 2 == 0) {
                if (m) {
                    SetPlayerStatus(1, 0);
                } else {
                    SetPlayerStatus(0, 1);
                }
            } else {
                if (m) {
                    SetPlayerStatus(0, 1);
                } else {
                    SetPlayerStatus(1, 0);
                }
            }
            // Runs after the statuses are set, since the round setup checks which side is Playing.
            RoundStatusInt = roundsOccured;
        }
    }
    enum Round { FlockThrow, TargetAssignment, TargetPractice }
    [SerializeField] private Round roundStatus;
    /// <summary>
    /// Wraps any count into the three rounds with Mathf.Repeat (4 gives TargetAssignment), then
    /// sets up that round for whichever side is now Playing.
    /// </summary>
    private int RoundStatusInt {
        get => (int)roundStatus;
        set { roundStatus = (Round)Mathf.Repeat(value, 3); 
            switch (roundStatus) {
                case Round.FlockThrow: {
                    // Clears the previous target, the arrow and the practice marble before a new
                    // flock is made.
                    if (targetMarble) {
                        targetMarble = null;
                    }
                    if (arrowIndicator.activeSelf) {
                        arrowIndicator.SetActive(false);
                    }
                    if (practiceMarble.gameObject.activeSelf) {
                        practiceMarble.SetMarbleActive(false);
                    }
                    // The new flock's marbles replace the list. The side that throws it owns it,
                    // and CountScore credits that owner.
                    everyMarbleInField = MakeFlock(currentFlockSize);
                    if (P1 == PlayerStatus.Playing) {
                        marblesOwner_Loop = Contestant.One;
                        latestFlock.Enable = true;
                    } else if (BOT == PlayerStatus.Playing) {
                        marblesOwner_Loop = Contestant.Two;
                        latestFlock.Enable = false;
                        coroutine_BOT = StartCoroutine(BOTPlay_FlockThrow());
                    } break;
                }
                case Round.TargetAssignment: {
                    if (P1 == PlayerStatus.Playing) {
                        isAssigning = true;
                        UIAssets.UI.AppendMessage("\n<size=60>Assign a Target</size>");
                    } else if (BOT == PlayerStatus.Playing) {
                        StartCoroutine(BOTPlay_TargetAssignment());
                        UIAssets.UI.AppendMessage("\n<size=60>Deciding a Target</size>");
                    } if (everyMarbleInField.Count > 0) {
                        everyMarbleInField.Sort();
                        int mainMarble = Mathf.RoundToInt(everyMarbleInField.Count / 2);
                        gameplay_Target.position = new Vector3(everyMarbleInField[mainMarble].transform.position.x, 
                            gameplay_Target.position.y, everyMarbleInField[everyMarbleInField.Count - 1].transform.position.z + 3f);
                    }
                    OnTargetAssignment.Invoke();
                    break;
                }
                case Round.TargetPractice: {
                    // Each practice round restarts the practice marble at the loop spawn with
                    // gravity off and a trigger collider.
                    practiceMarble.SetMarbleActive(true);
                    practiceMarble.transform.SetPositionAndRotation(spawnTransform_Loop.position, spawnTransform_Loop.rotation);
                    practiceMarble.self.Rigidbody.useGravity = false;
                    practiceMarble.self.Collider.isTrigger = true;
                    if (P1 == PlayerStatus.Playing) {
                        practiceMarble.Enable = true;
                        UIAssets.UI.AppendMessage("\n<size=60>Hit the Target</size>");
                    } else if (BOT == PlayerStatus.Playing) {
                        coroutine_BOT = StartCoroutine(BOTPlay_TargetPractice());
                        UIAssets.UI.AppendMessage("\n<size=60>Trying to Hit the Target</size>");
                    }
                    OnTargetPractice.Invoke();
                    break;
                }
            }
        }
    }

    [SerializeField] private byte currentFlockSize;
    /// <summary>
    /// Setting it to zero ends the game on score. As a byte it can't go below zero, so &lt;= 0
    /// matches only 0.
    /// </summary>
    public byte CurrentFlockSize {
        get => currentFlockSize;
        set { currentFlockSize = value;
            if (currentFlockSize <= 0) {
                Vibrate();
                // Stops the pending turn, timers and bot routines, so no round starts after the end.
                StopAllCoroutines();
                StartCoroutine(SetWinner(Contestant.TBD));
            }
        }
    }
    
    private void Awake() => Instance = this;
    /// <summary>
    /// Keeps maxTurnTime between turnInterval and turnDuration in the editor, so the bot's aiming
    /// time, drawn from turnInterval to maxTurnTime, stays within that range.
    /// </summary>
    private void OnValidate() => maxTurnTime = Mathf.Clamp(maxTurnTime, turnInterval, turnDuration);

    /// <summary>
    /// Sets up the challenge: it forces bot mode, picks avatars and draws who throws first.
    /// Random.Range(0, 101) gives 0 to 100, so 50 of the 101 values pick One. It then spawns the
    /// two hidden challenge marbles that RemainingTurns indexes.
    /// </summary>
    private IEnumerator Start() {
        if (GameManager.Mode != GameMode.PlayingWithBots) {
            GameManager.Mode = GameMode.PlayingWithBots;
        }
        messageObject = gameMessenger.transform.parent.gameObject;
        UIAssets.UI.Avatar_P1.sprite = UIAssets.UI.AvailableAvatars[Random.Range(0, UIAssets.UI.AvailableAvatars.Length)];
        UIAssets.UI.Avatar_P2.sprite = UIAssets.UI.AvailableAvatars[Random.Range(0, UIAssets.UI.AvailableAvatars.Length)];
        isChallenging = true;
        OnStart.Invoke();
        OnTurnSkipped.AddListener(OnTurnSkip_Challenge);
        randomWinner = (Contestant)(Random.Range(0, 101) < 50 ? 1 : 2);
        // RemainingTurns reads these marbles by index, so they must be the list's only entries:
        // marble 1 is thrown first and marble 0 second.
        for (byte i = 0; i < 2; i++) {
            Marble spawn = Instantiate(marble, spawnTransform_Challenge.position, spawnTransform_Challenge.rotation, marblesTransfrom).GetComponent<Marble>();
            spawn.gameObject.SetActive(false);
            // A marble that comes to rest gets measured, and a launch advances the turn.
            spawn.OnRest += DrawDistance_Challenge;
            spawn.OnLaunch += OnTurnExecute;
            spawn.Skin = validMarbleSkins[Random.Range(0, validMarbleSkins.Length)];
            everyMarbleInField.Add(spawn);
        } yield return new WaitForSeconds(2.5f);
        // Setting 2 starts the first challenge turn after the intro delay.
        RemainingTurns = 2;
    }

    /// <summary>
    /// Removes only listeners added at runtime, such as the skip handlers from Start and
    /// Start_Loop.
    /// </summary>
    private void OnDisable() => OnTurnSkipped.RemoveAllListeners();

    /// <summary>
    /// Tracks the latest touch as the pointer. While P1 is assigning, a ray cast from it against
    /// marbleMask makes the first marble hit the target and ends assigning.
    /// </summary>
    private void Update() {
        if (Input.touchCount > 0) {
            buttonIndex = Input.touchCount - 1;
        } else {
            if (buttonIndex != 0) {
                buttonIndex = 0;
            }
        }
        if (isAssigning && Input.GetMouseButton(buttonIndex) && Physics.Raycast(cam.ScreenPointToRay(Input.touchCount > 0 ? (Vector3)Input.touches[buttonIndex].position : Input.mousePosition), out RaycastHit hit, cam.farClipPlane, marbleMask) && hit.collider.TryGetComponent(out Marble marbleClicked)) {
            SetTarget_Loop(marbleClicked);
            isAssigning = false;
        }
    }
    
    [SerializeField] private Marble marbleInView;
    [SerializeField] private Flock latestFlock;
    [SerializeField] private float turnInterval, turnDuration;
    [SerializeField] private Contestant marblesOwner_Loop, randomWinner, challengeWinner;
    
    /// <summary>
    /// P1's turn clock. The border fill runs from 1 to 0 over turnDuration (0.75 after 2.5 s of
    /// 10), and running out fires OnTurnSkipped.
    /// </summary>
    private IEnumerator BeginTimer() {
        float timer = 0f;
        while (timer < turnDuration) {
            timer += Time.deltaTime;
            UIAssets.UI.Border_P1.fillAmount = 1f - (timer / turnDuration);
            yield return null;
        } coroutine_P1 = null;
        // The handle is cleared before the skip, so a countdown that its listeners start keeps it.
        OnTurnSkipped.Invoke();
    }
    
    private void OnTurnExecute() => StartCoroutine(TurnExecuteRoutine(turnInterval, 1));
    private void OnTurnExecute(float time, int increment_value) => StartCoroutine(TurnExecuteRoutine(time, increment_value));
    
    /// <summary>
    /// Idles both sides at once, which stops P1's clock and any bot routine. After the delay it
    /// moves the turn counter, and the counter's setter starts the next turn.
    /// </summary>
    private IEnumerator TurnExecuteRoutine(float time, int increment_value) {
        SetPlayerStatus(0, 0);
        yield return new WaitForSeconds(time);
        if (isChallenging) {
            RemainingTurns -= increment_value;
        } else {
            RoundsOccured += increment_value;
        }
    }

    /// <summary>
    /// A zero time scale also freezes the turn clocks and WaitForSeconds delays, since they run on
    /// scaled time.
    /// </summary>
    public void SetPause(bool value) => Time.timeScale = value ? 0f : 1f;

    public void Vibrate() {
        if (GetSettings.Vibration) {
            Handheld.Vibrate();
        }
    }

    /// <summary>
    /// Only P1 has a turn clock, so a challenge timeout always means P1 forfeits to the bot.
    /// </summary>
    private void OnTurnSkip_Challenge() {
        challengeWinner = Contestant.Two;
        RemainingTurns = 0;
    }
    /// <summary>
    /// The bot's challenge throw. After readyUpTime it swings the shown trajectory toward a random
    /// direction within the challenge bounds, at 8 to 25 units per second, for a time between
    /// turnInterval and maxTurnTime. It then launches in whatever direction it has reached.
    /// </summary>
    private IEnumerator BOTPlay_Challenge() {
        yield return new WaitForSeconds(readyUpTime);
        launchTimer = Random.Range(turnInterval, maxTurnTime);
        trajectory.Path.enabled = true;
        trajectory.RequiredTransform = marbleInView.transform;
        int speed = Random.Range(8, 26);
        Vector3 direction = new Vector3(Random.Range(challengeMin.x, challengeMax.x), 0f, Random.Range(challengeMin.z, challengeMax.z));
        while (launchTimer > 0f) {
            launchTimer -= Time.deltaTime;
            trajectory.Direction = Vector3.MoveTowards(trajectory.Direction, direction, Time.deltaTime * speed);
            yield return null;
        } marbleInView.Launch(trajectory.Direction);
        trajectory.RequiredTransform = null;
        trajectory.Path.enabled = false;
        coroutine_BOT = null;
    }

    /// <summary>
    /// Called when a challenge marble comes to rest. Distance is measured along z from the boundary
    /// and shown with two decimals, so 1.234 shows 1.23, and the marble's tag says whose score it
    /// is. A negative distance loses the challenge at once, and stopping coroutines cancels any
    /// pending turn advance.
    /// </summary>
    private void DrawDistance_Challenge(Vector3 position) {
        var parent = marbleInView.transform;
        float distance = position.z - boundary_Challenge.position.z;
        var instDistance = Instantiate(distanceText, position, Quaternion.identity, parent).GetComponentInChildren<TMP_Text>(true);
        instDistance.text = string.Format("{0:0.00}", distance);
        bool challengedByP1 = parent.CompareTag("Player1");
        if (challengedByP1) {
            instDistance.color = UIAssets.UI.Color_P1;
            score_P1 = distance;
        } else {
            instDistance.color = UIAssets.UI.Color_P2;
            score_BOT = distance;
        } if (distance < 0f) {
            challengeWinner = challengedByP1 ? Contestant.Two : Contestant.One;
            StopAllCoroutines();
            RemainingTurns = 0;
        }
    }

    /// <summary>
    /// Clears the challenge marbles and leaves challenge mode. challengeWinner is read after
    /// OnEnd_Challenge runs, so a listener that sets it, such as CalculateWinner_Challenge, takes
    /// effect here. If P1 won, the popup asks for a size; otherwise the bot picks one.
    /// </summary>
    private void End_Challenge() {
        foreach (Marble marbles in everyMarbleInField) {
            Destroy(marbles.gameObject);
        }
        everyMarbleInField.Clear();
        marbleInView = null;
        OnEnd_Challenge.Invoke();
        isChallenging = false;
        if (challengeWinner == Contestant.One) {
            UIAssets.UI.WriteMessage("You Win Challenge\nSelect a Flock Size!");
            bettingPopup.SetActive(true);
        } else {
            // Over 0 to 100: 67 to 100 picks 6, 34 to 66 picks 4, and 0 to 33 picks 8.
            int m = Random.Range(0, 101);
            if (m > 66) {
                SelectFlockSize(6);
            } else if (m <= 66 && m > 33) {
                SelectFlockSize(4);
            } else if (m <= 33) {
                SelectFlockSize(8);
            }
        }
    }
    
    /// <summary>
    /// Keeps a winner already set by a forfeit or a short throw. Otherwise the smaller distance
    /// wins, and a tie goes to the bot.
    /// </summary>
    public void CalculateWinner_Challenge() {
        if (challengeWinner == Contestant.TBD) {
            challengeWinner = score_P1 < score_BOT ? Contestant.One : Contestant.Two;
        }
    }

    /// <summary>
    /// Each read builds a fresh iterator, so its body runs only once StartCoroutine starts it. It
    /// swaps in the loop's skip handler and wires the practice marble's launch, miss and hit. After
    /// turnInterval it clears the challenge distances and sets RoundsOccured to 0, which starts the
    /// first flock throw.
    /// </summary>
    private IEnumerator Start_Loop {
        get {
            UIAssets.UI.WriteMessage("Size Selected: " + currentFlockSize.ToString());
            OnTurnSkipped.RemoveListener(OnTurnSkip_Challenge);
            OnTurnSkipped.AddListener(OnTurnSkip_Loop);
            OnStart_Loop.Invoke();
            practiceMarble.OnLaunch += delegate { SetPlayerStatus(0, 0); };
            practiceMarble.OnTargetMiss += delegate (GameObject _) { UIAssets.UI.WriteMessage("Missed!"); OnTurnExecute(); };
            practiceMarble.OnTargetHit += OnHit;
            yield return new WaitForSeconds(turnInterval);
            score_P1 = score_BOT = 0f;
            RoundsOccured = 0;
        }
    }

    [SerializeField] private Transform gameplay_Target;
    [SerializeField] private Marble targetMarble;
    /// <summary>
    /// Writes the backing field, so the setter's end-of-game check doesn't run here. The call is
    /// ignored outside bot mode.
    /// </summary>
    public void SelectFlockSize(int size) {
        if (GameManager.Mode != GameMode.PlayingWithBots) {
            return;
        }
        currentFlockSize = (byte)size;
        if (bettingPopup.activeSelf) {
            bettingPopup.SetActive(false);
        }
        StartCoroutine(Start_Loop);
    }
    /// <summary>
    /// Replaces the previous flock with a new one at the loop spawn, laid flat and turned to the
    /// spawn's yaw. Its launch advances the turn, and its marble list becomes everyMarbleInField.
    /// </summary>
    private List<Marble> MakeFlock(int size) {
        if (latestFlock) {
            Destroy(latestFlock.gameObject);
        }
        latestFlock = Instantiate(flock, spawnTransform_Loop.position, Quaternion.Euler(90f, spawnTransform_Loop.eulerAngles.y, 0f), marblesTransfrom).GetComponent<Flock>();
        latestFlock.Size = size;
        latestFlock.OnLaunch += OnTurnExecute;
        return latestFlock.GetFlock;
    }

    /// <summary>
    /// Marks and freezes the chosen marble, places the arrow on it, and moves on to target practice
    /// after 0.2 s.
    /// </summary>
    private void SetTarget_Loop(Marble m) {
        m.gameObject.tag = "Target";
        m.self.Rigidbody.constraints = RigidbodyConstraints.FreezeAll;
        targetMarble = m;
        arrowIndicator.SetActive(true);
        arrowIndicator.transform.SetPositionAndRotation(m.transform.position, Quaternion.Euler(Vector3.zero));
        OnTurnExecute(0.2f, 1);
    }

    [SerializeField] private float launchTimer;
    [SerializeField] private float maxTurnTime;
    [SerializeField] private Trajectory trajectory;
    [SerializeField] private Vector3 challengeMin, challengeMax, flockMin, flockMax;
    /// <summary>
    /// The bot's flock throw, aimed from the middle marble (size 6 aims from index 3) at 12 to 32
    /// units per second. The launch time is drawn before the ready-up wait, so the wait doesn't
    /// shorten it.
    /// </summary>
    private IEnumerator BOTPlay_FlockThrow() {
        launchTimer = Random.Range(turnInterval, maxTurnTime);
        yield return new WaitForSeconds(readyUpTime);
        trajectory.Path.enabled = true;
        trajectory.RequiredTransform = latestFlock.GetFlock[latestFlock.Size/2].transform;
        int speed = Random.Range(12, 33);
        Vector3 direction = new Vector3(Random.Range(flockMin.x, flockMax.x), 0f, Random.Range(flockMin.z, flockMax.z));
        while (launchTimer > 0f) {
            launchTimer -= Time.deltaTime;
            trajectory.Direction = Vector3.MoveTowards(trajectory.Direction, direction, Time.deltaTime * speed);
            yield return null;
        } latestFlock.LaunchFlock(trajectory.Direction);
        trajectory.RequiredTransform = null;
        trajectory.Path.enabled = false;
        coroutine_BOT = null;
    }

    /// <summary>
    /// The round setup sorts the field after this routine reaches its first wait, so the bot takes
    /// the first active marble in sorted order.
    /// </summary>
    private IEnumerator BOTPlay_TargetAssignment() {
        yield return new WaitForSeconds(maxTurnTime);
        foreach (Marble mr in everyMarbleInField) {
            if (mr.isActiveAndEnabled) {
                SetTarget_Loop(mr);
                break;
            }
        }
    }

    [SerializeField] private Marble practiceMarble;
    [SerializeField] private LayerMask marbleMask;
    [SerializeField] private float powerMin, powerMax;
    /// <summary>
    /// Aims from the practice marble toward the target. The offset is scaled by a random power
    /// between powerMin and powerMax, and the aim moves at 5 to 23 units per second.
    /// </summary>
    private IEnumerator BOTPlay_TargetPractice() {
        launchTimer = Random.Range(turnInterval, maxTurnTime);
        yield return new WaitForSeconds(readyUpTime);
        trajectory.Path.enabled = true;
        trajectory.RequiredTransform = practiceMarble.transform;
        int speed = Random.Range(5, 24);
        Vector3 targetMagnitude = (targetMarble.transform.position - trajectory.RequiredTransform.position);
        Vector3 final = targetMagnitude * Random.Range(powerMin, powerMax);
        while (launchTimer > 0f) {
            launchTimer -= Time.deltaTime;
            trajectory.Direction = Vector3.MoveTowards(trajectory.Direction, final, Time.deltaTime * speed);
            yield return null;
        } practiceMarble.Launch(trajectory.Direction);
        trajectory.RequiredTransform = null;
        trajectory.Path.enabled = false;
        coroutine_BOT = null;
    }
    
    /// <summary>
    /// A loop timeout, which is always P1's. A skipped flock throw destroys the flock and advances
    /// by 3, which lands on FlockThrow again with the other side, e.g. from 0 to 3.
    /// </summary>
    private void OnTurnSkip_Loop() {
        switch ((Round)RoundStatusInt) {
            case Round.FlockThrow: {
                Destroy(latestFlock.gameObject);
                OnTurnExecute(turnInterval, 3);
                break;
            }
            case Round.TargetAssignment: {
                // A skipped assignment falls back to the first marble still in play, and ends
                // the player's assigning.
                isAssigning = false;
                SetTarget_Loop(everyMarbleInField.Find(mr => mr.isActiveAndEnabled));
                break;
            }
            case Round.TargetPractice: {
                UIAssets.UI.WriteMessage("Target Spared!");
                OnTurnExecute();
                break;
            }
        }
    }
    
    /// <summary>
    /// Credits one scored marble to the flock's owner and pops that counter from half size to full,
    /// e.g. P1's third marble shows x 3.
    /// </summary>
    public void CountScore() {
        if (marblesOwner_Loop == Contestant.One) {
            score_P1++;
            scoreCount_P1.text = "x " + score_P1.ToString();
            var transformP1 = scoreCount_P1.transform.parent;
            transformP1.localScale = Vector3.one * 0.5f;
            transformP1.LeanScale(Vector3.one, 0.37f).setEase(LeanTweenType.easeInOutBack);
        } else if (marblesOwner_Loop == Contestant.Two) {
            score_BOT++;
            scoreCount_BOT.text = score_BOT.ToString() + " x";
            var transformBOT = scoreCount_BOT.transform.parent;
            transformBOT.localScale = Vector3.one * 0.5f;
            transformBOT.LeanScale(Vector3.one, 0.37f).setEase(LeanTweenType.easeInOutBack);
        }
        // Each scored marble shrinks the flock, after its point is counted. At zero, the
        // CurrentFlockSize setter ends the game.
        CurrentFlockSize--;
    }

    /// <summary>
    /// A hit ends the game at once. The flock's owner wins, and in practice rounds the owner is
    /// also the shooter; disabling the practice marble's component stops its input.
    /// </summary>
    private void OnHit() {
        practiceMarble.enabled = false;
        Vibrate();
        StartCoroutine(SetWinner(marblesOwner_Loop));
    }

    [SerializeField] private Contestant gameWinner;
    /// <summary>
    /// TBD means the flock ran out, so the side with more scored marbles wins and a tie goes to the
    /// bot. Any other value is a target hit. Both sides are idled, and after half a turnInterval
    /// the result screen is filled in.
    /// </summary>
    private IEnumerator SetWinner(Contestant winner) {
        if (winner == Contestant.TBD) {
            gameWinner = score_P1 > score_BOT ? Contestant.One : Contestant.Two;
        } else {
            UIAssets.UI.WriteMessage("It's a HIT!");
            gameWinner = winner;
            OnTargetHit.Invoke();
        }
        SetPlayerStatus(0, 0);
        yield return new WaitForSeconds(turnInterval/2f);
        OnEnd_Loop.Invoke();
        if (gameWinner == Contestant.One) {
            UIAssets.UI.NameWinner.text = "You";
            UIAssets.UI.NameLoser.text = "BOT";
            UIAssets.UI.AvatarWinner.sprite = UIAssets.UI.Avatar_P1.sprite;
            UIAssets.UI.AvatarLoser.sprite = UIAssets.UI.Avatar_P2.sprite;
        } else if (gameWinner == Contestant.Two) {
            UIAssets.UI.NameWinner.text = "BOT";
            UIAssets.UI.NameLoser.text = "You";
            UIAssets.UI.AvatarWinner.sprite = UIAssets.UI.Avatar_P2.sprite;
            UIAssets.UI.AvatarLoser.sprite = UIAssets.UI.Avatar_P1.sprite;
        }
    }
}
