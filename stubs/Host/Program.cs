/*
 * The stand-in host program: does the mod loader's and the game's part and nothing more. It
 * creates IdentityMod as the loader would, calls OnInitializeMelon once, then runs about 60 frames
 * a second (Fusion stand-in update, OnUpdate, cameras drawn, end-of-frame coroutines) and, between
 * frames, takes one typed command a line from standard input. The end of input, or quit, calls
 * OnDeinitializeMelon.
 * Usage: Host --userdata DIR (solo | host PORT | join PORT)
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using BonelabRP.Identite;
using BoneLib.BoneMenu;
using BoneLib.BoneMenu.UI;
using Il2CppTMPro;
using LabFusion.Entities;
using LabFusion.Network;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.UI;

static class Program {
    static readonly BlockingCollection<string> input = new();

    static int Main(string[] args) {
        int at = Array.IndexOf(args, "--userdata");
        if (at < 0 || at + 1 >= args.Length || args.Length < 3) return Usage();
        MelonEnvironment.UserDataDirectory = args[at + 1];
        var rest = args.Where((_, i) => i != at && i != at + 1).ToArray();
        FusionSession.CreateLocalRig();
        if (rest[0] == "host" && rest.Length > 1) FusionSession.StartHost(int.Parse(rest[1], CultureInfo.InvariantCulture));
        else if (rest[0] == "join" && rest.Length > 1) FusionSession.Join(int.Parse(rest[1], CultureInfo.InvariantCulture));
        else if (rest[0] != "solo") return Usage();
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        new Thread(() => { string line; while ((line = Console.ReadLine()) != null) input.Add(line); input.CompleteAdding(); }) { IsBackground = true }.Start();

        var mod = new IdentityMod();
        mod.OnInitializeMelon();
        IEnumerator command = null;
        while (true) {
            var started = Time.realtimeSinceStartup;
            Frame(mod);
            if (command != null && !command.MoveNext()) command = null;
            if (command == null && input.TryTake(out var line)) {
                if (line.Trim() == "quit") break;
                command = Run(line.Trim());
            }
            if (command == null && input.IsCompleted) break;
            var left = 1f / 60 - (Time.realtimeSinceStartup - started);
            if (left > 0) Thread.Sleep(TimeSpan.FromSeconds(left));
        }
        // OnDeinitializeMelon runs here only after standard input ends or a quit line is read,
        // whereas MelonLoader calls it when the game shuts down.
        mod.OnDeinitializeMelon();
        FusionSession.Stop();
        return 0;
    }

    /// <summary>
    /// One frame: the Fusion stand-in's update, OnUpdate, then the end of the frame.
    /// </summary>
    internal static void Frame(IdentityMod mod) {
        FusionSession.Update();
        mod.OnUpdate();
        Camera.RenderAll();
        MelonCoroutines.ResumeEndOfFrame();
    }

    static int Usage() { Console.Error.WriteLine("Usage: Host --userdata DIR (solo | host PORT | join PORT)"); return 2; }

    /// <summary>
    /// Finds the element at the start of a path of names joined by '/', where a name may itself hold
    /// '/'; what follows the element after a space is left in rest. A last name may be cut short.
    /// </summary>
    static Element Find(Page page, string path, out string rest) {
        foreach (var e in page.Elements.OrderByDescending(e => e.ElementName.Length)) {
            var name = e.ElementName; rest = "";
            if (path == name) return e;
            if (e is PageLinkElement link && path.StartsWith(name + "/", StringComparison.Ordinal)) { var found = Find(link.LinkedPage, path[(name.Length + 1)..], out rest); if (found != null) return found; }
            if (e is StringElement && path.StartsWith(name + " ", StringComparison.Ordinal)) { rest = path[(name.Length + 1)..]; return e; }
        }
        rest = "";
        return path.Contains('/') ? null : page.Elements.FirstOrDefault(e => e.ElementName.StartsWith(path, StringComparison.Ordinal));
    }

    static IEnumerator Run(string line) {
        int space = line.IndexOf(' ');
        string verb = space < 0 ? line : line[..space], argument = space < 0 ? "" : line[(space + 1)..];
        switch (verb) {
            case "menu": Print(Page.Root, 0); break;
            case "press":
                if (Find(Page.Root, argument, out _) is FunctionElement f) f.Callback();
                else Console.WriteLine("? no function element: " + argument);
                break;
            case "type":
                if (Find(Page.Root, argument, out var text) is not StringElement s) { Console.WriteLine("? no string element: " + argument); break; }
                var keyboard = new Keyboard { InputField = new GameObject("Keyboard").AddComponent<TMP_InputField>() };
                keyboard.ConnectElement(new GUIStringElement { BackingElement = s });
                // One character a frame; \b erases the last one.
                for (int i = 0; i < text.Length; i++) {
                    var field = keyboard.InputField;
                    if (text[i] == '\\' && i + 1 < text.Length && text[i + 1] == 'b') { i++; if (field.text.Length > 0) field.text = field.text[..^1]; }
                    else field.text += text[i];
                    yield return null;
                }
                yield return null;
                s.Value = keyboard.InputField.text;
                s.Callback(s.Value);
                Console.WriteLine($"{s.ElementName} = {s.Value}");
                break;
            case "wait":
                var until = Time.realtimeSinceStartup + float.Parse(argument, CultureInfo.InvariantCulture);
                while (Time.realtimeSinceStartup < until) yield return null;
                break;
            case "grab": FusionSession.Grab(ushort.Parse(argument, CultureInfo.InvariantCulture)); break;
            case "drop": FusionSession.Grab(null); break;
            case "cards": Cards(); break;
            case "scene": FusionSession.LoadLevel(argument); break;
            default: Console.WriteLine("? unknown command: " + line); break;
        }
    }

    static void Print(Page page, int depth) {
        foreach (var e in page.Elements) {
            var pad = new string(' ', depth * 2);
            if (e is PageLinkElement link) { Console.WriteLine($"{pad}{e.ElementName}/"); Print(link.LinkedPage, depth + 1); }
            else if (e is StringElement s) Console.WriteLine($"{pad}{e.ElementName} = {s.Value}");
            else Console.WriteLine($"{pad}[{e.ElementName}]");
        }
    }

    static void Cards() {
        var entities = NetworkEntityManager.IDManager.RegisteredEntities;
        Console.WriteLine($"entities: {entities.entities.Count}");
        foreach (var (id, entity) in entities.entities.OrderBy(e => e.Key)) {
            var body = entity.MarrowEntity.gameObject;
            var meshes = body.GetComponentsInChildren<MeshRenderer>();
            Console.WriteLine($"entity {id} position {body.transform.position} useGravity {body.GetComponent<Rigidbody>().useGravity} meshes {(meshes.Any(m => m.enabled) ? "shown" : "hidden")}");
            foreach (var (face, n) in body.GetComponentsInChildren<Canvas>().Select((c, n) => (c, n + 1))) {
                var labels = face.gameObject.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text.Replace("\n", " "));
                var portrait = face.gameObject.GetComponentsInChildren<RawImage>().FirstOrDefault()?.texture;
                Console.WriteLine($"  face {n}: {string.Join(" | ", labels)}{(portrait != null ? $" | [portrait {portrait.width}x{portrait.height}]" : "")}");
            }
        }
    }
}
