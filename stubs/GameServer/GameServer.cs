// A small stand-in for the game's hosted server (Photon Cloud), written for this project. It listens on
// loopback only and speaks newline-delimited JSON with the PUN client stand-in (stubs/Photon). It holds
// rooms (name, open, visible, max players, players in join order with actor numbers and nicknames) and
// relays what a client sends to the other players of its room, in order. The first player in a room is
// its master client; when the master leaves, the next one is.
// Start: dotnet run --project stubs/GameServer [PORT]   (else $KANCHA_PORT, else 5055; 0 picks a free port)
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

static class GameServer
{
    // Error codes and messages as the real server gives them.
    const short GameIdAlreadyExists = 32766, GameFull = 32765, GameClosed = 32764, GameDoesNotExist = 32758, NotAllowed = -3;

    internal static readonly object Gate = new();
    static readonly Dictionary<string, Room> rooms = new();

    static void Main(string[] args)
    {
        string setting = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("KANCHA_PORT");
        int port = int.TryParse(setting, out int p) ? p : 5055;
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"Listening on {((IPEndPoint)listener.LocalEndpoint).Port}");
        while (true)
        {
            var tcp = listener.AcceptTcpClient();
            new Client(tcp).Start();
        }
    }

    /// <summary>Handles one message from a client; runs under the gate, so rooms see one message at a time.</summary>
    internal static void Handle(Client client, string line)
    {
        var m = JsonNode.Parse(line).AsObject();
        string type = (string)m["t"];
        if (client.Room == null && m["nick"] != null) client.Nick = (string)m["nick"];
        switch (type)
        {
            case "hello":
                client.Post(new JsonObject { ["t"] = "welcome" });
                break;
            case "create":
                if (client.Room != null) { Fail(client, "createFailed", NotAllowed, "Operation not allowed in current state"); break; }
                CreateAndJoin(client, m);
                break;
            case "join":
                if (client.Room != null) { Fail(client, "joinFailed", NotAllowed, "Operation not allowed in current state"); break; }
                if (!rooms.TryGetValue(Key((string)m["ver"], (string)m["name"]), out var room)) Fail(client, "joinFailed", GameDoesNotExist, "Game does not exist");
                else if (!room.Open) Fail(client, "joinFailed", GameClosed, "Game closed");
                else if (room.IsFull) Fail(client, "joinFailed", GameFull, "Game full");
                else Join(client, room, false);
                break;
            case "random":
                if (client.Room != null) { Fail(client, "joinFailed", NotAllowed, "Operation not allowed in current state"); break; }
                int expectedMax = (int)m["expectedMax"];
                var open = rooms.Values.FirstOrDefault(r => r.Version == (string)m["ver"] && r.Lobby == (string)m["lobby"]
                    && r.Open && r.Visible && !r.IsFull && (expectedMax == 0 || r.Max == expectedMax));
                if (open != null) Join(client, open, false);
                else CreateAndJoin(client, m);
                break;
            case "leave":
                Leave(client);
                client.Post(new JsonObject { ["t"] = "left" });
                break;
            case "nick":
                client.Nick = (string)m["name"] ?? "";
                Others(client, new JsonObject { ["t"] = "nick", ["actor"] = client.Actor, ["name"] = client.Nick }.ToJsonString());
                break;
            case "props":
                if (client.Room == null) break;
                client.Room.Open = (bool)m["open"];
                client.Room.Visible = (bool)m["visible"];
                client.Room.Max = (int)m["max"];
                Others(client, line);
                break;
            default:
                // Instantiations, destroys, RPCs and level loads go to the others as they are.
                Others(client, line);
                break;
        }
    }

    static string Key(string version, string name) => version + "\n" + name;

    /// <summary>Makes the room the message names (a fresh name when none) and puts the client in it; a taken name fails.</summary>
    static void CreateAndJoin(Client client, JsonObject m)
    {
        string name = (string)m["name"];
        if (string.IsNullOrEmpty(name)) name = Guid.NewGuid().ToString();
        if (rooms.ContainsKey(Key((string)m["ver"], name))) Fail(client, "createFailed", GameIdAlreadyExists, "A game with the specified id already exist.");
        else Join(client, Create(m, name), true);
    }

    static Room Create(JsonObject m, string name)
    {
        var room = new Room
        {
            Name = name, Version = (string)m["ver"], Lobby = (string)m["lobby"],
            Max = (int)m["max"], Open = (bool)m["open"], Visible = (bool)m["visible"],
        };
        rooms[Key(room.Version, name)] = room;
        return room;
    }

    static void Join(Client client, Room room, bool created)
    {
        client.Room = room;
        client.Actor = room.NextActor++;
        room.Players.Add(client);
        var players = new JsonArray();
        foreach (var p in room.Players) players.Add(new JsonObject { ["actor"] = p.Actor, ["nick"] = p.Nick });
        client.Post(new JsonObject
        {
            ["t"] = "joined", ["created"] = created, ["name"] = room.Name, ["open"] = room.Open, ["visible"] = room.Visible,
            ["max"] = room.Max, ["actor"] = client.Actor, ["master"] = room.Players[0].Actor, ["players"] = players,
        });
        Others(client, new JsonObject { ["t"] = "entered", ["actor"] = client.Actor, ["nick"] = client.Nick }.ToJsonString());
    }

    /// <summary>Takes the client out of its room; the others hear who left and who is master now.</summary>
    internal static void Leave(Client client)
    {
        var room = client.Room;
        if (room == null) return;
        room.Players.Remove(client);
        client.Room = null;
        if (room.Players.Count == 0) { rooms.Remove(Key(room.Version, room.Name)); return; }
        var message = new JsonObject { ["t"] = "playerLeft", ["actor"] = client.Actor, ["master"] = room.Players[0].Actor }.ToJsonString();
        foreach (var p in room.Players) p.Post(message);
    }

    static void Others(Client client, string line)
    {
        if (client.Room == null) return;
        foreach (var p in client.Room.Players) if (p != client) p.Post(line);
    }

    static void Fail(Client client, string type, short code, string message) =>
        client.Post(new JsonObject { ["t"] = type, ["code"] = code, ["msg"] = message });
}

