// Stand-in for the Photon PUN 2 client (PhotonNetwork), written for this project. It talks to the
// game server stand-in (stubs/GameServer) named by the setting KANCHA_SERVER (host:port, default
// localhost:5055). What the server sends is applied on the main thread, in order, each frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        /// <summary>The prefabs Instantiate can make, by name (filled by whoever builds the game).</summary>
        public static readonly Dictionary<string, GameObject> Prefabs = new();

        public static string GameVersion { get; set; } = "";
        public static string AppVersion => GameVersion;
        /// <summary>
        /// Only stored in this stub, which sends each message at once; in PUN, SendRate paces
        /// outgoing packets.
        /// </summary>
        public static int SendRate { get; set; } = 30;
        public static bool AutomaticallySyncScene { get; set; }
        public static float KeepAliveInBackground { get; set; } = 60f;

        static readonly ConcurrentQueue<(Connection, JsonElement)> inbox = new();
        static readonly Queue<(Connection, JsonElement)> pending = new();
        static readonly Dictionary<int, PhotonView> views = new();
        static readonly HashSet<int> destroyedViews = new();
        static readonly Dictionary<(Type, string), MethodInfo[]> rpcMethods = new();
        static readonly Player localPlayer = new(-1, "", true);
        static Connection connection;
        static bool connected, busy;
        static Room room;
        static int lastViewId;

        static PhotonNetwork() { Engine.PreUpdate += Dispatch; }

        public static bool IsConnected => connected;
        public static bool IsConnectedAndReady => connected && !busy;
        public static bool InRoom => room != null;
        public static Room CurrentRoom => room;
        public static Player LocalPlayer => localPlayer;
        public static Player MasterClient => room?.players.FirstOrDefault(p => p.ActorNumber == room.masterActor);
        public static bool IsMasterClient => room != null && room.masterActor == localPlayer.ActorNumber;
        public static Player[] PlayerList => room == null ? new Player[0] : room.players.OrderBy(p => p.ActorNumber).ToArray();

        // ------------------------------------------------------------------ connection and rooms

        /// <summary>Connects in the background; OnConnectedToMaster or OnDisconnected follows.</summary>
        public static bool ConnectUsingSettings()
        {
            if (connection != null) return false;
            string address = Environment.GetEnvironmentVariable("KANCHA_SERVER");
            connection = new Connection(inbox);
            connection.Start(string.IsNullOrWhiteSpace(address) ? "localhost:5055" : address.Trim());
            return true;
        }

        public static bool CreateRoom(string roomName, RoomOptions roomOptions = null, TypedLobby typedLobby = null, string[] expectedUsers = null)
        {
            if (!ReadyForMatchmaking(nameof(CreateRoom))) return false;
            var o = roomOptions ?? new RoomOptions();
            Send(Wire.Message("create", ("name", roomName), ("lobby", typedLobby?.Name ?? ""), ("ver", AppVersion ?? ""),
                ("max", o.MaxPlayers), ("open", o.IsOpen), ("visible", o.IsVisible), ("nick", localPlayer.NickName)));
            return true;
        }

        /// <summary>
        /// A null or empty room name is sent as empty and fails on the server with
        /// GameDoesNotExist, whereas PUN logs an error and returns false without sending anything.
        /// </summary>
        public static bool JoinRoom(string roomName, string[] expectedUsers = null)
        {
            if (!ReadyForMatchmaking(nameof(JoinRoom))) return false;
            Send(Wire.Message("join", ("name", roomName ?? ""), ("ver", AppVersion ?? ""), ("nick", localPlayer.NickName)));
            return true;
        }

        /// <summary>
        /// Custom properties, matchmaking mode, SQL filter and expected users are ignored here; PUN
        /// filters rooms by them, while this server matches only version, lobby, openness,
        /// visibility and size.
        /// </summary>
        public static bool JoinRandomOrCreateRoom(Hashtable expectedCustomRoomProperties = null, byte expectedMaxPlayers = 0,
            MatchmakingMode matchingType = MatchmakingMode.FillRoom, TypedLobby typedLobby = null, string sqlLobbyFilter = null,
            string roomName = null, RoomOptions roomOptions = null, string[] expectedUsers = null)
        {
            if (!ReadyForMatchmaking(nameof(JoinRandomOrCreateRoom))) return false;
            var o = roomOptions ?? new RoomOptions();
            Send(Wire.Message("random", ("expectedMax", expectedMaxPlayers), ("name", roomName), ("lobby", typedLobby?.Name ?? ""),
                ("ver", AppVersion ?? ""), ("max", o.MaxPlayers), ("open", o.IsOpen), ("visible", o.IsVisible), ("nick", localPlayer.NickName)));
            return true;
        }

        /// <summary>
        /// becomeInactive is ignored, so the player always leaves for good, where PUN can let it
        /// leave as inactive so it can rejoin.
        /// </summary>
        public static bool LeaveRoom(bool becomeInactive = true)
        {
            if (room == null || !connected) return false;
            room = null;
            busy = true;
            Send(Wire.Message("leave"));
            return true;
        }

        static bool ReadyForMatchmaking(string operation)
        {
            if (IsConnectedAndReady && room == null)
            {
                busy = true;
                return true;
            }
            Debug.LogError($"{operation} failed. Client is not connected to the master server or not yet ready to call operations.");
            return false;
        }

        /// <summary>Loads a level; the master client's call loads it on the room's clients that sync scenes.</summary>
        public static void LoadLevel(string levelName)
        {
            // The master sends the level regardless of its own AutomaticallySyncScene, and only to
            // players now in the room; PUN keeps the level in a room property, so later joiners
            // load it too.
            if (IsMasterClient) Send(Wire.Message("load", ("name", levelName)));
            SceneManager.LoadScene(levelName);
        }

        internal static void SendNickName(string name)
        {
            if (room != null) Send(Wire.Message("nick", ("name", name)));
        }

        internal static void SendRoomProperties(Room r)
        {
            if (r == room) Send(Wire.Message("props", ("open", r.IsOpen), ("visible", r.IsVisible), ("max", r.MaxPlayers)));
        }

        static void Send(string line) => connection?.Send(line);

        // ------------------------------------------------------------------ networked objects

        /// <summary>Makes the prefab here and on every other client in the room, with the same view ids.</summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (room == null)
            {
                Debug.LogError($"Failed to Instantiate prefab: {prefabName}. Client should be in a room.");
                return null;
            }
            if (!Prefabs.TryGetValue(prefabName, out var prefab))
            {
                Debug.LogError($"Failed to find prefab \"{prefabName}\" in PhotonNetwork.Prefabs.");
                return null;
            }
            var ids = new int[prefab.GetComponentsInChildren<PhotonView>(true).Length];
            for (int i = 0; i < ids.Length; i++) ids[i] = localPlayer.ActorNumber * 1000 + ++lastViewId;
            var go = Spawn(prefab, position, rotation, ids);
            // The server relays this only to players now in the room and keeps nothing, so later
            // joiners never get the object and it stays when its creator leaves; PUN caches it and
            // by default removes it then.
            Send(Wire.Message("inst", ("prefab", prefabName), ("pos", position), ("rot", rotation), ("ids", ids)));
            return go;
        }

        // The views get their ids before the clone wakes, so its Awake and OnEnable see them.
        static GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation, int[] ids)
        {
            bool active = prefab.activeSelf;
            prefab.SetActive(false);
            GameObject go;
            try { go = UnityEngine.Object.Instantiate(prefab, position, rotation); }
            finally { prefab.SetActive(active); }
            var found = go.GetComponentsInChildren<PhotonView>(true);
            for (int i = 0; i < found.Length && i < ids.Length; i++)
            {
                found[i].ViewID = ids[i];
                destroyedViews.Remove(ids[i]);
                views[ids[i]] = found[i];
            }
            go.SetActive(active);
            return go;
        }

        /// <summary>Destroys the object here and on the other clients in the room.</summary>
        public static void Destroy(GameObject targetGo)
        {
            if (targetGo == null) return;
            var found = targetGo.GetComponentsInChildren<PhotonView>(true);
            if (found.Length == 0)
            {
                Debug.LogError($"Failed to 'network-remove' GameObject because it has no PhotonView: {targetGo}");
                return;
            }
            // No owner check is made, so any client can destroy any networked object, where PUN
            // allows only the owner or the master client.
            foreach (var v in found) destroyedViews.Add(v.ViewID);
            if (room != null) Send(Wire.Message("destroy", ("view", found[0].ViewID)));
            UnityEngine.Object.Destroy(targetGo);
        }

        internal static PhotonView FindView(int id)
        {
            if (id <= 0 || destroyedViews.Contains(id)) return null;
            if (views.TryGetValue(id, out var known) && known != null && known.ViewID == id) return known;
            foreach (var go in Engine.SceneObjects)
                foreach (var v in go.GetComponents<PhotonView>())
                    if (v.ViewID == id) return views[id] = v;
            return null;
        }

        internal static void Rpc(PhotonView view, string method, RpcTarget target, object[] args)
        {
            if (room == null)
            {
                Debug.LogWarning($"RPCs can only be sent in rooms. Call of \"{method}\" gets executed locally only, if at all.");
                return;
            }
            if (view.ViewID <= 0)
            {
                Debug.LogError($"Illegal view ID:{view.ViewID} method: {method} GO:{view.gameObject.name}");
                return;
            }
            // The target is not sent, so every other player runs the call whatever the RpcTarget,
            // and buffered calls are not kept for later joiners as they are in PUN.
            Send(Wire.Message("rpc", ("view", view.ViewID), ("m", method), ("a", args)));
            if (target == RpcTarget.All) Invoke(view, method, args.Length, ps => args);
        }

        // Calls the [PunRPC] method of that name on every script of the view's object that has one.
        static void Invoke(PhotonView view, string method, int count, Func<ParameterInfo[], object[]> arguments)
        {
            bool found = false;
            foreach (var script in view.GetComponents<MonoBehaviour>())
                foreach (var m in RpcMethods(script.GetType(), method))
                {
                    var ps = m.GetParameters();
                    // Methods match on name and argument count only, and a trailing
                    // PhotonMessageInfo parameter is never filled; PUN also checks parameter types
                    // and can pass that info.
                    if (ps.Length != count) continue;
                    found = true;
                    try { m.Invoke(script, arguments(ps)); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                    catch (Exception e) { Debug.LogException(e); }
                    break;
                }
            if (!found)
                Debug.LogError($"PhotonView with ID {view.ViewID} has no [PunRPC] method \"{method}\" that takes {count} argument(s).");
        }

        static MethodInfo[] RpcMethods(Type type, string name)
        {
            if (rpcMethods.TryGetValue((type, name), out var found)) return found;
            var list = new List<MethodInfo>();
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                list.AddRange(t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                               .Where(m => m.Name == name && m.IsDefined(typeof(PunRPC), true)));
            return rpcMethods[(type, name)] = list.ToArray();
        }

        // ------------------------------------------------------------------ what the server sends

        // Runs each frame on the main thread: applies received messages in order. A message for a view
        // not made yet waits, and the rest wait behind it; nothing is applied while a scene load is pending.
        static void Dispatch()
        {
            while (inbox.TryDequeue(out var item)) pending.Enqueue(item);
            while (pending.Count > 0 && !Engine.LoadPending)
            {
                var (from, message) = pending.Peek();
                bool done = true;
                try { done = Apply(from, message); }
                catch (Exception e) { Debug.LogException(e); }
                if (!done) break;
                pending.Dequeue();
            }
        }

        static bool Apply(Connection from, JsonElement m)
        {
            if (from != connection) return true;
            switch (m.GetProperty("t").GetString())
            {
                case "_connected":
                    connected = true;
                    Callback(c => c.OnConnectedToMaster());
                    return true;
                case "_disconnected":
                    connection = null;
                    connected = busy = false;
                    room = null;
                    var cause = (DisconnectCause)m.GetProperty("cause").GetInt32();
                    Callback(c => c.OnDisconnected(cause));
                    return true;
                case "joined":
                    busy = false;
                    JoinedRoom(m);
                    if (m.GetProperty("created").GetBoolean()) Callback(c => c.OnCreatedRoom());
                    Callback(c => c.OnJoinedRoom());
                    return true;
                case "createFailed":
                    busy = false;
                    Callback(c => c.OnCreateRoomFailed(m.GetProperty("code").GetInt16(), m.GetProperty("msg").GetString()));
                    return true;
                case "joinFailed":
                    busy = false;
                    Callback(c => c.OnJoinRoomFailed(m.GetProperty("code").GetInt16(), m.GetProperty("msg").GetString()));
                    return true;
                case "left":
                    busy = false;
                    Callback(c => c.OnLeftRoom());
                    return true;
            }
            return room == null || ApplyInRoom(from, m);
        }

        static void JoinedRoom(JsonElement m)
        {
            room = new Room(m.GetProperty("name").GetString(), m.GetProperty("open").GetBoolean(),
                            m.GetProperty("visible").GetBoolean(), m.GetProperty("max").GetByte());
            localPlayer.ActorNumber = m.GetProperty("actor").GetInt32();
            room.masterActor = m.GetProperty("master").GetInt32();
            foreach (var p in m.GetProperty("players").EnumerateArray())
            {
                int actor = p.GetProperty("actor").GetInt32();
                room.players.Add(actor == localPlayer.ActorNumber ? localPlayer : new Player(actor, p.GetProperty("nick").GetString(), false));
            }
            lastViewId = 0;
            destroyedViews.Clear();
        }

        // Messages of the room: other players, their objects and RPCs. False: wait for the view.
        static bool ApplyInRoom(Connection from, JsonElement m)
        {
            switch (m.GetProperty("t").GetString())
            {
                case "entered":
                    var entered = new Player(m.GetProperty("actor").GetInt32(), m.GetProperty("nick").GetString(), false);
                    room.players.Add(entered);
                    Callback(c => c.OnPlayerEnteredRoom(entered));
                    return true;
                case "playerLeft":
                    int actor = m.GetProperty("actor").GetInt32();
                    var gone = room.players.FirstOrDefault(p => p.ActorNumber == actor);
                    room.players.Remove(gone);
                    // The master is updated without calling OnMasterClientSwitched, which PUN
                    // calls when the master changes.
                    room.masterActor = m.GetProperty("master").GetInt32();
                    if (gone != null) Callback(c => c.OnPlayerLeftRoom(gone));
                    return true;
                case "nick":
                    int who = m.GetProperty("actor").GetInt32();
                    room.players.FirstOrDefault(p => p.ActorNumber == who)?.SetNickName(m.GetProperty("name").GetString());
                    return true;
                case "props":
                    room.SetProperties(m.GetProperty("open").GetBoolean(), m.GetProperty("visible").GetBoolean(), m.GetProperty("max").GetByte());
                    return true;
                case "load":
                    if (AutomaticallySyncScene) SceneManager.LoadScene(m.GetProperty("name").GetString());
                    return true;
                case "inst":
                    string prefabName = m.GetProperty("prefab").GetString();
                    if (!Prefabs.TryGetValue(prefabName, out var prefab))
                        Debug.LogError($"Failed to find prefab \"{prefabName}\" in PhotonNetwork.Prefabs.");
                    else
                        Spawn(prefab, (Vector3)Wire.Read(m.GetProperty("pos"), typeof(Vector3)),
                              (Quaternion)Wire.Read(m.GetProperty("rot"), typeof(Quaternion)),
                              (int[])Wire.Read(m.GetProperty("ids"), typeof(int[])));
                    return true;
            }
            if (!m.TryGetProperty("view", out var viewProperty)) return true;
            int id = viewProperty.GetInt32();
            var view = FindView(id);
            // A missing view holds back this and all later messages until it appears, is destroyed
            // or the connection closes; PUN drops an RPC for a missing view.
            if (view == null) return destroyedViews.Contains(id) || from.Closed; // dropped, or wait for it
            if (m.GetProperty("t").GetString() == "destroy")
            {
                foreach (var v in view.GetComponentsInChildren<PhotonView>(true)) destroyedViews.Add(v.ViewID);
                UnityEngine.Object.Destroy(view.gameObject);
            }
            else if (m.GetProperty("t").GetString() == "rpc")
            {
                var args = m.GetProperty("a");
                Invoke(view, m.GetProperty("m").GetString(), args.GetArrayLength(),
                       ps => ps.Select((p, i) => Wire.Read(args[i], p.ParameterType)).ToArray());
            }
            return true;
        }

        static void Callback(Action<MonoBehaviourPunCallbacks> call)
        {
            foreach (var target in UnityEngine.Object.FindObjectsOfType<MonoBehaviourPunCallbacks>())
            {
                if (!target.isActiveAndEnabled) continue;
                try { call(target); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
