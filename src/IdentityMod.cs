/*
 * Lets players edit an identity sheet in BoneMenu, keeps it on disk, and exchanges commands and
 * states with the Fusion session host, which stores profiles and spawns or recalls one physical
 * card per player. A menu action goes through Send: the host puts it on its own command queue, and
 * other players send it through IdentityTransport. OnUpdate on the host drains that queue into
 * Handle, which answers with Reply or Broadcast. On every peer, states land in the state queue,
 * pass through Accept into views, and become IdentitySurface drawings on the resolved card entity.
 * A host-made session GUID ties the two sides together, so save and spawn wait until a hello from
 * the host has been accepted.
 */
using BoneLib.BoneMenu;
using BoneLib.BoneMenu.UI;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppTMPro;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.RPC;
using LabFusion.Scene;
using MelonLoader;
using MelonLoader.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using UnityEngine.UI;

namespace BonelabRP.Identite;
public static class IdentityBirthInput
{
 /// <summary>
 /// Keeps digits only (at most 8) and inserts slashes, for example "1990" gives "19/90", "12" gives
 /// "12/" and "01021990" gives "01/02/1990". If previous ended in "/" and text is previous without
 /// it, the user erased the slash, so the digit before it is dropped too: previous "12/" with text
 /// "12" gives "1".
 /// </summary>
 public static string Format(string text, string previous = "")
 {
  text ??= ""; previous ??= "";
  if (previous.EndsWith("/", StringComparison.Ordinal) && text == previous[..^1] && text.Length > 0) text = text[..^1];
  string d = new(text.Where(c => c is >= '0' and <= '9').Take(8).ToArray());
  if (d.Length <= 1) return d;
  if (d.Length == 2) return d + "/";
  if (d.Length <= 4) return d[..2] + "/" + d[2..];
  return d[..2] + "/" + d.Substring(2, 2) + "/" + d[4..];
 }
 /// <summary>
 /// Reformats only text made of digits and slashes that holds exactly 8 digits, for example
 /// "01021990" gives "01/02/1990". Anything else, such as "1/2/3" or text with letters, comes back
 /// trimmed but otherwise unchanged.
 /// </summary>
 public static string Normalize(string text)
 {
  text = (text ?? "").Trim();
  if (text.Any(c => !(c is >= '0' and <= '9') && c != '/')) return text;
  string d = text.Replace("/", "");
  return d.Length == 8 ? d[..2] + "/" + d.Substring(2, 2) + "/" + d[4..] : text;
 }
}
/// <summary>
/// Follows only the keyboard bound to the birth-date element and reformats its text while the user
/// types; previous is the last formatted text, which Format uses to detect an erased slash.
/// </summary>
public static class IdentityBirthKeyboard
{
 static Keyboard active; static string previous = "";
 public static void Connect(Keyboard keyboard, GUIStringElement element)
 {
  active = null; previous = "";
  // Every connection resets the state first, so binding the keyboard to any other element stops
  // the reformatting.
  if (element?.BackingElement != IdentityMod.Instance?.BirthElement) return;
  active = keyboard; previous = keyboard.InputField?.text ?? "";
 }
 public static void Poll()
 {
  if (active == null || active.InputField == null) return;
  TMP_InputField input = active.InputField; string raw = input.text ?? "";
  if (raw == previous) return;
  string formatted = IdentityBirthInput.Format(raw, previous);
  // SetTextWithoutNotify keeps the change callback from firing again, and moving the caret to the
  // end lets typing continue after an inserted slash.
  if (formatted != raw) { input.SetTextWithoutNotify(formatted); input.caretPosition = formatted.Length; }
  previous = formatted;
 }
 public static void Clear() { active = null; previous = ""; }
}
/// <summary>
/// Runs after Keyboard.ConnectElement so the birth keyboard knows which element is being edited;
/// PatchAll in OnInitializeMelon applies it.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Keyboard), "ConnectElement")]
public static class IdentityBirthConnectPatch
{
 [HarmonyLib.HarmonyPostfix] public static void Postfix(Keyboard __instance, GUIStringElement __0) { IdentityBirthKeyboard.Connect(__instance, __0); }
}

