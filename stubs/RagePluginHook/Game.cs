// Stand-in for RAGE Plugin Hook's Rage.Game, Player and GameFiber. There is no game here: the
// screen is the console, where each notification and help text is printed on one line, and a
// fiber is a background thread.
using System;
using System.Diagnostics;
using System.Threading;

namespace Rage
{
    public static class Game
    {
        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        private static readonly Player _localPlayer = new Player();

        public static Player LocalPlayer { get { return _localPlayer; } }

        public static uint GameTime { get { return (uint)_clock.ElapsedMilliseconds; } }

        public static void DisplayNotification(string text)
        {
            Console.WriteLine("[Game] Notification: " + text);
        }

        public static void DisplayHelp(string text)
        {
            Console.WriteLine("[Game] Help: " + text);
        }
    }

    public sealed class Player
    {
        private readonly Ped _character = World.Add(new Ped("mp_m_freemode_01", new Vector3(0f, 0f, 30f), 0f));

        public Ped Character { get { return _character; } }
    }

    public sealed class GameFiber
    {
        private GameFiber()
        {
        }

        public static GameFiber StartNew(ThreadStart start, string name)
        {
            Thread thread = new Thread(delegate()
            {
                try { start(); }
                catch (ThreadAbortException) { }
                catch (Exception ex) { Console.WriteLine("[Game] Fiber " + name + " crashed: " + ex.Message); }
            });
            thread.IsBackground = true;
            thread.Name = name;
            thread.Start();
            return new GameFiber();
        }

        public static void Sleep(int milliseconds)
        {
            Thread.Sleep(Math.Max(0, milliseconds));
        }

        public static void Wait(int milliseconds)
        {
            Sleep(milliseconds);
        }

        // About one frame at 60 frames per second.
        public static void Yield()
        {
            Thread.Sleep(16);
        }
    }
}
