// Stand-in for the police mod's public API (LSPD_First_Response.Mod.API): the Plugin base class and
// the Functions that the plugin calls or finds by reflection. Each call prints one line prefixed
// "[LSPDFR]". Duty, personas, vehicle owners, the pursuit and the pending callout are set by the
// host stand-in; a pending callout is accepted when its accept key (Y) is seen down on the keyboard.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using LSPD_First_Response.Mod.Callouts;
using Rage;

namespace LSPD_First_Response.Mod.API
{
    public abstract class Plugin
    {
        public abstract void Initialize();
        public abstract void Finally();
    }

    public delegate void OnDutyStateChangedEventHandler(bool onDuty);

    public enum ELicenseState { Valid, Expired, Suspended, Unlicensed }

    public enum ECalloutAcceptanceState { None, Pending, Accepted }

    public sealed class Persona
    {
        internal Persona(string forename, string surname, bool wanted, ELicenseState licenseState)
        {
            Forename = forename;
            Surname = surname;
            Wanted = wanted;
            ELicenseState = licenseState;
        }

        public string Forename { get; private set; }
        public string Surname { get; private set; }
        public string FullName { get { return (Forename + " " + Surname).Trim(); } }
        public bool Wanted { get; private set; }
        public ELicenseState ELicenseState { get; private set; }
    }

    public sealed class LHandle
    {
        internal LHandle(Ped suspect)
        {
            Suspect = suspect;
        }

        internal Ped Suspect { get; private set; }
    }

    public static class Functions
    {
        private const int AcceptCalloutKey = 0x59; // Y
        private static readonly Dictionary<Ped, Persona> _personas = new Dictionary<Ped, Persona>();
        private static readonly Dictionary<Vehicle, string> _owners = new Dictionary<Vehicle, string>();
        private static LHandle _pursuit;
        private static Callout _pending;
        private static Callout _current;

        public static event OnDutyStateChangedEventHandler OnOnDutyStateChanged;

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// Returns null for any ped the host never gave a persona, unlike LSPDFR, which generates a
        /// persona for each ped.
        /// </summary>
        public static Persona GetPersonaForPed(Ped ped)
        {
            Persona persona;
            lock (_personas) _personas.TryGetValue(ped, out persona);
            Print("GetPersonaForPed(" + ped + ") = " + (persona == null ? "null" : persona.FullName + ", wanted " + persona.Wanted + ", licence " + persona.ELicenseState));
            return persona;
        }

        /// <summary>
        /// Likewise null for any vehicle whose owner the host never set, where LSPDFR gives each
        /// vehicle an owner name.
        /// </summary>
        public static string GetVehicleOwnerName(Vehicle vehicle)
        {
            string owner;
            lock (_owners) _owners.TryGetValue(vehicle, out owner);
            Print("GetVehicleOwnerName(" + vehicle + ") = " + owner);
            return owner;
        }

        public static LHandle GetActivePursuit()
        {
            Print("GetActivePursuit() = " + (_pursuit == null ? "none" : "pursuit of " + _pursuit.Suspect));
            return _pursuit;
        }

        public static void ForceEndPursuit(LHandle handle)
        {
            Print("ForceEndPursuit(" + (handle == null ? "null" : "pursuit of " + handle.Suspect) + ")");
            if (handle == _pursuit) _pursuit = null;
        }

        public static bool IsCalloutRunning()
        {
            Print("IsCalloutRunning() = " + (_current != null));
            return _current != null;
        }

        public static ECalloutAcceptanceState GetCalloutAcceptanceState()
        {
            ECalloutAcceptanceState state = _pending != null ? ECalloutAcceptanceState.Pending : _current != null ? ECalloutAcceptanceState.Accepted : ECalloutAcceptanceState.None;
            Print("GetCalloutAcceptanceState() = " + state);
            return state;
        }

        public static Callout GetCurrentCallout()
        {
            Print("GetCurrentCallout() = " + (_current == null ? "null" : _current.CalloutMessage));
            return _current;
        }

        public static void StopCurrentCallout()
        {
            Print("StopCurrentCallout()" + (_current == null ? ": no callout running" : ": " + _current.CalloutMessage + " ended"));
            _current = null;
        }

        public static void AcceptPendingCallout()
        {
            Print("AcceptPendingCallout()");
            Accept();
        }

        /// <summary>
        /// Only prints: availability for calls is not changed, unlike LSPDFR, and callouts are
        /// offered only by the host's callout command.
        /// </summary>
        public static void SetPlayerAvailableForCalls(bool available)
        {
            Print("SetPlayerAvailableForCalls(" + available + ")");
        }

        /// <summary>
        /// Plays nothing and does not check the sound name, while LSPDFR plays the named audio on
        /// the police scanner.
        /// </summary>
        public static void PlayScannerAudio(string sound)
        {
            Print("PlayScannerAudio(\"" + sound + "\")");
        }

        internal static void SetOnDuty(bool onDuty)
        {
            Print("Player is now " + (onDuty ? "on duty" : "off duty"));
            OnDutyStateChangedEventHandler handler = OnOnDutyStateChanged;
            if (handler != null) handler(onDuty);
        }

        internal static void SetPersona(Ped ped, string forename, string surname, bool wanted, ELicenseState licenseState)
        {
            lock (_personas) _personas[ped] = new Persona(forename, surname, wanted, licenseState);
        }

        internal static void SetVehicleOwner(Vehicle vehicle, string owner)
        {
            lock (_owners) _owners[vehicle] = owner;
        }

        internal static void StartPursuit(Ped suspect)
        {
            _pursuit = new LHandle(suspect);
            Print("Pursuit started with " + suspect);
        }

        internal static void OfferCallout(string message, Vector3 position)
        {
            Callout callout = new Callout(message, position);
            _pending = callout;
            Print("Callout offered: " + message + " at " + position + " (press Y to accept)");
            Thread watcher = new Thread(delegate()
            {
                while (_pending == callout)
                {
                    if ((GetAsyncKeyState(AcceptCalloutKey) & 0x8000) != 0)
                    {
                        Print("Accept key Y seen down");
                        Accept();
                    }
                    Thread.Sleep(10);
                }
            });
            watcher.IsBackground = true;
            watcher.Start();
        }

        private static void Accept()
        {
            Callout callout = _pending;
            if (callout == null)
            {
                Print("No callout pending");
                return;
            }
            _pending = null;
            _current = callout;
            Print("Callout accepted: " + callout.CalloutMessage);
        }

        private static void Print(string line)
        {
            Console.WriteLine("[LSPDFR] " + line);
        }
    }
}

namespace LSPD_First_Response.Mod.Callouts
{
    /// <summary>
    /// Sealed with an internal constructor, so only this stub can make one; in LSPDFR, Callout is
    /// the abstract base class that callout plugins derive from.
    /// </summary>
    public sealed class Callout
    {
        internal Callout(string message, Vector3 position)
        {
            CalloutMessage = message;
            CalloutPosition = position;
        }

        public string CalloutMessage { get; private set; }
        public Vector3 CalloutPosition { get; private set; }
    }
}
