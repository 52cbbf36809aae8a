/*
 * Walks one player through the game in fixed steps driven by the Start coroutine: throw a single
 * marble near a boundary, then throw a flock made when the UI calls SelectionSize, pick a target
 * among its marbles, and shoot a practice marble at it. Each step waits on a flag set by a
 * callback: inGameplay from the boundary check, launchedFlock from the flock launch, and
 * isAssigning cleared when a marble is tapped. Misses respawn the practice marble, a hit shows the
 * winner popup, and ModifyMessage carries every instruction to the player.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using TMPro;

public class KanchaTutorial : MonoBehaviour
{
    public static KanchaTutorial Instance;

    public Settings GetSettings;
    [SerializeField] GameObject actualMarble;
    [SerializeField] GameObject flockPrefab;
    public float intervalDuration;

    Camera cam;
    [SerializeField] LayerMask marbleMask;
    /// <summary>
    /// Set once the first throw rests past the boundary; this releases Start into the loop phase.
    /// </summary>
    [SerializeField] bool inGameplay;
    /// <summary>
    /// Set by the flock's launch callback; Start waits for it before target assignment.
    /// </summary>
    [SerializeField] bool launchedFlock;
    /// <summary>
    /// True while a target must be picked; Start waits as long as it stays true.
    /// </summary>
    [SerializeField] bool isAssigning;

    [SerializeField] Transform dragFinger;
    [SerializeField] float dragSpeed;

    [SerializeField] GameObject messageBackground;
    [SerializeField] TMP_Text gameMessages;
    [SerializeField] GameObject distanceText;

    [SerializeField] TMP_Text tutorialScore;
    /// <summary>
    /// Count of pocketed marbles shown in tutorialScore.
    /// </summary>
    int score;

    [SerializeField] GameObject winnerPopup;

    [SerializeField] Marble practiceMarble;
    [SerializeField] Marble targetMarble;

    [SerializeField] Transform marbleHolder;
    [SerializeField] Transform boundary_Challenge, spawn_Challenge, spawn_Loop;
    [SerializeField] Transform view_TargetAssignment;

    /// <summary>
    /// Screen position of the challenge spawn, where the drag hint restarts.
    /// </summary>
    [SerializeField] Vector3 spawnPosition_Challenge_OnScreen;
    [SerializeField] Marble currentMarble;
    [SerializeField] Flock currentFlock;
    [SerializeField] Transform assignmentArrow;

    ScaleTween cachedScaleForMessages;

    public UnityEvent OnStart, OnLoopPhase, OnLoopPhaseDelayed;
    public UnityEvent OnTargetAssignment, OnTargetPractice;

    private void Awake()
    {
        Instance = this;
        cam = Camera.main;

        if (gameMessages) cachedScaleForMessages = gameMessages.GetComponent<ScaleTween>();
    }

    /// <summary>
    /// After 2.75 seconds the challenge marble spawns with the drag hint. The practice marble's hit
    /// and miss handlers are subscribed only when the loop phase begins. The target view uses the
    /// same middle-marble placement as the main loop: with 4 marbles the index is 2, and the view
    /// sits 3 units past the last marble in z.
    /// </summary>
    IEnumerator Start()
    {
        OnStart.Invoke();
        yield return new WaitForSeconds(2.75f);
        Vibrate();

        SpawnMarble(spawn_Challenge.position);
        dragFinger.gameObject.SetActive(true);
        dragFinger.position = cam.WorldToScreenPoint(spawn_Challenge.position);
        spawnPosition_Challenge_OnScreen = cam.WorldToScreenPoint(spawn_Challenge.position);

        ModifyMessage("Drag the Marble");

        yield return new WaitUntil(() => inGameplay);
        OnLoopPhase.Invoke();

        practiceMarble.OnTargetHit += OnTargetHit;
        practiceMarble.OnTargetMiss += OnTargetMiss;

        yield return new WaitForSeconds(1.5f);

        OnLoopPhaseDelayed.Invoke();

        yield return new WaitUntil(() => launchedFlock);
        yield return new WaitForSeconds(1.5f);

        ModifyMessage("Hover finger over any marble to assign a Target");

        currentFlock.GetFlock.Sort();
        int index = Mathf.RoundToInt(currentFlock.GetFlock.Count / 2);
        view_TargetAssignment.position = new Vector3(currentFlock.GetFlock[index].transform.position.x, view_TargetAssignment.position.y, currentFlock.GetFlock[currentFlock.GetFlock.Count - 1].transform.position.z + 3f);
        OnTargetAssignment.Invoke();
        isAssigning = true;

        yield return new WaitWhile(() => isAssigning);
        yield return new WaitForSeconds(1f);

        ModifyMessage("Try hitting the Target");
        OnTargetPractice.Invoke();
        RespawnPracticeMarble();
    }

    /// <summary>
    /// The drag hint slides down the screen at dragSpeed pixels per second and jumps back to the
    /// spawn's screen height once it falls below 200, so it keeps looping while visible.
    /// </summary>
    void Update()
    {
        if (dragFinger.gameObject.activeSelf)
        {
            Vector3 v3 = dragFinger.position;
            v3.y -= Time.deltaTime * dragSpeed;

            if (v3.y < 200f) v3.y = spawnPosition_Challenge_OnScreen.y;

            dragFinger.position = v3;
        }

        // While assigning, any marble under the pointer with the button held becomes the target;
        // SetTarget_Loop clears isAssigning, so later frames do nothing.
        if (isAssigning)
        {
            if (Input.GetMouseButton(Input.touchCount > 0 ? Input.touchCount - 1 : 0))
            {
                if (Physics.Raycast(cam.ScreenPointToRay(Input.mousePosition), out var hit, cam.farClipPlane, marbleMask))
                {
                    if (hit.collider.TryGetComponent(out Marble mb))
                    {
                        SetTarget_Loop(mb);
                    }
                }
            }
        }
    }

    void OnFirstFingerDown()
    {
        dragFinger.gameObject.SetActive(false);
        ModifyMessage("Release to Throw\nClose to the White Line\nbut NOT beyond it.");
    }
    void OnFirstFingerUp()
    {
        dragFinger.gameObject.SetActive(true);
        dragFinger.position = spawnPosition_Challenge_OnScreen;

        ModifyMessage("Drag the Marble");
    }
    void OnFirstLaunch()
    {
        // make the drag finger disapear
        dragFinger.gameObject.SetActive(false);
        ModifyMessage("");
    }
    /// <summary>
    /// Distance is the rest z minus the boundary z, shown with two decimals and in red when
    /// negative. Only a positive value passes: resting at z 5.3 with the boundary at 5 shows 0.30
    /// and moves on, while exactly 0 is not red but still retries.
    /// </summary>
    void OnFirstRest(Vector3 position)
    {
        float z = position.z - boundary_Challenge.position.z;
        // The label is parented to currentMarble, so destroying that marble removes the label too.
        TMP_Text instance = Instantiate(distanceText, position, Quaternion.identity, currentMarble.transform).GetComponentInChildren<TMP_Text>(true);

        instance.text = string.Format("{0:0.00}", z);

        if (z < 0f) instance.color = Color.red;

        StartCoroutine(CheckIfNegativeCoroutine(z > 0f)); // if condition is true (z>0f) the marble will progress to gameplay phase. false = respawm same marble. Try again
    }
    /// <summary>
    /// Each challenge marble gets fresh drag and rest handlers; the previous one is destroyed
    /// before a respawn.
    /// </summary>
    void SpawnMarble(Vector3 position)
    {
        currentMarble = Instantiate(actualMarble, position, Quaternion.identity, marbleHolder).GetComponent<Marble>();
        currentMarble.Enable = true;

        currentMarble.OnDown += OnFirstFingerDown;
        currentMarble.OnUp += OnFirstFingerUp;

        currentMarble.OnLaunch += OnFirstLaunch;
        currentMarble.OnRest += OnFirstRest;
    }

    /// <summary>
    /// Creates the loop flock under marbleHolder at spawn_Loop; its launch sets the flag Start
    /// waits on.
    /// </summary>
    public void MakeFlock(int size)
    {
        currentFlock = Instantiate(flockPrefab, spawn_Loop.position, Quaternion.Euler(90f, spawn_Loop.eulerAngles.y, 0f), marbleHolder).GetComponent<Flock>();
        currentFlock.Size = size;
        currentFlock.Enable = true;

        currentFlock.OnLaunch += () => launchedFlock = true;
    }

    /// <summary>
    /// Puts the same practice marble back at the loop spawn with zero velocity, a trigger collider
    /// and no gravity, and clears its trail so no streak is drawn from where it stopped.
    /// </summary>
    void RespawnPracticeMarble()
    {
        practiceMarble.SetMarbleActive(true);

        practiceMarble.transform.position = spawn_Loop.position;
        practiceMarble.self.Rigidbody.velocity = Vector3.zero;
        practiceMarble.self.Collider.isTrigger = practiceMarble.MarkAsPractice = practiceMarble.LastReset = practiceMarble.Enable = true;
        practiceMarble.self.Rigidbody.useGravity = false;

        practiceMarble.GetComponent<TrailRenderer>().Clear();
    }

    /// <summary>
    /// Freezes and tags the chosen marble, marks it with the arrow at zero rotation, and clears
    /// isAssigning, which lets Start continue after one second.
    /// </summary>
    void SetTarget_Loop(Marble m)
    {
        m.gameObject.tag = "Target";
        m.self.Rigidbody.constraints = RigidbodyConstraints.FreezeAll;

        targetMarble = m;

        assignmentArrow.gameObject.SetActive(true);
        assignmentArrow.SetPositionAndRotation(m.transform.position, Quaternion.Euler(Vector3.zero));

        OnTargetPractice.Invoke();
        isAssigning = false;
        ModifyMessage("");
    }

    public void OnPocket(Marble context)
    {
        score++;
        tutorialScore.text = "x " + score.ToString();

        Transform t = tutorialScore.transform.parent; // get parent transform of emoji image
        t.localScale = Vector3.one * 0.5f;
        t.LeanScale(Vector3.one, 0.37f).setEase(LeanTweenType.easeInOutBack);

        context.gameObject.SetActive(false);
    }
    /// <summary>
    /// Unsubscribes the miss handler so a later miss cannot respawn the marble after completion;
    /// the popup follows through WinnerCoroutine.
    /// </summary>
    void OnTargetHit() // when player pocket target
    {
        Vibrate();
        practiceMarble.OnTargetMiss -= OnTargetMiss;
        ModifyMessage("It's a HIT!\n\nTutorial Complete");
        StartCoroutine(WinnerCoroutine());
    }
    void OnTargetMiss(GameObject obj) // when player missed the targeted marble
    {
        ModifyMessage("Try again! Aim for the marked Target");
        RespawnPracticeMarble();
    }

    public void Vibrate()
    {
        if (GetSettings.Vibration) Handheld.Vibrate();
    }
    /// <summary>
    /// The panel shows only for messages longer than one character, so an empty string hides it.
    /// </summary>
    public void ModifyMessage(string message)
    {
        // disable message panel in case no message
        messageBackground.SetActive(message != null && message.Length > 1);

        // Unity calls OnEnable only when the component becomes enabled, so calling it by hand
        // reruns that logic for every new message.
        cachedScaleForMessages.OnEnable();
        gameMessages.text = message;
    }

    // UI Events
    public void SelectionSize(int size)
    {
        // Outside local play the size buttons do nothing, so no flock is made and Start keeps
        // waiting for launchedFlock.
        if (GameManager.Mode != GameMode.PlayingLocally) return;

        MakeFlock(size);
        ModifyMessage("Aim For The Hole");
    }
    /// <summary>
    /// Both outcomes destroy the resting marble after intervalDuration; a pass sets inGameplay, and
    /// a fail spawns a new challenge marble and shows the drag hint again.
    /// </summary>
    IEnumerator CheckIfNegativeCoroutine(bool condition) // if marble goes beyond the white line the player is forced to try again 
    {
        if (condition) ModifyMessage("Nice!\n\n<size=72>Loading gameplay phase...</size>");
        else ModifyMessage("Try again\nDon't cross the Border");

        yield return new WaitForSeconds(intervalDuration);

        if (condition)
        {
            Destroy(currentMarble.gameObject);
            inGameplay = true;
        }
        else
        {
            Destroy(currentMarble.gameObject);
            SpawnMarble(spawn_Challenge.position);

            dragFinger.gameObject.SetActive(true);
            ModifyMessage("Drag the Marble");
        }
    }
    IEnumerator WinnerCoroutine()
    {
        // The wait uses real time, so the popup appears after 1.8 seconds even if Time.timeScale
        // is changed.
        yield return new WaitForSecondsRealtime(1.8f);
        winnerPopup.SetActive(true);
    }
}
