/*
 * Runs a two-player online marble game over Photon. It has a challenge phase in which each player
 * throws one marble past a boundary, then a loop of rounds (flock throw, target assignment, target
 * practice) that ends on a target hit or when the flock runs out. The master client plays as
 * Player One and drives turn changes: it runs delay coroutines, then sends RPCs to all clients, so
 * every client applies the same turn counters and player statuses through the property setters.
 * The PlayerOne and PlayerTwo setters start and stop countdowns whose expiry on the master
 * broadcasts a skip, and each phase swaps the skip listeners. Start cannot proceed until the
 * non-master client's OnSceneLoad sends SetReady.
 */
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Events;

public class KanchaOnline : MonoBehaviourPunCallbacks
{
    /// <summary>
    /// Set in Awake, so the most recently awakened component is the one Instance returns.
    /// </summary>
    static KanchaOnline _instance;

    // ========================================= Photon ==============================================================

    public static KanchaOnline Instance
    {
        get { return _instance; }
        private set { _instance = value; }
    }

    /// <summary>
    /// Backing field; writing it directly skips all the setter's UI, countdown and event side
    /// effects.
    /// </summary>
    [SerializeField] PlayerStatus _playerOne;

    /// <summary>
    /// Awake points both players' copies at the same shared WhenWaiting and WhenPlaying events, so
    /// which client fires them is decided by the IsMaster checks in the setters.
    /// </summary>
    struct Events
    {
        public UnityEvent WhenWaiting;
        public UnityEvent WhenPlaying;
    }

    Events _playerOneEvents;
    /// <summary>
    /// Every assignment runs its case, even when the value is unchanged. Waiting stops this
    /// player's countdown and hides the border. Playing shows the border, resizes both panels and
    /// starts a fresh countdown.
    /// </summary>
    PlayerStatus PlayerOne
    {
        get => _playerOne;
        set
        {
            _playerOne = value;
            switch (value)
            {
                default: break;

                case PlayerStatus.Waiting:
                    // The handle is null after WhenTurnSkippedRPC, so a countdown that already ran
                    // out is not stopped a second time.
                    if (countdown_P1 != null) StopCoroutine(countdown_P1);
                    border_P1.gameObject.SetActive(false);
                    // The master client is Player One, so only it raises the local waiting event
                    // for this player.
                    if (IsMaster) _playerOneEvents.WhenWaiting?.Invoke();
                    break;

                case PlayerStatus.Playing:
                    border_P1.gameObject.SetActive(true);
                    // The active player's panel grows to full size and the other shrinks to 0.725,
                    // both over 0.325 seconds.
                    UI_P1.LeanScale(Vector3.one, 0.325f).setEase(LeanTweenType.easeInOutBack);
                    UI_P2.LeanScale(Vector3.one * 0.725f, 0.325f).setEase(LeanTweenType.easeInOutBack);
                    // The handle is kept so the Waiting case can stop this countdown.
                    countdown_P1 = StartCoroutine(BeginTimer(border_P1));

                    if (IsMaster)
                    {
                        _playerOneEvents.WhenPlaying?.Invoke();
                        UIAssets.UI.WriteMessage("Your Turn");
                        Vibrate();
                    }
                    else
                    {
                        UIAssets.UI.WriteMessage("Opponent's Turn");
                    }
                    break;
            }
        }
    }
    [SerializeField] PlayerStatus _playerTwo;

