/*
 * Stand-in for LabFusion's session layer and its network: the host program starts a session as
 * host (listening on 127.0.0.1:PORT) or joins one, and calls Update before every frame. Between
 * processes one TCP link per client carries length-prefixed frames: the player list, module
 * messages, entity spawns, poses and despawns, hand grabs and level changes. What arrives is
 * read on a background thread and handled on the main thread in Update.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Entities;
using LabFusion.Player;
using LabFusion.Scene;
using LabFusion.SDK.Modules;
using UnityEngine;

namespace LabFusion.Network;

public static class FusionSession {
    enum Kind : byte { Welcome = 1, Players, Module, Spawn, Pose, Despawn, Hand, Scene, Joined, Left }

    sealed class Link {
        public TcpClient Client;
        public byte SmallID;
        public void Write(Kind kind, byte[] body) {
            try {
                lock (this) {
                    var stream = Client.GetStream();
                    stream.Write(BitConverter.GetBytes(body.Length + 1)); stream.WriteByte((byte)kind); stream.Write(body);
                }
            } catch (Exception) { }
        }
    }

    public const ulong PlatformBase = 76561190000000000;
    static readonly ConcurrentQueue<(Link From, Kind Kind, byte[] Body)> inbox = new();
    static readonly List<Link> links = new();
    static readonly List<Action> nextFrame = new();
    static readonly Dictionary<ushort, (Vector3, Quaternion)> sentPoses = new();
    static TcpListener listener;
    static Link server;
    static ushort nextEntity;
    static bool loadStarted;

    static readonly Dictionary<ushort, string> barcodes = new();

    /// <summary>
    /// Raised for each module message sent to another process, with its target (null: the server),
    /// its handler's type name and its bytes.
    /// </summary>
    public static event Action<byte?, string, byte[]> ModuleSent;

    static Vector3 Seat(byte smallId) => new(1.5f * smallId, 1.6f, 0);
    static RigRefs BuildRig(string name, byte smallId) {
        var root = new GameObject(name);
        root.transform.position = new Vector3(1.5f * smallId, 0, 0);
        Hand MakeHand(string side, float x) {
            var hand = new GameObject(side); hand.transform.SetParent(root.transform, false);
            hand.transform.localPosition = new Vector3(x, 1.1f, .3f);
            return hand.AddComponent<Hand>();
        }
        var head = new GameObject("Head"); head.transform.SetParent(root.transform, false); head.transform.localPosition = Seat(0);
        return new RigRefs { Head = head.transform, LeftHand = MakeHand("LeftHand", -.25f), RightHand = MakeHand("RightHand", .25f) };
    }

    /// <summary>
    /// The local player's rig, as the game gives it before any session.
    /// </summary>
    public static void CreateLocalRig() {
        var rig = BuildRig("Local rig", 0);
        BoneLib.Player.Head = rig.Head; BoneLib.Player.LeftHand = rig.LeftHand; BoneLib.Player.RightHand = rig.RightHand;
    }
    static RigRefs LocalRig => new() { Head = BoneLib.Player.Head, LeftHand = BoneLib.Player.LeftHand, RightHand = BoneLib.Player.RightHand };

    static void AddPlayer(byte smallId, ulong platformId, bool local) {
        var id = new PlayerID(smallId, platformId);
        PlayerIDManager.PlayerIDs.Add(id);
        if (local) { PlayerIDManager.LocalID = id; BoneLib.Player.Head.parent.position = new Vector3(1.5f * smallId, 0, 0); }
        NetworkPlayerManager.players[smallId] = new NetworkPlayer { RigRefs = local ? LocalRig : BuildRig("Rig " + smallId, smallId) };
    }
    static void RemovePlayer(PlayerID id) {
        PlayerIDManager.PlayerIDs.Remove(id);
        if (id != PlayerIDManager.LocalID && NetworkPlayerManager.players.Remove(id.SmallID, out var p)) UnityEngine.Object.Destroy(p.RigRefs.Head.parent.gameObject);
    }

    public static void StartHost(int port) {
        NetworkInfo.HasServer = NetworkInfo.IsHost = true;
        AddPlayer(0, PlatformBase, true);
        // This stub listens only on the loopback address, so every player runs on the same
        // machine; LabFusion instead connects players through its networking layer, such as Steam,
        // not a local TCP port.
        listener = new TcpListener(IPAddress.Loopback, port); listener.Start();
        new Thread(() => {
            try { while (true) { var client = listener.AcceptTcpClient(); client.NoDelay = true; var link = new Link { Client = client }; inbox.Enqueue((link, Kind.Joined, Array.Empty<byte>())); Read(link); } } catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// The session exists once the host's welcome has arrived.
    /// </summary>
    public static void Join(int port) {
        var client = new TcpClient(); client.Connect(IPAddress.Loopback, port); client.NoDelay = true;
        server = new Link { Client = client };
        // The welcome is awaited here, so the session exists from the first frame on.
        ReadFrame(server);
        Read(server);
    }

    static void ReadFrame(Link link) {
        var reader = new BinaryReader(link.Client.GetStream());
        int length = reader.ReadInt32(); var frame = reader.ReadBytes(length);
        if (length < 1 || frame.Length < length) throw new EndOfStreamException();
        inbox.Enqueue((link, (Kind)frame[0], frame[1..]));
    }

    static void Read(Link link) => new Thread(() => {
        try { while (true) ReadFrame(link); } catch (Exception) { inbox.Enqueue((link, Kind.Left, Array.Empty<byte>())); }
    }) { IsBackground = true }.Start();

    static byte[] Body(Action<BinaryWriter> write) { var m = new MemoryStream(); using (var w = new BinaryWriter(m)) write(w); return m.ToArray(); }
    static void Send(Link to, Kind kind, byte[] body) => to?.Write(kind, body);
    static void ToClients(Kind kind, byte[] body, Link except = null) { foreach (var l in links) if (l != except) l.Write(kind, body); }
    static void WritePose(BinaryWriter w, Transform t) { var p = t.position; var r = t.rotation; w.Write(p.x); w.Write(p.y); w.Write(p.z); w.Write(r.x); w.Write(r.y); w.Write(r.z); w.Write(r.w); }
    static (Vector3, Quaternion) ReadPose(BinaryReader r) => (new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));

    /// <summary>
    /// Sends a module message along its route: a null target is the server.
    /// </summary>
    internal static void Relay(string handler, byte? target, byte[] bytes) {
        var local = PlayerIDManager.LocalID;
        if (!NetworkInfo.HasServer || local == null) return;
        if (target == local.SmallID || target == null && NetworkInfo.IsHost) { ModuleMessageManager.Dispatch(handler, new ReceivedMessage { Sender = local.SmallID, IsServerHandled = target == null, Bytes = bytes }); return; }
        var link = NetworkInfo.IsHost ? links.FirstOrDefault(l => l.SmallID == target) : server;
        ModuleSent?.Invoke(target, handler, bytes);
        Send(link, Kind.Module, Body(w => { w.Write(handler); w.Write(local.SmallID); w.Write(target.HasValue); w.Write(target ?? 0); w.Write(bytes.Length); w.Write(bytes); }));
    }

    internal static void NextFrame(Action action) => nextFrame.Add(action);

    internal static NetworkEntity SpawnEntity(SpawnableCrate crate, Vector3 position, Quaternion rotation) {
        var e = NetworkEntityManager.Register(++nextEntity, crate.Instantiate(position, rotation));
        var t = e.MarrowEntity.transform;
        sentPoses[e.ID] = (t.position, t.rotation); barcodes[e.ID] = crate.Barcode;
        ToClients(Kind.Spawn, Body(w => { w.Write(e.ID); w.Write(crate.Barcode); WritePose(w, t); }));
        return e;
    }

    internal static void DespawnEntity(ushort id) {
        NetworkEntityManager.Unregister(id); sentPoses.Remove(id); barcodes.Remove(id);
        if (NetworkInfo.IsHost) ToClients(Kind.Despawn, Body(w => w.Write(id)));
    }

    /// <summary>
    /// Puts the local right hand on an entity (or takes it off with null); the host hears of it.
    /// </summary>
    public static void Grab(ushort? id) {
        BoneLib.Player.RightHand.m_CurrentAttachedGO = id is ushort i ? NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(i)?.MarrowEntity?.gameObject : null;
        var local = PlayerIDManager.LocalID;
        if (local == null) return;
        var body = Body(w => { w.Write(local.SmallID); w.Write(id ?? 0); });
        if (NetworkInfo.IsHost) ToClients(Kind.Hand, body); else Send(server, Kind.Hand, body);
    }

    /// <summary>
    /// Loads another level: every entity goes with the old one, and IsLoading is true for one frame.
    /// </summary>
    public static void LoadLevel(string barcode) {
        foreach (var id in NetworkEntityManager.IDManager.RegisteredEntities.entities.Keys.ToArray()) DespawnEntity(id);
        FusionSceneManager.Barcode = barcode; FusionSceneManager.loading = true; loadStarted = true;
        if (NetworkInfo.IsHost) ToClients(Kind.Scene, Body(w => w.Write(barcode)));
    }

    static void SendPlayers() => ToClients(Kind.Players, Body(w => { w.Write(PlayerIDManager.PlayerIDs.Count); foreach (var p in PlayerIDManager.PlayerIDs) { w.Write(p.SmallID); w.Write(p.PlatformID); } }));

    /// <summary>
    /// Called by the host program before every frame.
    /// </summary>
    public static void Update() {
        // In the game, IsLoading stays true until the level has finished loading, not for a fixed
        // number of frames as here.
        if (loadStarted) loadStarted = false; else FusionSceneManager.loading = false;
        var due = nextFrame.ToArray(); nextFrame.Clear();
        foreach (var action in due) action();
        while (inbox.TryDequeue(out var item)) Handle(item.From, item.Kind, new BinaryReader(new MemoryStream(item.Body)));
        if (!NetworkInfo.IsHost) return;
        foreach (var e in NetworkEntityManager.IDManager.RegisteredEntities.entities.Values) {
            if (e.MarrowEntity == null) continue;
            var t = e.MarrowEntity.transform;
            // Only the host sends poses here, for every entity whose transform changed since its
            // last send, whichever player owns it; in LabFusion, the owner of a networked entity
            // sends its pose.
            if (sentPoses.TryGetValue(e.ID, out var sent) && sent.Item1.Equals(t.position) && sent.Item2.Equals(t.rotation)) continue;
            sentPoses[e.ID] = (t.position, t.rotation);
            ToClients(Kind.Pose, Body(w => { w.Write(e.ID); WritePose(w, t); }));
        }
    }

    static void Handle(Link from, Kind kind, BinaryReader r) {
        var entities = NetworkEntityManager.IDManager.RegisteredEntities;
        switch (kind) {
            case Kind.Joined: {
                byte id = 1; while (PlayerIDManager.GetPlayerID(id) != null) id++;
                from.SmallID = id; links.Add(from);
                // Platform IDs here are PlatformBase plus the SmallID, so they follow join order;
                // in LabFusion, a PlatformID is the player's account ID on the platform.
                AddPlayer(id, PlatformBase + id, false);
                Send(from, Kind.Welcome, Body(w => { w.Write(id); w.Write(PlatformBase + id); w.Write(FusionSceneManager.Barcode); }));
                foreach (var e in entities.entities.Values.Where(e => e.MarrowEntity != null))
                    Send(from, Kind.Spawn, Body(w => { w.Write(e.ID); w.Write(barcodes[e.ID]); WritePose(w, e.MarrowEntity.transform); }));
                SendPlayers();
                break;
            }
            case Kind.Welcome: {
                byte id = r.ReadByte(); ulong platform = r.ReadUInt64();
                FusionSceneManager.Barcode = r.ReadString();
                NetworkInfo.HasServer = true; NetworkInfo.IsHost = false;
                AddPlayer(id, platform, true);
                break;
            }
            case Kind.Players: {
                var list = Enumerable.Range(0, r.ReadInt32()).Select(_ => (Small: r.ReadByte(), Platform: r.ReadUInt64())).ToList();
                foreach (var p in PlayerIDManager.PlayerIDs.ToArray()) if (!list.Contains((p.SmallID, p.PlatformID))) RemovePlayer(p);
                foreach (var (small, platform) in list) if (PlayerIDManager.GetPlayerID(small) == null) AddPlayer(small, platform, false);
                break;
            }
            case Kind.Module: {
                string handler = r.ReadString(); byte sender = r.ReadByte(); bool targeted = r.ReadBoolean(); byte target = r.ReadByte(); var bytes = r.ReadBytes(r.ReadInt32());
                if (!NetworkInfo.IsHost) { ModuleMessageManager.Dispatch(handler, new ReceivedMessage { Sender = sender, IsServerHandled = false, Bytes = bytes }); break; }
                // The host trusts the link, not the sender the frame names.
                if (targeted && target != 0) { Send(links.FirstOrDefault(l => l.SmallID == target), Kind.Module, Body(w => { w.Write(handler); w.Write(from.SmallID); w.Write(true); w.Write(target); w.Write(bytes.Length); w.Write(bytes); })); break; }
                ModuleMessageManager.Dispatch(handler, new ReceivedMessage { Sender = from.SmallID, IsServerHandled = !targeted, Bytes = bytes });
                break;
            }
            case Kind.Spawn: {
                ushort id = r.ReadUInt16(); string barcode = r.ReadString(); var (p, q) = ReadPose(r);
                if (new SpawnableCrateReference(barcode).TryGetCrate(out var crate)) NetworkEntityManager.Register(id, crate.Instantiate(p, q));
                break;
            }
            case Kind.Pose: {
                var body = entities.GetEntity(r.ReadUInt16())?.MarrowEntity; var (p, q) = ReadPose(r);
                if (body != null) { body.transform.position = p; body.transform.rotation = q; }
                break;
            }
            case Kind.Despawn: NetworkEntityManager.Unregister(r.ReadUInt16()); break;
            case Kind.Hand: {
                // Only the right hand's held object is carried by this stub; LabFusion syncs each
                // player's whole rig, both hands included.
                byte small = NetworkInfo.IsHost ? from.SmallID : r.ReadByte(); if (NetworkInfo.IsHost) r.ReadByte(); ushort id = r.ReadUInt16();
                if (small != PlayerIDManager.LocalID?.SmallID && NetworkPlayerManager.TryGetPlayer(small, out var player)) player.RigRefs.RightHand.m_CurrentAttachedGO = entities.GetEntity(id)?.MarrowEntity?.gameObject;
                if (NetworkInfo.IsHost) ToClients(Kind.Hand, Body(w => { w.Write(small); w.Write(id); }), from);
                break;
            }
            case Kind.Scene: LoadLevel(r.ReadString()); break;
            case Kind.Left: {
                if (from == server) { Stop(); break; }
                if (!links.Remove(from)) break;
                var id = PlayerIDManager.GetPlayerID(from.SmallID);
                if (id != null) RemovePlayer(id);
                SendPlayers();
                break;
            }
        }
    }

    /// <summary>
    /// Leaves the session: the links close and the session's players and entities are gone.
    /// </summary>
    public static void Stop() {
        listener?.Stop(); listener = null;
        server?.Client.Close(); server = null;
        foreach (var l in links) l.Client.Close();
        links.Clear();
        foreach (var id in NetworkEntityManager.IDManager.RegisteredEntities.entities.Keys.ToArray()) NetworkEntityManager.Unregister(id);
        foreach (var p in PlayerIDManager.PlayerIDs.ToArray()) RemovePlayer(p);
        PlayerIDManager.LocalID = null; NetworkPlayerManager.players.Clear();
        NetworkInfo.HasServer = NetworkInfo.IsHost = false;
    }
}
