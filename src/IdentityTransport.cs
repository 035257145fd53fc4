/*
 * Carries identity traffic over LabFusion module messages as JSON inside a byte-array packet.
 * Clients send commands to the host, and the host replies with state addressed to a single player
 * ID. The command handler acts only on the host: it checks sizes and the sender, then queues the
 * command under the sender's platform ID. The state handler acts only on clients, accepts only
 * sender 0 and protocol 2, then queues the state. Register adds each handler only if it is not
 * already registered.
 */
using System;
using System.Collections.Concurrent;
using LabFusion.Network;
using LabFusion.SDK.Modules;
using LabFusion.Network.Serialization;
using System.Text.Json;
using LabFusion.Player;

namespace BonelabRP.Identite;

public sealed class IdentityPacket : INetSerializable {
    public byte[] Payload = Array.Empty<byte>();
    public int? GetSize() => 4 + Payload.Length;
    public void Serialize(INetSerializer serializer) => serializer.SerializeValue(ref Payload);
    /// <summary>
    /// Payload is the UTF-8 JSON of the value.
    /// </summary>
    public static IdentityPacket From<T>(T value) => new() { Payload = JsonSerializer.SerializeToUtf8Bytes(value) };
}

public sealed class IdentityCommandMessage : ModuleMessageHandler {
    public override ExpectedReceiverType ExpectedReceiver => ExpectedReceiverType.ServerOnly;
    protected override void OnHandleMessage(ReceivedMessage message) {
        // Raw messages over 32 KiB are dropped before any parsing.
        if (!NetworkInfo.IsHost || !message.IsServerHandled || !message.Sender.HasValue || message.Bytes.Length > 32 * 1024) return;
        try {
            var sender = PlayerIDManager.GetPlayerID(message.Sender.Value);
            if (sender == null || !sender.IsValid) return;
            var payload = message.ReadData<IdentityPacket>().Payload;
            // Second cap on the decoded payload itself.
            if (payload == null || payload.Length > 32000) return;
            var command = JsonSerializer.Deserialize<IdentityCommand>(payload);
            if (command != null) IdentityMod.Instance?.Enqueue(sender.PlatformID, command);
        } catch (Exception) { }
    }
}

public sealed class IdentityStateMessage : ModuleMessageHandler {
    public override ExpectedReceiverType ExpectedReceiver => ExpectedReceiverType.ClientsOnly;
    protected override void OnHandleMessage(ReceivedMessage message) {
        if (NetworkInfo.IsHost || message.IsServerHandled || message.Sender != 0 || message.Bytes.Length > 256 * 1024)
            return;
        try {
            var payload = message.ReadData<IdentityPacket>().Payload;
            // Clients accept far larger state payloads than commands: 256 KiB raw, 260000 bytes
            // decoded.
            if (payload == null || payload.Length > 260000) return;
            var state = JsonSerializer.Deserialize<IdentityState>(payload);
            if (state != null && state.Protocol == 2) IdentityMod.Instance?.EnqueueState(state);
        } catch (Exception) { }
    }
}

public static class IdentityTransport {
    public static void Register() {
        if (ModuleMessageManager.GetHandlerByType(typeof(IdentityCommandMessage)) == null) ModuleMessageManager.RegisterHandler<IdentityCommandMessage>();
        if (ModuleMessageManager.GetHandlerByType(typeof(IdentityStateMessage)) == null) ModuleMessageManager.RegisterHandler<IdentityStateMessage>();
    }
    public static void Send(IdentityCommand command) => MessageRelay.RelayModule<IdentityCommandMessage, IdentityPacket>(IdentityPacket.From(command), CommonMessageRoutes.ReliableToServer);
    /// <summary>
    /// Routes the state reliably to the single player whose byte ID is given.
    /// </summary>
    public static void Reply(IdentityState view, byte id) => MessageRelay.RelayModule<IdentityStateMessage, IdentityPacket>(IdentityPacket.From(view), new MessageRoute(id, NetworkChannel.Reliable));
}
