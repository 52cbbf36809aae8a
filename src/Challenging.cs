/*
 * Runs a short two-player marble challenge. Start waits, spawns the marbles, subscribes to launch,
 * rest and skip events, and sets TurnsLeft to two. Each TurnsLeft assignment hands the next marble
 * to one player. A launch or skip waits one interval and then lowers TurnsLeft. Each resting
 * marble's distance past a boundary is shown and stored for its owner, and a negative distance
 * ends the challenge at once. End raises OnChallengeEnd, and CalculateScores then decides who won.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Events;

using TMPro;

public class Challenging : MonoBehaviour
{
    public UnityEvent OnStart;
    public UnityEvent OnChallengeEnd;

    [SerializeField] float delayBeforeGameActuallyStarts = 2.75f;
    [SerializeField] float intervalBetweenEachTurn = 1.5f;

    [SerializeField] int _turnsLeft;
    [SerializeField] List<Marble> everyMarbleOnField;
    [SerializeField] List<float> score_P1;
    [SerializeField] List<float> score_P2;
    [SerializeField] GameObject distanceText;
    [SerializeField] Transform phaseBoundary;
    [SerializeField] Transform spawnTransform;
    [SerializeField] Marble marbleInHand;
    [SerializeField] Marble marbleLaunchedInPreviousTurn;

    /// <summary>
    /// Distance labels created by DisplayScore, kept here so OnDisable can hide them.
    /// </summary>
    readonly List<GameObject> scoreCanvases = new();

    public int TurnsLeft {
        get => _turnsLeft;
        // Picks the marble at index value-1 and its owner by parity. Two gives index 1 to Player1,
        // and one gives index 0 to Player2. Zero or less sets both players waiting and queues End.
        set {
            _turnsLeft = value;
            if (value > 0) {
                marbleInHand = everyMarbleOnField[value - 1];
                marbleInHand.Enable = true;
                marbleInHand.gameObject.SetActive(true);
                if (value % 2 == 0) {
                    GameplayManager.Instance.P2 = PlayerStatus.Waiting;
                    GameplayManager.Instance.P1 = PlayerStatus.Playing;
                    marbleInHand.tag = "Player1";
                }
                else {
                    GameplayManager.Instance.P1 = PlayerStatus.Waiting;
                    GameplayManager.Instance.P2 = PlayerStatus.Playing;
                    marbleInHand.tag = "Player2";
                }
            }
            else {
                GameplayManager.Instance.P2 = GameplayManager.Instance.P1 = PlayerStatus.Waiting;
                Invoke(nameof(End), intervalBetweenEachTurn);
            }
        }
    }
    IEnumerator Start()
    {
        OnStart.Invoke();
        yield return new WaitForSeconds(delayBeforeGameActuallyStarts);

        // Runs only after the start delay, so the marbles appear after OnStart's intro.
        everyMarbleOnField = GameplayManager.Instance.InstantiateMarble(2, false);

        for (int i = 0; i < everyMarbleOnField.Count; i++)
        {
            everyMarbleOnField[i].OnLaunch += OnTurnExecute;
            everyMarbleOnField[i].OnRest += DisplayScore;
        }
        
        // Added before OnTurnExecute, so on a skip this handler runs first and sets TurnsLeft to
        // zero before the next-turn wait starts.
        GameplayManager.Instance.OnTurnSkip.AddListener(OnTurnSkipInChallenge);
        GameplayManager.Instance.OnTurnSkip.AddListener(OnTurnExecute);

        TurnsLeft = 2;
    }
    private void OnDisable()
    {
        CancelInvoke();
        GameplayManager.Instance.OnTurnSkip.RemoveListener(OnTurnSkipInChallenge);
        GameplayManager.Instance.OnTurnSkip.RemoveListener(OnTurnExecute);

        foreach (var item in scoreCanvases) {
            item.hideFlags = HideFlags.HideInHierarchy;
            item.SetActive(false);
        }
    }
    private void OnTurnSkipInChallenge()
    {
        // Setting zero ends the turns and queues End; the End invoked below runs earlier and
        // cancels the rest, so OnChallengeEnd fires once.
        TurnsLeft = 0;
        marbleInHand.gameObject.SetActive(false);

        // A player with no recorded score loses. If both have scores, the earlier Winner_Challenge
        // is kept.
        if (score_P1.Count < 1) { GameplayManager.Instance.Winner_Challenge = GameplayManager.Player.Two; }
        else if (score_P2.Count < 1) { GameplayManager.Instance.Winner_Challenge = GameplayManager.Player.One; }

        DisplayWinner(GameplayManager.Instance.Winner_Challenge);
        Invoke(nameof(End), 0.5f);
    }
    /// <summary>
    /// Stopping first leaves at most one pending turn change.
    /// </summary>
    private void OnTurnExecute() { StopAllCoroutines(); StartCoroutine(StartSpawnNextMarble()); }
    private void DisplayScore(Vector3 position)
    {
        //Calculate distance from boundary to marble
        float distance = position.z - phaseBoundary.position.z;

        //Display that
        GameObject _distantScoreHolder = UnityEngine.Object.Instantiate(distanceText);
        // The label is placed at the marble's resting position.
        _distantScoreHolder.transform.position = position;
        scoreCanvases.Add(_distantScoreHolder);

        TMP_Text tmpText = _distantScoreHolder.GetComponentInChildren<TMP_Text>(true);
        tmpText.text = string.Format("{0:0.00}", distance);

        // The owner comes from the tag of the marble recorded at launch, not from the marble that
        // reported rest.
        if (marbleLaunchedInPreviousTurn.CompareTag("Player1"))
        {
            tmpText.color = UIAssets.UI.Color_P1;
            score_P1.Add(distance);
        }
        else
        {
            tmpText.color = UIAssets.UI.Color_P2;
            score_P2.Add(distance);
        }

        //Also determine who won that round
        if (distance < 0)
        {
            // A marble resting short of the boundary loses for its owner. A Player2 marble at
            // -0.30 makes One the winner. Zeroing turns also queues End at the full interval, but
            // the half-interval End runs first and cancels it.
            GameplayManager.Instance.Winner_Challenge = marbleLaunchedInPreviousTurn.CompareTag("Player2") ? GameplayManager.Player.One : GameplayManager.Player.Two;
            TurnsLeft = 0;
            DestroyMarbles();
            StopAllCoroutines();
            Invoke(nameof(End), intervalBetweenEachTurn / 2f);
        }
    }
    /// <summary>
    /// The first End cancels any other queued End and a pending turn, so the round ends once.
    /// </summary>
    private void End() { CancelInvoke(nameof(End)); StopAllCoroutines(); OnChallengeEnd.Invoke(); }

    IEnumerator StartSpawnNextMarble()
    {
        // Stored before TurnsLeft changes, so DisplayScore can credit the right player.
        marbleLaunchedInPreviousTurn = marbleInHand;

        //Change both players to waiting
        GameplayManager.Instance.SetAllPlayersStatus(PlayerStatus.Waiting);

        //Wait for some seconds
        yield return new WaitForSeconds(intervalBetweenEachTurn);

        // The setter moves to the next marble, or ends the challenge at zero.
        TurnsLeft--;
    }
    public void CalculateScores()
    {
        // Keeps later skips from starting another turn.
        GameplayManager.Instance.OnTurnSkip.RemoveListener(OnTurnExecute);

        float totalScore_P1 = 0f;
        for (int i = 0; i < score_P1.Count; i++)
            totalScore_P1 += score_P1[i];

        float totalScore_P2 = 0f;
        for (int j = 0; j < score_P2.Count; j++)
            totalScore_P2 += score_P2[j];

        //See who won the match
        if (GameplayManager.Instance.Winner_Challenge == GameplayManager.Player.TBD)
        {
            // The lower total wins. P1 at 1.20 against P2 at 2.50 gives One, and a tie goes to
            // Two.
            DisplayWinner(totalScore_P1 < totalScore_P2 ? GameplayManager.Player.One : GameplayManager.Player.Two);
        }
        else
            DisplayWinner(GameplayManager.Instance.Winner_Challenge);
    }
    private void DisplayWinner(GameplayManager.Player winner)
    {
        // Any value other than One is shown as player 2.
        UIAssets.UI.WriteMessage("Player " + (winner == GameplayManager.Player.One ? 1 : 2) + "\nWins Challenge");
        GameplayManager.Instance.Winner_Challenge = winner;
    }

    public void DestroyMarbles()
    {
        // The null check skips marbles that are already destroyed.
        foreach (var p in everyMarbleOnField) { if (p != null) { UnityEngine.Object.Destroy(p.gameObject); } }
    }
}