    Events _playerTwoEvents;
    /// <summary>
    /// Mirrors PlayerOne for the non-master client, which is Player Two, so each IsMaster check is
    /// inverted.
    /// </summary>
    PlayerStatus PlayerTwo
    {
        get => _playerTwo;
        set
        {
            _playerTwo = value;
            switch (value)
            {
                default: break;

                case PlayerStatus.Waiting:
                    if (countdown_P2 != null) StopCoroutine(countdown_P2);
                    border_P2.gameObject.SetActive(false);
                    if (!IsMaster) _playerTwoEvents.WhenWaiting?.Invoke();
                    break;

                case PlayerStatus.Playing:
                    border_P2.gameObject.SetActive(true);
                    UI_P1.LeanScale(Vector3.one * 0.725f, 0.325f).setEase(LeanTweenType.easeInOutBack);
                    UI_P2.LeanScale(Vector3.one, 0.325f).setEase(LeanTweenType.easeInOutBack);
                    countdown_P2 = StartCoroutine(BeginTimer(border_P2));

                    if (!IsMaster)
                    {
                        _playerTwoEvents.WhenPlaying?.Invoke();
                        UIAssets.UI.WriteMessage("Your Turn");
                        Vibrate();
                    }
                    else
                    {
                        UIAssets.UI.WriteMessage("Opponent's Turn");
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// TBD means undecided. It is set by a disqualification or a negative distance, or by comparing
    /// scores in CalculateWinner_Challenge, and RoundsOccured_Loop reads it to choose who throws
    /// first.
    /// </summary>
    [SerializeField] Contestant challengeWinner;
    /// <summary>
    /// Once this is no longer TBD, OnPlayerLeftRoom ignores departures.
    /// </summary>
    [SerializeField] Contestant gameWinner;

    [SerializeField] Settings GetSettings;
    public UnityEvent OnChallengeStart;
    public UnityEvent
                    WhenWaiting,
                    WhenPlaying,
                    WhenTurnSkipped,
                    OnChallengeEnd;
    public UnityEvent OnLoopStart, OnTargetAssignment, OnTargetPractice, OnTargetHit, OnLoopEnd;

    /// <summary>
    /// IsThisPlayerReady is flipped by the SetReady RPC, and Start waits on it before doing
    /// anything networked.
    /// </summary>
    [SerializeField] bool IsThisPlayerReady, IsChallenging;
    [SerializeField] Camera cam;

    [SerializeField] Transform boundary_Challenge, marblesTransform;
    [SerializeField] Transform spawnPoint_Challenge, spawnPoint_Loop, loop_Target;

    [SerializeField] GameObject distanceText, arrowIndicator;
    [SerializeField] TextMeshProUGUI gameMessenger;
    [SerializeField] GameObject bettingPopup;
    GameObject messageObject;

    /// <summary>
    /// Holds the two challenge marbles at first; UpdateLatestFlock later replaces it with the
    /// current flock's list.
    /// </summary>
    [SerializeField] List<Marble> everyMarbleInField;

    // SETTINGS:
    [SerializeField] float delayBeforeStart, singleTurnDuration, intervalBetweenEachTurn;

    /// <summary>
    /// Hold throw distances during the challenge, then pocketed-marble counts once SetupPhase_Loop
    /// resets them to zero.
    /// </summary>
    [SerializeField] float score_P1, score_P2;

    // VARIABLES:
    [SerializeField] Marble marbleInView;
    [SerializeField] int _turnsLeft, _roundsOccured;
    /// <summary>
    /// Used both as the mouse button index and as the index into Input.touches.
    /// </summary>
    [SerializeField] int buttonIndex;

    [SerializeField] bool IsAssigning;

    [SerializeField] Round roundStatus;
    /// <summary>
    /// The declaration order matters, because RoundStatusInt maps the round counter onto these
    /// values modulo 3.
    /// </summary>
    enum Round : int { FlockThrow, TargetAssignment, TargetPractice }

    Coroutine countdown_P1, countdown_P2;

    [SerializeField] int currentFlockSize;
    [SerializeField] Flock previousFlock;
    [SerializeField] Marble practiceMarble;

    [SerializeField] LayerMask marbleMask;
    /// <summary>
    /// The player who threw the current flock, set on FlockThrow rounds. CountScore credits this
    /// player and OnHit makes them the game winner.
    /// </summary>
    [SerializeField] Contestant marblesOwner;

    [SerializeField] Material[] validMarbleSkins;
    /// <summary>
    /// Set on every client when a challenge marble launches, so DrawDistance_Challenge knows whose
    /// throw came to rest.
    /// </summary>
    Marble lastMarble;

    // GUI Elements: --------
    [SerializeField] Image border_P1, border_P2;
    [SerializeField] Transform UI_P1, UI_P2;

    [SerializeField] Color color_P1, color_P2;

    [SerializeField] Image avatar_P1, avatar_P2;
    [SerializeField] Sprite[] availableAvatars;

    [SerializeField] TMP_Text scoreCount_P1;
    [SerializeField] TMP_Text scoreCount_P2;

    [SerializeField] GameObject statusDisconnected;

    /// <summary>
    /// For a positive value, the marble at index value - 1 becomes active and the turn goes by
    /// parity. With 2 turns left, index 1 goes to Player One and is tagged Player1; with 1 left,
    /// index 0 goes to Player Two. The list needs at least value entries.
    /// </summary>
    public int TurnsLeft_Challenge {
        get => _turnsLeft;
        set
        {
            _turnsLeft = value;
            if (value > 0)
            {
                marbleInView = everyMarbleInField[value - 1];
                marbleInView.Enable = true;
                marbleInView.gameObject.SetActive(true);

                if (value % 2 == 0) 
                {
                    SetPlayersStatus(1, 0);
                    marbleInView.tag = "Player1";
                }
                else
                {
                    SetPlayersStatus(0, 1);
                    marbleInView.tag = "Player2";
                }
                return;
            }

            // ************** Once Challenge Phase Ends *******************:
            StopAllCoroutines();
            // Both players wait while the end of the challenge is delayed by half the turn
            // interval.
            SetPlayersStatus(0, 0);
            Invoke(nameof(OnEnd_Challenge), intervalBetweenEachTurn / 2f);
        }
    }

    /// <summary>
    /// The setter stops every coroutine on this object, which ends any running countdown. It then
    /// sets the round type from the counter and picks the thrower by the parity of the counter and
    /// by challengeWinner.
    /// </summary>
    int RoundsOccured_Loop
    {
        get => _roundsOccured;
        set
        {
            _roundsOccured = value;
            StopAllCoroutines();
            RoundStatusInt = _roundsOccured;
            // The player who won the challenge throws on even round counts, as in the local and BOT
            // games. A challengeWinner of One therefore hands round 0 to Player One.
            bool youLost = challengeWinner == Contestant.One;

            // With challengeWinner One: round 0 gives SetPlayersStatus(1, 0) and round 1 gives (0,
            // 1). With Two, both cases swap.
            if (value % 2 == 0)
            {
                if (youLost) SetPlayersStatus(1, 0);
                else SetPlayersStatus(0, 1);
            }
            else
            {
                if (youLost) SetPlayersStatus(0, 1);
                else SetPlayersStatus(1, 0);
            }
        }
    }

    int RoundStatusInt 
    {
        get => (int)roundStatus;
        set
        {
            // Mathf.Repeat wraps the counter, so 3 maps back to FlockThrow and 4 to
            // TargetAssignment.
            roundStatus = (Round)Mathf.Repeat(value, 3);

            switch (roundStatus)
            {
                default: break;

                case Round.FlockThrow:

                // The master removes the old networked flock. Every client drops its reference,
                // and the new flock reaches all clients through the UpdateLatestFlock RPC that
                // MakeFlock sends.
                if (IsMaster && previousFlock) PhotonNetwork.Destroy(previousFlock.gameObject);
                previousFlock = null;

                if (IsMaster) MakeFlock(currentFlockSize);
                if (practiceMarble.gameObject.activeSelf) practiceMarble.SetMarbleActive(false);
                if (arrowIndicator.activeSelf) arrowIndicator.SetActive(false);

                break;


                case Round.TargetAssignment:;

                // Sorting uses whatever ordering Marble defines, and the placement below depends
                // on that order.
                everyMarbleInField.Sort();
                // The division is integer division, done before rounding, so a count of 5 gives 2
                // and a count of 4 also gives 2.
                int mid = Mathf.RoundToInt(everyMarbleInField.Count / 2);
                // The target takes the middle marble's x, keeps its own y, and sits 3 units past
                // the last sorted marble's z.
                loop_Target.position = 
                    new Vector3(everyMarbleInField[mid].transform.position.x,
                                loop_Target.position.y,
                                everyMarbleInField[everyMarbleInField.Count - 1].transform.position.z + 3f);

                OnTargetAssignment.Invoke();
                break;

                case Round.TargetPractice:

                // Resets the practice marble at the loop spawn point as a trigger with no gravity,
                // ready for a fresh practice throw.
                practiceMarble.gameObject.SetActive(true);
                practiceMarble.Enable = practiceMarble.LastReset = true;

                practiceMarble.self.Collider.isTrigger = true;
                practiceMarble.self.Rigidbody.useGravity = false;

                practiceMarble.transform.position = spawnPoint_Loop.position;

                OnTargetPractice.Invoke();
                break;

            }
        }
    }

    /// <summary>
    /// A value of zero or below ends the game with TBD, which DisplayGameWinner resolves by
    /// comparing scores. SetupPhase_Loop writes the field directly to avoid this check.
    /// </summary>
    public int CurrentFlockSize
    {
        get => currentFlockSize;
        set
        {
            currentFlockSize = value;

            if (currentFlockSize <= 0)
            {
                StartCoroutine(SetWinner(Contestant.TBD));
                return;
            }
        }
    }

    bool IsMaster => PhotonNetwork.IsMasterClient;

    // ------


    void Awake()
    {
        Instance = this;

        // Both per-player structs share the public events, so listeners only need to subscribe
        // once.
        _playerOneEvents.WhenWaiting = _playerTwoEvents.WhenWaiting = WhenWaiting;
        _playerOneEvents.WhenPlaying = _playerTwoEvents.WhenPlaying = WhenPlaying;

        // Photon sends 37 network updates per second.
        PhotonNetwork.SendRate = 37;
    }

    public override void OnEnable()
    {
        base.OnEnable();
        SceneManager.sceneLoaded += OnSceneLoad;
        // During the challenge a skip also advances the turn. SetupPhase_Loop removes this
        // listener, and OnDisable clears all of them.
        WhenTurnSkipped.AddListener(OnTurnExecute);
    }

    IEnumerator Start()
    {
        messageObject = gameMessenger.transform.parent.gameObject;
        PhotonNetwork.AutomaticallySyncScene = false;

        // The master waits here until the second client loads the scene and sends SetReady.
        yield return new WaitUntil(() => IsThisPlayerReady);

        if (IsMaster)
        {
            // The master draws both avatar indices and broadcasts them, so all clients show the
            // same pictures. The indices are cast to byte for the RPC.
            base.photonView.RPC(nameof(SyncAvatars), RpcTarget.All, (byte)Random.Range(0, availableAvatars.Length),
                                                                            (byte)Random.Range(0, availableAvatars.Length));
        }

        // SET UP CHALLENGE PHASE:   
        IsChallenging = true;
        // Added on top of the OnTurnExecute listener, so a challenge timeout both disqualifies the
        // current player and triggers the turn logic.
        WhenTurnSkipped.AddListener(OnTurnSkip_Challenge);

        OnChallengeStart.Invoke();
        yield return new WaitForSecondsRealtime(delayBeforeStart);

        if (IsMaster)
        {
            // Spawns one networked marble per player and sends each one the container's view ID on
            // every client.
            for (byte index = 0; index < 2; index++)
            {
                PhotonNetwork
                .Instantiate("Default", spawnPoint_Challenge.position, spawnPoint_Challenge.rotation)
                .GetComponent<Marble>()
                .photonView.RPC(nameof(Marble.SetupMarble), RpcTarget.All, marblesTransform.GetComponent<PhotonView>().ViewID);
            }

            // Trigger Marble events identically across multiple clients.
            base.photonView.RPC(nameof(UpdateMarbleList), RpcTarget.All);
            // These RPCs are sent after UpdateMarbleList because both of them read the list it
            // fills.
            base.photonView.RPC(nameof(BindOnActions_Challenge), RpcTarget.All);
            base.photonView.RPC(nameof(SetTurns_Challenge), RpcTarget.All);
        }
    }

    public override void OnDisable()
    {
        base.OnDisable();
        SceneManager.sceneLoaded -= OnSceneLoad;
        WhenTurnSkipped.RemoveAllListeners();
    }

    void Update()
    {
        // BUG OBSERVED ON ANDROID: Will slow down when 2+ fingers come into contact.
        if (Input.touchCount > 0) buttonIndex = Input.touchCount - 1;
        else if (buttonIndex != 0) buttonIndex = 0;

        // Only polls while the assigning player is allowed to pick a target.
        if (IsAssigning && Input.GetMouseButton(buttonIndex))
        {
            // Casts from the last touch, or from the mouse when there is no touch, against
            // marbleMask up to the far clip plane, and accepts only colliders that carry a Marble.
            if (Physics.Raycast(cam.ScreenPointToRay(Input.touchCount > 0 ?

                        Input.touches[buttonIndex].position : Input.mousePosition), out var info,

                        cam.farClipPlane, marbleMask) && info.collider.GetComponent<Marble>())
            {
                // The pick is broadcast by view ID so every client marks the same marble. Clearing
                // IsAssigning locally stops repeat RPCs while the input is still held.
                base.photonView.RPC(nameof(SetTarget), RpcTarget.All,
                                info.collider.GetComponent<PhotonView>().ViewID);
                IsAssigning = false;
            }
        }
    }

    public void Vibrate()
    {
        if (GetSettings.Vibration)
        {
            Handheld.Vibrate();
        }
    }

    void OnSceneLoad(Scene scene, LoadSceneMode mode)
    {
        if (IsMaster)
        {
            // Nicknames record which contestant each client is, and OnPlayerLeftRoom uses them to
            // name the remaining winner.
            PhotonNetwork.MasterClient.NickName = Contestant.One.ToString();
        }
        else
        {
            PhotonNetwork.LocalPlayer.NickName = Contestant.Two.ToString();
            // Releases the wait in Start on the master.
            base.photonView.RPC(nameof(SetReady), RpcTarget.All);
        }
    }

    /// <summary>
    /// Empties the border fill from 1 to 0 over singleTurnDuration in unscaled time. With a
    /// duration of 10, the fill is 0.75 after 2.5 seconds.
    /// </summary>
    IEnumerator BeginTimer(Image timer)
    {
        float _timer = 0;

        while (_timer < singleTurnDuration)
        {
            _timer += Time.unscaledDeltaTime;
            timer.fillAmount = 1 - (_timer / singleTurnDuration);
            yield return null;
        }

        // Only the master reports the timeout, so the skip runs once on every client instead of
        // once per client.
        if (IsMaster)
            base.photonView.RPC(nameof(WhenTurnSkippedRPC), RpcTarget.All);
    }

    // Always given to Master (CLIENT) to control turns.
    void OnTurnExecute() 
    {
        // Runs on every client, so each one stops its own countdown; only the master schedules the
        // next turn, with the full interval and a step of 1.
        StopAllCoroutines();
        if (IsMaster) StartCoroutine(TurnExecuteRoutine(intervalBetweenEachTurn, 1));
    }

    /// <summary>
    /// Used by SetTarget with a short delay and by the flock skip with a step of 3.
    /// </summary>
    void OnTurnExecute(float time, int inc) // Will pass a shorter delay value.
    {
        StopAllCoroutines();
        if (IsMaster) StartCoroutine(TurnExecuteRoutine(time, inc));
    }

    IEnumerator TurnExecuteRoutine(float time, int increment_value) // Server-side coroutine for syncronised actions across PhotonView ID.
    {
        // Both players wait during the delay, so neither can act between turns.
        base.photonView.RPC(nameof(SetPlayersStatus), RpcTarget.All, 0, 0);

        yield return new WaitForSecondsRealtime(time);

        if (IsChallenging)
        {
            base.photonView.RPC(nameof(DecrementTurns_Challenge), RpcTarget.All);
        }
        else // Loop Phase:
        {
            // A step of 3 from a FlockThrow round lands on FlockThrow again with the other parity,
            // so the other player throws next. For example, the counter goes from 0 to 3.
            base.photonView.RPC(nameof(IncrementTurns_Loop), RpcTarget.All, increment_value);
        }
    }

    public void DisplayGameWinner(Contestant winner)
    {
        // Unresolved winners go by score, and a tie goes to Player Two.
        if (winner == Contestant.TBD) 
            winner = score_P1 > score_P2 ?
            Contestant.One : Contestant.Two;
        // Recorded first, so a later disconnect cannot override the result.
        gameWinner = winner;

        UIAssets.UI.Board.SetActive(true);

        if (winner == Contestant.One)
        {
            UIAssets.UI.NameWinner.text = "Player One";
            UIAssets.UI.NameLoser.text = "Player Two";

            UIAssets.UI.AvatarWinner.sprite = avatar_P1.sprite;
            UIAssets.UI.AvatarLoser.sprite = avatar_P2.sprite;
            return;
        }

        if (winner == Contestant.Two)
        {
            UIAssets.UI.NameWinner.text = "Player Two";
            UIAssets.UI.NameLoser.text = "Player One";

            UIAssets.UI.AvatarWinner.sprite = avatar_P2.sprite;
            UIAssets.UI.AvatarLoser.sprite = avatar_P1.sprite;
        }
    }

    // UI Actions:
    public void ChangeGamePhase(int selectedSize)
    {
        // Only the two networked modes broadcast the loop setup. The size is cast to byte, so it
        // must fit in 0 to 255.
        switch (GameManager.Mode)
        {
            default: break;

            case GameMode.PlayingOnline:
            case GameMode.PlayingWithFriends:;

            base.photonView.RPC(nameof(SetupPhase_Loop), RpcTarget.All, (byte)selectedSize);
            break;
        }
    }

    // =========================================== Photon RPCs ===================================================
    #region Photon RPCs

    // Records the status of both players.
    [PunRPC]
    void SetPlayersStatus(int value_p1, int value_p2) 
    {
        // Setting both players in one RPC keeps every client's turn UI and countdowns in step.
        PlayerOne = (PlayerStatus)value_p1;
        PlayerTwo = (PlayerStatus)value_p2;
    }

    // Identifies the headless player as ready.
    [PunRPC]
    void SetReady()
    {
        IsThisPlayerReady = true;
    }

    [PunRPC]
    void UpdateMarbleList()
    {
        // Includes inactive children. The hierarchy order decides which marble each challenge turn
        // uses.
        everyMarbleInField.Clear();
        
        foreach(Marble marble in marblesTransform.GetComponentsInChildren<Marble>(true))
        {
            everyMarbleInField.Add(marble);
        }
    }

    [PunRPC]
    void SyncAvatars(byte value_P1, byte value_P2)
    {
        avatar_P1.sprite = availableAvatars[value_P1];
        avatar_P2.sprite = availableAvatars[value_P2];
    }

    [PunRPC]
    void WhenTurnSkippedRPC()
    {
        // Clears the handles so a later Waiting transition does not stop a coroutine that has
        // already finished; this comes before the skip, so a countdown that its listeners start
        // keeps its handle.
        countdown_P2 = countdown_P1 = null;
        WhenTurnSkipped.Invoke();
    }

    #endregion


    // =========================================== Challenge Phase ===================================================
    #region Challenge

    void DrawDistance_Challenge(Vector3 position)
    {
        // Distance is measured along z past the boundary, and a marble that stops short gives a
        // negative value. With the boundary at z 10 and a rest at 12.5, the label reads 2.50.
        float distance = position.z - boundary_Challenge.position.z;

        // The label is parented to the marble that just came to rest.
        var _distanceText = Instantiate(distanceText, position, Quaternion.identity, lastMarble.transform)
                                                    .GetComponentInChildren<TMP_Text>(includeInactive: true);

        _distanceText.text = string.Format("{0:0.00}", distance);
        bool isContestantOne = lastMarble.CompareTag("Player1");

        if (isContestantOne)
        {
            _distanceText.color = color_P1;
            score_P1 = distance;
        }
        else
        {
            _distanceText.color = color_P2;
            score_P2 = distance;

        }

        // Prevent Ls:
        if (distance < 0)
        {
            // A throw that stops short gives the challenge to the opponent and ends the challenge
            // at once.
            challengeWinner = isContestantOne ? Contestant.Two : Contestant.One;
            StopAllCoroutines();
            TurnsLeft_Challenge = 0;
        }
    }

    void OnTurnSkip_Challenge() // Disqualification hander.
    { // DQ's the player whom's turn it currently.
        // An even count of turns left is Player One's turn, so a timeout then awards Player Two.
        // For example, with 2 left, Player One timed out and Two wins.
        challengeWinner = TurnsLeft_Challenge % 2 == 0 ? Contestant.Two : Contestant.One;
        TurnsLeft_Challenge = 0;
    }

    public void CalculateWinner_Challenge() // UI component.
    {
        if (challengeWinner == Contestant.TBD)
        {
            // The shorter distance wins. With Player One at 3.2 and Player Two at 4.1, One wins; a
            // tie goes to Two.
            challengeWinner = score_P1 < score_P2 ? Contestant.One : Contestant.Two;
        }

        UIAssets.UI.WriteMessage($"Player {challengeWinner.ToString()} Wins Challenge");
    }

    void OnEnd_Challenge()
    {
        OnChallengeEnd.Invoke();

        // Only the winner's client sees the popup, and the master client is Player One.
        if (challengeWinner == Contestant.One) bettingPopup.SetActive(IsMaster);
        else if (challengeWinner == Contestant.Two) bettingPopup.SetActive(!IsMaster);
    }

    #endregion

    // =========================================== Photon RPCs ===================================================
    #region Photon RPCs Scoped to Challenge

    [PunRPC]
    void BindOnActions_Challenge()
    {
        foreach (Marble marble in everyMarbleInField)
        {
            // Bound on every client, so each client draws the distance and records the last marble
            // itself.
            marble.OnRest += DrawDistance_Challenge;
            marble.OnLaunch += OnTurnExecute;
            marble.OnLaunch += delegate { lastMarble = marble; };
        }
    }

    [PunRPC]
    void DecrementTurns_Challenge()
    {
        TurnsLeft_Challenge--;
    }

    [PunRPC]
    void SetTurns_Challenge()
    {
        // One marble per player, and Player One throws first because 2 is even.
        TurnsLeft_Challenge = 2;
    }

    #endregion

    // =========================================== Game Loop Phase ===================================================
    #region The game loop
    [PunRPC]
    void SetupPhase_Loop(byte flockSize)
    {
        IsChallenging = false;
        // Swaps the challenge skip handlers for the loop handler, which advances turns itself.
        WhenTurnSkipped.RemoveListener(OnTurnSkip_Challenge);
        WhenTurnSkipped.RemoveListener(OnTurnExecute);

        WhenTurnSkipped.AddListener(OnTurnSkip_Loop);
        // The field is written directly because the setter would end the game on zero.
        currentFlockSize = flockSize;

        score_P1 = score_P2 = 0;

        // Only the master destroys the networked challenge marbles; every client clears its local
        // references.
        if (IsMaster) foreach (var item in everyMarbleInField) PhotonNetwork.Destroy(item.gameObject);
        everyMarbleInField.Clear();
        marbleInView = null;

        OnLoopStart.Invoke();

        // The loop start runs only on the master, which then drives every client through RPCs.
        if (IsMaster) StartCoroutine(Start_Loop);
    }

    /// <summary>
    /// The setter first hands the turn to the next player. On FlockThrow rounds, whoever is now
    /// playing becomes the flock's owner for the scoring in later rounds.
    /// </summary>
    [PunRPC]
    void IncrementTurns_Loop(int value) { RoundsOccured_Loop += value; if(roundStatus == Round.FlockThrow) marblesOwner = PlayerOne == PlayerStatus.Playing ? Contestant.One : Contestant.Two; }


    [PunRPC]
    void UpdateLatestFlock(int flockID)
    {
        // Adopts the flock's own marble list and advances the turn when the flock is launched.
        previousFlock = PhotonView.Find(flockID).GetComponent<Flock>();
        everyMarbleInField = previousFlock.GetFlock;
        previousFlock.OnLaunch += OnTurnExecute;
    }

    [PunRPC]
    void SetPracticeMarble(int practiceID, int skin) // Sync.
    {
        // Each client resolves the same networked marble. Rigidbody view sync is turned off, so
        // each client simulates the practice throw locally.
        practiceMarble = PhotonView.Find(practiceID).GetComponent<Marble>();
        practiceMarble.Enable = true;
        practiceMarble.allowCollisionCode = false;
        practiceMarble.MarkAsPractice = true;

        practiceMarble.RigidbodyView.enabled =
        practiceMarble.RigidbodyView.m_SynchronizeVelocity =
        practiceMarble.RigidbodyView.m_TeleportEnabled = false;

        // Launching blocks both players until a miss or a hit settles the turn.
        practiceMarble.OnLaunch += delegate { SetPlayersStatus(0, 0); };

        // Runs on every client, but only the master's OnTurnExecute schedules the next turn.
        practiceMarble.OnTargetMiss += delegate { UIAssets.UI.WriteMessage("Missed!"); OnTurnExecute(); };
        practiceMarble.OnTargetHit += delegate { base.photonView.RPC(nameof(OnHit), RpcTarget.All); };

        practiceMarble.Skin = validMarbleSkins[skin];
        // Stays hidden until the TargetPractice round activates it.
        practiceMarble.gameObject.SetActive(false);
    }

    [PunRPC]
    void SetTarget(int marbleViewID)
    {
        // Frozen in place and tagged Target. The arrow marks it, and the turn advances after an
        // eighth of the normal interval.
        var marble = PhotonView.Find(marbleViewID).GetComponent<Marble>();
        marble.tag = "Target";

        var marbleRb = marble.self.Rigidbody;
        marbleRb.constraints = RigidbodyConstraints.FreezeAll;

        IsAssigning = false;
        arrowIndicator.SetActive(true);
        arrowIndicator.transform.SetPositionAndRotation(marble.transform.position, Quaternion.Euler(Vector3.zero));
        OnTurnExecute(intervalBetweenEachTurn / 8f, 1);
    }

    /// <summary>
    /// A getter iterator, so each access creates a new, unstarted coroutine. It sends
    /// IncrementTurns_Loop(0) after the delay, which runs the round setter and starts the first
    /// FlockThrow.
    /// </summary>
    IEnumerator Start_Loop
    {
        get
        {
            UIAssets.UI.WriteMessage($"Size Selected: {currentFlockSize}");

            yield return null;
            if (IsMaster)
            {
                // Spawns the shared practice marble and gives it a random skin index on all
                // clients.
                GameObject practice = PhotonNetwork.Instantiate("Default", spawnPoint_Loop.position, spawnPoint_Loop.rotation);
                base.photonView.RPC(nameof(SetPracticeMarble), RpcTarget.All, 
                                    practice.GetComponent<PhotonView>().ViewID, 
                                    Random.Range(0, validMarbleSkins.Length));
            }

            yield return new WaitForSecondsRealtime(delayBeforeStart / 1.25f);
            base.photonView.RPC(nameof(IncrementTurns_Loop), RpcTarget.All, 0);
        }
    }

    public void MakeFlock(int size)
    {
        // Spawned lying flat (90 degrees on x) and facing the loop spawn point's yaw. The flock is
        // then given the container's view ID and the size, and all clients adopt it through
        // UpdateLatestFlock.
        var flockObject = PhotonNetwork.Instantiate("Flock", spawnPoint_Loop.position, Quaternion.Euler(90, spawnPoint_Loop.eulerAngles.y, 0));
        var flock = flockObject.GetComponent<Flock>();
        var photonFlock = flockObject.GetComponent<PhotonView>();

        photonFlock.RPC(nameof(flock.SetFlock), RpcTarget.All, marblesTransform.GetComponent<PhotonView>().ViewID, size);
        base.photonView.RPC(nameof(UpdateLatestFlock), RpcTarget.All, photonFlock.ViewID);
    }

    /// <summary>
    /// Handles a timeout according to the round.
    /// </summary>
    void OnTurnSkip_Loop() // Disqualification handler.
    {
        switch (RoundStatusInt)
        {
            default: break;

            case 0: // First round || Group marbles into flock and lauch:

            // A timed-out flock throw discards the flock and passes the next throw to the other
            // player.
            if (IsMaster) PhotonNetwork.Destroy(previousFlock.gameObject);
            OnTurnExecute(intervalBetweenEachTurn, 3);
            break;


            case 1: // Assign target piece:
            // If nobody picked a target in time, the master assigns the first Marble under the
            // container.
            if (IsMaster)
            {
                base.photonView.RPC(nameof(SetTarget), RpcTarget.All,
                                    marblesTransform.GetComponentInChildren<Marble>().photonView.ViewID);
            }
            break;

            case 2: // Practice phase:
            // Spared target piece && Return to throw phase.

            practiceMarble.SetMarbleActive(false);
            // A timed-out practice turn goes back to a new FlockThrow round, for example from 2 to
            // 3.
            UIAssets.UI.WriteMessage("Target Spared!");
            OnTurnExecute();
            break;
        }
    }

    // '(( Practice Phase ))':

    [PunRPC]
    public void CountScore()
    {
        // Credits the flock's owner with one point and plays a pop on the counter that grows from
        // half size to full over 0.37 seconds.
        if(marblesOwner == Contestant.One)
        {
            score_P1 ++;
            scoreCount_P1.text = $"x {score_P1}";
            var parent = scoreCount_P1.transform.parent;
            parent.localScale = Vector3.one * 0.5f;

            parent.LeanScale(Vector3.one, 0.37f).setEase(LeanTweenType.easeInOutBack);
        }
        else if(marblesOwner == Contestant.Two)
        {
            score_P2 ++;
            scoreCount_P2.text = $"{score_P2} x";

            var parent = scoreCount_P2.transform.parent;
            parent.localScale = Vector3.one * 0.5f;
            parent.LeanScale(Vector3.one, 0.37f).setEase(LeanTweenType.easeInOutBack);
        }

        // Each pocketed marble costs a flock marble, after its point is counted. Reaching zero
        // ends the game through the CurrentFlockSize setter.
        CurrentFlockSize--;
    }

    [PunRPC]
    void OnHit()
    {
        Vibrate();
        // A hit wins the whole game for the flock's owner.
        StartCoroutine(SetWinner(marblesOwner));
    }

    IEnumerator SetWinner(Contestant winner)
    {
        SetPlayersStatus(0, 0);

        // An empty flock ends at once. A hit first plays the hit event and waits half a turn
        // interval.
        if (CurrentFlockSize == 0) UIAssets.UI.WriteMessage("All Marbles Were Pocketed");
        else
        {
            OnTargetHit.Invoke();
            UIAssets.UI.WriteMessage("It's a HIT!");
            yield return new WaitForSecondsRealtime(intervalBetweenEachTurn / 2);
        }

        OnLoopEnd.Invoke();
        DisplayGameWinner(winner);
    }

    public void Control(bool value)
    {
        // During the challenge this toggles the active marble, and the round switch below still
        // runs on the current roundStatus.
        if (IsChallenging) marbleInView.Enable = value;

        switch (roundStatus)
        {
            // Toggles whichever input the current round uses: the flock, the practice marble or
            // target picking.
            case Round.FlockThrow: StartCoroutine(FlockEnability(value)); break;
            case Round.TargetPractice: practiceMarble.Enable = value; break;
            case Round.TargetAssignment: IsAssigning = value; break;
        }
    }

    IEnumerator FlockEnability(bool value)
    {
        // Waits because the flock only arrives by RPC after the round has started.
        yield return new WaitWhile(() => previousFlock == null);
        previousFlock.Enable = value;
    }

    #endregion

    // ============================================= Overriding Callbacks =============================================

    public override void OnPlayerLeftRoom(Player otherPlayer)
    {
        // A game that has already been decided ignores departures; otherwise the remaining player
        // is shown as the winner.
        if (gameWinner != Contestant.TBD) return;

        if (otherPlayer.NickName == Contestant.One.ToString()) DisplayGameWinner(Contestant.Two);
        else if (otherPlayer.NickName == Contestant.Two.ToString()) DisplayGameWinner(Contestant.One);

        statusDisconnected.SetActive(true);
    }

}
