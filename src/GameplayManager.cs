/*
 * Runs one match: it tracks each player's turn state, times turns and spawns marbles, locally or
 * through Photon. Setting P1 or P2 to Playing shows that player's border, enlarges their panel and
 * starts a Countdown that drains the border's fill. When a countdown runs out, OnTurnSkip fires so
 * its listeners can pass the turn. Setting a player to Waiting stops that player's countdown.
 * Other scripts reach the manager through the static Instance, which Awake assigns.
 */
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

public class GameplayManager : MonoBehaviour
{
    /// <summary>
    /// Holds the most recently awakened manager; it stays null until the first Awake.
    /// </summary>
    private static GameplayManager m_Instance;

    public Settings GetSettings;
    public UnityEngine.Events.UnityEvent OnTurnSkip;
    public GameObject Marble;
    public GameObject Flock;
    public Transform DynamicSpawnPoint;
    public Material[] ValidMarbleSkins;

    [SerializeField] private float singleTurnDuration;
    private Coroutine co_P1, co_P2;
    [SerializeField] private PlayerStatus _p1, _p2;
    public Player Winner_Challenge = Player.TBD;

    [SerializeField] private GameObject DC_Text;

    /// <summary>
    /// Both are read once in the constructor, so later changes to the mode or to the master client
    /// are not reflected.
    /// </summary>
    public readonly bool IsOnline, IsMaster;

    public static GameplayManager Instance
    {
        get { return m_Instance; }
        private set { m_Instance = value; }
    }
    public PlayerStatus P1
    {
        get { return _p1; }
        set
        {
            _p1 = value;
            // Only Waiting and Playing have effects; any other value, including an out-of-range
            // int cast by the int overloads, is just stored.
            switch (value)
            {
                case PlayerStatus.Waiting:
                    if (co_P1 != null)
                        StopCoroutine(co_P1);
                    UIAssets.UI.Border_P1.gameObject.SetActive(false);
                    break;
                case PlayerStatus.Playing:
                    Vibrate();
                    UIAssets.UI.WriteMessage("Turn of Player 1");
                    UIAssets.UI.Border_P1.gameObject.SetActive(true);
                    // An earlier countdown is stopped first, so only one timer can fire OnTurnSkip.
                    if (co_P1 != null)
                        StopCoroutine(co_P1);
                    co_P1 = StartCoroutine(Countdown(UIAssets.UI.Border_P1));
                    LeanTween.scale(UIAssets.UI.UI_P1, Vector3.one, 0.325f).setEase(LeanTweenType.easeInOutBack);
                    // The active player's panel scales to full size and the other to 0.725, over
                    // 0.325 seconds.
                    LeanTween.scale(UIAssets.UI.UI_P2, 0.725f * Vector3.one, 0.325f).setEase(LeanTweenType.easeInOutBack);
                    break;
                default:
                    break;
            }
        }
    }
    public PlayerStatus P2
    {
        get { return _p2; }
        set
        {
            _p2 = value;
            switch (value)
            {
                case PlayerStatus.Waiting:
                    if (co_P2 != null)
                        StopCoroutine(co_P2);
                    UIAssets.UI.Border_P2.gameObject.SetActive(false);
                    break;
                case PlayerStatus.Playing:
                    Vibrate();
                    UIAssets.UI.WriteMessage("Turn of Player 2");
                    UIAssets.UI.Border_P2.gameObject.SetActive(true);
                    if (co_P2 != null)
                        StopCoroutine(co_P2);
                    co_P2 = StartCoroutine(Countdown(UIAssets.UI.Border_P2));
                    LeanTween.scale(UIAssets.UI.UI_P1, 0.725f * Vector3.one, 0.325f).setEase(LeanTweenType.easeInOutBack);
                    LeanTween.scale(UIAssets.UI.UI_P2, Vector3.one, 0.325f).setEase(LeanTweenType.easeInOutBack);
                    break;
                default:
                    break;
            }
        }
    }

    public GameplayManager()
    {
        IsOnline = GameManager.Mode == GameMode.PlayingOnline || GameManager.Mode == GameMode.PlayingWithFriends;
        IsMaster = PhotonNetwork.IsMasterClient;
    }

