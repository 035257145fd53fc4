/*
 * Draws an identity card as a world-space UI overlay on a prop, with two canvas faces on opposite
 * sides of the prop's thinnest axis. Tick must be called repeatedly. It hides the prop's meshes
 * and measures their combined bounds in the body's local space. Once the bounds and scale have
 * held steady over three samples, it creates the faces. After that it only updates the stored
 * per-face positions, rotations and scales, which ApplyFit reapplies on every call. Dispose
 * restores each hidden renderer's enabled flag and destroys the created objects and textures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Il2CppSLZ.Marrow;
using UnityEngine;
using UnityEngine.UI;
using Il2CppTMPro;

namespace BonelabRP.Identite;

public sealed class IdentitySurface : IDisposable {
    readonly GameObject body, root;
    readonly bool english;
    readonly IdentityProfile profile;
    readonly CardLayout layout;
    /// <summary>
    /// One closure per hidden renderer, restoring the enabled flag it had before it was first
    /// hidden.
    /// </summary>
    readonly List<Action> restoreRenderers = new();
    /// <summary>
    /// Keeps a renderer from being hidden twice, which would record false as its original state.
    /// </summary>
    readonly HashSet<Renderer> hiddenRenderers = new();
    /// <summary>
    /// Parallel lists indexed by face: index 0 is the face on the +normal side, index 1 the face on
    /// the -normal side.
    /// </summary>
    readonly List<GameObject> faces = new();
    readonly List<Vector3> facePositions = new();
    readonly List<Vector3> faceScales = new();
    readonly List<Quaternion> faceRotations = new();
    Texture2D portrait, roundedTexture;
    Sprite roundedSprite;
    /// <summary>
    /// Bounds and scale from the previous sample, compared against the next one to detect settling.
    /// </summary>
    Vector3 previousMin, previousMax, previousBodyScale;
    int stableSamples;
    bool fitted;
    /// <summary>
    /// Realtime timestamp before which Tick skips measuring.
    /// </summary>
    float next;
    /// <summary>
    /// Geometry at the moment the faces were last placed; a matching sample reuses the fit.
    /// </summary>
    Vector3 fittedMin, fittedMax, fittedBodyScale;
    public bool Alive => body != null;
    public IdentitySurface(GameObject body, IdentityProfile profile, CardLayout layout, bool english = false) {
        this.english = english;
        this.body = body;
        this.profile = profile;
        this.layout = layout;
        root = new GameObject("RP_IdentityCard_UI");
        root.transform.SetParent(body.transform, false);
        // Root stays inactive so nothing shows until the first successful fit.
        root.SetActive(false);
        CreateRoundedSprite();

        if (profile.Photo != "") {
            // The 2x2 size is only a starting size, since LoadImage replaces the texture's size
            // and contents. On failure the portrait is null and Draw shows the placeholder text
            // instead.
            portrait = new Texture2D(2, 2, TextureFormat.RGB24, false);
            if (!ImageConversion.LoadImage(portrait, IdentityRules.Photo(profile.Photo), false)) {
                UnityEngine.Object.Destroy(portrait);
                portrait = null;
            }
        }
    }
    GameObject Element(Transform parent, string name, float x, float y, float w, float h) {
        var go = new GameObject(name);
        // Layer 5 is Unity's built-in UI layer.
        go.layer = 5;
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(w, h);
        return go;
    }
    void Panel(Transform parent, float x, float y, float w, float h, Color color) {
        var image = Element(parent, "Panel", x, y, w, h).AddComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
    }
    void Text(Transform parent, string text, float x, float y, float w, float h, float size, Color color) {
        var label = Element(parent, "Label", x, y, w, h).AddComponent<TextMeshProUGUI>();
        label.font = TMP_Settings.defaultFontAsset;
        label.text = text;
        label.fontSize = size;
        label.fontStyle = FontStyles.Bold;
        label.color = color;
        // With rich text off, profile strings are shown literally.
        label.richText = false;
        label.enableWordWrapping = true;
        // Auto sizing lets a long value shrink to 80% of the requested size instead of
        // overflowing, e.g. size 40 can go down to 32.
        label.enableAutoSizing = true;
        label.fontSizeMax = size;
        label.fontSizeMin = size * 0.8f;
        label.alignment = TextAlignmentOptions.Left;
        label.raycastTarget = false;
    }
    /// <summary>
    /// The grey label sits at y and the larger value 35 units below it, both in the column right of
    /// the portrait.
    /// </summary>
    void Field(Transform p, string label, string value, float y) {
        Text(p, label, 160, y, 600, 28, 24, new Color(.35f, .43f, .50f, 1));
        Text(p, value, 160, y - 35, 600, 52, 40, new Color(.05f, .12f, .18f, 1));
    }
    /// <summary>
    /// Lays out a 1000x630 unit card centred on the parent, so y runs from -315 to 315. The header
    /// band at 245 with height 140 covers 175..315, and the footer at -280 with height 70 covers
    /// -315..-245.
    /// </summary>
    void Draw(Transform p) {
        Panel(p, 0, 0, 1000, 630, new Color(.93f, .96f, .97f, 1));
        Panel(p, 0, 245, 1000, 140, new Color(.03f, .16f, .27f, 1));
        Text(p, english ? "IDENTIFICATION CARD" : "CARTE D’IDENTITÉ", 15, 269, 870, 50, 42, Color.white);
        Text(p, "Document Officiel - DorbeZa City", 15, 219, 870, 30, 18, new Color(.68f, .86f, .91f, 1));
        Panel(p, -335, -15, 255, 330, new Color(.76f, .83f, .87f, 1));
        if (portrait != null) {
            var image = Element(p, "Portrait", -335, -15, 250, 312).AddComponent<RawImage>();
            image.texture = portrait;
            image.raycastTarget = false;
        }
        else Text(p, english ? "ADD\nPHOTO" : "PHOTO\nÀ AJOUTER", -335, -15, 210, 100, 25, new Color(.2f, .3f, .4f, 1));
        Field(p, english ? "LAST NAME" : "NOM", profile.LastName, 157);
        Field(p, english ? "FIRST NAME" : "PRÉNOM", profile.FirstName, 76);
        Field(p, english ? "DATE OF BIRTH" : "DATE DE NAISSANCE", DisplayDate(profile.BirthDate), -5);
        Field(p, english ? "PLACE OF BIRTH" : "LIEU DE NAISSANCE", profile.BirthPlace, -86);
        Text(p, english ? "NATIONALITY / SEX" : "NATIONALITÉ / SEXE", 110, -175, 600, 28, 23, new Color(.35f, .43f, .50f, 1));
        Text(p, profile.Nationality + "  •  " + profile.Sex, 110, -209, 600, 52, 36, new Color(.05f, .12f, .18f, 1));
        Panel(p, 0, -280, 1000, 70, new Color(.82f, .89f, .91f, 1));
        Text(p, profile.Number + (english ? "   •   Issued " : "   •   Émise le ") + DisplayDate(profile.Issued), 0, -280, 910, 48, 26, new Color(.05f, .12f, .18f, 1));
    }
    public void Tick() {
        if (body == null) return;
        // Stored transforms are reapplied on every call, even between samples, so outside changes
        // to the faces are overwritten each frame.
        if (fitted) ApplyFit();
        if (Time.realtimeSinceStartup < next) return;
        // Samples every 0.15 s while settling and every 0.5 s once fitted.
        next = Time.realtimeSinceStartup + (fitted ? .50f : .15f);
        // Runs on each sample so renderers added later are also hidden.
        HidePropMeshes();
        Vector3 mn = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), mx = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        bool found = false;
        foreach (var renderer in body.GetComponentsInChildren<Renderer>()) {
            // Skips the card's own UI so it does not enlarge the measured bounds.
            if (renderer == null || renderer.transform.IsChildOf(root.transform)) continue;
            var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh ?? renderer.GetComponent<SkinnedMeshRenderer>()?.sharedMesh;
            if (mesh == null) continue;
            var bounds = mesh.bounds;
            // The bits of i pick min or max per axis, e.g. i=5 (binary 101) gives max.x, min.y,
            // max.z.
            for (int i = 0; i < 8; i++) {
                var local = new Vector3((i & 1) == 0 ? bounds.min.x : bounds.max.x, (i & 2) == 0 ? bounds.min.y : bounds.max.y, (i & 4) == 0 ? bounds.min.z : bounds.max.z);
                // Corner goes from renderer-local to world space, then into body-local space.
                var rel = body.transform.InverseTransformPoint(renderer.transform.TransformPoint(local));
                mn = Vector3.Min(mn, rel); mx = Vector3.Max(mx, rel); found = true;
            }
        }
        // With no mesh, the card is hidden before the first fit, but an existing card is kept.
        if (!found) { if (!fitted) root.SetActive(false); return; }
        var currentBodyScale = body.transform.lossyScale;
        // The squared tolerance 1e-8 allows about 1e-4 units of drift per vector.
        bool sameGeometry = fitted && (mn - fittedMin).sqrMagnitude <= 1e-8f && (mx - fittedMax).sqrMagnitude <= 1e-8f && (currentBodyScale - fittedBodyScale).sqrMagnitude <= 1e-8f;
        bool stable = sameGeometry || ((mn - previousMin).sqrMagnitude < 1e-8f && (mx - previousMax).sqrMagnitude < 1e-8f && (currentBodyScale - previousBodyScale).sqrMagnitude < 1e-8f);
        if (sameGeometry) { if (!root.activeSelf) root.SetActive(true); ApplyFit(); return; }
        // Before the first fit the card stays hidden while bounds settle; afterwards the existing
        // faces stay visible until a refit.
        if (!fitted) root.SetActive(false);
        stableSamples = stable ? stableSamples + 1 : 0;
        previousMin = mn; previousMax = mx; previousBodyScale = currentBodyScale;
        // Two consecutive matches are needed, i.e. three equal measurements, about 0.3 s apart at
        // the settling rate.
        if (stableSamples < 2) return;
        var size = mx - mn;
        // The thinnest extent is the card's normal. Ties prefer x, then y. For example, size
        // (0.085, 0.002, 0.054) gives axis 1, so the normal is up.
        int axis = size.x <= size.y && size.x <= size.z ? 0 : size.y <= size.z ? 1 : 2;
        var normal = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
        // Width and height are the other two extents: y,z for axis 0; x,z for axis 1; x,y for axis
        // 2. In the example, width is 0.085 and height is 0.054.
        float width = axis == 0 ? size.y : size.x, height = axis == 2 ? size.y : size.z;
        float longSide = Mathf.Max(width, height), shortSide = Mathf.Min(width, height);
        float thickness = axis == 0 ? size.x : axis == 1 ? size.y : size.z;
        if (longSide < .001f || shortSide < .001f) return;
        var origin = body.transform.TransformPoint(Vector3.zero);
        // World-space length of each extent, so body scale is included.
        float sx = (body.transform.TransformPoint(Vector3.right * size.x) - origin).magnitude;
        float sy = (body.transform.TransformPoint(Vector3.up * size.y) - origin).magnitude;
        float sz = (body.transform.TransformPoint(Vector3.forward * size.z) - origin).magnitude;
        // A prop longer than 0.5 world units on any axis is not fitted, and sampling continues.
        if (Mathf.Max(sx, Mathf.Max(sy, sz)) > .5f) return;
        // Up runs along the shorter in-plane axis, so the card's 630 height maps to the short
        // side. In the example, x 0.085 > z 0.054 gives forward.
        var upLocal = axis == 0 ? (size.y < size.z ? Vector3.up : Vector3.forward)
            : axis == 1 ? (size.x < size.z ? Vector3.right : Vector3.forward)
            : (size.x < size.y ? Vector3.right : Vector3.up);
        // 1000 units span 98.5% of the long side. In the example that is 0.085*0.985/1000 ≈ 8.4e-5
        // per unit, and 0.054*0.985/630 ≈ 8.4e-5 on y. Layout.Scale multiplies all three axes.
        var currentScale = new Vector3(longSide * .985f / 1000f, shortSide * .985f / 630f, Mathf.Min(longSide / 1000f, shortSide / 630f)) * layout.Scale;
        // Layout offsets are in body-local units, added to the bounds centre.
        var center = (mn + mx) * .5f + new Vector3(layout.X, layout.Y, layout.Z);
        int faceIndex = 0;
        foreach (int dir in new[] { 1, -1 }) {
            // Each face sits 0.0004 beyond half the thickness; with thickness 0.002 that is 0.0014
            // from the centre on each side.
            var facePosition = center + normal * (dir * (thickness * .5f + .0004f));
            // Forward points back into the prop, so each canvas's front, which faces its -Z, looks
            // outward. The layout rotation then turns it about that axis in degrees.
            var faceRotation = Quaternion.LookRotation(-normal * dir, upLocal) * Quaternion.Euler(0, 0, layout.Rotation);
            // Faces are created once; a refit only replaces their stored transforms.
            if (fitted) { facePositions[faceIndex] = facePosition; faceRotations[faceIndex] = faceRotation; faceScales[faceIndex] = currentScale; faceIndex++; continue; }
            var faceObject = new GameObject("RP_CardFace");
            faceObject.layer = 5;
            var rect = faceObject.AddComponent<RectTransform>();
            rect.SetParent(root.transform, false);
            rect.sizeDelta = new Vector2(1000, 630);
            faceObject.transform.localPosition = facePosition;
            faceObject.transform.localRotation = faceRotation;
            faceObject.transform.localScale = currentScale;
            // The rounded sliced image with a Mask clips everything Draw adds to the card's
            // rounded corners.
            var canvas = faceObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            var panel = faceObject.AddComponent<Image>();
            panel.sprite = roundedSprite;
            panel.type = Image.Type.Sliced;
            panel.color = new Color(.93f, .96f, .97f, 1);
            panel.raycastTarget = false;
            var mask = faceObject.AddComponent<Mask>();
            mask.showMaskGraphic = true;
            Draw(faceObject.transform);
            faces.Add(faceObject);
            facePositions.Add(facePosition);
            faceRotations.Add(faceRotation);
            faceScales.Add(currentScale);
            faceIndex++;
        }
        // Recording the fitted geometry lets later identical samples take the early sameGeometry
        // path.
        fittedMin = mn; fittedMax = mx; fittedBodyScale = currentBodyScale; fitted = true;
        root.SetActive(true); ApplyFit();
    }
    /// <summary>
    /// In English, dd/MM/yyyy becomes MM/dd/yyyy, e.g. "14/07/1990" gives "07/14/1990". French
    /// output and unparseable values are returned unchanged.
    /// </summary>
    string DisplayDate(string value) => english && DateTime.TryParseExact(value, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
        ? date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) : value;
    void HidePropMeshes() {
        foreach (var renderer in body.GetComponentsInChildren<Renderer>()) {
            if (renderer == null || renderer.transform.IsChildOf(root.transform) || hiddenRenderers.Contains(renderer)) continue;
            var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh ?? renderer.GetComponent<SkinnedMeshRenderer>()?.sharedMesh;
            if (mesh == null) continue;
            // The flag is captured before disabling so Dispose can restore it.
            var original = renderer.enabled;
            renderer.enabled = false;
            hiddenRenderers.Add(renderer);
            restoreRenderers.Add(() => { if (renderer != null) renderer.enabled = original; });
        }
    }
    /// <summary>
    /// Resets root scale and face size, then writes the stored per-face transforms.
    /// </summary>
    void ApplyFit() {
        root.transform.localScale = Vector3.one;
        for (int i = 0; i < faces.Count; i++) {
            var rect = faces[i].GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(1000, 630);
            faces[i].transform.localPosition = facePositions[i];
            faces[i].transform.localRotation = faceRotations[i];
            faces[i].transform.localScale = faceScales[i];
        }
    }
    void CreateRoundedSprite() {
        const int size = 128, radius = 24, border = 40;
        roundedTexture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        roundedTexture.name = "RP_IdentityRoundedCorners";
        roundedTexture.filterMode = FilterMode.Bilinear;
        roundedTexture.wrapMode = TextureWrapMode.Clamp;
        var pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++) {
                // Distance outside a centred square of half-size 40. Subtracting the radius 24
                // puts the edge 64 pixels from the centre, the texture's border.
                float dx = Math.Max(Math.Abs(x + .5f - size / 2f) - border, 0);
                float dy = Math.Max(Math.Abs(y + .5f - size / 2f) - border, 0);
                float distance = MathF.Sqrt(dx * dx + dy * dy) - radius;
                // Alpha fades over one pixel at the edge. Pixel (0,64) gives dx 23.5, dy 0,
                // distance -0.5, alpha 1. Corner pixel (0,0) gives distance ≈ 9.2, alpha 0.
                float alpha = Math.Clamp(.5f - distance, 0, 1);
                pixels[y * size + x] = new Color(1, 1, 1, alpha);
            }
        roundedTexture.SetPixels(pixels);
        roundedTexture.Apply(false, false);
        // The 24-pixel slice border keeps the corners unstretched when the Image is sliced to
        // 1000x630.
        roundedSprite = Sprite.Create(roundedTexture, new Rect(0, 0, size, size), new Vector2(.5f, .5f), 100, 0,
            SpriteMeshType.FullRect, new Vector4(radius, radius, radius, radius));
    }
    /// <summary>
    /// Restores renderers before destroying the root, which also destroys the faces under it.
    /// </summary>
    public void Dispose() {
        foreach (var restore in restoreRenderers) restore();
        restoreRenderers.Clear(); hiddenRenderers.Clear();
        if (root != null) UnityEngine.Object.Destroy(root);
        if (portrait != null) UnityEngine.Object.Destroy(portrait);
        if (roundedSprite != null) UnityEngine.Object.Destroy(roundedSprite);
        if (roundedTexture != null) UnityEngine.Object.Destroy(roundedTexture);
    }
}
