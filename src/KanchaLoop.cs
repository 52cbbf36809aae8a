/*
 * Runs the round cycle of a two-player marble game after the opening challenge, where each Round
 * value maps, modulo 3, to a flock throw, a target assignment or a target practice phase. Setting
 * Round hands the Playing status to one player, chosen by parity and by who won the challenge,
 * then sets SessionStatusInt, whose setter builds that phase's objects. Turn endings (a flock
 * launch, a chosen target, a missed shot or a skipped turn) go through the turn-execution
 * coroutines, which record who just played, wait and advance Round. Pocketed marbles are credited
 * to that recorded player, and OnEnd fires once none are left or the target is hit.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using TMPro;
public class KanchaLoop : MonoBehaviour
{
    private static KanchaLoop instance;
    /// <summary>
    /// Flock size for the first round only; SetRoundLength can change it in local play, and the
    /// change takes effect if made before Start sets Round to 0 after firstDelay.
    /// </summary>
    [SerializeField] int roundOf = 4;
    /// <summary>
    /// Player who was Playing when the current flock was thrown; a target hit makes this player the
    /// winner.
    /// </summary>
    public GameplayManager.Player marblesOwner;
    /// <summary>
    /// Player who was Playing when the last turn ended, captured before statuses are cleared;
    /// OnPocket credits marbles to this player.
    /// </summary>
    public GameplayManager.Player previousTurnOwner;
    /// <summary>
    /// SetResults treats TBD here as "no target hit" and falls back to comparing marble counts.
    /// </summary>
    public GameplayManager.Player GameWinner;

    [SerializeField] RoundStatus sessionStatus;

    public static KanchaLoop Instance
    {
        get { return instance; }
        private set { instance = value; }
    }
    GameplayManager GM => GameplayManager.Instance;

    public int SessionStatusInt
    {
        get => (int)sessionStatus;
        set
        {
            // Mathf.Repeat wraps any round count into a phase: rounds 0, 3 and 6 throw a flock,
            // rounds 1, 4 and 7 assign a target, and rounds 2, 5 and 8 shoot at it.
            sessionStatus = (RoundStatus)Mathf.Repeat(value, 3);

            switch (sessionStatus)
            {
                default: break;
                case RoundStatus.FlockThrow:

                    // Round's setter updates player statuses before calling this, so the player
                    // now Playing owns this flock.
                    marblesOwner = GM.P1 == PlayerStatus.Playing ? GameplayManager.Player.One : GameplayManager.Player.Two;

                    // Clears the previous cycle's practice marble and flock before a new flock is
                    // made.
                    if (marbleOnTargetPractice) Destroy(marbleOnTargetPractice.gameObject);
                    if (latestFlock) Destroy(latestFlock.gameObject);

                    // The arrow may still be parented to last cycle's target; detaching it keeps
                    // it from following that marble or being deactivated along with it.
                    if (arrow && arrow.activeSelf)
                    {
                        arrow.SetActive(false);
                        arrow.transform.SetParent(null);
                    }

                    // Only the first round uses roundOf; later flocks reuse the count of unclaimed
                    // marbles, so 4 marbles with one pocketed gives a new flock of 3.
                    if (Round == 0) disownedMarbles = MakeFlock(roundOf, OnTurnExecute);
                    else
                    {
                        int directive = disownedMarbles.Count;

                        // The old unclaimed marbles are hidden rather than destroyed, and the
                        // fresh flock takes their place in the list.
                        foreach (Marble mb in disownedMarbles)
                        {
                            mb.gameObject.SetActive(false);
                            mb.gameObject.hideFlags = HideFlags.HideAndDontSave;
                        }

                        disownedMarbles = MakeFlock(directive, OnTurnExecute);
                    }
                    break;

                case RoundStatus.TargetAssignment:
                    // Lets Update accept one tap on a marble as the target.
                    isAssigning = true;
                    latestFlock.Enable = false;
                    // Places the target transform at the x of the middle sorted marble and 3 units
                    // beyond the last one in z; with 5 marbles the index is 5 / 2 = 2. With no
                    // marbles left, the target keeps its old position.
                    if (disownedMarbles.Count > 0)
                    {
                        disownedMarbles.Sort();
                        int index = Mathf.RoundToInt(disownedMarbles.Count / 2);
                        gameplay_Target.position = new Vector3(disownedMarbles[index].transform.position.x, gameplay_Target.position.y, disownedMarbles[disownedMarbles.Count - 1].transform.position.z + 3f);
                    }

                    OnTargetAssignment.Invoke();
                    UIAssets.UI.AppendMessage("\n<size=60>Assign a Target</size>");
                    break;

                case RoundStatus.TargetPractice:
                    isAssigning = false;

                    // make a "Target Practice marble" here
                    marbleOnTargetPractice = GM.InstantiateMarble();

                    // Configures the practice shot; its launch parks both players so no one acts
                    // while it rolls, and its hit and miss events end the session or advance the
                    // cycle.
                    marbleOnTargetPractice.allowCollisionCode = false;
                    marbleOnTargetPractice.MarkAsPractice = true;
                    marbleOnTargetPractice.LastReset = true;

                    marbleOnTargetPractice.OnLaunch += () =>
                    {
                        GM.SetAllPlayersStatus(PlayerStatus.Waiting);
                    };
                    marbleOnTargetPractice.OnTargetHit += OnTargetHit;
                    marbleOnTargetPractice.OnTargetMiss += OnTargetMiss;

                    OnTargetPractice.Invoke();
                    UIAssets.UI.AppendMessage("\n<size=60>Hit the Target</size>");
                    break;
            }
        }
    }

    public int Round
    {
        get => _roundsOccured;
        set
        {
            _roundsOccured = value;

            // True when Player One won the opening challenge; that player plays on even rounds and
            // the other on odd rounds. With One as challenge winner, Round 2 sets One Playing and
            // Round 3 swaps them.
            bool winnerPlayers4_4 = GM.Winner_Challenge == GameplayManager.Player.One;

            if (value % 2 == 0)
            {
                GM.SetPlayerOneStatus(winnerPlayers4_4 ? PlayerStatus.Playing : PlayerStatus.Waiting);
                GM.SetPlayerTwoStatus(winnerPlayers4_4 ? PlayerStatus.Waiting : PlayerStatus.Playing);
            }
            else
            {
                GM.SetPlayerOneStatus(winnerPlayers4_4 ? PlayerStatus.Waiting : PlayerStatus.Playing);
                GM.SetPlayerTwoStatus(winnerPlayers4_4 ? PlayerStatus.Playing : PlayerStatus.Waiting);
            }

            // Statuses must be set first, because the FlockThrow phase reads them to pick
            // marblesOwner.
            SessionStatusInt = _roundsOccured;
        }
    }

    enum RoundStatus
    {
        FlockThrow, TargetAssignment, TargetPractice
    }

    public Flock latestFlock;

    public UnityEvent OnStart, OnEnd;
    public UnityEvent OnTargetAssignment, OnTargetPractice;
    public UnityEvent OnHit;

    [SerializeField] Transform gameplay_Target;
    [SerializeField] GameObject assigner;
    /// <summary>
    /// Instance of the assigner prefab created in Start; it marks the chosen target and is parented
    /// to it.
    /// </summary>
    GameObject arrow;
    [SerializeField] TMP_Text scoreP1, scoreP2;
    [SerializeField] float firstDelay;
    [SerializeField] float delayBetweenEachTurn;
    /// <summary>
    /// Backing value for Round; it only grows, and its remainder modulo 3 gives the phase.
    /// </summary>
    [SerializeField] int _roundsOccured;

    Marble marbleOnTargetPractice;

    /// <summary>
    /// Set when a flock throw is skipped, so the next advance adds 3 instead of 1 and keeps the
    /// throw phase while passing it to the other player.
    /// </summary>
    bool isTurnSkippedWhenOnFlock;
    /// <summary>
    /// Index of the newest touch, used to aim the target raycast on touch screens.
    /// </summary>
    int buttonIndex;

    Camera cam;
    [SerializeField] LayerMask marbleMask;
    bool isAssigning;

    private void Awake()
    {
        Instance = this;
        cam = Camera.main;
    }
    /// <summary>
    /// Runs once: shows the chosen size, prepares the hidden arrow, parks both players for
    /// firstDelay, then subscribes to turn skips and sets Round to 0, which starts the first flock
    /// throw.
    /// </summary>
    private IEnumerator Start()
    {
        UIAssets.UI.WriteMessage("Size Selected: " + roundOf);

        arrow = Instantiate(assigner);
        arrow.SetActive(false);

        OnStart.Invoke();
        GM.SetAllPlayersStatus(PlayerStatus.Waiting);
        yield return new WaitForSeconds(firstDelay);

        GM.OnTurnSkip.AddListener(OnTurnSkipped);
        Round = 0;
    }

    /// <summary>
    /// Marbles from the current flock not yet pocketed; OnPocket shrinks it, and an empty list
    /// means the session is over.
    /// </summary>
    [SerializeField] List<Marble> disownedMarbles;

    /// <summary>
    /// Every fourth frame while a target is being assigned and the arrow is visible, the arrow's
    /// world rotation is reset to zero, undoing rotation inherited from the marble it is parented
    /// to.
    /// </summary>
    private void LateUpdate()
    {
        // Bug fixer algorithm
        if (Time.frameCount % 4 == 0 && SessionStatusInt == 1 && arrow.activeSelf) arrow.transform.eulerAngles = Vector3.zero;
    }

    void OnDisable() => GM.OnTurnSkip.RemoveListener(OnTurnSkipped);

    /// <summary>
    /// On touch screens the newest touch aims the raycast, otherwise the mouse does; the first
    /// marble hit while assigning becomes the target, and clearing isAssigning allows only one
    /// selection per assignment.
    /// </summary>
    void Update()
    {
        if (Input.touchCount > 0)
        {
            buttonIndex = Input.touchCount - 1;
        }
        else if (buttonIndex != 0) buttonIndex = 0;

        if (isAssigning && Input.GetMouseButton(0))
        {
            if (Physics.Raycast(cam.ScreenPointToRay(Input.touchCount > 0 ? (Vector3)Input.touches[buttonIndex].position : Input.mousePosition), out var hit, cam.farClipPlane, marbleMask))
            {
                if (hit.collider.TryGetComponent(out Marble mb))
                {
                    SetUpTarget(mb);
                    isAssigning = false;
                }
            }
        }
    }

    /// <summary>
    /// Removes the pocketed marble from the unclaimed list, pops and updates the score of
    /// previousTurnOwner, and deactivates the marble.
    /// </summary>
    public void OnPocket(Marble context)
    {
        disownedMarbles.Remove(context);

        if (previousTurnOwner == GameplayManager.Player.One)
        {
            Transform t = scoreP1.transform.parent; // get parent transform of emoji image
            t.localScale = Vector3.one * 0.5f;
            t.LeanScale(Vector3.one, 0.37f).setEase(LeanTweenType.easeInOutBack);

            marbles_P1.Add(context); // add marble to P1
            scoreP1.text = "x " + marbles_P1.Count; // set text to show the amount of marbles P1 have
        }
        else
        {
            Transform t = scoreP2.transform.parent; // get parent transform of emoji image
            t.localScale = Vector3.one * 0.5f;
            t.LeanScale(Vector3.one, 0.37f).setEase(LeanTweenType.easeInOutBack);

            marbles_P2.Add(context); // add marble to P2
            scoreP2.text = marbles_P2.Count + " x";  // set text to show the amount of marbles P2 have
        }

        // The end event fires once the last unclaimed marble is pocketed and scored.
        if (disownedMarbles.Count == 0) OnEnd.Invoke();

        context.gameObject.SetActive(false);
    }
    void OnTargetHit() => StartCoroutine(OnHitCoroutine());
    /// <summary>
    /// A target hit ends the session: the flock owner wins regardless of marble counts, both
    /// players are parked, and OnEnd fires after delayBetweenEachTurn.
    /// </summary>
    IEnumerator OnHitCoroutine()
    {
        GameWinner = marblesOwner;

        GM.SetAllPlayersStatus(PlayerStatus.Waiting);
        GM.Vibrate();

        UIAssets.UI.WriteMessage("It's a HIT!");
        OnHit.Invoke();
        marbleOnTargetPractice.enabled = false;
        yield return new WaitForSeconds(delayBetweenEachTurn);
        OnEnd.Invoke();

    }
    /// <summary>
    /// A miss advances the turn like any other turn end, and the object reported as missed is
    /// destroyed when one is given.
    /// </summary>
    void OnTargetMiss(GameObject context)
    {
        OnTurnExecute();

        if (context != null)
        {
            context.hideFlags = HideFlags.DontSave;
            Destroy(context);
        }

        UIAssets.UI.WriteMessage("Missed!");
    }

    /// <summary>
    /// Handling depends on the phase. During assignment with no target yet, the first unclaimed
    /// marble is assigned and SetUpTarget advances the round, and with no marbles left OnEnd fires
    /// and the turn still advances below. During a flock throw the flock is hidden and the flag
    /// makes the advance add 3, so Round 0 becomes 3, still a throw but for the other player.
    /// Otherwise the turn advances by one.
    /// </summary>
    void OnTurnSkipped()
    {
        if (SessionStatusInt == 1 && !arrow.activeSelf) // This will be executed during assignment of target selection, when 1 players selects any marble and other skips his/her turn
        {
            arrow.SetActive(true);
            // SetUpTarget advances the round itself, so the advance below is not run again.
            if (disownedMarbles.Count > 0) { SetUpTarget(disownedMarbles[0]); return; }
            else OnEnd.Invoke();
        }
        else if (SessionStatusInt == 0) // this is executed to handle flocking/flock throwing phase. All players must Idle, but their statuses get updated during OnTurnSkipped() 
        {
            GM.SetAllPlayersStatus(PlayerStatus.Waiting);
            isTurnSkippedWhenOnFlock = true;

            if (latestFlock)
            {
                latestFlock.gameObject.SetActive(false);
                latestFlock.gameObject.hideFlags = HideFlags.HideAndDontSave;
            }
        }

        OnTurnExecute();
    }
    /// <summary>
    /// Used as the flock launch callback and by misses and skips; the round advances after
    /// delayBetweenEachTurn.
    /// </summary>
    void OnTurnExecute() => StartCoroutine(TurnExecutionCoroutine());
    /// <summary>
    /// Stops every running coroutine first so a pending turn advance cannot also fire, and the
    /// round advances only once, after the short delay given by SetUpTarget.
    /// </summary>
    void OnTurnExecute(float time)
    {
        StopAllCoroutines();
        StartCoroutine(TurnExecutionCoroutine(time));
    }

    /// <summary>
    /// Records who was Playing before parking everyone, because afterwards neither player is
    /// Playing and OnPocket needs the shot's owner; it then waits and advances Round by 1, or by 3
    /// after a skipped flock throw.
    /// </summary>
    IEnumerator TurnExecutionCoroutine() // when all throw their marbles
    {
        previousTurnOwner = GM.P1 == PlayerStatus.Playing ? GameplayManager.Player.One : GameplayManager.Player.Two;
        GM.SetAllPlayersStatus(PlayerStatus.Waiting);

        if (disownedMarbles.Count == 0)
        {
            GM.Vibrate();
            OnEnd?.Invoke();
        }

        yield return new WaitForSeconds(delayBetweenEachTurn);

        if (isTurnSkippedWhenOnFlock)
        {
            Round += 3;
        }
        else Round++;

        isTurnSkippedWhenOnFlock = false;
    }
    /// <summary>
    /// Same sequence as the parameterless version, but it uses the caller's delay and does not
    /// vibrate when the marbles run out.
    /// </summary>
    IEnumerator TurnExecutionCoroutine(float time) // when any of the players has targeted some marble to throw other at
    {
        previousTurnOwner = GM.P1 == PlayerStatus.Playing ? GameplayManager.Player.One : GameplayManager.Player.Two;
        GM.SetAllPlayersStatus(PlayerStatus.Waiting);

        if (disownedMarbles.Count == 0)
        {
            OnEnd?.Invoke();
        }

        yield return new WaitForSeconds(time);

        if (isTurnSkippedWhenOnFlock)
        {
            Round += 3;
        }
        else Round++;

        isTurnSkippedWhenOnFlock = false;
    }

    /// <summary>
    /// Freezes the chosen marble so it stays in place, tags it Target, attaches the arrow, and ends
    /// the assignment turn after 0.025 seconds.
    /// </summary>
    void SetUpTarget(Marble context)
    {
        arrow.SetActive(true);

        context.self.Rigidbody.constraints = RigidbodyConstraints.FreezeAll;

        arrow.transform.position = context.transform.position;

        context.gameObject.tag = "Target";
        arrow.transform.SetParent(context.transform);

        OnTurnExecute(0.025f);
    }

    /// <summary>
    /// Ignored outside local play, so roundOf keeps its serialized value there.
    /// </summary>
    public void SetRoundLength(int value)
    {
        if (GameManager.Mode != GameMode.PlayingLocally) return;

        roundOf = value;
    }

    /// <summary>
    /// With no hit, the player holding more marbles wins; a tie such as 2 to 2 goes to Player Two
    /// because the comparison is strict.
    /// </summary>
    public void SetResults()
    {
        if (GameWinner == GameplayManager.Player.TBD) GameWinner = marbles_P1.Count > marbles_P2.Count ? GameplayManager.Player.One : GameplayManager.Player.Two; // executes when no one pocketed the target in this case last game challenge

        if (GameWinner == GameplayManager.Player.One)
        {
            UIAssets.UI.ScoreWinner.text = marbles_P1.Count.ToString();
            UIAssets.UI.ScoreLoser.text = marbles_P2.Count.ToString();

            UIAssets.UI.NameWinner.text = "Player 1";
            UIAssets.UI.NameLoser.text = "Player 2";

            UIAssets.UI.AvatarWinner.sprite = UIAssets.UI.Avatar_P1.sprite;
            UIAssets.UI.AvatarLoser.sprite = UIAssets.UI.Avatar_P2.sprite;
        }
        else
        {
            UIAssets.UI.ScoreLoser.text = marbles_P1.Count.ToString();
            UIAssets.UI.ScoreWinner.text = marbles_P2.Count.ToString();

            UIAssets.UI.NameLoser.text = "Player 1";
            UIAssets.UI.NameWinner.text = "Player 2";

            UIAssets.UI.AvatarLoser.sprite = UIAssets.UI.Avatar_P1.sprite;
            UIAssets.UI.AvatarWinner.sprite = UIAssets.UI.Avatar_P2.sprite;
        }
    }

    [SerializeField] List<Marble> marbles_P1, marbles_P2;
    /// <summary>
    /// Spawns the flock 0.2 units above the dynamic spawn point, tipped 90 degrees on x and turned
    /// to the spawn point's yaw, wires onLaunch to its launch, enables it and returns its marble
    /// list.
    /// </summary>
    public List<Marble> MakeFlock(int value, UnityAction onLaunch)
    {
        latestFlock = Instantiate(GM.Flock, GM.DynamicSpawnPoint.position + Vector3.up * 0.2f, Quaternion.Euler(90f, GM.DynamicSpawnPoint.eulerAngles.y, 0f)).GetComponent<Flock>();
        latestFlock.Size = value;
        latestFlock.OnLaunch += onLaunch;
        latestFlock.Enable = true;

        return latestFlock.GetFlock;
    }
}
