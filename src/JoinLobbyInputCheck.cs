/*
 * Cleans the room code typed into the input box and enables the join button only when the cleaned
 * code has exactly five characters.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Photon.Pun;

public class JoinLobbyInputCheck : MonoBehaviour
{
    [SerializeField] private TMP_InputField inputBox;
    [SerializeField] private Button joinRoomButton;
    private Image buttonImage;

    private void Awake()
    {
        buttonImage = joinRoomButton.GetComponent<Image>();
    }

    public void VerifyInputTextLength()
    {
        // Trim removes the listed digits and symbols only from the start and end; "1abcde2"
        // becomes "abcde", but "ab1cd" keeps its digit.
        inputBox.text = inputBox.text.Trim(new char[]{'1', '2', '3', '4', '5', '6', '7', '8', '9', '0',
                                                       '-', '=', '_', '+', ';', ':', ',', '.', '/', '?',
                                                        '@'});
        // After upper-casing, "abcde" becomes "ABCDE", whose length of 5 unlocks the button.
        inputBox.text = inputBox.text.ToUpper();

        if (inputBox.text.Length == 5)
        {
            joinRoomButton.interactable = true;
            buttonImage.color = Color.white;
        }
        else
        {
            joinRoomButton.interactable = false;
            buttonImage.color = new Color(0.5f, 0.5f, 0.5f, 0.5f);
        }
    }
}