public sealed class IdentityMod : MelonMod
{
 public const string Barcode = "SLZ.BONELAB.Content.Spawnable.PropIDCard";

 /// <summary>
 /// One host-side card per owner: Pending while the Fusion spawn callback has not yet run, Started
 /// for the 30 s timeout, Placement from the increasing counter, and Parked until the host sees the
 /// card held.
 /// </summary>
 sealed class Card
 {
  public NetworkEntity Entity;
  public GameObject Body;
  public bool Pending;
  public float Started;
  public long Placement;
  public bool Parked = true;
 }

 /// <summary>
 /// Concurrent queues let code outside OnUpdate add items; Enqueue and EnqueueState drop new items
 /// once 128 are waiting.
 /// </summary>
 readonly ConcurrentQueue<(ulong Actor, IdentityCommand Command)> commands = new();
 readonly ConcurrentQueue<IdentityState> states = new();
 /// <summary>
 /// cards is host-only; views holds the last accepted state per owner; surfaces holds the drawings
 /// built from views; rates holds each actor's last command time.
 /// </summary>
 readonly Dictionary<ulong, Card> cards = new();
 readonly Dictionary<ulong, IdentityState> views = new();
 readonly Dictionary<ulong, IdentitySurface> surfaces = new();
 readonly Dictionary<ulong, double> rates = new();
 readonly IdentityPortrait portrait = new();
 IdentityProfile draft = new();
 CardLayout layout = new();
 bool english;
 IdentityStore store;
 string directory;
 /// <summary>
 /// session is made by the host, clientSession is learned from hello, and deferred holds the single
 /// operation waiting for that hello.
 /// </summary>
 string session = "", clientSession = "", scene = "", status = "Rejoindre Fusion.", deferred = "";
 bool connected, wasHost, loading;
 /// <summary>
 /// Incremented by ClearCards so that spawn callbacks started earlier detect they are stale.
 /// </summary>
 int generation;
 float nextSync, nextTick, nextWarning;
 FunctionElement statusElement;
 long placements;
 Spawnable spawnable;
 readonly IdentityParking parking = new();
 public StringElement BirthElement { get; private set; }

 public static IdentityMod Instance { get; private set; }
 public void Enqueue(ulong actor, IdentityCommand c) { if (commands.Count < 128) commands.Enqueue((actor, c)); }
 public void EnqueueState(IdentityState s) { if (states.Count < 128) states.Enqueue(s); }

 public override void OnInitializeMelon()
 {
  Instance = this;
  directory = Path.Combine(MelonEnvironment.UserDataDirectory, "BonelabRP.Identite");
  Directory.CreateDirectory(directory);
  try
  {
   // Any read or parse error, or a layout rejected by ValidateLayout, resets only the layout; a
   // draft already loaded is kept.
   english = File.Exists(Path.Combine(directory, "langue.txt")) && File.ReadAllText(Path.Combine(directory, "langue.txt")).Trim() == "en-US";
   if (File.Exists(Path.Combine(directory, "ma-fiche.json"))) draft = JsonSerializer.Deserialize<IdentityProfile>(File.ReadAllText(Path.Combine(directory, "ma-fiche.json"))) ?? new IdentityProfile();
   if (File.Exists(Path.Combine(directory, "placement.json"))) layout = JsonSerializer.Deserialize<CardLayout>(File.ReadAllText(Path.Combine(directory, "placement.json"))) ?? new CardLayout();
   ValidateLayout();
  }
  catch (Exception e) { layout = new CardLayout(); LoggerInstance.Warning(e.Message); }
  IdentityTransport.Register();
  HarmonyInstance.PatchAll(typeof(IdentityMod).Assembly); Menu();
  LoggerInstance.Msg("Carte d’identité RP : BoneMenu > Identité RP.");
 }

 void Notice(string text)
 {
  status = text;
  if (statusElement != null) statusElement.ElementName = "État : " + text;
  LoggerInstance.Msg("Identité : " + text);
 }

