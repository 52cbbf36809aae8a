/*
 * Builds a group of marbles, lets the player aim the whole group by dragging on any member, and
 * launches the members together with random spreads. Start spawns the group locally or, online,
 * only on the master client, which sends the new view IDs to every client through SetFlockAsReady.
 * Each member's OnDown and OnUp feed MouseDown and MouseUp, while Update turns the drag into
 * Output and the shared Trajectory preview. Online, each step runs locally first and is then
 * repeated on the other clients by RPC. The launch RPC carries the spread values, so every client
 * pushes the marbles the same way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;
using Random = UnityEngine.Random;

public class Flock : MonoBehaviourPun
{
    Collider Collider;
    public bool Enable;
    public readonly List<Marble> GetFlock = new List<Marble>();
    Camera cam;

    // pointer state
    private bool isHeld;

    [SerializeField] private Vector2 touchStart;
    [SerializeField] private Vector2 touchInProgress;
    [SerializeField] private Vector2 touchLength;

    [SerializeField] private Vector2 scale;

    [SerializeField] private Vector2 minimumScale;
    [SerializeField] private Vector2 maximumScale;

    /// <summary>
    /// Launch velocity built in Update. Only x and z are written there, so y keeps whatever value
    /// it already holds.
    /// </summary>
    public Vector3 Output;

    [SerializeField] private float precision;

    [SerializeField] private Trajectory trajectory;

    /// <summary>
    /// Compares the raw drag, not the clamped scale, so a drag must go further down-screen than
    /// minimumScale.y to count as a shot.
    /// </summary>
    private bool ValidLaunchValues
    {
        get { return touchLength.y > minimumScale.y; }
    }

    public bool IsOnline
    {
        get { return GameManager.Mode == GameMode.PlayingOnline || GameManager.Mode == GameMode.PlayingWithFriends; }
    }

    public float Spread;

    public int Size;

    public GameObject Marble;

    public UnityAction OnLaunch;

    [SerializeField] private AudioSource audioSource;
    [SerializeField] private AudioClip a_onLaunch;

    private void Awake()
    {
        Collider = GetComponent<Collider>();
        trajectory = FindObjectOfType<Trajectory>(true);
        cam = Camera.main;
        audioSource = GetComponent<AudioSource>();
    }

    IEnumerator Start()
    {
        // The spawn point starts offset from the flock's own position. Each marble is placed
        // before pos is stepped, so the first one sits exactly at this offset.
        var pos = transform.position;
        pos.x -= 0.37f;
        pos.z -= 0.25f;

        // Build flock

        if (IsOnline)
        {
            // Only the master spawns networked marbles; other clients build nothing here and
            // receive the group through SetFlockAsReady.
            if (PhotonNetwork.IsMasterClient)
            {
                int[] views = new int[Size];

                for (int i = 0; i < Size; i++)
                {
                    GameObject go = PhotonNetwork.Instantiate("Default", pos, Quaternion.identity);
                    views[i] = go.GetComponent<PhotonView>().ViewID;
                    // Layout: the first quarter steps along x, the second quarter along z, and the
                    // rest stack upward. With Size 8, i 0 and 1 step x, i 2 and 3 step z, and i 4
                    // to 7 step y.
                    if (i < Size / 4)
                    {
                        pos.x += 0.2f;
                    }
                    else if (i < Size / 2)
                    {
                        pos.z += 0.2f;
                    }
                    else
                    {
                        pos.y += 0.2f;
                    }
                    yield return new WaitForSecondsRealtime(0.01f);
                }
                // Sent to all clients, the master included, so every client configures and
                // collects the same marbles.
                photonView.RPC(nameof(SetFlockAsReady), RpcTarget.All, views);
            }
        }
        else
        {
            for (int i = 0; i < Size; i++)
            {
                // get
                Marble instance = Instantiate(
                    Marble,
                    pos,
                    Quaternion.identity,
                    transform
                )
                .GetComponent<Marble>();

                // manipulate pos
                if (i < Size / 4)
                {
                    pos.x += 0.2f;
                }
                else if (i < Size / 2)
                {
                    pos.z += 0.2f;
                }
                else
                {
                    pos.y += 0.2f;
                }

                if (GameplayManager.Instance != null && !IsOnline)
                {
                    Material[] all = GameplayManager.Instance.ValidMarbleSkins;
                    instance.Skin = all[Random.Range(0, all.Length)];
                }

                // Chained assignment: the trigger flag and allowCollisionCode both become false,
                // so the marble collides physically but skips rest detection in Marble's
                // OnCollisionStay.
                instance.allowCollisionCode = instance.self.Collider.isTrigger = false;
                instance.self.Rigidbody.useGravity = true;

                instance.OnDown += MouseDown;
                instance.OnUp += MouseUp;

                GetFlock.Add(instance);
            }
        }
    }

    private void OnEnable()
    {
        audioSource.volume = SyncAudioSettings.Instance.settings.SFXVolume;
    }

    private void MouseDown()
    {
        if (!Enable) { return; }

        if (IsOnline)
        {
            EnableTrajectoryFlock();
            
            photonView.RPC(nameof(EnableTrajectoryFlock), RpcTarget.Others);
            return;
        }
        EnableTrajectoryFlock();
    }

    [PunRPC]
    private void EnableTrajectoryFlock()
    {
        trajectory.Path.enabled = true;
        // The member at index Size/2 anchors the preview, so GetFlock must already hold more than
        // Size/2 marbles.
        trajectory.RequiredTransform = GetFlock[Size/2].transform;

        isHeld = true;

        touchStart = Input.mousePosition;
    }

    [PunRPC]
    private void UpdateTrajectoryFlock(Vector3 output)
    {
        trajectory.Direction = output;
    }

    [PunRPC]
    private void DisableTrajectoryFlock()
    {
        trajectory.Path.enabled = false;
        trajectory.RequiredTransform = null;
    }

    private void MouseUp()
    {
        if (!Enable) { return; }

        if (IsOnline)
        {
            DisableTrajectoryFlock();

            photonView.RPC(nameof(DisableTrajectoryFlock), RpcTarget.Others);
        }
        else
        {
            DisableTrajectoryFlock();
        }

        // Spreads are drawn once here and passed to both the local launch and the remote launch,
        // which keeps all clients in step.
        if (ValidLaunchValues)
        {
            float[] spreadX = new float[GetFlock.Count];
            float[] spreadY = new float[GetFlock.Count];

            for (byte i = 0; i < GetFlock.Count; i++)
            {
                spreadX[i] = Random.Range(-Spread, Spread);
                spreadY[i] = Random.Range(-Spread, Spread);
            }
            LaunchFlock(Output, spreadX, spreadY);
            if (IsOnline)
            {
                photonView.RPC(nameof(LaunchFlock), RpcTarget.Others, Output, spreadX, spreadY);
            }
        }

        isHeld = false;

        touchStart = touchInProgress = touchLength = scale = Vector2.zero;
    }

    // Update is called once per frame
    private void Update()
    {
        if (!Enable) { return; }
        if (isHeld)
        {
            touchInProgress = Input.mousePosition;
            // Start minus current: dragging down-screen gives a positive y, which becomes a
            // negative Output.z.
            touchLength = touchStart - touchInProgress;

            scale.x = Mathf.Clamp(touchLength.x, minimumScale.x, maximumScale.x);

            scale.y = Mathf.Clamp(touchLength.y, minimumScale.y, maximumScale.y);

            // Example: touchStart (500,400) and mouse (460,250) give touchLength (40,150). If both
            // values lie within the limits and precision is 0.05, Output is x -1 and z -7.5.
            Output.x = -(scale.x / 2) * precision;
            Output.z = -scale.y * precision;

            if (ValidLaunchValues)
            {
                trajectory.Direction = Output;
                if (IsOnline)
                {
                    photonView.RPC(nameof(UpdateTrajectoryFlock), RpcTarget.Others, Output);
                }
                if (!trajectory.Path.enabled)
                {
                    trajectory.Path.enabled = true;
                }
            }
            else
            {
                if (trajectory.Path.enabled)
                {
                    trajectory.Path.enabled = false;
                }
            }
        }
    }

    [PunRPC]
    public void LaunchFlock(Vector3 direction, float[] spreadX, float[] spreadY)
    {
        Collider.enabled = false;
        Enable = false;

        for (byte i = 0; i < GetFlock.Count; i++)
        {
            // direction is changed in place, so each marble's offset adds onto the offsets of the
            // marbles before it. spreadY shifts the vertical component.
            direction.x += spreadX[i];
            direction.y += spreadY[i];

            // Member sounds are muted, so only the flock's single launch clip plays.
            GetFlock[i].PlayLaunchSound = false;
            GetFlock[i].Launch(direction);
        }
        audioSource.clip = a_onLaunch;
        audioSource.Play();
        if (OnLaunch != null) { OnLaunch(); }
    }

    /// <summary>
    /// Not an RPC; it draws its own spreads locally instead of taking them as arguments.
    /// </summary>
    public void LaunchFlock(Vector3 direction)
    {
        Collider.enabled = false;
        Enable = false;

        for (byte i = 0; i < GetFlock.Count; i++)
        {
            direction.x += Random.Range(-Spread, Spread);
            direction.y += Random.Range(-Spread, Spread);
            GetFlock[i].PlayLaunchSound = false;
            GetFlock[i].Launch(direction);
        }
        audioSource.clip = a_onLaunch;
        audioSource.Play();
        if (OnLaunch != null) { OnLaunch(); }
    }

    [PunRPC]
    public void SetFlock(int parentViewID, int size)
    {
        // Parents the flock under the object with the given view ID and sets how many marbles
        // Start spawns and SetFlockAsReady reads.
        transform.SetParent(PhotonView.Find(parentViewID).transform);

        Size = size;
    }

    // run on all players so that things don't go out of sync
    [PunRPC]
    void SetFlockAsReady(int[] marbleViews)
    {
        for (int i = 0; i < Size; i++)
        {
            Marble marble = PhotonView.Find(marbleViews[i]).GetComponent<Marble>();
            // Networked members are left disabled, not triggers, without line or rest detection,
            // and under gravity. They are then parented to this flock so that the child search
            // below finds them.
            marble.Enable = false;
            marble.self.Collider.isTrigger = marble.allowLine = marble.allowCollisionCode = false;
            marble.self.Rigidbody.useGravity = true;

            marble.transform.SetParent(PhotonView.Find(photonView.ViewID).transform);
            marble.RigidbodyView.enabled = true;
        }

        // Events are wired and GetFlock is filled from the flock's children, not from the view ID
        // array.
        foreach (Marble marble in GetComponentsInChildren<Marble>())
        {
            marble.OnDown += MouseDown;
            marble.OnUp += MouseUp;
            GetFlock.Add(marble);
        }
    }
}
