/*
 * Each time the object is enabled, it makes a five-letter room code and shows it. CreateIDRoom
 * opens a hidden two-player room under that code. JoinIDRoom joins the room named by the typed
 * code. Both use the same versioned lobby name.
 */
using System.Text;

using TMPro;

using UnityEngine;

using Photon.Pun;
using Photon.Realtime;

public class LobbyHandler : MonoBehaviour
{
    private readonly char[] alphabets = {'A','B','C','D','E','F','G','H','I','J','K','L','M','N','O','P','Q','R','S','T','U','V','W','X','Y','Z' };
    [SerializeField] private string UniqueID;
    [SerializeField] private TMP_Text UID_Display;
    [SerializeField] private TMP_InputField UID_Input;

    private void OnEnable()
    {
        UniqueID = GenerateRandomCode(5);
        UID_Display.text = UniqueID;
    }

    public void CreateIDRoom()
    {
        if (!PhotonNetwork.IsConnected)
        {
            Popup.Instance.ShowPopup("Please check your\nInternet Connection.");
            return;
        }

        UID_Display.text = UniqueID;

        // IsVisible false keeps the room out of random matchmaking, so only the code reaches it.
        // The TTLs are in milliseconds.
        RoomOptions options = new RoomOptions { MaxPlayers = 2, IsOpen = true, IsVisible = false, PlayerTtl = 4000, EmptyRoomTtl = 2000 };
        PhotonNetwork.CreateRoom(UniqueID, options, new TypedLobby("Kancha" + PhotonNetwork.AppVersion, LobbyType.Default));
    }

    public void JoinIDRoom()
    {
        if (!PhotonNetwork.IsConnectedAndReady)
        {
            Popup.Instance.ShowPopup("Please check your\nInternet Connection.");
            return;
        }

        UID_Display.text = UID_Input.text;

        // The code is upper-cased because generated codes use only capital letters. The display
        // keeps the raw input.
        PhotonNetwork.JoinRoom(UID_Input.text.ToUpper());
    }

    public void LeaveRoom()
    {
        if (PhotonNetwork.InRoom) { PhotonNetwork.LeaveRoom(); }
    }

    private string GenerateRandomCode(int length)
    {
        StringBuilder code = new StringBuilder();

        for (byte i = 0; i < length; i++)
        {
            // Random.Range with ints excludes the maximum, so the index is 0 to 25.
            code.Append(alphabets[Random.Range(0, alphabets.Length)]);
        }

        return code.ToString();
    }
}