 void SaveDraft() => File.WriteAllText(Path.Combine(directory, "ma-fiche.json"), JsonSerializer.Serialize(draft, new JsonSerializerOptions { WriteIndented = true }));

 /// <summary>
 /// Needs a Fusion server. Without a clientSession, the operation is stored in deferred (replacing
 /// any earlier one) and a sync is sent; Accept replays it after hello. The host queues its own
 /// commands locally under its platform ID.
 /// </summary>
 void Send(string op)
 {
  try
  {
   if (!NetworkInfo.HasServer || PlayerIDManager.LocalID == null) throw new InvalidOperationException("Rejoindre une session Fusion.");
   if (op != "sync" && clientSession == "") { deferred = op; Notice("Synchronisation avec l’hôte…"); Send("sync"); return; }
   if (op != "sync") Notice(op == "spawn" ? "Demande de sortie envoyée…" : "Enregistrement envoyé…");
   // Only save carries the draft profile; a spawn shows the sheet last saved on the host.
   IdentityCommand c = new() { Operation = op, Session = clientSession, Profile = op == "save" ? draft : null };
   if (NetworkInfo.IsHost) Enqueue(PlayerIDManager.LocalPlatformID, c); else IdentityTransport.Send(c);
  }
  catch (Exception e) { Notice(e.Message); }
 }

