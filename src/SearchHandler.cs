/*
 * Offers random online matchmaking. SearchGame joins any open room in the versioned lobby, or
 * creates a visible two-player room if none fits. Leave exits the current room.
 */
using UnityEngine;

using Photon.Pun;
using Photon.Realtime;

public class SearchHandler : MonoBehaviour
{
    /// <summary>
    /// Visible and open, so other searchers can find and join this room.
    /// </summary>
    private readonly RoomOptions OpenRoom = new RoomOptions { MaxPlayers = 2, IsOpen = true, IsVisible = true, PlayerTtl = 3700, EmptyRoomTtl = 1999 };

    public void SearchGame()
    {
        if (!PhotonNetwork.IsConnectedAndReady)
        {
            Popup.Instance.ShowPopup("Please check your\nInternet Connection.");
            return;
        }

        const byte defaultPlayerPriority = 0;
        // Null filters match any room, and the null name lets the server name a created room.
        // FillRoom fills the oldest rooms first.
        PhotonNetwork.JoinRandomOrCreateRoom(
            null,
            defaultPlayerPriority,
            MatchmakingMode.FillRoom,
            new TypedLobby("Kancha" + PhotonNetwork.AppVersion, LobbyType.Default),
            null, null, OpenRoom);
    }

    public void Leave()
    {
        if (PhotonNetwork.InRoom)
            PhotonNetwork.LeaveRoom();
    }
}
