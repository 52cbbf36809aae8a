/*
 * Controls one marble: dragging on it aims and launches it with an impulse, and physics callbacks
 * report resting, ground hits, pocketing and practice hits or misses through its UnityAction
 * events. A press raises OnDown and OnAssign and then, if Enable is set, shows the shared
 * Trajectory preview. Update converts the drag into Output and places a feedback object under the
 * cursor, and release launches once the drag passes the threshold. Online, launches and preview
 * changes are repeated on the other clients by RPC. When the marble slows below velocityForRest it
 * switches itself off, and ResetM turns it back on.
 */
using System;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;
using Quaternion = UnityEngine.Quaternion;

[Serializable]
public class Marble : MonoBehaviourPun, IComparable<Marble>
{
    Camera cam;
    public PhotonRigidbodyView RigidbodyView;

    public bool allowCollisionCode = true;
    public bool allowLine = true;

    public bool PlayLaunchSound = true;

    public struct Components
    {
        public Transform Transform;
        public Rigidbody Rigidbody;
        public Collider Collider;
        public MeshRenderer Renderer;

        /// <summary>
        /// Looks up only the references that are still empty, so any set in the Inspector are kept.
        /// </summary>
        public void Init(GameObject go)
        {
            if (!Transform)
            {
                Transform = go.GetComponent<Transform>();
            }

            if (!Rigidbody)
            {
                Rigidbody = go.GetComponent<Rigidbody>();
            }

            if (!Collider)
            {
                Collider = go.GetComponent<Collider>();
            }

            if (!Renderer)
            {
                Renderer = go.GetComponent<MeshRenderer>();
            }
        }
    }
    /// <summary>
    /// self is a field, so calling Init on it fills this marble's own copy of the struct.
    /// </summary>
    public Components self;

    private bool isHeld;

    [SerializeField] float velocityForRest;

    // Events
    // shot event
    public UnityAction OnLaunch;
    public UnityAction OnTargetHit;
    // pointer event
    public UnityAction OnDown;
    public UnityAction OnUp;
    // rest event
    public UnityAction<Vector3> OnRest;
    // assign event
    public UnityAction<Marble> OnAssign;
    public UnityAction<GameObject> OnTargetMiss;

    [SerializeField] private Vector2 touchStart;
    [SerializeField] private Vector2 touchInProgress;
    [SerializeField] private Vector2 touchLength;

    [SerializeField] private Vector2 scale;

    [SerializeField] private Vector2 minimumScale;
    [SerializeField] private Vector2 maximumScale;

    public Vector3 Output;

    [SerializeField] private float precision;

    public bool MarkAsPractice;

    [SerializeField]
    bool isResting;
    
    /// <summary>
    /// Must be true for a practice target hit to register. The hit clears it, so each hit reports
    /// once until something sets it again.
    /// </summary>
    public bool LastReset;
    
    private bool ValidLaunchValues
    {
        get { return touchLength.y > minimumScale.y; }
    }

    private bool IsOnline
    {
        get { return GameManager.Mode == GameMode.PlayingWithFriends || GameManager.Mode == GameMode.PlayingOnline; }
    }

    [SerializeField] private bool av;

    public bool Enable
    {
        get { return av; }
        set { av = value; }
    }

    public Material Skin
    {
        set
        {
            // Looks up the renderer itself when none is cached yet.
            if (!self.Renderer) { self.Renderer = GetComponent<MeshRenderer>(); }
            self.Renderer.sharedMaterial = value;
        }
    }

    [NonSerialized] public AudioSource audioSource;

    [SerializeField] private AudioClip a_launch;
    [SerializeField] private AudioClip a_onHitGround;

    [PunRPC]
    public void Launch(Vector3 direction)
    {
        Enable = false;
        self.Collider.isTrigger = false;
        self.Rigidbody.useGravity = true;

        // Scaling the impulse by mass makes the velocity change equal to direction. For example,
        // (-1, 0, -7.5) adds exactly that velocity whatever the marble weighs.
        self.Rigidbody.AddForce(direction * self.Rigidbody.mass, ForceMode.Impulse);
        if (OnLaunch != null) { OnLaunch(); }

        if (PlayLaunchSound)
        {
            audioSource.clip = a_launch;
            audioSource.Play();
        }
    }

    [PunRPC]
    public void SetupMarble(int photonViewID)
    {
        // Marks the marble usable, hides it and parents it under the object with the given view
        // ID. SetMarbleActive can show it again.
        Enable = true;
        gameObject.SetActive(false);
        transform.SetParent(PhotonView.Find(photonViewID).transform);
    }

