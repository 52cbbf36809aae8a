/*
 * Holds the match screen's UI references behind the static UI field, set by the last Awake, and
 * shows game messages.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UIAssets : MonoBehaviour 
{
    public static UIAssets UI;
    public GameObject Board;
    public TMP_Text    NameWinner, NameLoser, ScoreWinner, ScoreLoser;

    public Image AvatarWinner, AvatarLoser;

    public Image   Border_P1, Border_P2;
    public Transform UI_P1,    UI_P2;
    public Color      Color_P1, Color_P2;
    public Image Avatar_P1, Avatar_P2;

    public Sprite[] AvailableAvatars;


    [SerializeField] private GameObject       messageBG;
    [SerializeField] private TextMeshProUGUI gameMessages;

    private ScaleTween messageTween;

    private void Awake() 
    {
        UI = this;
        messageTween = gameMessages.GetComponent<ScaleTween>();
    }

    public void WriteMessage(string message)
    {
        messageTween.OnEnable();
        // The background shows only for messages longer than one character: "" or "A" hide it,
        // while "OK" shows it; AppendMessage never changes it.
        messageBG.SetActive((gameMessages.text = message).Length > 1);
    }
    public void AppendMessage(string message) => gameMessages.text += message;
}
