/*
 * Stand-in for LabFusion, the multiplayer mod: players, rigs, network entities, the spawner,
 * module messages and the level, as src/ calls them. The session itself (who is host, the link
 * between processes) lives in FusionSession.cs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using UnityEngine;

namespace LabFusion.Network {
    public static class NetworkInfo {
        public static bool HasServer { get; internal set; }
        public static bool IsHost { get; internal set; }
    }

    public enum NetworkChannel { Reliable, Unreliable }
    public enum ExpectedReceiverType { ServerOnly, ClientsOnly, Both }

    public readonly struct MessageRoute {
        /// <summary>
        /// A null target means the server.
        /// </summary>
        public byte? Target { get; }
        public NetworkChannel Channel { get; }
        public MessageRoute(byte target, NetworkChannel channel) { Target = target; Channel = channel; }
        internal MessageRoute(NetworkChannel channel) { Target = null; Channel = channel; }
    }

    public static class CommonMessageRoutes {
        public static MessageRoute ReliableToServer { get; } = new(NetworkChannel.Reliable);
    }

    public sealed class ReceivedMessage {
        public byte? Sender { get; init; }
        public bool IsServerHandled { get; init; }
        public byte[] Bytes { get; init; } = Array.Empty<byte>();
        public T ReadData<T>() where T : INetSerializable, new() {
            var data = new T();
            data.Serialize(new NetReader(Bytes));
            return data;
        }
    }

    public static class MessageRelay {
        public static void RelayModule<THandler, TData>(TData data, MessageRoute route) where THandler : ModuleMessageHandler where TData : INetSerializable {
            var writer = new NetWriter();
            data.Serialize(writer);
            FusionSession.Relay(typeof(THandler).FullName, route.Target, writer.ToArray());
        }
    }
}

namespace LabFusion.Network.Serialization {
    public interface INetSerializable {
        int? GetSize();
        void Serialize(INetSerializer serializer);
    }

    public interface INetSerializer {
        bool IsReader { get; }
        void SerializeValue(ref byte[] value);
    }

    /// <summary>
    /// A byte array travels as its 32-bit length, then its bytes.
    /// </summary>
    sealed class NetWriter : INetSerializer {
        readonly MemoryStream stream = new();
        public bool IsReader => false;
        public void SerializeValue(ref byte[] value) {
            value ??= Array.Empty<byte>();
            stream.Write(BitConverter.GetBytes(value.Length)); stream.Write(value);
        }
        public byte[] ToArray() => stream.ToArray();
    }

    sealed class NetReader : INetSerializer {
        readonly byte[] bytes; int at;
        public NetReader(byte[] bytes) { this.bytes = bytes; }
        public bool IsReader => true;
        public void SerializeValue(ref byte[] value) {
            if (at + 4 > bytes.Length) throw new EndOfStreamException();
            int length = BitConverter.ToInt32(bytes, at); at += 4;
            if (length < 0 || length > bytes.Length - at) throw new EndOfStreamException();
            value = bytes[at..(at + length)]; at += length;
        }
    }
}

namespace LabFusion.SDK.Modules {
    public abstract class ModuleMessageHandler {
        public abstract ExpectedReceiverType ExpectedReceiver { get; }
        protected abstract void OnHandleMessage(ReceivedMessage message);
        internal void Handle(ReceivedMessage message) => OnHandleMessage(message);
    }

    public static class ModuleMessageManager {
        static readonly Dictionary<string, ModuleMessageHandler> handlers = new();
        public static ModuleMessageHandler GetHandlerByType(Type type) => handlers.GetValueOrDefault(type.FullName);
        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new() => handlers[typeof(T).FullName] = new T();
        /// <summary>
        /// Hands a received message to the handler registered under that type name, if any.
        /// </summary>
        public static void Dispatch(string handler, ReceivedMessage message) { if (handlers.TryGetValue(handler, out var h)) h.Handle(message); }
    }
}

namespace LabFusion.Player {
    public sealed class PlayerID {
        public byte SmallID { get; }
        public ulong PlatformID { get; }
        public PlayerID(byte smallId, ulong platformId) { SmallID = smallId; PlatformID = platformId; }
        public bool IsValid => PlayerIDManager.PlayerIDs.Contains(this);
        public bool IsMe => this == PlayerIDManager.LocalID;
    }

    public static class PlayerIDManager {
        public static List<PlayerID> PlayerIDs { get; } = new();
        public static PlayerID LocalID { get; internal set; }
        public static ulong LocalPlatformID => LocalID?.PlatformID ?? 0;
        public static PlayerID GetPlayerID(ulong platformId) => PlayerIDs.FirstOrDefault(p => p.PlatformID == platformId);
        public static PlayerID GetPlayerID(byte smallId) => PlayerIDs.FirstOrDefault(p => p.SmallID == smallId);
    }
}

namespace LabFusion.Entities {
    public enum EntitySource { Unknown, Player, Script }

    public interface IMarrowEntityExtender {
        MarrowEntity MarrowEntity { get; }
    }

    public sealed class NetworkEntity : IMarrowEntityExtender {
        public ushort ID { get; internal set; }
        public bool IsRegistered { get; internal set; }
        public MarrowEntity MarrowEntity { get; internal set; }
        /// <summary>
        /// Gives the entity itself when it is of type T and null otherwise, whereas LabFusion looks
        /// the type up among the extenders attached to the entity.
        /// </summary>
        public T GetExtender<T>() where T : class => this as T;
    }

    public sealed class EntityCollection {
        internal readonly Dictionary<ushort, NetworkEntity> entities = new();
        public NetworkEntity GetEntity(ushort id) => entities.GetValueOrDefault(id);
    }

    public sealed class EntityIDManager {
        public EntityCollection RegisteredEntities { get; } = new();
    }

    public static class NetworkEntityManager {
        public static EntityIDManager IDManager { get; } = new();
        /// <summary>
        /// The host owns every entity in this stand-in.
        /// </summary>
        public static void TakeOwnership(NetworkEntity entity) { }
        internal static NetworkEntity Register(ushort id, GameObject body) {
            var e = new NetworkEntity { ID = id, IsRegistered = true, MarrowEntity = body.GetComponent<MarrowEntity>() };
            IDManager.RegisteredEntities.entities[id] = e;
            return e;
        }
        internal static void Unregister(ushort id) {
            if (!IDManager.RegisteredEntities.entities.Remove(id, out var e)) return;
            e.IsRegistered = false;
            if (e.MarrowEntity != null) UnityEngine.Object.Destroy(e.MarrowEntity.gameObject);
        }
    }

    public sealed class RigRefs {
        public Transform Head { get; internal set; }
        public Hand LeftHand { get; internal set; }
        public Hand RightHand { get; internal set; }
    }

    public sealed class NetworkPlayer {
        public RigRefs RigRefs { get; internal set; }
        public bool HasRig => RigRefs?.Head != null;
    }

    public static class NetworkPlayerManager {
        internal static readonly Dictionary<byte, NetworkPlayer> players = new();
        public static bool TryGetPlayer(byte smallId, out NetworkPlayer player) => players.TryGetValue(smallId, out player);
    }
}

namespace LabFusion.RPC {
    public static class NetworkAssetSpawner {
        public struct SpawnCallbackInfo {
            public NetworkEntity Entity;
            public GameObject Spawned;
        }

        public sealed class SpawnRequestInfo {
            public Spawnable Spawnable;
            public Vector3 Position;
            public Quaternion Rotation;
            public bool SpawnEffect;
            public EntitySource SpawnSource;
            public Action<SpawnCallbackInfo> SpawnCallback;
        }

        public sealed class DespawnRequestInfo {
            public ushort EntityID;
            public bool DespawnEffect;
        }

        /// <summary>
        /// The host makes the crate's prop, registers it on every peer and calls back on a later frame.
        /// </summary>
        public static void Spawn(SpawnRequestInfo info) {
            if (!info.Spawnable.crateRef.TryGetCrate(out var crate)) throw new InvalidOperationException("Unknown crate.");
            var e = FusionSession.SpawnEntity(crate, info.Position, info.Rotation);
            FusionSession.NextFrame(() => info.SpawnCallback?.Invoke(new SpawnCallbackInfo { Entity = e, Spawned = e.MarrowEntity.gameObject }));
        }

        public static void Despawn(DespawnRequestInfo info) => FusionSession.DespawnEntity(info.EntityID);
    }
}

namespace LabFusion.Scene {
    public static class FusionSceneManager {
        internal static bool loading;
        public static string Barcode { get; internal set; } = "StandIn.Level.Start";
        public static bool IsLoading() => loading;
    }

    public static class NetworkSceneManager {
        /// <summary>
        /// Every player follows the host's level in this stand-in.
        /// </summary>
        public static bool InCurrentLevel(PlayerID player) => player != null && player.IsValid;
    }
}
