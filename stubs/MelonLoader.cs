/*
 * Stand-in for the MelonLoader mod loader: the base class the loader drives, its logger, its
 * coroutine runner and its UserData folder. The host program (stubs/Host) does the loader's part:
 * it creates the mod, calls its hooks and resumes coroutines at the end of each frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace MelonLoader {
    public static class MelonLogger {
        public sealed class Instance {
            readonly string name;
            public Instance(string name) { this.name = name; }
            public void Msg(string text) => Console.WriteLine($"[{name}] {text}");
            public void Warning(string text) => Console.WriteLine($"[{name}] [Warning] {text}");
        }
    }

    public abstract class MelonMod {
        public MelonLogger.Instance LoggerInstance { get; }
        public HarmonyLib.Harmony HarmonyInstance { get; }
        protected MelonMod() {
            var name = GetType().Assembly.GetName().Name;
            LoggerInstance = new MelonLogger.Instance(name);
            HarmonyInstance = new HarmonyLib.Harmony(name);
        }
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnDeinitializeMelon() { }
    }

    public static class MelonCoroutines {
        static readonly List<IEnumerator> waiting = new();
        /// <summary>
        /// Runs the routine up to its first yield; it then resumes at the end of a frame.
        /// </summary>
        public static object Start(IEnumerator routine) {
            if (routine.MoveNext()) waiting.Add(routine);
            return routine;
        }
        /// <summary>
        /// Called by the host program at the end of each frame, after the cameras have drawn.
        /// </summary>
        public static void ResumeEndOfFrame() {
            var now = waiting.ToArray(); waiting.Clear();
            foreach (var routine in now) if (routine.MoveNext()) waiting.Add(routine);
        }
    }
}

namespace MelonLoader.Utils {
    public static class MelonEnvironment {
        /// <summary>
        /// Set by the host program from its --userdata argument.
        /// </summary>
        public static string UserDataDirectory { get; set; } = "UserData";
    }
}