    [PunRPC]
    public void SetMarbleActive(bool value)
    {
        gameObject.SetActive(value);
    }

    private void Awake()
    {
        trajectory = FindObjectOfType<Trajectory>(true);
        RigidbodyView = GetComponent<PhotonRigidbodyView>();
        cam = Camera.main;
        audioSource = GetComponent<AudioSource>();
        self.Init(gameObject);
    }

    private void OnEnable()
    {
        audioSource.volume = SyncAudioSettings.Instance.settings.SFXVolume;
    }

    [NonSerialized]
    public GameObject feedbackObject;
    [SerializeField]
    GameObject feebackPrefab;
    [SerializeField]
    Vector3 feedbackPosition;
    public float feedbackOffset;

    void Start()
    {
        feedbackObject = Instantiate(feebackPrefab);
        // The feedback object starts hidden, because isHeld is false until a press.
        feedbackObject.SetActive(isHeld);

        feedbackObject.hideFlags = HideFlags.HideInHierarchy;
    }

    void OnMouseDown()
    {
        // pointer event
        if (OnDown != null) { OnDown(); }
        // assign event
        if (OnAssign != null) { OnAssign(this); }

        // OnDown and OnAssign fire before this check, so a flock and other listeners still hear
        // presses on a marble whose Enable is false.
        if (!Enable) { return; }

        if (IsOnline)
        {
            EnableTrajectory();
            
            photonView.RPC(nameof(EnableTrajectory), RpcTarget.Others);
            return;
        }
        EnableTrajectory();
    }

    [PunRPC]
    private void EnableTrajectory()
    {
        trajectory.Path.enabled = true;
        // The preview is drawn from this marble's position.
        trajectory.RequiredTransform = transform;

        isHeld = true;

        touchStart = Input.mousePosition;
    }

    [PunRPC]
    private void DisableTrajectory()
    {
        trajectory.Path.enabled = false;
        trajectory.RequiredTransform = null;

        // Besides hiding the preview, this ends the hold and zeroes the drag, so the next press
        // starts fresh.
        isHeld = false;
        feedbackObject.SetActive(isHeld);

        touchStart = touchInProgress = touchLength = scale = Vector2.zero;
    }

    [PunRPC]
    private void UpdateTrajectory(Vector3 output)
    {
        trajectory.Direction = output;
    }

    void OnMouseUp()
    {
        // pointer event
        if (OnUp != null) { OnUp(); }

        if (!Enable) { return; }

        // The launch runs first, locally and then on the other clients, before the drag state is
        // cleared.
        if (ValidLaunchValues)
        {
            Launch(Output);
            if (IsOnline)
            {
                photonView.RPC(nameof(Launch), RpcTarget.Others, Output);
            }
        }

        if (IsOnline)
        {
            DisableTrajectory();

            photonView.RPC(nameof(DisableTrajectory), RpcTarget.Others);
        }
        else
        {
            DisableTrajectory();
        }
    }

    [SerializeField] private Trajectory trajectory;

    [SerializeField] private float time;
    [SerializeField] private bool onCollisionStay;

    // Update is called once per frame
    void Update()
    {
        if (isHeld)
        {
            touchInProgress = Input.mousePosition;
            touchLength = touchStart - touchInProgress;

            scale.x = Mathf.Clamp(touchLength.x, minimumScale.x, maximumScale.x);

            scale.y = Mathf.Clamp(touchLength.y, minimumScale.y, maximumScale.y);

            Output.x = -(scale.x / 2) * precision;
            Output.z = -scale.y * precision;

            if (ValidLaunchValues)
            {
                trajectory.Direction = Output;
                if (IsOnline)
                {
                    // Online, a marble with Enable false leaves Update here, which also skips the
                    // feedback object and the practice timer for that frame.
                    if (!Enable) { return; }
                    photonView.RPC(nameof(UpdateTrajectory), RpcTarget.Others, Output);
                }
                // When allowLine is false, both the line and the feedback object stay hidden.
                if (!feedbackObject.activeSelf && allowLine)
                {
                    trajectory.Path.enabled = true;
                    feedbackObject.SetActive(true);
                }

                // The feedback object sits on the ray from the camera through the cursor,
                // feedbackOffset beyond the near clip plane.
                var ray = cam.ScreenPointToRay(touchInProgress);
                feedbackPosition = ray.GetPoint(cam.nearClipPlane + feedbackOffset);
                feedbackObject.transform.position = feedbackPosition;
            }
            else
            {
                if (feedbackObject.activeSelf)
                {
                    trajectory.Path.enabled = false;
                    feedbackObject.SetActive(false);
                }
            }
        }

        // The rest of Update runs the practice miss timer.
        if (!MarkAsPractice) { return; }

        if (onCollisionStay)
        {
            time += Time.deltaTime;
            // Once the flag has stayed set for more than 0.8 s of accumulated frame time,
            // OnTargetMiss fires once and both the flag and the timer are cleared.
            if (time > 0.8f)
            {
                time = 0;
                onCollisionStay = false;
                if (OnTargetMiss != null) { OnTargetMiss(gameObject); }
            }
        }
    }

