/*
 * Shows a message in an error popup; the most recently awakened Popup becomes the static Instance
 * that other code calls.
 */
using TMPro;
using UnityEngine;

public class Popup : MonoBehaviour
{
    [SerializeField] private GameObject errorMessagePopup;
    [SerializeField] private TextMeshProUGUI textMeshProGUI;
    public static Popup Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    public void ShowPopup(string message)
    {
        errorMessagePopup.SetActive(true);
        textMeshProGUI.text = message;
    }
}