 void Menu()
 {
  Page root = Page.Root.CreatePage("Identité RP", Color.cyan, 0, true); Page lang = root.CreatePage("Langue de la carte / Card language", Color.white, 0, true); lang.CreateFunction("Français", Color.white, () => SetLanguage(false)); lang.CreateFunction("English (US)", Color.white, () => SetLanguage(true));
  statusElement = root.CreateFunction("État : " + status, Color.white, () => Notice(status));
  Page p = root.CreatePage("Ma fiche RP", Color.white, 0, true);
  p.CreateString("NOM", Color.white, draft.LastName, v => { draft.LastName = v; SaveDraft(); });
  p.CreateString("PRÉNOM", Color.white, draft.FirstName, v => { draft.FirstName = v; SaveDraft(); });
  // The callback reformats the entry and writes it back, so the menu shows the slashed form that
  // is saved.
  draft.BirthDate = IdentityBirthInput.Normalize(draft.BirthDate); BirthElement = p.CreateString("Naissance (8 chiffres)", Color.white, draft.BirthDate, v => { draft.BirthDate = IdentityBirthInput.Format(v); BirthElement.Value = draft.BirthDate; SaveDraft(); });
  p.CreateString("Lieu de naissance", Color.white, draft.BirthPlace, v => { draft.BirthPlace = v; SaveDraft(); });
  p.CreateString("Nationalité", Color.white, draft.Nationality, v => { draft.Nationality = v; SaveDraft(); });
  p.CreateString("Sexe (facultatif)", Color.white, draft.Sex, v => { draft.Sex = v; SaveDraft(); });
  p.CreateFunction("Enregistrer auprès du serveur", Color.green, () => Send("save"));
  root.CreateFunction("Photographier mon avatar", Color.cyan, () => portrait.Capture(s => { draft.Photo = s; SaveDraft(); Notice("Photo prête. Enregistre ta fiche pour l’appliquer."); }, Notice));
  // If the read or IdentityRules.Photo throws, the message goes to the status line and SaveDraft
  // is skipped.
  root.CreateFunction("Importer portrait.jpg (160 × 200)", Color.white, () => { try { string photo = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(directory, "portrait.jpg"))); IdentityRules.Photo(photo); draft.Photo = photo; SaveDraft(); Notice("Photo importée. Enregistre ta fiche."); } catch (Exception e) { Notice(e.Message); } });
  root.CreateFunction("Sortir / rappeler ma carte", Color.green, () => Send("spawn"));
 }
 /// <summary>
 /// Disposing the surfaces makes OnUpdate rebuild them from views in the new language on the next
 /// frame.
 /// </summary>
 void SetLanguage(bool value) { try { File.WriteAllText(Path.Combine(directory, "langue.txt"), value ? "en-US" : "fr-FR"); english = value; foreach (var s in surfaces.Values) s.Dispose(); surfaces.Clear(); Notice(value ? "Card language: English (US). Dates: MM/DD/YYYY." : "Carte en français. Dates : JJ/MM/AAAA."); } catch (Exception e) { Notice(e.Message); } }
 /// <summary>
 /// Accepts scale 0.25–2, offsets within ±0.1 on each axis and any finite rotation; anything else
 /// throws.
 /// </summary>
 void ValidateLayout() { if (!float.IsFinite(layout.Scale) || layout.Scale < .25f || layout.Scale > 2 || !float.IsFinite(layout.X) || Math.Abs(layout.X) > .1f || !float.IsFinite(layout.Y) || Math.Abs(layout.Y) > .1f || !float.IsFinite(layout.Z) || Math.Abs(layout.Z) > .1f || !float.IsFinite(layout.Rotation)) throw new InvalidDataException("Placement de carte invalide."); }

 public override void OnUpdate()
 {
  try
  {
   IdentityBirthKeyboard.Poll();
   if (!NetworkInfo.HasServer || PlayerIDManager.LocalID == null) { if (connected) Reset(); return; }
   bool host = NetworkInfo.IsHost;
   // A new connection or a switch between host and client starts from a clean state; a host opens
   // its store and sets clientSession itself, so its own Send never defers.
   if (!connected || wasHost != host)
   {
    Reset(); connected = true; wasHost = host;
    if (host) { store = new IdentityStore(Path.Combine(directory, "identites-serveur.json")); session = Guid.NewGuid().ToString("N"); clientSession = session; }
   }
   if (host && store == null) throw new InvalidOperationException("Base d’identités indisponible : consulter la première erreur dans Latest.log.");
   bool sceneLoading = FusionSceneManager.IsLoading(); string currentScene = FusionSceneManager.Barcode ?? "";
   // A scene change or a loading toggle drops every card and view, and nextSync = 0 forces a
   // resync on this frame.
   if (scene != currentScene || loading != sceneLoading) { ClearCards(); scene = currentScene; loading = sceneLoading; nextSync = 0; }
   while (states.TryDequeue(out IdentityState state)) Accept(state);
   if (host)
   {
    // At most 16 commands per frame, so a burst is spread over several frames.
    for (int i = 0; i < 16 && commands.TryDequeue(out (ulong Actor, IdentityCommand Command) item); i++) Handle(item.Actor, item.Command);
    if (Time.realtimeSinceStartup >= nextTick)
    {
     nextTick = Time.realtimeSinceStartup + 1;
     // ToArray lets Remove change cards during the loop. The checks run once per second: an owner
     // who left is removed everywhere, a parked card now held is unparked and broadcast, and a
     // card still pending after 30 s is dropped with a notice.
     foreach (ulong owner in cards.Keys.ToArray())
     {
      PlayerID p = PlayerIDManager.GetPlayerID(owner);
      if (p == null || !p.IsValid) { Remove(owner); Broadcast(new IdentityState { Session = session, Scene = scene, Kind = "remove", Owner = owner }); }
      else if (cards[owner].Parked && !cards[owner].Pending && cards[owner].Body != null && Held(cards[owner].Body)) { cards[owner].Parked = false; Broadcast(State(owner)); }
      else if (cards[owner].Pending && Time.realtimeSinceStartup - cards[owner].Started > 30) { Remove(owner); Reply(owner, "Préparation expirée. Réessayer."); }
     }
    }
   }
   if (Time.realtimeSinceStartup >= nextSync) { nextSync = Time.realtimeSinceStartup + 10; Send("sync"); }
   // The host feeds parking from its registered cards; clients use views from the current scene
   // that carry a device.
   if (!loading) parking.Tick(host ? cards.Where(p => p.Value.Entity != null && p.Value.Entity.IsRegistered).Select(p => new IdentityState { Owner = p.Key, Device = p.Value.Entity.ID, Parked = p.Value.Parked, Placement = p.Value.Placement }) : views.Values.Where(v => v.Scene == scene && v.Device.HasValue));

   if (!loading)
    foreach (var p in views)
    {
     IdentityState view = p.Value;
     if (view.Scene != scene || !view.Device.HasValue || view.Profile == null) continue;
     // A surface is built only once the card entity resolves locally; until then this is retried
     // every frame.
     if (!surfaces.TryGetValue(p.Key, out IdentitySurface surface)) { GameObject o = Resolve(view.Device.Value); if (o != null) { surface = new IdentitySurface(o, view.Profile, view.Layout, english); surfaces[p.Key] = surface; } }
     if (surface != null) { if (!surface.Alive) { surface.Dispose(); surfaces.Remove(p.Key); } else surface.Tick(); }
    }
  }
  catch (Exception e)
  {
   // Errors are logged and shown at most once every 5 s so a failure repeating each frame does not
   // flood the log.
   if (Time.realtimeSinceStartup >= nextWarning)
   {
    nextWarning = Time.realtimeSinceStartup + 5;
    LoggerInstance.Warning(e.ToString());
    Notice("Erreur : " + e.Message);
   }
  }
 }

 /// <summary>
 /// Snapshot of one owner's card: Device only while the entity is registered, Parked false and
 /// Placement 0 when the owner has no card.
 /// </summary>
 IdentityState State(ulong owner)
 {
  IdentityState s = new() { Session = session, Scene = scene, Owner = owner };
  s.Profile = store?.Get(owner);
  s.Device = cards.TryGetValue(owner, out Card c) && c.Entity != null && c.Entity.IsRegistered ? c.Entity.ID : null;
  s.Layout = layout;
  s.Parked = cards.TryGetValue(owner, out Card d) && d.Parked;
  s.Placement = d is null ? 0 : d.Placement;
  return s;
 }
 void Reply(ulong owner, string notice = "") { IdentityState s = State(owner); s.Notice = notice; To(s, owner); }
 /// <summary>
 /// The local player receives states through its own queue; other players receive them through the
 /// transport by SmallID.
 /// </summary>
 void To(IdentityState s, ulong actor) { PlayerID p = PlayerIDManager.GetPlayerID(actor); if (p == null || !p.IsValid) return; if (p.IsMe) EnqueueState(s); else IdentityTransport.Reply(s, p.SmallID); }
 void Broadcast(IdentityState s) { foreach (PlayerID p in PlayerIDManager.PlayerIDs) if (p != null && p.IsValid) To(s, p.PlatformID); }

 /// <summary>
 /// Only protocol 2. A sync skips the session and rate checks and answers with hello, the actor's
 /// own state, and the state of every other card. Other operations need the current session and a
 /// gap of at least 0.5 s per actor; errors return to the actor as a notice.
 /// </summary>
 void Handle(ulong actor, IdentityCommand c)
 {
  if (store == null || c.Protocol != 2) return;
  try
  {
   if (c.Operation == "sync") { To(new IdentityState { Session = session, Scene = scene, Kind = "hello" }, actor); Reply(actor); foreach (ulong o in cards.Keys.ToArray()) if (o != actor) To(State(o), actor); return; }
   if (c.Session != session) throw new InvalidOperationException("Synchroniser avant de réessayer.");
   if (rates.TryGetValue(actor, out double last) && Time.realtimeSinceStartup - last < 0.5) throw new InvalidOperationException("Attendre avant de réessayer.");
   rates[actor] = Time.realtimeSinceStartup;
   // The update is broadcast only when a card exists, so viewers redraw it with the new profile.
   if (c.Operation == "save") { store.Save(actor, c.Profile); Reply(actor, "Fiche enregistrée."); if (cards.ContainsKey(actor)) Broadcast(State(actor)); return; }
   if (c.Operation == "spawn") { if (c.Profile != null) store.Save(actor, c.Profile); Spawn(actor); return; }
   throw new InvalidOperationException("Action inconnue.");
  }
  catch (Exception e) { Reply(actor, e.Message); }
 }

 internal static GameObject Resolve(ushort id)
 {
  NetworkEntity e = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(id);
  return e?.GetExtender<IMarrowEntityExtender>()?.MarrowEntity?.gameObject;
 }
 /// <summary>
 /// True when any player's hand holds the body, a child of it or one of its parents.
 /// </summary>
 static bool Held(GameObject body)
 {
  foreach (PlayerID p in PlayerIDManager.PlayerIDs)
  {
   if (p == null || !p.IsValid || !NetworkPlayerManager.TryGetPlayer(p.SmallID, out NetworkPlayer np) || !np.HasRig) continue;
   foreach (Hand h in new[] { np.RigRefs.LeftHand, np.RigRefs.RightHand })
   { GameObject attached = h?.m_CurrentAttachedGO; if (attached != null && (attached == body || attached.transform.IsChildOf(body.transform) || body.transform.IsChildOf(attached.transform))) return true; }
  }
  return false;
 }

 /// <summary>
 /// The card appears 0.4 m in front of the head and 0.2 m lower, turned by the head's yaw only. A
 /// live existing card is recalled in place instead of respawned, a pending one is refused, and any
 /// other existing card is removed before a new spawn.
 /// </summary>
 void Spawn(ulong actor)
 {
  if (loading) throw new InvalidOperationException("Attendre le chargement.");
  if (store.Get(actor) == null) throw new InvalidOperationException("Enregistrer ta fiche RP d’abord.");
  PlayerID pid = PlayerIDManager.GetPlayerID(actor);
  if (pid == null || !pid.IsValid || !NetworkSceneManager.InCurrentLevel(pid) || !NetworkPlayerManager.TryGetPlayer(pid.SmallID, out NetworkPlayer np) || !np.HasRig || np.RigRefs.Head == null) throw new InvalidOperationException("Avatar indisponible.");
  Transform head = np.RigRefs.Head; Vector3 pos = head.position + head.forward * .4f - Vector3.up * .2f;
  if (cards.TryGetValue(actor, out Card old))
  {
   if (old.Pending) throw new InvalidOperationException("Carte en préparation.");
   if (old.Body != null && old.Entity != null && old.Entity.IsRegistered)
   {
    if (Held(old.Body)) throw new InvalidOperationException("Relâcher la carte avant de la rappeler.");
    NetworkEntityManager.TakeOwnership(old.Entity);
    old.Body.transform.position = pos; old.Body.transform.rotation = Quaternion.Euler(0, head.eulerAngles.y, 0);
    // Zeroing velocities keeps the moved card from carrying its old momentum into the parked
    // position.
    foreach (var r in old.Body.GetComponentsInChildren<Rigidbody>()) { r.velocity = Vector3.zero; r.angularVelocity = Vector3.zero; }
    old.Parked = true;
    old.Placement = ++placements;
    parking.Hold(State(actor), old.Body);
    Broadcast(State(actor)); Reply(actor, "Carte rappelée devant toi • saisis-la."); return;
   }
   Remove(actor);
  }
  if (cards.Count >= 32) throw new InvalidOperationException("Maximum de 32 cartes physiques.");
  if (AssetWarehouse.Instance == null) throw new InvalidOperationException("Catalogue indisponible.");
  // The crate lookup is cached until ClearCards resets it for the next scene.
  if (spawnable == null)
  {
   SpawnableCrateReference r = new(Barcode);
   if (!r.TryGetCrate(out _)) throw new InvalidOperationException("Prop - ID Card absent du catalogue.");
   spawnable = new Spawnable { crateRef = r };
  }
  Card card = new() { Pending = true, Started = Time.realtimeSinceStartup };
  // The callback checks the captured generation and the same Card object; if the scene was cleared
  // or the entry replaced meanwhile, it despawns the new entity instead of adopting it.
  cards[actor] = card; int gen = generation;
  Reply(actor, "Spawn Fusion en préparation…");
  try
  {
   NetworkAssetSpawner.Spawn(new NetworkAssetSpawner.SpawnRequestInfo { Spawnable = spawnable, Position = pos, Rotation = Quaternion.Euler(0, head.eulerAngles.y, 0), SpawnEffect = false, SpawnSource = EntitySource.Script, SpawnCallback = info =>
   {
    if (gen != generation || !cards.TryGetValue(actor, out Card current) || current != card) { Despawn(info.Entity); return; }
    card.Pending = false; card.Entity = info.Entity; card.Body = info.Spawned;
    if (card.Body == null || card.Entity == null) { Remove(actor); Reply(actor, "Spawn de carte échoué."); return; }
    card.Parked = true;
    card.Placement = ++placements;
    parking.Hold(State(actor), card.Body);
    Broadcast(State(actor)); Reply(actor, "Carte suspendue devant toi • saisis-la.");
   } });
  }
  catch { cards.Remove(actor); throw; }
 }
 /// <summary>
 /// Only the host, while a server exists, despawns through Fusion.
 /// </summary>
 static void Despawn(NetworkEntity e) { if (e != null && e.IsRegistered && NetworkInfo.IsHost && NetworkInfo.HasServer) NetworkAssetSpawner.Despawn(new NetworkAssetSpawner.DespawnRequestInfo { EntityID = e.ID, DespawnEffect = false }); }
 void Remove(ulong id) { if (cards.Remove(id, out Card c)) Despawn(c.Entity); if (surfaces.Remove(id, out IdentitySurface s)) s.Dispose(); views.Remove(id); }

 /// <summary>
 /// Drops states from another protocol, with a session that is not an "N"-format GUID, or from
 /// another scene. Hello adopts the session (clearing visuals when it changes) and replays a
 /// deferred operation; other states need the adopted session.
 /// </summary>
 void Accept(IdentityState s)
 {
  if (s.Protocol != 2 || !Guid.TryParseExact(s.Session, "N", out _) || s.Scene != scene) return;
  if (s.Kind == "hello") { if (clientSession != s.Session) { ClearVisuals(); clientSession = s.Session; } if (deferred != "") { string d = deferred; deferred = ""; Send(d); } return; }
  if (s.Session != clientSession) return;
  if (s.Notice != "") Notice(s.Notice);
  if (s.Kind == "remove") { if (surfaces.Remove(s.Owner, out IdentitySurface old)) old.Dispose(); views.Remove(s.Owner); return; }
  // IdentityRules.Validate throwing aborts this update through OnUpdate's catch; new owners are
  // ignored once 32 views exist.
  if (s.Profile == null) return; IdentityRules.Validate(s.Profile, s.Owner, DateTime.Today); if (views.Count >= 32 && !views.ContainsKey(s.Owner)) return;
  s.Layout ??= new CardLayout();
  // Profile and layout are compared through their JSON form; when they and the device match, only
  // the view is replaced and the current surface is kept.
  if (views.TryGetValue(s.Owner, out var existing) && JsonSerializer.Serialize(existing.Profile) == JsonSerializer.Serialize(s.Profile) && existing.Device == s.Device && JsonSerializer.Serialize(existing.Layout) == JsonSerializer.Serialize(s.Layout)) { views[s.Owner] = s; return; }
  if (surfaces.Remove(s.Owner, out IdentitySurface replaced)) replaced.Dispose();
  views[s.Owner] = s;
 }
 void ClearVisuals() { parking.Clear(); foreach (var s in surfaces.Values) s.Dispose(); surfaces.Clear(); views.Clear(); }
 /// <summary>
 /// Raising generation makes pending spawn callbacks despawn their entities.
 /// </summary>
 void ClearCards() { generation++; foreach (Card c in cards.Values) Despawn(c.Entity); cards.Clear(); ClearVisuals(); spawnable = null; }
 void Reset() { ClearCards(); store = null; session = clientSession = scene = ""; commands.Clear(); states.Clear(); rates.Clear(); connected = false; deferred = ""; nextSync = nextTick = 0; }
 public override void OnDeinitializeMelon() { IdentityBirthKeyboard.Clear(); Reset(); portrait.Dispose(); Instance = null; }
}
