using System.Collections.Generic;
using Xunit;
using static AIDispatch.Tests.VoiceJobTests;

namespace AIDispatch.Tests
{
    // Jobs 9 to 16: dismissal and traffic control, status, routes, the traffic-stop and pursuit
    // voice chains, PIT, callouts and the follow-up chains, each a session in the host stand-in.
    public class ChainJobTests
    {
        [Fact]
        public void Job09_DismissBackupAndTrafficControl()
        {
            // An empty INI leaves only the Gemini key and Live endpoint that HostSession appends
            // after it.
            using (HostSession s = new HostSession("", new[] { R("dismiss_backup", "cancel backup"), R("traffic_control_slow", "slow traffic") }))
            {
                s.Ready().Talk();
                s.WaitFor("[PR] BackupDispatchAPI.DismissAllBackupUnits()");
                s.Talk();
                s.WaitFor("[PR] TrafficControlAPI.Slow()");
            }
        }

        [Fact]
        public void Job10_StatusChangesSetWidgetAndAvailability()
        {
            using (HostSession s = new HostSession("", new[] { R("status_code6", "show me code 6"), R("status_available", "show me 10-8") }))
            {
                s.Ready().Talk();
                // The quoted status text and the availability call both follow the single code 6
                // reply; the second Talk then brings back availability.
                s.WaitFor("\"CODE 6 / INVESTIGATING\"");
                s.WaitFor("[LSPDFR] SetPlayerAvailableForCalls(False)");
                s.Talk();
                // Checking True after False is sound because the two texts differ, so the earlier
                // False line cannot satisfy this wait.
                s.WaitFor("[LSPDFR] SetPlayerAvailableForCalls(True)");
            }
        }

        [Fact]
        public void Job11_RouteToTheNearestPlace()
        {
            using (HostSession s = new HostSession("", new[] { R("status_enroute_hospital", "heading to the hospital"), R("status_enroute_impound", "route me to impound") }))
            {
                s.Ready().Talk();
                s.WaitFor("[Native] SET_NEW_WAYPOINT(-449.7, -340.8)");
                s.WaitFor("Route set: ~y~Mount Zonah Medical Center");
                s.Talk();
                s.WaitFor("Route set: ~y~La Puerta Tow Yard");
            }
        }

        [Fact]
        public void Job12_TrafficStopChain()
        {
            string[] replies =
            {
                R("status_traffic_stop", "show me on a traffic stop northbound on Forum Drive with a black pickup truck"),
                R("traffic_stop_code4", "traffic stop is code 4")
            };
            using (HostSession s = new HostSession("", replies))
            {
                s.Ready().Talk();
                // The test expects the heard sentence to come back split into a location part and
                // a vehicle part, joined by ~n~ in one notification.
                s.WaitFor("Traffic stop logged: ~y~northbound on Forum Drive~s~~n~black pickup truck");
                s.WaitFor("\"TRAFFIC STOP\"");
                s.Talk();
                s.WaitFor("Latest traffic stop cleared");
                // Clearing the stop also dismisses backup. No earlier dismissal is printed in this
                // job, so the all-lines search cannot pass on a stale line.
                s.WaitFor("[PR] BackupDispatchAPI.DismissAllBackupUnits()");
            }
        }

        [Fact]
        public void Job13_PursuitUpdatesFollowUpsAndEnd()
        {
            string[] replies =
            {
                R("status_subject_fleeing", "subject is fleeing"),
                R("pursuit_lost_visual", "lost visual on the suspect"),
                R("clarify", "last seen northbound on Forum Drive"),
                R("clarify", "black sedan"),
                R("end_pursuit", "end the pursuit")
            };
            using (HostSession s = new HostSession("", replies))
            {
                // The host gets the ped and pursuit commands before the first Talk, so the pursuit
                // replies have a scene in the host to act on.
                s.Ready().Send("ped Ron Runner", "pursuit");
                s.Talk();
                s.WaitFor("[PR] BackupDispatchAPI.RequestPursuitBackup()");
                s.Talk();
                // The lost-visual reply asks a follow-up. The next two clarify replies answer in
                // turn: first the location, then the vehicle description.
                s.WaitFor("Need last known location.");
                s.Talk();
                s.WaitFor("Last known location logged: ~y~northbound on Forum Drive");
                s.Talk();
                s.WaitFor("Vehicle description received.~n~~y~black sedan");
                s.Talk();
                // Ped.ToString gives Ped# plus a handle that depends on creation order, so only
                // the fixed prefix is matched.
                s.WaitFor("[LSPDFR] ForceEndPursuit(pursuit of Ped#");
                s.WaitFor("Pursuit ended");
            }
        }

