/*
 * Stand-in for the engine's UI and TextMeshPro assemblies (UnityEngine.UI, Il2CppTMPro): plain
 * components that keep the values src/ gives them, so the host program can read what a card shows.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine {
    /// <summary>
    /// anchoredPosition and sizeDelta are only stored here. Unity's RectTransform also derives the
    /// element's rect and position from them and from its anchors.
    /// </summary>
    public class RectTransform : Transform {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }
}

namespace UnityEngine.UI {
    public class Graphic : MonoBehaviour {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public class RawImage : Graphic {
        public Texture texture { get; set; }
    }

    public class Mask : MonoBehaviour {
        public bool showMaskGraphic { get; set; } = true;
    }
}

namespace Il2CppTMPro {
    public enum FontStyles { Normal = 0, Bold = 1 }
    public enum TextAlignmentOptions { Left = 513, Center = 514 }

    public class TMP_FontAsset : Object { }

    public static class TMP_Settings {
        public static TMP_FontAsset defaultFontAsset { get; } = new() { name = "Default" };
    }

    public class TextMeshProUGUI : Graphic {
        public TMP_FontAsset font { get; set; }
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36;
        public FontStyles fontStyle { get; set; }
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSizeMax { get; set; }
        public float fontSizeMin { get; set; }
        public TextAlignmentOptions alignment { get; set; }
    }

    public class TMP_InputField : MonoBehaviour {
        public string text { get; set; } = "";
        public int caretPosition { get; set; }
        public void SetTextWithoutNotify(string value) => text = value;
    }
}
