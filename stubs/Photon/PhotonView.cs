// Stand-in for the Photon PUN 2 client's components (PhotonView and the PUN behaviours), written for
// this project.
using System;
using UnityEngine;
using Photon.Realtime;

namespace Photon.Pun
{
    public enum RpcTarget { All = 0, Others = 1 }

    /// <summary>Marks a method that RPC may call by name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    /// <summary>A networked object's identity: the same ViewID names it on every client in the room.
    /// Scene objects get fixed ids from the scene; PhotonNetwork.Instantiate gives fresh ones.</summary>
    public class PhotonView : MonoBehaviour
    {
        public int ViewID;

        /// <summary>The view with this id among every scene object, inactive ones too; null if none.</summary>
        public static PhotonView Find(int viewID) => PhotonNetwork.FindView(viewID);

        public void RPC(string methodName, RpcTarget target, params object[] parameters) =>
            PhotonNetwork.Rpc(this, methodName, target, parameters ?? Array.Empty<object>());
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        [NonSerialized] PhotonView pvCache;

        public PhotonView photonView
        {
            get
            {
                if (pvCache == null) pvCache = GetComponent<PhotonView>();
                return pvCache;
            }
        }
    }

    /// <summary>Receives the network callbacks while active and enabled.</summary>
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        public virtual void OnEnable() { }
        public virtual void OnDisable() { }
        public virtual void OnConnectedToMaster() { }
        public virtual void OnDisconnected(DisconnectCause cause) { }
        public virtual void OnCreatedRoom() { }
        public virtual void OnCreateRoomFailed(short returnCode, string message) { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnJoinRoomFailed(short returnCode, string message) { }
        public virtual void OnLeftRoom() { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
    }

    /// <summary>Flags only: bodies are not streamed here, each client simulates the same launches.</summary>
    public class PhotonRigidbodyView : MonoBehaviourPun
    {
        public bool m_SynchronizeVelocity = true;
        public bool m_TeleportEnabled;
    }
}
