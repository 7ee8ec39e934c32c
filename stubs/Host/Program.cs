// Stand-in for the game and the hosts that load the plugin. Run from a game folder, it loads
// plugins/LSPDFR/*.dll, creates each Plugin subclass and calls Initialize, then carries out one
// command per line from standard input, or from the file named as its argument, doing what the
// player and the world would do. End of input or "quit" calls Finally.
//   duty on|off                      go on or off duty
//   key down|up|tap NAME             press, release or tap a key (System.Windows.Forms.Keys name)
//   talk FILE.wav [KEY]              hold the talk key (Capital) while the microphone plays the WAV
//   ped FIRST LAST [wanted] [valid|expired|suspended|unlicensed]
//                                    put a ped in front of the player
//   vehicle PLATE [OWNER NAME]       put a vehicle with a driver in front of the player
//   callout NAME X Y Z               offer a callout at that position (Y accepts it)
//   pursuit                          start a pursuit with the nearest ped
//   wait MS                          let the game run for MS milliseconds
//   quit                             unload the plugins and exit
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using Rage;

namespace Host
{
    internal static class Program
    {
        private static int _placed = 0;

        [DllImport("user32.dll")]
        private static extern void StubSetKeyState(int vKey, int down);

        private static int Main(string[] args)
        {
            TextReader input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
            List<Plugin> plugins = LoadPlugins(Path.Combine("plugins", "LSPDFR"));
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("[Host] > " + line);
                try
                {
                    if (!Run(line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))) break;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[Host] Command failed: " + ex.Message);
                }
            }

            foreach (Plugin plugin in plugins)
            {
                plugin.Finally();
                Console.WriteLine("[Host] Unloaded " + plugin.GetType().FullName);
            }
            return 0;
        }

        private static List<Plugin> LoadPlugins(string folder)
        {
            List<Plugin> plugins = new List<Plugin>();
            foreach (string file in Directory.Exists(folder) ? Directory.GetFiles(folder, "*.dll") : new string[0])
            {
                Type[] types;
                try { types = Assembly.LoadFrom(file).GetTypes(); }
                catch (Exception ex) { Console.WriteLine("[Host] Skipped " + file + ": " + ex.Message); continue; }
                foreach (Type type in types.Where(t => typeof(Plugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    Plugin plugin = (Plugin)Activator.CreateInstance(type);
                    Console.WriteLine("[Host] Loaded " + type.FullName + " from " + file);
                    plugin.Initialize();
                    plugins.Add(plugin);
                }
            }
            return plugins;
        }

        private static bool Run(string[] words)
        {
            string command = words[0].ToLowerInvariant();
            switch (command)
            {
                case "duty":
                    Functions.SetOnDuty(words[1].Equals("on", StringComparison.OrdinalIgnoreCase));
                    break;
                case "key":
                    Keys key = ParseKey(words[2]);
                    if (words[1] != "up") SetKey(key, true);
                    if (words[1] == "tap") Thread.Sleep(150);
                    if (words[1] != "down") SetKey(key, false);
                    break;
                case "talk":
                    Talk(words[1], words.Length > 2 ? ParseKey(words[2]) : Keys.Capital);
                    break;
                case "ped":
                    bool wanted = false;
                    ELicenseState licence = ELicenseState.Valid;
                    List<string> name = new List<string>();
                    foreach (string word in words.Skip(1))
                    {
                        ELicenseState parsed;
                        if (word.Equals("wanted", StringComparison.OrdinalIgnoreCase)) wanted = true;
                        else if (Enum.TryParse(word, true, out parsed)) licence = parsed;
                        else name.Add(word);
                    }
                    Ped ped = World.Add(new Ped("a_m_y_business_01", Ahead(), 180f));
                    Functions.SetPersona(ped, name.Count > 0 ? name[0] : "John", name.Count > 1 ? string.Join(" ", name.Skip(1)) : "Doe", wanted, licence);
                    Console.WriteLine("[Host] Ped " + ped + " " + string.Join(" ", name) + " at " + ped.Position + (wanted ? ", wanted" : "") + ", licence " + licence);
                    break;
                case "vehicle":
                    Vehicle vehicle = World.Add(new Vehicle("sultan", Ahead(), 0f));
                    vehicle.LicensePlate = words[1];
                    vehicle.Driver = World.Add(new Ped("a_m_y_downtown_01", vehicle.Position, 0f));
                    vehicle.Driver.CurrentVehicle = vehicle;
                    string owner = words.Length > 2 ? string.Join(" ", words.Skip(2)) : "John Doe";
                    Functions.SetVehicleOwner(vehicle, owner);
                    Console.WriteLine("[Host] Vehicle " + vehicle + " plate " + vehicle.LicensePlate + " owned by " + owner + " at " + vehicle.Position);
                    break;
                case "callout":
                    int n = words.Length;
                    Functions.OfferCallout(string.Join(" ", words.Skip(1).Take(n - 4)),
                        new Vector3(Number(words[n - 3]), Number(words[n - 2]), Number(words[n - 1])));
                    break;
                case "pursuit":
                    Ped player = Game.LocalPlayer.Character;
                    Ped suspect = World.GetAllPeds().Where(p => p != player)
                        .OrderBy(p => Vector3.Distance(p.Position, player.Position)).FirstOrDefault();
                    if (suspect == null) Console.WriteLine("[Host] No ped to pursue");
                    else Functions.StartPursuit(suspect);
                    break;
                case "wait":
                    Thread.Sleep(int.Parse(words[1], CultureInfo.InvariantCulture));
                    break;
                case "quit":
                    return false;
                default:
                    Console.WriteLine("[Host] Unknown command: " + command);
                    break;
            }
            return true;
        }

        // Holds the talk key for the WAV's length and a short tail while the microphone plays it.
        private static void Talk(string wavPath, Keys talkKey)
        {
            string path = Path.GetFullPath(wavPath);
            byte[] wav = File.ReadAllBytes(path);
            int byteRate = BitConverter.ToInt32(wav, 28);
            int data = 12;
            while (data + 8 < wav.Length && System.Text.Encoding.ASCII.GetString(wav, data, 4) != "data") data += 8 + BitConverter.ToInt32(wav, data + 4);
            int durationMs = (int)((wav.Length - data - 8) * 1000L / Math.Max(1, byteRate));
            Environment.SetEnvironmentVariable("AIDISPATCH_MIC_WAV", path);
            SetKey(talkKey, true);
            Thread.Sleep(durationMs + 400);
            SetKey(talkKey, false);
            Environment.SetEnvironmentVariable("AIDISPATCH_MIC_WAV", null);
        }

        private static void SetKey(Keys key, bool down)
        {
            StubSetKeyState((int)(key & Keys.KeyCode), down ? 1 : 0);
            Console.WriteLine("[Host] " + key + (down ? " down" : " up"));
        }

        private static Keys ParseKey(string name)
        {
            return (Keys)Enum.Parse(typeof(Keys), name, true);
        }

        // Each new ped or vehicle stands a little further ahead of the player, who faces north.
        private static Vector3 Ahead()
        {
            Vector3 player = Game.LocalPlayer.Character.Position;
            _placed++;
            return new Vector3(player.X + 0.5f * _placed, player.Y + 3f + 2f * _placed, player.Z);
        }

        private static float Number(string text)
        {
            return float.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