    void OnCollisionEnter(Collision collision)
    {
        // Layer 3 is treated as ground here. It plays the impact clip and, online, turns on
        // velocity sync and teleporting in the rigidbody view.
        if (collision.gameObject.layer == 3)
        {
            audioSource.clip = a_onHitGround;
            audioSource.Play();

            if (IsOnline && RigidbodyView.enabled)
            {
                RigidbodyView.m_SynchronizeVelocity = true;
                RigidbodyView.m_TeleportEnabled = true;
            }
        }

        if (!MarkAsPractice) { return; }
        // In practice mode every collision restarts the miss timer, but only a layer 3 contact
        // sets the flag.
        time = 0;
        {
            if (collision.gameObject.layer == 3)
            {
                onCollisionStay = true;
            }
        }
    }

    private void OnCollisionStay(Collision collision)
    {
        // Touching a target while LastReset is set cancels the pending miss and raises
        // OnTargetHit.
        if (MarkAsPractice && collision.gameObject.CompareTag("Target") && LastReset)
        {
            onCollisionStay = LastReset = false;
            if (OnTargetHit != null) { OnTargetHit(); }
        }

        // isResting makes the rest check run only once, and allowCollisionCode false skips it
        // entirely, as it does for flock members.
        if (isResting || !allowCollisionCode) { return; }

        var vo = self.Rigidbody.velocity;
        // Every velocity axis must be under velocityForRest. With 0.05, a velocity of (0.01, 0.06,
        // 0) still counts as moving.
        if (Mathf.Abs(vo.x) < velocityForRest
            && Mathf.Abs(vo.y) < velocityForRest
            && Mathf.Abs(vo.z) < velocityForRest)
        {
            if (OnRest != null) { OnRest(transform.position); }

            isResting = true;
            // Chained assignment: gravity and the collider both turn off, then the component
            // disables itself so Update stops. ResetM reverses all of this.
            self.Rigidbody.useGravity = self.Collider.enabled = false;
            enabled = false;
        }

    }

    void OnCollisionExit(Collision collision)
    {
        if (!MarkAsPractice) { return; }

        if (collision.gameObject.layer == 3)
        {
            onCollisionStay = false;
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        if (MarkAsPractice)
        {
            return;
        }

        if (other.CompareTag("Pocket"))
        {
            switch (GameManager.Mode)
            {
                // Online, rigidbody sync is switched off first. Only the master client counts the
                // score and hides the marble on all clients, so a pocket is counted once.
                case GameMode.PlayingWithFriends or GameMode.PlayingOnline:
                    {
                        RigidbodyView.enabled = RigidbodyView.m_TeleportEnabled = RigidbodyView.m_SynchronizeVelocity = false;

                        if (PhotonNetwork.IsMasterClient)
                        {
                            KanchaOnline.Instance.photonView.RPC(nameof(KanchaOnline.Instance.CountScore), RpcTarget.All);

                            photonView.RPC(nameof(SetMarbleActive), RpcTarget.All, false);
                        }

                        break;
                    }
                case GameMode.PlayingLocally:
                    KanchaLoop.Instance.OnPocket(this);
                    break;
                case GameMode.PlayingWithBots:
                    KanchaBOT.Instance.CountScore();
                    gameObject.SetActive(false);
                    break;
                // Every other mode, including None, goes to the tutorial.
                default:
                    KanchaTutorial.Instance.OnPocket(this);
                    break;
            }
        }
    }

    public int CompareTo(Marble other)
    {
        // Orders marbles by z truncated to whole units. So 1.9 against 1.1 gives 0, and -0.5
        // truncates to 0.
        var z = (int)transform.position.z - (int)other.transform.position.z;
        return z;
    }

    /// <summary>
    /// Returns the marble to a grabbable state as a trigger without gravity, with the component and
    /// collider that resting disabled turned back on.
    /// </summary>
    public void ResetM()
    {
        enabled = Enable = self.Collider.enabled = self.Collider.isTrigger = true;
        self.Rigidbody.useGravity = isResting = false;
    }
}
