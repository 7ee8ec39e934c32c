using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(MaxParallelThreads = 6)]

namespace AIDispatch.Tests
{
    /// <summary>
    /// A game folder with the plugin and an INI, the Gemini Live stand-in answering from the given
    /// replies, and the host stand-in running in it, started as the README's start command starts
    /// them. Commands go to the host's standard input; every line either prints is kept.
    /// </summary>
    internal sealed class HostSession : IDisposable
    {
        public static readonly string Bin = Path.GetDirectoryName(typeof(HostSession).Assembly.Location);
        public static readonly string Root = FindRoot(Bin);

        private readonly List<string> _lines = new List<string>();
        private readonly Process _gemini;
        private readonly Process _host;

        /// <param name="files">Files to put in the game folder before the plugin loads, by relative
        /// path; for a .wav path the value is the clip's length in milliseconds.</param>
        public HostSession(string ini = "", string[] replies = null, IDictionary<string, string> files = null)
        {
            Game = Path.Combine(Path.GetTempPath(), "aidispatch-test-" + Guid.NewGuid().ToString("N"));
            string plugins = Path.Combine(Game, "plugins", "LSPDFR");
            Directory.CreateDirectory(plugins);
            File.Copy(Path.Combine(Bin, "AIDispatch.dll"), Path.Combine(plugins, "AIDispatch.dll"));
            File.Copy(Path.Combine(Bin, "Newtonsoft.Json.dll"), Path.Combine(plugins, "Newtonsoft.Json.dll"));
            File.WriteAllLines(Path.Combine(Game, "replies.txt"), replies ?? new string[0]);
            File.WriteAllBytes(Path.Combine(Game, "speech.wav"), Wav(1000, 9000));
            File.WriteAllBytes(Path.Combine(Game, "silence.wav"), Wav(1000, 0));
            foreach (KeyValuePair<string, string> file in files ?? new Dictionary<string, string>())
            {
                string path = Path.Combine(Game, file.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (file.Key.EndsWith(".wav")) File.WriteAllBytes(path, Wav(int.Parse(file.Value), 9000));
                else File.WriteAllText(path, file.Value);
            }

            _gemini = Start(Path.Combine(Bin, "GeminiLive.exe"), "--port 0 --replies replies.txt");
            string port = Regex.Match(WaitFor("[Gemini] listening"), @":(\d+)/").Groups[1].Value;
            // The test's own keys come first, so they win over these defaults.
            File.WriteAllText(Path.Combine(plugins, "AIDispatch.ini"), ini +
                "\n[Gemini]\nApiKey=test-key\n[LiveApi]\nLiveEndpoint=ws://127.0.0.1:" + port + "/ws/google.ai.generativelanguage.v1beta.GenerativeService.BidiGenerateContent\n");
            _host = Start(Path.Combine(Bin, "Host.exe"), "");
        }

        public string Game { get; private set; }

        public string Output
        {
            get { lock (_lines) return string.Join("\n", _lines); }
        }

        public string Log
        {
            get
            {
                string path = Path.Combine(Game, "plugins", "LSPDFR", "AIDispatch", "AIDispatch.log");
                return File.Exists(path) ? File.ReadAllText(path) : "";
            }
        }

        public void Send(params string[] commands)
        {
            foreach (string command in commands) _host.StandardInput.WriteLine(command);
        }

        /// <summary>Waits until a printed line contains the text; returns that line.</summary>
        public string WaitFor(string text, int timeoutMs = 20000)
        {
            return Poll(() => { lock (_lines) return _lines.FirstOrDefault(l => l.Contains(text)); }, text, timeoutMs);
        }

        /// <summary>Waits until the plugin's log contains the text.</summary>
        public string WaitForLog(string text, int timeoutMs = 20000)
        {
            return Poll(() => Log.Contains(text) ? text : null, "log: " + text, timeoutMs);
        }

        /// <summary>Holds the talk key while the microphone plays speech.wav, as the player would.</summary>
        public void Talk(string wav = "speech.wav")
        {
            Send("talk " + wav);
        }

        /// <summary>Waits until the plugin's main loop draws its first frame, so it hears the talk key.</summary>
        public HostSession Ready()
        {
            WaitFor("[Native] DRAW_RECT");
            return this;
        }

        public int Count(string text)
        {
            lock (_lines) return _lines.Count(l => l.Contains(text));
        }

        /// <summary>Unloads the plugin through quit and waits for both processes to end.</summary>
        public HostSession Quit()
        {
            Send("quit");
            if (_host.WaitForExit(15000)) _host.WaitForExit();
            return this;
        }

        public void Dispose()
        {
            try { if (!_host.HasExited) Quit(); } catch { }
            try { if (!_host.HasExited) _host.Kill(); } catch { }
            try { _gemini.Kill(); } catch { }
            try { Directory.Delete(Game, true); } catch { }
        }

        private string Poll(Func<string> probe, string what, int timeoutMs)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                string found = probe();
                if (found != null) return found;
                Thread.Sleep(50);
            }
            throw new Xunit.Sdk.XunitException("Timed out waiting for '" + what + "'. Output:\n" + Output + "\nLog:\n" + Log);
        }

        private Process Start(string exe, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments);
            info.WorkingDirectory = Game;
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs", "native");
            info.EnvironmentVariables["ALSA_CONFIG_PATH"] = "/usr/share/alsa/alsa.conf:" + Path.Combine(Root, "stubs", "asound.conf");
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process process = new Process { StartInfo = info };
            DataReceivedEventHandler keep = (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            process.OutputDataReceived += keep;
            process.ErrorDataReceived += keep;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>A 16 kHz mono 16-bit WAV: a 300 Hz tone of the given amplitude (0 is silence).</summary>
        public static byte[] Wav(int milliseconds, int amplitude)
        {
            int samples = 16 * milliseconds;
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                w.Write("RIFF".ToCharArray()); w.Write(36 + samples * 2); w.Write("WAVEfmt ".ToCharArray());
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
                w.Write("data".ToCharArray()); w.Write(samples * 2);
                for (int i = 0; i < samples; i++) w.Write((short)(amplitude * Math.Sin(2 * Math.PI * 300 * i / 16000.0)));
                return ms.ToArray();
            }
        }

        private static string FindRoot(string folder)
        {
            while (folder != null && !File.Exists(Path.Combine(folder, "AIDispatch.csproj"))) folder = Path.GetDirectoryName(folder);
            return folder;
        }
    }
}
