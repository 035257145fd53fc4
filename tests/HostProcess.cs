/*
 * Runs the host program in a child dotnet process, with a temporary UserData folder and a mode
 * argument, and writes commands to its standard input. A reader thread collects its output lines.
 * WaitFor and Shows search those lines under a lock, starting from a cursor, seen, that only moves
 * forward. So each match uses up every line up to and including it, and the next wait looks only
 * at later output. Tests must therefore wait for lines in the order the program prints them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit.Sdk;

namespace BonelabRP.Identite.Tests;

/// <summary>
/// The stand-in host program in a process of its own, fed commands on standard input.
/// </summary>
sealed class HostProcess : IDisposable {
    /// <summary>
    /// These are menu paths as the host's press and type commands take them. Save sits under the
    /// sheet's folder, and the draft's BirthDate is written day first.
    /// </summary>
    public const string Sheet = "Identité RP/Ma fiche RP/", Save = Sheet + "Enregistrer auprès du serveur", Spawn = "Identité RP/Sortir / rappeler ma carte";
    public const string Draft = "{\"LastName\":\"Dupont\",\"FirstName\":\"Jean\",\"BirthDate\":\"01/02/1990\",\"BirthPlace\":\"Lyon\",\"Nationality\":\"Française\"}";
    readonly Process process;
    readonly List<string> lines = new();
    int seen;
    public string Files { get; }

    /// <summary>
    /// A UserData folder holding the mod's files given as name, content pairs.
    /// </summary>
    public static string UserData(params string[] files) {
        var dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "BonelabRP.Identite"));
        // Files come as name, content pairs. The i + 1 < Length test skips a trailing name that
        // has no content.
        for (int i = 0; i + 1 < files.Length; i += 2) System.IO.File.WriteAllText(Path.Combine(dir, "BonelabRP.Identite", files[i]), files[i + 1]);
        return dir;
    }

    /// <summary>
    /// Binding port 0 lets the system choose a free loopback port. The listener is then stopped so
    /// that the host program can bind that port itself.
    /// </summary>
    public static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }

    public HostProcess(string userData, params string[] mode) {
        Files = Path.Combine(userData, "BonelabRP.Identite");
        // Both streams use UTF-8 so the accented menu paths survive. The false argument means no
        // byte order mark is written ahead of the first command.
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8, StandardInputEncoding = new UTF8Encoding(false) };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--userdata", userData }) info.ArgumentList.Add(a);
        foreach (var a in mode) info.ArgumentList.Add(a);
        process = Process.Start(info);
        // Lines arrive on a background thread. Each one is added under the same lock WaitFor holds
        // while waiting, and PulseAll wakes it to rescan. A null Data marks the end of the stream.
        process.OutputDataReceived += (_, e) => { if (e.Data == null) return; lock (lines) { lines.Add(e.Data); Monitor.PulseAll(lines); } };
        process.BeginOutputReadLine();
    }

    public string File(string name) => System.IO.File.ReadAllText(Path.Combine(Files, name));

    public void Send(params string[] commands) { foreach (var c in commands) process.StandardInput.WriteLine(c); process.StandardInput.Flush(); }

    /// <summary>
    /// The next output line, after the last one found, that holds the text.
    /// </summary>
    public string WaitFor(string text, int seconds = 20) {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        lock (lines) {
            while (true) {
                // The seen++ inside the return moves the cursor past the matched line, so a later
                // WaitFor never finds the same line again.
                for (; seen < lines.Count; seen++) if (lines[seen].Contains(text)) return lines[seen++];
                var left = deadline - DateTime.UtcNow;
                // Waiting stops at the deadline, or once the process has exited and 200 ms pass
                // with no further line. Monitor.Wait is only reached after exit, and a pulse
                // there, meaning late output, sends the loop back to scan again.
                if (left <= TimeSpan.Zero || process.HasExited && !Monitor.Wait(lines, 200)) throw new XunitException($"No line with \"{text}\" in:\n{string.Join("\n", lines)}");
                Monitor.Wait(lines, left);
            }
        }
    }

    /// <summary>
    /// Whether a line after the last one found holds the text, once the program has answered a marker.
    /// </summary>
    public bool Shows(string text) {
        Send("press Identité RP/État");
        // from is taken before waiting, so the range runs from the old cursor through the status
        // answer. The answer itself is included because seen ends one past it.
        int from = seen; WaitFor("Identité : ");
        lock (lines) return lines.GetRange(from, seen - from).Exists(l => l.Contains(text));
    }

    public void Quit() { Send("quit"); process.WaitForExit(20000); }

    /// <summary>
    /// Kill(true) also ends any child processes. A Quit that timed out still leaves a process here
    /// to kill.
    /// </summary>
    public void Dispose() { if (!process.HasExited) process.Kill(true); process.Dispose(); }
}
