/*
 * Runs IdentityMod inside the test process, feeding it framed module messages and reading back
 * what it sends and prints. InProcess sets up either a host or a client whose host is player 0,
 * redirects Console so printed notices can be searched, records outgoing messages as JSON text,
 * and advances the mod by calling Program.Frame in a loop. The tests check that unloading removes
 * spawned cards and the portrait camera, and that host and client drop messages from the wrong
 * sender, with the wrong server flag, over the size caps or carrying another protocol.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using BoneLib.BoneMenu;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Scene;
using LabFusion.SDK.Modules;
using MelonLoader.Utils;
using UnityEngine;
using Xunit;

namespace BonelabRP.Identite.Tests;

/// <summary>
/// IdentityMod in this process, driven frame by frame as the host program drives it, as the
/// session's host or as a client whose host is player 0.
/// </summary>
sealed class InProcess : IDisposable {
    /// <summary>
    /// log receives everything the mod writes to Console during the test; console keeps the real
    /// writer so Dispose can restore it.
    /// </summary>
    readonly StringWriter log = new();
    readonly TextWriter console = Console.Out;
    readonly IdentityMod mod = new();
    /// <summary>
    /// unloaded stops Dispose from deinitializing a mod that a test has already unloaded.
    /// </summary>
    bool unloaded;
    /// <summary>
    /// Each outgoing module message is recorded with the target passed to the session (null when no
    /// player is named) and its JSON text.
    /// </summary>
    public readonly List<(byte? Target, string Json)> Sent = new();
    public string Log => log.ToString();

    public InProcess(bool host) {
        // The mod reads its user data from a directory prepared with HostProcess.Draft saved as
        // ma-fiche.json.
        MelonEnvironment.UserDataDirectory = HostProcess.UserData("ma-fiche.json", HostProcess.Draft);
        FusionSession.CreateLocalRig();
        // A host starts a session on a free port. A client instead marks a server as present and
        // lists player 0 and itself, as player 1.
        if (host) FusionSession.StartHost(HostProcess.FreePort());
        else {
            NetworkInfo.HasServer = true;
            PlayerIDManager.PlayerIDs.Add(new PlayerID(0, FusionSession.PlatformBase));
            PlayerIDManager.PlayerIDs.Add(PlayerIDManager.LocalID = new PlayerID(1, FusionSession.PlatformBase + 1));
        }
        // Console is redirected and the send hook attached before OnInitializeMelon, so the
        // client's first sync message and any startup output are captured.
        Console.SetOut(log);
        FusionSession.ModuleSent += OnSent;
        mod.OnInitializeMelon();
        // A tenth of a second of frames lets startup work run.
        Run(0.1);
    }

    /// <summary>
    /// Bytes 0 to 3 hold the payload length, the same framing Receive builds, so the JSON text
    /// starts at offset 4.
    /// </summary>
    void OnSent(byte? target, string handler, byte[] bytes) => Sent.Add((target, Encoding.UTF8.GetString(bytes, 4, bytes.Length - 4)));

    public void Run(double seconds) {
        // The do-while runs at least one frame even for a zero duration; 16 ms sleeps give roughly
        // 60 frames a second.
        var until = Time.realtimeSinceStartup + seconds;
        do { Program.Frame(mod); Thread.Sleep(16); } while (Time.realtimeSinceStartup < until);
    }

    public void Press(params string[] path) {
        // Last picks the most recently added Identité RP link. Every name but the final one opens
        // a sub-page, and the final one is a button whose callback is invoked; a missing name
        // throws from First or Last.
        var page = Page.Root.Elements.OfType<PageLinkElement>().Last(e => e.ElementName == "Identité RP").LinkedPage;
        foreach (var name in path[..^1]) page = page.Elements.OfType<PageLinkElement>().First(e => e.ElementName == name).LinkedPage;
        page.Elements.OfType<FunctionElement>().First(e => e.ElementName == path[^1]).Callback();
    }

    /// <summary>
    /// A module message as the link hands it on: the packet, then any extra bytes.
    /// </summary>
    public static void Receive<T>(object value, byte? sender, bool serverHandled, int padTo = 0, int extra = 0) where T : ModuleMessageHandler {
        // Spaces after the JSON keep it valid while growing it to padTo bytes, so a test can probe
        // the payload cap exactly.
        var payload = JsonSerializer.SerializeToUtf8Bytes(value);
        payload = payload.Concat(Enumerable.Repeat((byte)' ', Math.Max(0, padTo - payload.Length))).ToArray();
        // The 4-byte length covers only the payload. The extra zero bytes follow it uncounted, to
        // probe the cap on the whole message.
        var bytes = BitConverter.GetBytes(payload.Length).Concat(payload).Concat(new byte[extra]).ToArray();
        // Messages are routed by the full name of the handler type.
        ModuleMessageManager.Dispatch(typeof(T).FullName, new ReceivedMessage { Sender = sender, IsServerHandled = serverHandled, Bytes = bytes });
    }

    public void Unload() { unloaded = true; mod.OnDeinitializeMelon(); }

    public void Dispose() {
        // Teardown order: the mod is unloaded first, then the session is stopped, the hook
        // detached and the real console restored.
        if (!unloaded) Unload();
        FusionSession.Stop();
        FusionSession.ModuleSent -= OnSent;
        Console.SetOut(console);
    }
}

public class TransportTests {
    [Fact]
    public void UnloadDespawnsTheCardsAndDestroysThePortraitCamera() {
        using var p = new InProcess(host: true);
        // A portrait and a server record are needed before a card can be brought out.
        p.Press("Photographier mon avatar");
        p.Press("Ma fiche RP", "Enregistrer auprès du serveur");
        p.Run(0.6);
        p.Press("Sortir / rappeler ma carte");
        p.Run(1);
        // The live collection is kept so that its emptying after Unload can be checked.
        var entities = NetworkEntityManager.IDManager.RegisteredEntities.entities;
        // Single fails unless exactly one networked entity, the card, exists.
        var body = entities.Values.Single().MarrowEntity.gameObject;
        Assert.NotEmpty(body.GetComponentsInChildren<Canvas>());
        Assert.Contains(Camera.all, c => c.gameObject.name == "RP_IdentityPortraitCamera");
        p.Unload();
        Assert.Empty(entities);
        // Unity's == reports a destroyed object as null.
        Assert.True(body == null);
        Assert.DoesNotContain(Camera.all, c => c.gameObject.name == "RP_IdentityPortraitCamera");
    }

    [Fact]
    public void HostAnswersOnlyCommandsFromAPlayerWithinTheCapsAndTakesNoState() {
        using var p = new InProcess(host: true);
        // Player 1 is registered as a connected client; player 2 is never added.
        PlayerIDManager.PlayerIDs.Add(new PlayerID(1, FusionSession.PlatformBase + 1));
        var sync = new IdentityCommand { Operation = "sync" };
        // Answered clears Sent, delivers one message, runs a few frames and looks for a hello sent
        // to player 1.
        bool Answered(Action receive) { p.Sent.Clear(); receive(); p.Run(0.05); return p.Sent.Any(m => m.Target == 1 && m.Json.Contains("\"Kind\":\"hello\"")); }
        // A 32000-byte payload is still accepted.
        Assert.True(Answered(() => InProcess.Receive<IdentityCommandMessage>(sync, 1, true, padTo: 32000)));
        var hello = p.Sent.First(m => m.Json.Contains("\"Kind\":\"hello\"")).Json;
        // Refused here: an unknown sender, no sender, a message not handled by the server, 32 KiB
        // of trailing bytes, one payload byte over 32000, and protocol 1.
        Assert.False(Answered(() => InProcess.Receive<IdentityCommandMessage>(sync, 2, true)));
        Assert.False(Answered(() => InProcess.Receive<IdentityCommandMessage>(sync, null, true)));
        Assert.False(Answered(() => InProcess.Receive<IdentityCommandMessage>(sync, 1, false)));
        Assert.False(Answered(() => InProcess.Receive<IdentityCommandMessage>(sync, 1, true, extra: 32 * 1024)));
        Assert.False(Answered(() => InProcess.Receive<IdentityCommandMessage>(sync, 1, true, padTo: 32001)));
        Assert.False(Answered(() => InProcess.Receive<IdentityCommandMessage>(new IdentityCommand { Operation = "sync", Protocol = 1 }, 1, true)));
        // The session id taken from the hello makes the state message match in every field, yet
        // the host must not act on it.
        var session = JsonSerializer.Deserialize<IdentityState>(hello).Session;
        InProcess.Receive<IdentityStateMessage>(new IdentityState { Session = session, Scene = FusionSceneManager.Barcode ?? "", Kind = "remove", Owner = 5, Notice = "état" }, 0, false);
        p.Run(0.05);
        Assert.DoesNotContain("Identité : état", p.Log);
    }

    [Fact]
    public void ClientTakesOnlyStatesFromTheHostWithinTheCaps() {
        using var p = new InProcess(host: false);
        // The client sends a sync request as soon as it starts.
        Assert.Contains(p.Sent, m => m.Target == null && m.Json.Contains("\"Operation\":\"sync\""));
        var session = Guid.NewGuid().ToString("N");
        string scene = FusionSceneManager.Barcode ?? "";
        IdentityState Notice(string text, int protocol = 2) => new() { Session = session, Scene = scene, Kind = "remove", Owner = 5, Notice = text, Protocol = protocol };
        // A hello from player 0 sets the session that the later notices carry.
        InProcess.Receive<IdentityStateMessage>(new IdentityState { Session = session, Scene = scene, Kind = "hello" }, 0, false);
        // Only this notice should print: it comes from player 0, is not server-handled, has a
        // 260000-byte payload and uses protocol 2.
        InProcess.Receive<IdentityStateMessage>(Notice("reçu"), 0, false, padTo: 260000);
        // Each of these breaks one rule: the wrong sender, the server-handled flag, 256 KiB of
        // trailing bytes, one byte over the payload cap, and the old protocol.
        InProcess.Receive<IdentityStateMessage>(Notice("joueur 1"), 1, false);
        InProcess.Receive<IdentityStateMessage>(Notice("serveur"), 0, true);
        InProcess.Receive<IdentityStateMessage>(Notice("octets"), 0, false, extra: 256 * 1024);
        InProcess.Receive<IdentityStateMessage>(Notice("charge"), 0, false, padTo: 260001);
        InProcess.Receive<IdentityStateMessage>(Notice("protocole", 1), 0, false);
        p.Run(0.05);
        Assert.Contains("Identité : reçu", p.Log);
        foreach (var dropped in new[] { "joueur 1", "serveur", "octets", "charge", "protocole" }) Assert.DoesNotContain("Identité : " + dropped, p.Log);
        // Job 12 on a client: the cards it was shown get their meshes back.
        new Il2CppSLZ.Marrow.Warehouse.SpawnableCrateReference(IdentityMod.Barcode).TryGetCrate(out var crate);
        // A card crate is spawned and registered as entity 99, so a state naming Device 99 can act
        // on its meshes.
        var meshes = NetworkEntityManager.Register(99, crate.Instantiate(Vector3.zero, Quaternion.identity)).MarrowEntity.gameObject.GetComponentsInChildren<MeshRenderer>();
        InProcess.Receive<IdentityStateMessage>(new IdentityState { Session = session, Scene = scene, Owner = 5, Device = 99, Profile = JsonSerializer.Deserialize<IdentityProfile>(HostProcess.Draft) }, 0, false);
        p.Run(0.5);
        // While that state is in force, the card's meshes are disabled.
        Assert.All(meshes, m => Assert.False(m.enabled));
        p.Unload();
        Assert.All(meshes, m => Assert.True(m.enabled));
    }
}
