// Stand-in for the Photon Realtime types the game uses (rooms, players, options, causes), written for
// this project. Room and player state comes from the game server stand-in (stubs/GameServer).
using System.Collections.Generic;
using Photon.Pun;

namespace Photon.Realtime
{
    public enum LobbyType : byte { Default = 0 }

    public enum MatchmakingMode : byte { FillRoom = 0 }

    /// <summary>
    /// PUN's causes such as MaxCcuReached and InvalidRegion are absent here.
    /// </summary>
    public enum DisconnectCause
    {
        None, ExceptionOnConnect, DnsExceptionOnConnect, ServerAddressInvalid, Exception, ServerTimeout,
        ClientTimeout, DisconnectByServerLogic, DisconnectByServerReasonUnknown, DisconnectByClientLogic,
        DisconnectByOperationLimit, OperationNotAllowedInCurrentState, ApplicationQuit
    }

    public class TypedLobby
    {
        public string Name;
        public LobbyType Type;
        public TypedLobby(string name, LobbyType type) { Name = name; Type = type; }
    }

    public class RoomOptions
    {
        public bool IsOpen { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public byte MaxPlayers;
        public int PlayerTtl;
        public int EmptyRoomTtl;
    }

    public class Player
    {
        string nickName = "";

        public int ActorNumber { get; internal set; }
        public bool IsLocal { get; }

        internal Player(int actorNumber, string nickName, bool isLocal)
        {
            ActorNumber = actorNumber;
            this.nickName = nickName ?? "";
            IsLocal = isLocal;
        }

        /// <summary>Set on the local player, the name reaches every client in the room.</summary>
        public string NickName
        {
            get => nickName;
            set
            {
                if (nickName == value) return;
                nickName = value ?? "";
                if (IsLocal) PhotonNetwork.SendNickName(nickName);
            }
        }

        internal void SetNickName(string value) => nickName = value ?? "";

        public override string ToString() => $"#{ActorNumber:00} '{nickName}'";
    }

    public class Room
    {
        bool isOpen, isVisible;
        byte maxPlayers;
        internal readonly List<Player> players = new();
        internal int masterActor;

        internal Room(string name, bool isOpen, bool isVisible, byte maxPlayers)
        {
            Name = name;
            this.isOpen = isOpen;
            this.isVisible = isVisible;
            this.maxPlayers = maxPlayers;
        }

        public string Name { get; }
        /// <summary>
        /// Each set sends the room's properties even if the value is unchanged; PUN's Room sends
        /// only a change.
        /// </summary>
        public bool IsOpen { get => isOpen; set { isOpen = value; PhotonNetwork.SendRoomProperties(this); } }
        public bool IsVisible { get => isVisible; set { isVisible = value; PhotonNetwork.SendRoomProperties(this); } }
        public byte MaxPlayers { get => maxPlayers; set { maxPlayers = value; PhotonNetwork.SendRoomProperties(this); } }
        public byte PlayerCount => (byte)players.Count;

        internal void SetProperties(bool open, bool visible, byte max) { isOpen = open; isVisible = visible; maxPlayers = max; }

        public override string ToString() =>
            $"Room: '{Name}' {(isVisible ? "visible" : "hidden")},{(isOpen ? "open" : "closed")} {PlayerCount}/{maxPlayers} players.";

        /// <summary>
        /// Custom properties always print empty here; PUN's Room prints those the room holds.
        /// </summary>
        public string ToStringFull() => ToString() + "\ncustomProps: {}";
    }
}
