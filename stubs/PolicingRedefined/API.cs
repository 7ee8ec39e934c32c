// Stand-in for the Policing Redefined API. No units exist here: each request prints one line
// prefixed "[PR]" and succeeds. Running the nearest ped or vehicle through dispatch picks it from
// the world within a few metres of the player and raises the matching EventsAPI event, as PR does
// when a dispatch check comes back.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using PolicingRedefined.Backup.Entities;
using Rage;

namespace PolicingRedefined.Backup.Entities
{
    public enum EBackupResponseCode { Code1, Code2, Code3 }
}

namespace PolicingRedefined.API
{
    public enum EBackupUnit { Local, State, FemaleUnit, FemaleStateBackup, K9, StateK9, EMS, Fire, SWAT, NOOSE, Tow, Coroner, Animal }

    /// <summary>
    /// Each request only prints its own method name, which Print takes through CallerMemberName; no
    /// unit spawns or responds, unlike Policing Redefined, which sends the requested backup.
    /// </summary>
    public static class BackupDispatchAPI
    {
        public static void RequestCode1Backup() { Print(); }
        public static void RequestCode2Backup() { Print(); }
        public static void RequestCode3Backup() { Print(); }
        public static void RequestStateCode1Backup() { Print(); }
        public static void RequestStateCode2Backup() { Print(); }
        public static void RequestStateCode3Backup() { Print(); }
        public static void RequestFemaleCode1Backup() { Print(); }
        public static void RequestFemaleCode2Backup() { Print(); }
        public static void RequestFemaleCode3Backup() { Print(); }
        public static void RequestStateFemaleCode1Backup() { Print(); }
        public static void RequestStateFemaleCode2Backup() { Print(); }
        public static void RequestStateFemaleCode3Backup() { Print(); }
        public static void RequestK9Code1Backup() { Print(); }
        public static void RequestK9Code2Backup() { Print(); }
        public static void RequestK9Code3Backup() { Print(); }
        public static void RequestStateK9Code1Backup() { Print(); }
        public static void RequestStateK9Code2Backup() { Print(); }
        public static void RequestStateK9Code3Backup() { Print(); }
        public static void RequestEMSCode1Backup() { Print(); }
        public static void RequestEMSCode2Backup() { Print(); }
        public static void RequestEMSCode3Backup() { Print(); }
        public static void RequestFireCode1Backup() { Print(); }
        public static void RequestFireCode2Backup() { Print(); }
        public static void RequestFireCode3Backup() { Print(); }
        public static void RequestSWATCode1Backup() { Print(); }
        public static void RequestSWATCode2Backup() { Print(); }
        public static void RequestSWATCode3Backup() { Print(); }
        public static void RequestNOOSECode1Backup() { Print(); }
        public static void RequestNOOSECode2Backup() { Print(); }
        public static void RequestNOOSECode3Backup() { Print(); }
        public static void RequestPoliceTransportBackup() { Print(); }
        public static void RequestTowServiceBackup() { Print(); }
        public static void RequestCoronerBackup() { Print(); }
        public static void RequestAnimalControlBackup() { Print(); }
        public static void RequestPanicBackup() { Print(); }
        public static void RequestGroupBackup() { Print(); }
        public static void RequestOfficerDownBackup() { Print(); }
        public static void RequestPursuitBackup() { Print(); }
        public static void RequestSpikeStripsBackup() { Print(); }
        public static void RequestAirPursuitBackup() { Print(); }
        public static void RequestNooseAirPursuitBackup() { Print(); }
        public static void DismissAllBackupUnits() { Print(); }
        public static void InitiateFelonyStop() { Print(); }

        private static void Print([CallerMemberName] string method = "")
        {
            Console.WriteLine("[PR] BackupDispatchAPI." + method + "()");
        }
    }

    public static class BackupAPI
    {
        /// <summary>
        /// Always true, and the audio, notification and respond-to-player flags only appear in the
        /// printed line; no dispatch audio plays and no notification shows, as Policing Redefined
        /// would when asked.
        /// </summary>
        public static bool RequestBackup(EBackupUnit unit, EBackupResponseCode responseCode, bool playDispatchAudio, bool showNotification, bool respondToPlayer)
        {
            Console.WriteLine("[PR] BackupAPI.RequestBackup(" + unit + ", " + responseCode + ", " + playDispatchAudio + ", " + showNotification + ", " + respondToPlayer + ")");
            return true;
        }