    /// <summary>
    /// The int overloads let UI events pass a status; the cast has no range check.
    /// </summary>
    public void SetPlayerOneStatus(int value) => P1 = (PlayerStatus)value;
    public void SetPlayerTwoStatus(int value) => P2 = (PlayerStatus)value;
    public void SetPlayerOneStatus(PlayerStatus value) => P1 = value;
    public void SetPlayerTwoStatus(PlayerStatus value) => P2 = value;
    /// <summary>
    /// Assignment runs right to left, so P1's setter runs before P2's; with Playing, both
    /// countdowns start and Player 2's message is written last.
    /// </summary>
    public void SetAllPlayersStatus(PlayerStatus value) => P2 = P1 = value;
    public void SetAllPlayersStatus(int value)
    {
        P2 = P1 = (PlayerStatus)value;
    }

    private void Start()
    {
        // Forces local mode unless the match is online, as IsOnline captured in the constructor.
        if (!IsOnline && GameManager.Mode != GameMode.PlayingLocally)
            GameManager.Mode = GameMode.PlayingLocally;
    }

    public Marble InstantiateMarble()
    {
        GameObject obj = Instantiate(Marble, DynamicSpawnPoint.position, Quaternion.identity);
        // If the prefab has no Marble component, m is null and null is returned.
        if(obj.TryGetComponent(out Marble m))
        {
            // Random.Range with int arguments excludes the upper bound, so the index runs from 0
            // to Length - 1; an empty skin array throws here.
            m.Skin = ValidMarbleSkins[Random.Range(0, ValidMarbleSkins.Length)];
            m.gameObject.SetActive(true);
            m.Enable = true;
        }
        return m;
    }
    /// <summary>
    /// Unlike the single version, this one uses the spawn point's rotation, does not set Enable,
    /// and activates marbles only when isActive is true.
    /// </summary>
    public List<Marble> InstantiateMarble(int value, bool isActive)
    {
        List<Marble> result = new List<Marble>(value);
        for (int i = 1; i <= value; i++)
        {
            GameObject obj = Instantiate(Marble, DynamicSpawnPoint.position, DynamicSpawnPoint.rotation);
            if (obj.TryGetComponent(out Marble m))
            {
                m.Skin = ValidMarbleSkins[Random.Range(0, ValidMarbleSkins.Length)];
                m.gameObject.SetActive(isActive);
                result.Add(obj.GetComponent<Marble>());
            }
        }
        return result;
    }
    public List<Marble> InstantiateMarbleOnline(int value, bool isActive)
    {
        List<Marble> result = new List<Marble>(value);
        for (int i = 0; i < value; i++)
        {
            // Photon spawns the prefab by name, so "Default" must be a prefab Photon can find by
            // that name.
            GameObject obj = PhotonNetwork.Instantiate("Default", DynamicSpawnPoint.position, DynamicSpawnPoint.rotation);
            Marble m = obj.GetComponent<Marble>();
            m.Skin = ValidMarbleSkins[Random.Range(0, ValidMarbleSkins.Length)];
            m.gameObject.SetActive(isActive);
            m.Enable = true;
            result.Add(obj.GetComponent<Marble>());
        }

        return result;
    }

    [PunRPC]
    void SetupOnlineMarbles(GameObject obj, bool isActive)
    {
        Marble m = obj.GetComponent<Marble>();
        m.Skin = ValidMarbleSkins[Random.Range(0, ValidMarbleSkins.Length)];
        m.gameObject.SetActive(isActive);
    }
    private IEnumerator Countdown(Image timer)
    {
        var t = 0f;
        // Time.deltaTime is zero while SetPause(true) holds timeScale at 0, so a paused countdown
        // stops draining. A duration of zero or less skips the loop, so OnTurnSkip fires within
        // the StartCoroutine call.
        while (t < singleTurnDuration)
        {
            if (GameManager.Mode == GameMode.PlayingLocally)
                t += Time.deltaTime;
            else t += Time.deltaTime;

            // The fill drops from 1 to 0; with a duration of 10 s and t = 2.5, the fill is 1 -
            // 0.25 = 0.75.
            timer.fillAmount = 1.0f - t / singleTurnDuration;
            yield return null;
        }
        // Clears both handles, because one coroutine cannot tell which player it belongs to; this
        // comes before the skip, so a countdown that its listeners start keeps its handle.
        co_P1 = co_P2 = null;
        OnTurnSkip.Invoke();
    }
    public void SetPause(bool value) => Time.timeScale = value ? 0.0f : 1.0f;
    /// <summary>
    /// The spawn point itself is moved, so every later spawn uses the new position and rotation.
    /// </summary>
    public void SetSpawner(Transform transform) => DynamicSpawnPoint.SetPositionAndRotation(transform.position, transform.rotation);
    public void Vibrate()
    {
        if (GetSettings.Vibration)
            Handheld.Vibrate();
    }
    void Awake()
    {
        Instance = this;
    }


    public enum Player { TBD, One, Two }
}