        [Fact]
        public void Job14_PitAuthorizationAndWidget()
        {
            // The early chance is 0 and the threshold is 3 seconds. The test expects the first
            // request to be refused and the second, after the host's 2000 ms wait, to be
            // authorized.
            string ini = "[PitAuthorization]\nEarlyAuthorizationChance=0\nAuthorizedAfterSeconds=3\nRequestCooldownSeconds=1";
            using (HostSession s = new HostSession(ini, new[] { R("request_pit", "requesting permission to pit"), R("request_pit", "can I pit now") }))
            {
                s.Ready().Talk();
                // The ~r~ and ~g~ colour codes, and the quoted widget text, keep UNAUTHORIZED and
                // AUTHORIZED apart in the substring search.
                s.WaitFor("PIT maneuver ~r~UNAUTHORIZED~s~");
                s.WaitFor("\"PIT: UNAUTHORIZED\"");
                s.Send("wait 2000");
                s.Talk();
                s.WaitFor("PIT maneuver ~g~AUTHORIZED~s~");
                s.WaitFor("\"PIT: AUTHORIZED\"");
            }
        }

        [Fact]
        public void Job15_CalloutsByVoice()
        {
            string[] replies =
            {
                R("accept_callout", "show me responding to that call"),
                R("clear_callout", "the callout is code 4"),
                R("decline_callout", "decline, I am unable")
            };
            using (HostSession s = new HostSession("", replies))
            {
                // The host's callout command takes a name and three numbers. The first two come
                // back as the waypoint's X and Y, printed as 100 and 200 because whole floats lose
                // their decimals.
                s.Ready().Send("callout Shots Fired 100 200 30");
                s.Talk();
                // A voice accept shows up first as the host's Y key line, then as LSPDFR's accept
                // line.
                s.WaitFor("[Key] Y down");
                s.WaitFor("[LSPDFR] Callout accepted: Shots Fired");
                s.WaitFor("[Native] SET_NEW_WAYPOINT(100, 200)");
                s.Talk();
                s.WaitFor("[LSPDFR] StopCurrentCallout(): Shots Fired ended");
                // A second callout gives the third reply something to decline after the first was
                // cleared.
                s.Send("callout Bank Robbery 10 20 30");
                s.Talk();
                s.WaitFor("Callout declined by voice");
            }
        }

        [Fact]
        public void Job16_FollowUpChains()
        {
            string[] replies =
            {
                R("request_local_code2", "send me backup"),
                R("clarify", "code 3"),
                R("request_ems_code3", "multiple people injured send EMS"),
                R("clarify", "yes send two ambulances"),
                R("run_nearest_ped", "run this guy"),
                R("clarify", "yes send two units code 3")
            };
            // DangerFollowupDelayMilliseconds is 0, so that setting adds no wait before the danger
            // question that the test awaits within WaitFor's limit.
            using (HostSession s = new HostSession("[ChainCommands]\nDangerFollowupDelayMilliseconds=0", replies))
            {
                // The wanted ped gives the later run_nearest_ped reply a danger return for its
                // follow-up.
                s.Ready().Send("ped Tony Stark wanted");
                s.Talk();
                // A backup request with no code asks for one, stating the count of 1 unit.
                s.WaitFor("Do you want 1 unit(s) responding ~y~Code 2~s~ or ~r~Code 3~s~?");
                s.Talk();
                s.WaitFor("[PR] BackupDispatchAPI.RequestCode3Backup()");
                s.Talk();
                s.WaitFor("Multiple injured. Do you need");
                s.Talk();
                s.WaitFor("Requested ~y~2x~s~ request_ems_code3");
                // Count is read at once, so both EMS lines must already be printed when the
                // summary above appears. Quantity 2 gives two RequestBackup lines.
                Assert.Equal(2, s.Count("[PR] BackupAPI.RequestBackup(EMS, Code3"));
                s.Talk();
                s.WaitFor("Danger return detected.");
                s.Talk();
                // The last clarify answers the danger question with a count and a code in one
                // sentence, giving 2 units at Code 3.
                s.WaitFor("Requested ~y~2x~s~ request_local_code3");
            }
        }
    }
}