class Room
{
    public string Name, Version, Lobby;
    public int Max;
    public bool Open, Visible;
    public int NextActor = 1;
    public readonly List<Client> Players = new();
    public bool IsFull => Max > 0 && Players.Count >= Max;
}

/// <summary>One connected game: a reader thread, and a writer thread draining its outbox in order.
/// Both end when the socket closes.</summary>
class Client
{
    readonly TcpClient tcp;
    readonly BlockingCollection<string> outbox = new();
    public Room Room;
    public int Actor;
    public string Nick = "";

    public Client(TcpClient tcp) { this.tcp = tcp; tcp.NoDelay = true; }

    public void Start()
    {
        new Thread(Read) { IsBackground = true }.Start();
        new Thread(Write) { IsBackground = true }.Start();
    }

    public void Post(JsonObject message) => Post(message.ToJsonString());

    public void Post(string line)
    {
        try { outbox.Add(line); }
        catch (InvalidOperationException) { }
    }

    void Read()
    {
        try
        {
            var reader = new StreamReader(tcp.GetStream(), new UTF8Encoding(false));
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                lock (GameServer.Gate)
                {
                    try { GameServer.Handle(this, line); }
                    catch (Exception e) { Console.Error.WriteLine($"Bad message ({e.Message}): {line}"); }
                }
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        lock (GameServer.Gate) GameServer.Leave(this);
        outbox.CompleteAdding();
    }

    void Write()
    {
        try
        {
            var writer = new StreamWriter(tcp.GetStream(), new UTF8Encoding(false));
            foreach (var line in outbox.GetConsumingEnumerable())
            {
                writer.Write(line + "\n");
                if (outbox.Count == 0) writer.Flush();
            }
            writer.Flush();
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        tcp.Close();
    }
}
