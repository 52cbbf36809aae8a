/*
 * On the menu, leaves any room, reconnects to Photon if needed and sets the background keep-alive
 * time.
 */
using Photon.Pun;
using UnityEngine;

class MainMenu : MonoBehaviour
{
    private void Start()
    {
        if (PhotonNetwork.InRoom)
            PhotonNetwork.LeaveRoom();

        if (!PhotonNetwork.IsConnected)
            PhotonNetwork.ConnectUsingSettings();

        PhotonNetwork.KeepAliveInBackground = 10f;
    }
    /// <summary>
    /// This undoes a pause left over from a match.
    /// </summary>
    private void OnEnable() => Time.timeScale = 1f;
}
