/*
 * Checks, stores and applies roleplay identity data in a Unity VR game. IdentityRules checks text
 * fields, birth dates and base64 JPEG portraits, reading the JPEG frame header for its size.
 * IdentityStore loads a JSON map of profiles keyed by owner, checks all of it again at load,
 * writes changes through a temp file with a backup, and hands out copies. IdentityParking keeps
 * per-device rigid-body state: it turns gravity off and zeroes velocity for parked cards while no
 * local or networked hand holds them, and restores each body's own gravity setting when they are
 * let go. IdentityPortrait renders a 160×200 shot in front of the player's head, reads it back at
 * the end of the frame, and encodes it to JPEG at falling quality until it fits the photo limit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using BoneLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace BonelabRP.Identite;

/// <summary>
/// Photo holds a base64 JPEG, and an empty string means no photo. Validate never copies Number or
/// Issued from input, so only IdentityStore.Save sets them.
/// </summary>
public sealed class IdentityProfile
{
    public ulong Owner { get; set; }
    public string Number { get; set; } = "";
    public string Issued { get; set; } = "";
    public string LastName { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string BirthDate { get; set; } = "";
    public string BirthPlace { get; set; } = "";
    public string Nationality { get; set; } = "";
    public string Sex { get; set; } = "";
    public string Photo { get; set; } = "";
}

public sealed class CardLayout
{
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float Rotation { get; set; }
    public float Scale { get; set; } = 1f;
}

public sealed class IdentityCommand
{
    public int Protocol { get; set; } = 2;
    public string Session { get; set; } = "";
    public string Operation { get; set; } = "";
    public IdentityProfile? Profile { get; set; }
}

public sealed class IdentityState
{
    public int Protocol { get; set; } = 2;
    public string Session { get; set; } = "";
    public string Scene { get; set; } = "";
    public string Kind { get; set; } = "upsert";
    public string Notice { get; set; } = "";
    public ulong Owner { get; set; }
    /// <summary>
    /// A null Device makes Hold return at once and makes Tick skip the state.
    /// </summary>
    public ushort? Device { get; set; }
    public bool Parked { get; set; }
    /// <summary>
    /// When Placement differs from the revision Hold last saw, Hold restores gravity, takes a new
    /// gravity snapshot and lets a released card be held still again.
    /// </summary>
    public long Placement { get; set; }
    public IdentityProfile? Profile { get; set; }
    public CardLayout Layout { get; set; } = new();
}

public static class IdentityRules
{
    /// <summary>
    /// Decoded byte limit shared by Photo, Jpeg and the portrait encoder's quality loop.
    /// </summary>
    public const int PhotoBytes = 16384;

    /// <summary>
    /// Null becomes empty before trimming. Because &amp;&amp; binds tighter than ||, the empty
    /// check applies only when required is true.
    /// </summary>
    static string Text(string? s, int max, bool required = false)
    {
        s = (s ?? "").Trim();
        if (s.Length > max || s.Any(char.IsControl) || required && s.Length == 0) throw new InvalidOperationException("Champ vide ou trop long.");
        return s;
    }
    public static byte[] Photo(string? s)
    {
        if (string.IsNullOrEmpty(s)) return Array.Empty<byte>();
        // 16384 bytes encode to 21848 base64 characters, so this character cap rejects oversized
        // input before it is decoded.
        if (s.Length > 22000) throw new InvalidOperationException("Photo trop volumineuse.");
        byte[] b; try { b = Convert.FromBase64String(s); } catch (FormatException) { throw new InvalidOperationException("Photo invalide."); }
        // The data must start with the FF D8 start-of-image marker and end with the FF D9
        // end-of-image marker.
        if (b.Length < 4 || b.Length > PhotoBytes || b[0] != 0xFF || b[1] != 0xD8 || b[b.Length - 2] != 0xFF || b[b.Length - 1] != 0xD9) throw new InvalidOperationException("Photo JPEG invalide (16 Ko maximum).");
        if (!Jpeg(b)) throw new InvalidOperationException("Photo JPEG : dimensions maximum 160 × 200.");
        return b;
    }
    /// <summary>
    /// Walks marker segments from offset 2 up to start of scan. It is true only if a baseline or
    /// progressive frame header with 8-bit precision and dimensions within the limits came first.
    /// </summary>
    public static bool Jpeg(byte[]? bytes, int maxWidth = 160, int maxHeight = 200)
    {
        if (bytes is null || bytes.Length < 16 || bytes.Length > PhotoBytes || bytes[0] != 0xFF || bytes[1] != 0xD8 || bytes[bytes.Length - 2] != 0xFF || bytes[bytes.Length - 1] != 0xD9) return false;
        int o = 2; bool pictured = false;
        while (o + 1 < bytes.Length)
        {
            // Every segment must begin with FF, and any extra FF fill bytes after it are skipped.
            if (bytes[o++] != 0xFF) return false;
            while (o < bytes.Length && bytes[o] == 0xFF) o++;
            if (o >= bytes.Length) return false;
            int m = bytes[o++];
            if (m == 0xDA) return pictured; // start of scan; entropy-coded data is not interpreted further
            if (m is 0xD8 or 0xD9 or 0x00) return false;
            // Restart markers carry no length field, so the walk moves straight on.
            if (m is >= 0xD0 and <= 0xD7) continue;
            if (o + 2 > bytes.Length) return false;
            // The big-endian length counts its own two bytes, so o + length lands on the next
            // marker; for example, length 0x0011 at o = 20 moves o to 37.
            int length = bytes[o] << 8 | bytes[o + 1];
            if (length < 2 || o + length > bytes.Length) return false;
            // Rejects the other frame types (C1, C3, C5–C7, C9–CB, CD–CF). C4, C8 and CC are not
            // frame headers and pass through.
            if (m is >= 192 and <= 207 && m is not 192 and not 194 and not 196 and not 200 and not 204) return false;
            if (m is 192 or 194)
            {
                if (length < 8 || bytes[o + 2] != 8) return false;
                // JPEG stores height before width; bytes 00 C8 00 A0 give height 200 and width
                // 160, which passes the default limits.
                int height = bytes[o + 3] << 8 | bytes[o + 4], width = bytes[o + 5] << 8 | bytes[o + 6];
                if (width < 1 || height < 1 || width > maxWidth || height > maxHeight) return false;
                pictured = true;
            }
            o += length;
        }
        // Data that ends without a start-of-scan marker is rejected.
        return false;
    }
    /// <summary>
    /// Returns a new profile whose Owner is forced to actor and whose birth date is rewritten as
    /// dd/MM/yyyy. Sex is the only text field that may be empty.
    /// </summary>
    public static IdentityProfile Validate(IdentityProfile? p, ulong actor, DateTime today)
    {
        if (p is null) throw new InvalidOperationException("Identité manquante.");
        var normalized = IdentityBirthInput.Normalize(p.BirthDate);
        // Only the date parts are compared, so a birth on today's date passes.
        if (!DateTime.TryParseExact(normalized, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var birth) || birth.Date > today.Date || birth.Year < 1900) throw new InvalidOperationException("Naissance : JJ/MM/AAAA entre 1900 et aujourd’hui.");
        Photo(p.Photo); // throws for invalid JPEG/size before storage
        // The photo is kept as the caller's original base64 string, not re-encoded.
        return new IdentityProfile { Owner = actor, LastName = Text(p.LastName, 32, true), FirstName = Text(p.FirstName, 32, true), BirthDate = birth.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), BirthPlace = Text(p.BirthPlace, 48, true), Nationality = Text(p.Nationality, 32, true), Sex = Text(p.Sex, 24), Photo = p.Photo ?? "" };
    }
}

public sealed class IdentityStore
{
    readonly string file;
    Dictionary<ulong, IdentityProfile> profiles;
    public IdentityStore(string file)
    {
        this.file = file;
        // A missing file gives an empty store, but a file whose JSON is the literal null throws.
        profiles = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<ulong, IdentityProfile>>(File.ReadAllText(file)) ?? throw new InvalidDataException("Fichier d’identités vide.") : new();
        foreach (var pair in profiles)
        {
            // Each entry must have a key equal to its Owner and a non-empty Number, and must pass
            // Validate for today. Validate's result is thrown away, so loaded values are not
            // normalized.
            if (pair.Key != pair.Value.Owner || string.IsNullOrEmpty(pair.Value.Number)) throw new InvalidDataException("Base d’identités incohérente.");
            IdentityRules.Validate(pair.Value, pair.Key, DateTime.Today);
        }
        // Card numbers must be unique across all owners.
        if (profiles.Values.Select(p => p.Number).Distinct().Count() != profiles.Count) throw new InvalidDataException("Numéros dupliqués.");
    }
    /// <summary>
    /// The JSON round-trip gives the caller a deep copy, so changes to it never reach the stored
    /// profile.
    /// </summary>
    public IdentityProfile? Get(ulong owner) => profiles.TryGetValue(owner, out var p) ? JsonSerializer.Deserialize<IdentityProfile>(JsonSerializer.Serialize(p)) : null; // clone for read
    public IdentityProfile Save(ulong actor, IdentityProfile input)
    {
        var p = IdentityRules.Validate(input, actor, DateTime.Today);
        // An existing owner keeps Number and Issued. A new owner gets "RP-" plus 12 uppercase hex
        // digits from a GUID, drawn again until unique, issued today.
        if (profiles.TryGetValue(actor, out var old)) { p.Number = old.Number; p.Issued = old.Issued; }
        else { do p.Number = "RP-" + Guid.NewGuid().ToString("N")[..12].ToUpperInvariant(); while (profiles.Values.Any(x => x.Number == p.Number)); p.Issued = DateTime.Today.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture); }
        // The new map replaces the old one only after the file write succeeds, so a failed write
        // leaves memory unchanged.
        var next = new Dictionary<ulong, IdentityProfile>(profiles) { [actor] = p };
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        // The data is written to a temp file, the current file is copied to .bak, and then the
        // temp file overwrites the current file.
        string tmp = file + ".tmp"; File.WriteAllText(tmp, JsonSerializer.Serialize(next, new JsonSerializerOptions { WriteIndented = true }));
        if (File.Exists(file)) File.Copy(file, file + ".bak", true);
        File.Move(tmp, file, true);
        profiles = next;
        return Get(actor)!;
    }
}

public sealed class IdentityParking
{
    /// <summary>
    /// Revision is the last Placement seen. Suspended means gravity is currently off. Released
    /// means the card was let go for this placement and stays free until Placement changes.
    /// </summary>
    sealed class State { public GameObject? Body; public Rigidbody[] Bodies = Array.Empty<Rigidbody>(); public bool[] OriginalGravity = Array.Empty<bool>(); public long Revision; public bool Suspended, Released; }
    static bool Holds(Hand? hand, GameObject body)
    {
        var held = hand?.m_CurrentAttachedGO;
        // A hand counts as holding the card if the attached object is the card, lies inside it, or
        // contains it.
        return held != null && (held == body || held.transform.IsChildOf(body.transform) || body.transform.IsChildOf(held.transform));
    }
    static bool AnyoneHolds(GameObject body)
    {
        // Checks the local hands first, then each valid networked player that has a rig.
        if (Holds(Player.LeftHand, body) || Holds(Player.RightHand, body)) return true;
        foreach (var id in LabFusion.Player.PlayerIDManager.PlayerIDs)
            if (id != null && id.IsValid && LabFusion.Entities.NetworkPlayerManager.TryGetPlayer(id.SmallID, out var player) && player.HasRig && (Holds(player.RigRefs.LeftHand, body) || Holds(player.RigRefs.RightHand, body))) return true;
        return false;
    }
    static void Release(State s)
    {
        if (!s.Suspended) return;
        for (int i = 0; i < s.Bodies.Length; i++) if (s.Bodies[i] != null) { s.Bodies[i].useGravity = s.OriginalGravity[i]; }
        s.Suspended = false;
    }
    readonly Dictionary<ushort, State> states = new();
    public void Hold(IdentityState d, GameObject? supplied = null)
    {
        if (d.Device is not ushort device) return;
        if (!states.TryGetValue(device, out var s))
        {
            // Only a parked state creates an entry. Each body's gravity setting is saved so that
            // Release can restore it.
            if (!d.Parked) return;
            var body = supplied ?? IdentityMod.Resolve(device);
            if (body == null) return;
            var bodies = body.GetComponentsInChildren<Rigidbody>();
            states[device] = s = new State { Body = body, Bodies = bodies, OriginalGravity = bodies.Select(rb => rb.useGravity).ToArray(), Revision = d.Placement };
        }
        // A destroyed Unity object compares equal to null, so its entry is dropped.
        if (s.Body == null) { states.Remove(device); return; }
        if (s.Revision != d.Placement)
        {
            Release(s);
            s.Revision = d.Placement; s.Released = false;
            // Bodies destroyed since the last snapshot are recorded as gravity off.
            s.OriginalGravity = s.Bodies.Select(rb => rb != null && rb.useGravity).ToArray();
        }
        // An unparked card or a held card is released and marked Released, so after a grab it
        // stays free until a new placement.
        if (!d.Parked || AnyoneHolds(s.Body))
        {
            Release(s); s.Released = true;
        }
        else if (!s.Released)
        {
            // Gravity is disabled (never made kinematic) so releasing the card leaves a normal object.
            if (s.Suspended)
            {
                // A card that is already suspended gets its velocity zeroed again on each call,
                // which stops drift.
                foreach (var rb in s.Bodies) if (rb != null) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
                return;
            }
            foreach (var rb in s.Bodies) if (rb != null) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; rb.useGravity = false; }
            s.Suspended = true;
        }
    }
    public void Tick(IEnumerable<IdentityState> catalog)
    {
        var synced = catalog.Where(d => d.Device.HasValue).ToArray();
        var active = synced.Select(d => d.Device!.Value).ToHashSet();
        // Devices that no longer appear in the catalog get their gravity restored before their
        // entries are removed.
        foreach (var stale in states.Keys.Where(id => !active.Contains(id)).ToArray()) { Release(states[stale]); states.Remove(stale); }
        foreach (var d in synced) Hold(d);
    }
    public void Clear()
    {
        foreach (var s in states.Values) Release(s);
        states.Clear();
    }
}

public sealed class IdentityPortrait : IDisposable
{
    GameObject? go;
    Camera? camera;
    RenderTexture? target;
    Texture2D? pixels;
    bool disposed;
    public bool Busy { get; private set; }

    /// <summary>
    /// Does nothing while Busy and fails without a head. The camera, render target and readback
    /// texture are built once and reused.
    /// </summary>
    public void Capture(Action<string> done, Action<string> fail)
    {
        if (Busy) return;
        if (Player.Head == null) { fail("Avatar indisponible."); return; }
        if (go == null)
        {
            go = new GameObject("RP_IdentityPortraitCamera");
            camera = go.AddComponent<Camera>(); camera.enabled = false; camera.stereoTargetEye = StereoTargetEyeMask.None;
            camera.fieldOfView = 35; camera.nearClipPlane = .04f; camera.farClipPlane = 30;
            // Renders every layer except layer 5.
            camera.cullingMask = -1 ^ (1 << 5); camera.clearFlags = CameraClearFlags.Skybox; camera.allowHDR = false; camera.allowMSAA = false;
            target = new RenderTexture(160, 200, 24, RenderTextureFormat.ARGB32); target.Create();
            pixels = new Texture2D(160, 200, TextureFormat.RGB24, false);
        }
        var head = Player.Head; var focus = head.position - Vector3.up * .08f;
        // Puts the camera 0.8 m in front of the head, looking back at a point 8 cm below the head.
        camera!.transform.position = head.position + head.forward * .8f;
        camera.transform.rotation = Quaternion.LookRotation(focus - camera.transform.position, Vector3.up);
        // An aspect of 0.8 matches the 160×200 target. Busy is set before the coroutine starts so
        // that overlapping captures are ignored.
        camera.aspect = .8f; camera.targetTexture = target; camera.enabled = true; Busy = true;
        MelonCoroutines.Start(Read(done, fail));
    }
    System.Collections.IEnumerator Read(Action<string> done, Action<string> fail)
    {
        // Waits for the end of the frame so the enabled camera has drawn into the target.
        yield return new WaitForEndOfFrame();
        if (disposed) { Busy = false; yield break; }
        try
        {
            camera!.enabled = false;
            var old = RenderTexture.active;
            // The previous active render texture is restored even if the read throws.
            try { RenderTexture.active = target!; pixels!.ReadPixels(new(0, 0, 160, 200), 0, 0, false); pixels.Apply(false, false); }
            finally { RenderTexture.active = old; }
            // Tries qualities 65, 45, 25 and 15 and stops at the first result of 16384 bytes or
            // less. If none fits, the quality-15 bytes stay, Photo then throws, and the message
            // goes to fail.
            byte[]? bytes = null; foreach (int q in new[] { 65, 45, 25, 15 }) { bytes = ImageConversion.EncodeToJPG(pixels!, q).ToArray(); if (bytes.Length <= IdentityRules.PhotoBytes) break; }
            var photo = Convert.ToBase64String(bytes!);
            IdentityRules.Photo(photo); // validates before handing the photo on
            done(photo);
        }
        catch (Exception x) { fail(x.Message); }
        finally { if (camera != null) camera.enabled = false; Busy = false; }
    }
    /// <summary>
    /// Setting disposed makes a pending Read skip the readback and only clear Busy.
    /// </summary>
    public void Dispose() { disposed = true; if (camera != null) camera.enabled = false; if (go != null) UnityEngine.Object.Destroy(go); if (target != null) { target.Release(); UnityEngine.Object.Destroy(target); } if (pixels != null) UnityEngine.Object.Destroy(pixels); }
}
