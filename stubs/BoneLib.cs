/*
 * Stand-in for BoneLib: the local player's rig (Player) and BoneMenu's pages, elements and
 * keyboard, keeping their names, values and callbacks. The host program lists and runs them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow;
using Il2CppTMPro;
using UnityEngine;

namespace BoneLib {
    public static class Player {
        public static Transform Head { get; set; }
        public static Hand LeftHand { get; set; }
        public static Hand RightHand { get; set; }
    }
}

namespace BoneLib.BoneMenu {
    public class Element {
        /// <summary>
        /// Setting the name here only stores the text, while in BoneLib the change also refreshes
        /// the label shown in the open menu.
        /// </summary>
        public string ElementName { get; set; }
        public Color ElementColor { get; set; }
    }

    public sealed class FunctionElement : Element {
        public Action Callback { get; set; }
    }

    public sealed class StringElement : Element {
        public string Value { get; set; }
        public Action<string> Callback { get; set; }
    }

    public sealed class PageLinkElement : Element {
        public Page LinkedPage { get; set; }
    }

    public sealed class Page {
        public static Page Root { get; } = new() { Name = "Root" };
        public string Name { get; private set; }
        public List<Element> Elements { get; } = new();
        /// <summary>
        /// maxElements is accepted but never read, so a page here holds any number of elements
        /// without splitting into sub-pages.
        /// </summary>
        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true) {
            var page = new Page { Name = name };
            if (createLink) Elements.Add(new PageLinkElement { ElementName = name, ElementColor = color, LinkedPage = page });
            return page;
        }
        public FunctionElement CreateFunction(string name, Color color, Action callback) {
            var e = new FunctionElement { ElementName = name, ElementColor = color, Callback = callback };
            Elements.Add(e); return e;
        }
        public StringElement CreateString(string name, Color color, string startValue, Action<string> callback) {
            var e = new StringElement { ElementName = name, ElementColor = color, Value = startValue, Callback = callback };
            Elements.Add(e); return e;
        }
    }
}

namespace BoneLib.BoneMenu.UI {
    public sealed class GUIStringElement {
        public StringElement BackingElement { get; set; }
    }

    public sealed class Keyboard {
        public TMP_InputField InputField { get; set; }
        /// <summary>
        /// Shows the element's value in the input field. Never inlined, so that Harmony's postfix runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConnectElement(GUIStringElement element) {
            if (InputField != null) InputField.text = element?.BackingElement?.Value ?? "";
        }
    }
}
