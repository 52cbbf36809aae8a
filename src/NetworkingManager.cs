/*
 * Keeps a static instance and, on Start, connects to Photon with the app version as game version.
 * Most callbacks only log or show a popup. When another player enters and the room is full, the
 * master client closes the room and loads a match scene. PlayersInThisRoom is refreshed whenever a
 * player enters or leaves.
 */
using UnityEngine;

using Photon.Pun;
using Photon.Realtime;

public class NetworkingManager : MonoBehaviourPunCallbacks
{
    private static NetworkingManager cl;
    /// <summary>
    /// Set in Awake, so the last enabled instance wins.
    /// </summary>
    public static NetworkingManager Instance { get { return cl; } private set { cl = value; } }

    public Player[] PlayersInThisRoom;

    /// <summary>
    /// Valid only while in a room, since CurrentRoom is read directly.
    /// </summary>
    private bool IsRoomFull { get { return PhotonNetwork.CurrentRoom.PlayerCount == PhotonNetwork.CurrentRoom.MaxPlayers; } }

    private void Awake() { Instance = this; }

    private void Start()
    {
        // Ten network sends per second.
        PhotonNetwork.SendRate = 10;
        PhotonNetwork.GameVersion = Application.version;
        PhotonNetwork.ConnectUsingSettings();

        if (PhotonNetwork.InRoom) { PhotonNetwork.LeaveRoom(); }
    }

    public override void OnConnectedToMaster()
    {
        Debug.Log("Connected To Master.");
    }

    public override void OnDisconnected(DisconnectCause cause)
    {
        Debug.Log("Disconnedted: " + cause);
        Popup.Instance.ShowPopup("Disconnected:\n" + cause);
    }

    public override void OnCreatedRoom()
    {
        Debug.Log("Room ID: "+PhotonNetwork.CurrentRoom.Name+" created.");
    }

    public override void OnCreateRoomFailed(short returnCode, string message)
    {
        Popup.Instance.ShowPopup("Could not create Room:\n" + returnCode + ":" + message);
    }

    public override void OnJoinedRoom()
    {
        Debug.Log("Joined a Room of " + PhotonNetwork.CurrentRoom.PlayerCount + " players.");

        if (GameManager.Mode == GameMode.PlayingOnline) { print(PhotonNetwork.CurrentRoom.ToStringFull()); }
    }

    public override void OnJoinRoomFailed(short returnCode, string message)
    {
        Popup.Instance.ShowPopup("Could not join Room:\n" + returnCode + ":" + message);
    }

    public override void OnLeftRoom()
    {
        print("You left the Room.");
    }

    public override void OnPlayerEnteredRoom(Player newPlayer)
    {
        // This callback fires on existing clients when someone joins. With two-player rooms, the
        // creator loads the match when the second player arrives.
        if (PhotonNetwork.IsMasterClient && IsRoomFull)
        {
            // Closing and hiding the room stops others from joining a match that has started.
            PhotonNetwork.CurrentRoom.IsOpen = PhotonNetwork.CurrentRoom.IsVisible = false;

            string[] scene = {"5. Alley", "4. House", "3. Market" };
            // Int Random.Range picks index 0, 1 or 2.
            PhotonNetwork.LoadLevel(scene[Random.Range(0, scene.Length)]);//Load 2P match
        }

        PlayersInThisRoom = PhotonNetwork.PlayerList;
    }

    public override void OnPlayerLeftRoom(Player otherPlayer)
    {
        PlayersInThisRoom = PhotonNetwork.PlayerList;
    }
}