        public static bool RequestTrafficStopBackup(EBackupUnit unit, EBackupResponseCode responseCode, bool playDispatchAudio, bool showNotification, bool respondToPlayer)
        {
            Console.WriteLine("[PR] BackupAPI.RequestTrafficStopBackup(" + unit + ", " + responseCode + ", " + playDispatchAudio + ", " + showNotification + ", " + respondToPlayer + ")");
            return true;
        }
    }

    public static class InfoDispatchAPI
    {
        public static void RunNearestPedThroughDispatch()
        {
            Ped ped = Nearest(World.GetAllPeds().Where(p => p != Game.LocalPlayer.Character));
            Console.WriteLine("[PR] InfoDispatchAPI.RunNearestPedThroughDispatch(): " + (ped == null ? "no ped nearby" : ped.ToString()));
            if (ped != null) EventsAPI.RaisePed(ped);
        }

        public static void RunNearestVehicleThroughDispatch(bool includeDriver)
        {
            RunVehicle("RunNearestVehicleThroughDispatch(" + includeDriver + ")", false);
        }

        public static void RunNearestVehiclePlateThroughDispatch()
        {
            RunVehicle("RunNearestVehiclePlateThroughDispatch()", false);
        }

        public static void RunNearestVehicleVINThroughDispatch()
        {
            RunVehicle("RunNearestVehicleVINThroughDispatch()", true);
        }

        private static void RunVehicle(string call, bool fromVin)
        {
            Vehicle vehicle = Nearest(World.GetAllVehicles());
            Console.WriteLine("[PR] InfoDispatchAPI." + call + ": " + (vehicle == null ? "no vehicle nearby" : "plate " + vehicle.LicensePlate));
            if (vehicle != null) EventsAPI.RaiseVehicle(vehicle, fromVin);
        }

        private static T Nearest<T>(System.Collections.Generic.IEnumerable<T> entities) where T : Entity
        {
            Vector3 player = Game.LocalPlayer.Character.Position;
            return entities.Where(e => Vector3.Distance(player, e.Position) <= 15f)
                .OrderBy(e => Vector3.Distance(player, e.Position)).FirstOrDefault();
        }
    }

    public static class PedAPI
    {
        public static bool CanRunPedThroughDispatch(Ped ped)
        {
            Console.WriteLine("[PR] PedAPI.CanRunPedThroughDispatch(" + ped + ") = " + ped.Exists());
            return ped.Exists();
        }

        /// <summary>
        /// Fixed at false, so no ped ever counts as stopped here, whereas Policing Redefined
        /// reports whether the ped is in a stop.
        /// </summary>
        public static bool IsPedStopped(Ped ped)
        {
            Console.WriteLine("[PR] PedAPI.IsPedStopped(" + ped + ") = False");
            return false;
        }

        public static void RunPedThroughDispatch(Ped ped, bool playAudio, bool showNotification)
        {
            Console.WriteLine("[PR] PedAPI.RunPedThroughDispatch(" + ped + ", " + playAudio + ", " + showNotification + ")");
            EventsAPI.RaisePed(ped);
        }
    }

    public static class TrafficControlAPI
    {
        public static void Stop() { Console.WriteLine("[PR] TrafficControlAPI.Stop()"); }
        public static void Slow() { Console.WriteLine("[PR] TrafficControlAPI.Slow()"); }
        public static void Clear() { Console.WriteLine("[PR] TrafficControlAPI.Clear()"); }
    }

    public static class EventsAPI
    {
        public static event Action<Ped> OnPedRanThroughDispatch;
        public static event Action<Vehicle, bool> OnVehicleRanThroughDispatch;

        internal static void RaisePed(Ped ped)
        {
            Action<Ped> handler = OnPedRanThroughDispatch;
            if (handler != null) handler(ped);
        }

        internal static void RaiseVehicle(Vehicle vehicle, bool fromVin)
        {
            Action<Vehicle, bool> handler = OnVehicleRanThroughDispatch;
            if (handler != null) handler(vehicle, fromVin);
        }
    }
}
