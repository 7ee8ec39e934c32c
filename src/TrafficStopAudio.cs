/*
 * Recognizes traffic-stop radio phrases, marks the officer unavailable or available through
 * DispatchActions, plays scanner clips named as file tokens, and parses spoken vehicle
 * descriptions against alias tables. ShouldHandleTrafficStop and IsTrafficStopClearPhrase classify
 * free text plus an intent string. The Handle methods then act on a DispatchCommand, and each
 * starts by clearing the pending follow-up. That follow-up is static state shared by all methods:
 * a kind and a UTC expiry which, while unexpired, let ApplyPendingFollowup rewrite the next
 * command as a location or vehicle-description answer. Vehicle text is normalized, matched table
 * by table for the longest whole-phrase alias, and assembled into display text and audio tokens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rage;
using LSPD_First_Response.Mod.API;
using PolicingRedefined.API;

namespace AIDispatch
{
    internal static class TrafficStopAudio
    {
        /// <summary>
        /// Holds the kind of answer currently expected, and empty means none. ApplyPendingFollowup
        /// acts only on "traffic_stop_location" and "traffic_stop_vehicle_description".
        /// </summary>
        private static string _pendingFollowup = "";
        /// <summary>
        /// Expiry of the pending follow-up in UTC. It is DateTime.MinValue after clearing, so a
        /// cleared slot always reads as expired.
        /// </summary>
        private static DateTime _pendingUntilUtc = DateTime.MinValue;
        private static VehicleDescription _pendingTrafficStopDescription = null;

        /// <summary>
        /// One recognizable phrase group. Display is the text shown to the player, and Audio names
        /// a clip under AIDispatch/TrafficStop. Aliases are matched after NormalizeSpeech, so
        /// hyphens and spaces in aliases are equivalent.
        /// </summary>
        private sealed class VehiclePart
        {
            public string Key;
            public string Display;
            public string Audio;
            public string[] Aliases;

            public VehiclePart(string key, string display, string audio, string[] aliases)
            {
                Key = key;
                Display = display;
                Audio = audio;
                Aliases = aliases;
            }
        }

        /// <summary>
        /// Result of ExtractVehicleDescription. HasDescription is true exactly when at least one
        /// audio token was added, and UseAn selects the "with an" lead-in clip instead of "with a".
        /// </summary>
        private sealed class VehicleDescription
        {
            public bool HasDescription;
            public string Display = "";
            public List<string> AudioTokens = new List<string>();
            public bool UseAn;
        }

        private static readonly VehiclePart[] ColorModifiers = new VehiclePart[]
        {
            new VehiclePart("bright","bright","bright",new[]{"bright"}),
            new VehiclePart("neon","neon","neon",new[]{"neon"}),
            new VehiclePart("fluorescent","fluorescent","fluorescent",new[]{"fluorescent","florescent"})
        };

        /// <summary>
        /// Within one table the longest matching alias wins, so "dark blue" (9 characters) beats
        /// "blue" (4) whatever their order in the array.
        /// </summary>
        private static readonly VehiclePart[] Colors = new VehiclePart[]
        {
            new VehiclePart("dark_blue","dark blue","dark_blue",new[]{"dark blue","dark-blue"}),
            new VehiclePart("light_blue","light blue","light_blue",new[]{"light blue","light-blue"}),
            new VehiclePart("dark_green","dark green","dark_green",new[]{"dark green","dark-green"}),
            new VehiclePart("dark_colored","dark colored","dark_colored",new[]{"dark colored","dark colour","dark color","dark-coloured"}),
            new VehiclePart("light_colored","light colored","light_colored",new[]{"light colored","light colour","light color","light-coloured"}),
            new VehiclePart("black","black","black",new[]{"black"}),
            new VehiclePart("white","white","white",new[]{"white"}),
            new VehiclePart("gray","gray","gray",new[]{"gray","grey"}),
            new VehiclePart("silver","silver","silver",new[]{"silver"}),
            new VehiclePart("red","red","red",new[]{"red"}),
            new VehiclePart("blue","blue","blue",new[]{"blue"}),
            new VehiclePart("green","green","green",new[]{"green"}),
            new VehiclePart("yellow","yellow","yellow",new[]{"yellow"}),
            new VehiclePart("orange","orange","orange",new[]{"orange"}),
            new VehiclePart("brown","brown","brown",new[]{"brown"}),
            new VehiclePart("beige","beige","beige",new[]{"beige"}),
            new VehiclePart("tan","tan","tan",new[]{"tan"}),
            new VehiclePart("gold","gold","gold",new[]{"gold","golden"}),
            new VehiclePart("purple","purple","purple",new[]{"purple"}),
            new VehiclePart("pink","pink","pink",new[]{"pink"}),
            new VehiclePart("maroon","maroon","maroon",new[]{"maroon"}),
            new VehiclePart("unknown_color","unknown color","unknown_color",new[]{"unknown color","unknown colour"})
        };

        /// <summary>
        /// Multi-word types outrank their parts by length: "2 door sports car" normalizes to 17
        /// characters and beats "sports car" (10) and "car" (3).
        /// </summary>
        private static readonly VehiclePart[] VehicleTypes = new VehiclePart[]
        {
            new VehiclePart("two_door_sports_car","two-door sports car","two_door_sports_car",new[]{"two door sports car","2 door sports car","two-door sports car","2-door sports car"}),
            new VehiclePart("four_door_sedan","four-door sedan","four_door_sedan",new[]{"four door sedan","4 door sedan","four-door sedan","4-door sedan"}),
            new VehiclePart("two_door_coupe","two-door coupe","two_door_coupe",new[]{"two door coupe","2 door coupe","two-door coupe","2-door coupe"}),
            new VehiclePart("commercial_vehicle","commercial vehicle","commercial_vehicle",new[]{"commercial vehicle","commercial truck"}),
            new VehiclePart("compact_car","compact car","compact_car",new[]{"compact car","compact"}),
            new VehiclePart("dirt_bike","dirt bike","dirt_bike",new[]{"dirt bike","dirtbike"}),
            new VehiclePart("muscle_car","muscle car","muscle_car",new[]{"muscle car"}),
            new VehiclePart("off_road_vehicle","off-road vehicle","off_road_vehicle",new[]{"off road vehicle","off-road vehicle","off road"}),
            new VehiclePart("pickup_truck","pickup truck","pickup_truck",new[]{"pickup truck","pickup"}),
            new VehiclePart("semi_truck","semi truck","semi_truck",new[]{"semi truck","tractor trailer","semi"}),
            new VehiclePart("sports_car","sports car","sports_car",new[]{"sports car","sport car"}),
            new VehiclePart("station_wagon","station wagon","station_wagon",new[]{"station wagon","wagon"}),
            new VehiclePart("super_car","super car","super_car",new[]{"super car","supercar"}),
            new VehiclePart("utility_vehicle","utility vehicle","utility_vehicle",new[]{"utility vehicle","utility"}),
            new VehiclePart("box_truck","box truck","box_truck",new[]{"box truck"}),
            new VehiclePart("minivan","minivan","minivan",new[]{"minivan","mini van"}),
            new VehiclePart("motorcycle","motorcycle","motorcycle",new[]{"motorcycle","motor bike","motorbike","bike"}),
            new VehiclePart("hatchback","hatchback","hatchback",new[]{"hatchback","hatch back"}),
            new VehiclePart("sedan","sedan","sedan",new[]{"sedan"}),
            new VehiclePart("suv","SUV","suv",new[]{"suv","s u v","sport utility"}),
            new VehiclePart("truck","truck","truck",new[]{"truck"}),
            new VehiclePart("van","van","van",new[]{"van"}),
            new VehiclePart("bus","bus","bus",new[]{"bus"}),
            new VehiclePart("bicycle","bicycle","bicycle",new[]{"bicycle","pedal bike"}),
            new VehiclePart("car","car","car",new[]{"car"}),
            new VehiclePart("vehicle","vehicle","vehicle",new[]{"vehicle"}),
            new VehiclePart("unknown_vehicle","unknown vehicle","unknown_vehicle",new[]{"unknown vehicle"})
        };

        /// <summary>
        /// Occupant counts are matched like the other tables and, when found, always go last in
        /// both the display text and the audio.
        /// </summary>
        private static readonly VehiclePart[] Occupants = new VehiclePart[]
        {
            new VehiclePart("occupied_one_time","occupied one time","occupied_one_time",new[]{"occupied one time","occupied 1 time","one occupant","single occupant","occupied times one"}),
            new VehiclePart("occupied_two_times","occupied two times","occupied_two_times",new[]{"occupied two times","occupied 2 times","two occupants","occupied times two"}),
            new VehiclePart("occupied_three_times","occupied three times","occupied_three_times",new[]{"occupied three times","occupied 3 times","three occupants","occupied times three"}),
            new VehiclePart("occupied_four_times","occupied four times","occupied_four_times",new[]{"occupied four times","occupied 4 times","four occupants","occupied times four"}),
            new VehiclePart("occupied_multiple_times","occupied multiple times","occupied_multiple_times",new[]{"occupied multiple times","multiple occupants","several occupants"}),
            new VehiclePart("occupant_count_unknown","occupant count unknown","occupant_count_unknown",new[]{"occupant count unknown","unknown occupants","unknown amount of occupants"})
        };

        /// <summary>
        /// Decides whether text announces the officer's own traffic stop, and the order of checks
        /// matters. A request_traffic_stop intent is rejected first, then backup or unit requests
        /// without self-status wording. Only after that does a status_traffic_stop intent or a
        /// traffic-stop phrase return true. For example, "send a k9 to the traffic stop" has backup
        /// words and no context, so it returns false, while "i'm on a traffic stop, send backup"
        /// passes the filter and matches "traffic stop".
        /// </summary>
        public static bool ShouldHandleTrafficStop(string all, string intent)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(all)) all = "";
                all = all.ToLowerInvariant();

                string normalizedIntent = intent == null ? "" : intent.Trim().ToLowerInvariant();

                if (normalizedIntent.StartsWith("request_traffic_stop")) return false;

                bool backupRequest = ContainsAny(all, new[]
                {
                    "backup", "k9", "k 9", "dog unit", "assistance", "send me", "send a", "send an"
                });

                bool trafficStopContext = ContainsAny(all, new[]
                {
                    "show me", "mark me", "i am", "i'm", "on a traffic stop", "making a traffic stop"
                }) || System.Text.RegularExpressions.Regex.IsMatch(all, @"\bim\b");

                if (backupRequest && !trafficStopContext) return false;

                if (normalizedIntent == "status_traffic_stop") return true;

                bool mentionsTrafficStop = ContainsAny(all, new[]
                {
                    "traffic stop",
                    "traffic stuff",
                    "10 11",
                    "10-11",
                    "ten eleven",
                    "out with a vehicle",
                    "out with vehicle",
                    "pulling over",
                    "pulled over",
                    "stopping a vehicle",
                    "conducting a stop",
                    "making a stop"
                });

                return mentionsTrafficStop;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True only while a kind is set and the expiry has not passed. An expired slot is reported
        /// as false here, but it is only cleared by ApplyPendingFollowup or ClearPending.
        /// </summary>
        public static bool HasPendingFollowup()
        {
            try
            {
                return !string.IsNullOrWhiteSpace(_pendingFollowup) && DateTime.UtcNow <= _pendingUntilUtc;
            }
            catch
            {
                return false;
            }
        }

        public static void ClearPendingFollowup()
        {
            ClearPending();
        }

        /// <summary>
        /// Decides whether text clears the traffic stop, in three tiers. The first is an explicit
        /// phrase. The second is a traffic-stop mention with either a status intent or clear
        /// wording. The third, with no mention, is a pending follow-up plus both a status intent
        /// and clear wording. For example, "10-11 is code 4" mentions "10-11" and has "code 4", so
        /// it is true, while a bare "code 4" with intent code_four is true only while a follow-up
        /// is pending.
        /// </summary>
        public static bool IsTrafficStopClearPhrase(string all, string intent)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(all)) all = "";
                all = all.ToLowerInvariant();

                string normalizedIntent = intent == null ? "" : intent.Trim().ToLowerInvariant();

                bool directClear = ContainsAny(all, new[]
                {
                    "traffic stop is code 4",
                    "traffic stop code 4",
                    "traffic stop is code four",
                    "traffic stop code four",
                    "latest traffic stop is code 4",
                    "latest traffic stop is code four",
                    "clear on my traffic stop",
                    "clear from my traffic stop",
                    "cleared my traffic stop",
                    "clear the traffic stop",
                    "not on a traffic stop anymore",
                    "no longer on a traffic stop",
                    "done with the traffic stop",
                    "finished with the traffic stop",
                    "traffic stop is clear",
                    "traffic stop clear",
                    "back available from traffic stop",
                    "back on patrol from traffic stop"
                });

                if (directClear) return true;

                bool mentionsTrafficStop = ContainsAny(all, new[]
                {
                    "traffic stop",
                    "10-11",
                    "ten eleven"
                });

                bool statusIntent =
                    normalizedIntent == "code_four" ||
                    normalizedIntent == "status_clear" ||
                    normalizedIntent == "status_available" ||
                    normalizedIntent == "status_10_8";

                // Uses plain substring matching, so "clear" also hits words such as "cleared".
                // Only "available" is checked as a whole word, by the regex.
                bool clearWords = ContainsAny(all, new[]
                {
                    "code 4",
                    "code four",
                    "10-8",
                    "ten eight",
                    "back on patrol",
                    "back available",
                    "clear",
                    "code four"
                }) || System.Text.RegularExpressions.Regex.IsMatch(all, @"\bavailable\b");

                if (mentionsTrafficStop && (statusIntent || clearWords)) return true;

                if (HasPendingFollowup() && statusIntent && clearWords)
                {
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reinterprets the next command as the answer to a pending follow-up. It returns true only
        /// when it rewrote the command's intent, confidence, source and notes, and the slot itself
        /// stays armed here. For example, a confidence of 0.5 becomes 0.88 for a location answer,
        /// while 0.95 is kept by Math.Max.
        /// </summary>
        public static bool ApplyPendingFollowup(DispatchCommand cmd)
        {
            try
            {
                if (cmd == null) return false;
                if (string.IsNullOrWhiteSpace(_pendingFollowup)) return false;

                // An expired slot is logged and cleared here, so later calls return at the
                // emptiness check above.
                if (DateTime.UtcNow > _pendingUntilUtc)
                {
                    Logger.Log("Traffic stop follow-up expired: " + _pendingFollowup);
                    ClearPending();
                    return false;
                }

                // Heard, raw and notes text are searched together. When all three are null or
                // empty the result is just two spaces, which counts as whitespace and returns
                // false.
                string combined = ((cmd.HeardText ?? "") + " " + (cmd.RawText ?? "") + " " + (cmd.Notes ?? "")).ToLowerInvariant();
                if (string.IsNullOrWhiteSpace(combined)) return false;

                if (_pendingFollowup == "traffic_stop_location")
                {
                    // A clear, status or service request is not treated as a location answer even
                    // if it names a street, and the command is left unchanged.
                    if (IsTrafficStopClearPhrase(combined, cmd.Intent)) return false;
                    if (IsPureStatusOrServiceRequest(combined, cmd.Intent)) return false;

                    string dir = PursuitLocationAudio.ExtractDirectionForText(combined);
                    string streetKey = PursuitLocationAudio.ExtractStreetKeyForText(combined);

                    // Any extracted direction or street key, or a generic road or heading word, is
                    // enough to accept the answer as the stop location.
                    if (!string.IsNullOrWhiteSpace(dir) || !string.IsNullOrWhiteSpace(streetKey) || ContainsAny(combined, new[]
                    {
                        "street", "avenue", "boulevard", "drive", "road", "freeway", "highway",
                        "northbound", "southbound", "eastbound", "westbound",
                        "north bound", "south bound", "east bound", "west bound"
                    }))
                    {
                        cmd.Intent = "traffic_stop_location";
                        cmd.Confidence = Math.Max(cmd.Confidence, 0.88);
                        cmd.Source = AppendSource(cmd.Source, "traffic_stop_followup_location");
                        cmd.Notes = "Follow-up answer treated as traffic stop location.";
                        return true;
                    }
                }
                else if (_pendingFollowup == "traffic_stop_vehicle_description")
                {
                    if (IsTrafficStopClearPhrase(combined, cmd.Intent)) return false;

                    // This runs before extraction, and "unknown" is a substring match. So an
                    // answer such as "unknown color sedan" is classed as no description rather
                    // than parsed.
                    if (IsNoDescriptionAnswer(combined))
                    {
                        cmd.Intent = "traffic_stop_vehicle_description_unknown";
                        cmd.Confidence = Math.Max(cmd.Confidence, 0.90);
                        cmd.Source = AppendSource(cmd.Source, "traffic_stop_followup_no_description");
                        cmd.Notes = "Officer could not provide traffic stop vehicle description.";
                        return true;
                    }

                    VehicleDescription desc = ExtractVehicleDescription(combined);

                    // Here the status and service check runs after extraction. So "red sedan, need
                    // a tow" yields a description but is still rejected because of "tow".
                    if (desc.HasDescription && !IsPureStatusOrServiceRequest(combined, cmd.Intent))
                    {
                        cmd.Intent = "traffic_stop_vehicle_description";
                        cmd.Confidence = Math.Max(cmd.Confidence, 0.86);
                        cmd.Source = AppendSource(cmd.Source, "traffic_stop_followup_description");
                        cmd.Notes = "Follow-up answer treated as traffic stop vehicle description.";
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("TrafficStopAudio.ApplyPendingFollowup failed: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Marks the officer out on a traffic stop and confirms by audio and notification, and a
        /// null command is handled as empty text. Only the confirmation clip and an optional
        /// direction clip are played. The street appears only in the notification, and the vehicle
        /// description only as text.
        /// </summary>
        public static bool HandleTrafficStop(DispatchCommand cmd)
        {
            try
            {
                // Starting a new stop discards any follow-up still pending from an earlier
                // exchange.
                ClearPending();

                string heard = cmd != null ? (cmd.HeardText ?? "") : "";
                string raw = cmd != null ? (cmd.RawText ?? "") : "";
                string notes = cmd != null ? (cmd.Notes ?? "") : "";
                string combined = (heard + " " + raw + " " + notes).ToLowerInvariant();

                DispatchActions.SetAvailableStatus(
                    false,
                    "Traffic Stop",
                    "~b~Traffic Stop~s~~n~Marked out on a traffic stop and unavailable for calls."
                );

                string dir = PursuitLocationAudio.ExtractDirectionForText(combined);
                string streetKey = PursuitLocationAudio.ExtractStreetKeyForText(combined);
                string streetDisplay = PursuitLocationAudio.StreetDisplayForKey(streetKey);

                VehicleDescription desc = ExtractVehicleDescription(combined);

                string audio = "file:AIDispatch/TrafficStop/copy_showing_traffic_stop.wav";

                if (!string.IsNullOrWhiteSpace(dir))
                {
                    audio += "+file:AIDispatch/PursuitLocation/direction_" + dir + ".wav";
                }

                // If the combined clip string fails to play, the generic traffic-stop status clip
                // is tried instead, and its own result is ignored.
                if (!ScannerAudio.PlayCustomAudio(audio))
                {
                    ScannerAudio.PlayCustomAudio("file:AIDispatch/Status/status_traffic_stop.wav");
                }

                string locationNote = PursuitLocationAudio.BuildLocationNoteForText(dir, streetDisplay);
                // The description is extracted from all three text fields. When nothing is
                // recognized, a fixed notice is shown instead.
                string descText = desc.HasDescription ? desc.Display : "vehicle description not voiced in public alpha";

                Game.DisplayNotification(
                    "~b~AI Dispatch~s~~n~" +
                    "Traffic stop logged: ~y~" + locationNote + "~s~~n~" +
                    descText
                );

                Logger.Log("Traffic stop public alpha handled. direction=" + dir + " street=" + streetKey + " vehicleDescText=" + desc.Display + " heard='" + Shorten(heard, 140) + "'");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("TrafficStopAudio.HandleTrafficStop failed: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Closes the current stop: clears the follow-up, ends any pursuit status, marks the
        /// officer available and dismisses backup units. The pursuit and backup calls each swallow
        /// their own failures, so a failure in them does not stop the steps that follow.
        /// </summary>
        public static bool HandleTrafficStopCode4(DispatchCommand cmd)
        {
            try
            {
                ClearPending();

                try { DispatchRadioUi.EndPursuitStatus(); } catch { }

                DispatchActions.SetAvailableStatus(
                    true,
                    "Code 4 / Clear",
                    "~g~Traffic stop Code 4~s~~n~Latest traffic stop cleared. Showing you available."
                );

                try
                {
                    BackupDispatchAPI.DismissAllBackupUnits();
                }
                catch
                {
                }

                // The three clip paths are passed as one '|'-separated string. A single fallback
                // clip is tried if PlayCustomAudio returns false.
                string audio =
                    "file:AIDispatch/TrafficStop/traffic_stop_code4_01.wav|" +
                    "file:AIDispatch/TrafficStop/traffic_stop_code4_02.wav|" +
                    "file:AIDispatch/TrafficStop/traffic_stop_code4_03.wav";

                if (!ScannerAudio.PlayCustomAudio(audio))
                {
                    ScannerAudio.PlayCustomAudio("file:AIDispatch/status_code4.wav");
                }

                Logger.Log("Traffic stop Code 4 handled. Cleared pending traffic stop chain. heard='" + Shorten(cmd != null ? (cmd.HeardText ?? "") : "", 140) + "'");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("TrafficStopAudio.HandleTrafficStopCode4 failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Acknowledges a vehicle description. Unlike ApplyPendingFollowup, it parses HeardText
        /// only. It shows the parsed display text or, when nothing is recognized, the heard text
        /// capped at 80 characters. The copy clip plays whatever the parse result.
        /// </summary>
        public static bool HandleVehicleDescription(DispatchCommand cmd)
        {
            try
            {
                ClearPending();

                string heard = cmd != null ? (cmd.HeardText ?? "") : "";

                VehicleDescription desc = ExtractVehicleDescription(heard);

                Game.DisplayNotification(
                    "~b~AI Dispatch~s~~n~" +
                    "Traffic stop vehicle description noted.~n~" +
                    "~y~" + (desc.HasDescription ? desc.Display : Shorten(heard, 80)) + "~s~"
                );

                ScannerAudio.PlayCustomAudio("file:AIDispatch/General/copy_that.wav");
                Logger.Log("Traffic stop public alpha vehicle description text-only: " + Shorten(heard, 160));
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("TrafficStopAudio.HandleVehicleDescription failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Two clip paths are tried in order, and the second one's result is ignored. True is
        /// returned unless something throws.
        /// </summary>
        public static bool HandleVehicleDescriptionUnknown(DispatchCommand cmd)
        {
            try
            {
                ClearPending();

                Game.DisplayNotification(
                    "~b~AI Dispatch~s~~n~" +
                    "Traffic stop logged.~n~" +
                    "~y~No vehicle description provided.~s~"
                );

                if (!ScannerAudio.PlayCustomAudio("file:AIDispatch/TrafficStop/no_vehicle_description_provided.wav"))
                {
                    ScannerAudio.PlayCustomAudio("file:AIDispatch/PursuitLocation/no_vehicle_description_provided_01.wav");
                }

                Logger.Log("Traffic stop chain closed: no vehicle description provided.");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("TrafficStopAudio.HandleVehicleDescriptionUnknown failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Assembles a '+'-joined clip chain in spoken order: confirmation, direction, then "on"
        /// plus the street. Next come either the vehicle clips or, when there is no description and
        /// askDescription is set, a delay:1500 token and a prompt asking for one. For example,
        /// direction D and street S with no description and askDescription false give
        /// copy_showing_traffic_stop, direction_D, connector_on, street_S.
        /// </summary>
        private static string BuildTrafficStopAudio(string direction, string streetKey, VehicleDescription desc, bool askDescription)
        {
            string audio = "file:AIDispatch/TrafficStop/copy_showing_traffic_stop.wav";

            if (!string.IsNullOrWhiteSpace(direction))
            {
                audio += "+file:AIDispatch/PursuitLocation/direction_" + direction + ".wav";
            }

            if (!string.IsNullOrWhiteSpace(streetKey))
            {
                audio += "+file:AIDispatch/PursuitLocation/connector_on.wav";
                audio += "+file:AIDispatch/PursuitLocation/street_" + streetKey + ".wav";
            }

            if (desc != null && desc.HasDescription)
            {
                audio += "+" + BuildVehicleOnlyAudio(desc);
            }
            else if (askDescription)
            {
                audio += "+delay:1500+file:AIDispatch/TrafficStop/ask_vehicle_description.wav";
            }

            return audio;
        }

        /// <summary>
        /// Plays a lead-in article, then one clip per token: a red pickup truck gives with_a, red,
        /// pickup_truck, while an orange one starts with with_an. Blank tokens are skipped.
        /// </summary>
        private static string BuildVehicleOnlyAudio(VehicleDescription desc)
        {
            if (desc == null || !desc.HasDescription)
            {
                return "file:AIDispatch/TrafficStop/unknown_vehicle.wav";
            }

            string audio = desc.UseAn
                ? "file:AIDispatch/TrafficStop/with_an.wav"
                : "file:AIDispatch/TrafficStop/with_a.wav";

            for (int i = 0; i < desc.AudioTokens.Count; i++)
            {
                string token = desc.AudioTokens[i];
                if (string.IsNullOrWhiteSpace(token)) continue;
                audio += "+file:AIDispatch/TrafficStop/" + token + ".wav";
            }

            return audio;
        }

        /// <summary>
        /// Each table is searched independently, so one answer can yield a modifier, color, type
        /// and occupant count together. A bare "car" or "vehicle" does not count as a description.
        /// A color or modifier with no type gets the generic "vehicle" token. For example, "white
        /// suv two occupants" yields the tokens white, suv, occupied_two_times and the display
        /// "white SUV occupied two times".
        /// </summary>
        private static VehicleDescription ExtractVehicleDescription(string text)
        {
            VehicleDescription desc = new VehicleDescription();
            string normalized = NormalizeSpeech(text);

            if (string.IsNullOrWhiteSpace(normalized)) return desc;

            VehiclePart bestMod = FindBestPart(normalized, ColorModifiers);
            VehiclePart bestColor = FindBestPart(normalized, Colors);
            VehiclePart bestType = FindBestPart(normalized, VehicleTypes);
            VehiclePart bestOccupants = FindBestPart(normalized, Occupants);

            bool hasRealType = bestType != null && bestType.Key != "vehicle" && bestType.Key != "car";
            bool hasPlainColorAndVehicle = bestType != null && (bestColor != null || bestMod != null || bestOccupants != null);
            bool hasVehicleDescription = bestColor != null || bestMod != null || hasRealType || hasPlainColorAndVehicle || bestOccupants != null;

            if (!hasVehicleDescription) return desc;

            List<string> displayParts = new List<string>();

            // A modifier is dropped before the "colored" variants, so "bright light colored van"
            // keeps only "light colored van".
            if (bestMod != null && (bestColor == null || bestColor.Key.IndexOf("colored") < 0))
            {
                desc.AudioTokens.Add(bestMod.Audio);
                displayParts.Add(bestMod.Display);
            }

            if (bestColor != null)
            {
                desc.AudioTokens.Add(bestColor.Audio);
                displayParts.Add(bestColor.Display);
            }

            if (bestType != null)
            {
                desc.AudioTokens.Add(bestType.Audio);
                displayParts.Add(bestType.Display);
            }
            else if (bestColor != null || bestMod != null)
            {
                desc.AudioTokens.Add("vehicle");
                displayParts.Add("vehicle");
            }

            if (bestOccupants != null)
            {
                desc.AudioTokens.Add(bestOccupants.Audio);
                displayParts.Add(bestOccupants.Display);
            }

            desc.HasDescription = desc.AudioTokens.Count > 0;
            desc.Display = JoinDisplay(displayParts);
            desc.UseAn = ShouldUseAn(displayParts);

            return desc;
        }

        /// <summary>
        /// Returns the part owning the longest alias found as a whole phrase, scanning every alias
        /// of every part, or null when none match. Shorter or equal lengths are skipped, so on a
        /// tie the earlier part in the array wins. Whole-phrase matching means "caravan" matches
        /// neither "car" nor "van".
        /// </summary>
        private static VehiclePart FindBestPart(string normalizedText, VehiclePart[] parts)
        {
            VehiclePart best = null;
            int bestLength = 0;

            if (parts == null) return null;

            for (int i = 0; i < parts.Length; i++)
            {
                VehiclePart part = parts[i];
                if (part == null || part.Aliases == null) continue;

                for (int a = 0; a < part.Aliases.Length; a++)
                {
                    string alias = NormalizeSpeech(part.Aliases[a]);
                    if (alias.Length <= bestLength) continue;

                    if (ContainsWholePhrase(normalizedText, alias))
                    {
                        best = part;
                        bestLength = alias.Length;
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Chooses "an" only when the first display word starts with "orange", "off" or "unknown",
        /// or equals "suv" after lowercasing. For example, "off-road vehicle" and "SUV" get "an",
        /// while "red" gets "a".
        /// </summary>
        private static bool ShouldUseAn(List<string> displayParts)
        {
            try
            {
                if (displayParts == null || displayParts.Count == 0) return false;

                string first = displayParts[0];
                if (first == null) return false;

                first = first.Trim().ToLowerInvariant();
                return first.StartsWith("orange") ||
                       first.StartsWith("off") ||
                       first == "suv" ||
                       first.StartsWith("unknown");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Joins the non-blank parts with single spaces, so null or blank entries leave no double
        /// spaces.
        /// </summary>
        private static string JoinDisplay(List<string> parts)
        {
            if (parts == null || parts.Count == 0) return "";

            string result = "";
            for (int i = 0; i < parts.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(parts[i])) continue;
                if (result.Length > 0) result += " ";
                result += parts[i];
            }

            return result;
        }

        /// <summary>
        /// Looks for the file under two paths relative to the process's current working directory.
        /// It returns false on any exception.
        /// </summary>
        private static bool HasTrafficStopAudioFile(string fileName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(fileName)) return false;

                string releaseRelative = Path.Combine("lspdfr", "audio", "scanner", "AIDispatch", "TrafficStop", fileName);
                if (File.Exists(releaseRelative)) return true;

                string buildRelative = Path.Combine("Release", "lspdfr", "audio", "scanner", "AIDispatch", "TrafficStop", fileName);
                if (File.Exists(buildRelative)) return true;

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The window is at least 5 seconds: seconds=2 arms a 5-second expiry, although the log
        /// line still reports 2.
        /// </summary>
        private static void ArmPending(string pending, int seconds)
        {
            _pendingFollowup = pending;
            _pendingUntilUtc = DateTime.UtcNow.AddSeconds(Math.Max(5, seconds));
            Logger.Log("Traffic stop follow-up armed: " + pending + " seconds=" + seconds);
        }

        /// <summary>
        /// Resets every piece of follow-up state at once. Each Handle method and
        /// ClearPendingFollowup call this.
        /// </summary>
        private static void ClearPending()
        {
            _pendingFollowup = "";
            _pendingUntilUtc = DateTime.MinValue;
            _pendingTrafficStopDescription = null;
        }

        /// <summary>
        /// Matches common "don't know" phrasings as substrings, both with and without apostrophes.
        /// </summary>
        private static bool IsNoDescriptionAnswer(string text)
        {
            return ContainsAny(text, new[]
            {
                "don't know", "dont know", "do not know", "unknown",
                "not sure", "no idea", "can't tell", "cant tell",
                "no description", "negative description", "negative on description",
                "nothing further", "no vehicle description"
            });
        }

        /// <summary>
        /// True for any status or service keyword found as a substring, or for an intent starting
        /// with "request_". The intent is compared as given, without trimming or lowercasing.
        /// </summary>
        private static bool IsPureStatusOrServiceRequest(string text, string intent)
        {
            if (ContainsAny(text, new[]
            {
                "code 4", "code four", "10-8", "ten eight", "available",
                "backup", "ems", "ambulance", "fire", "tow", "coroner",
                "plate check", "ped check"
            })) return true;

            if (!string.IsNullOrWhiteSpace(intent) && intent.StartsWith("request_")) return true;

            return false;
        }

        /// <summary>
        /// Chains source tags: source "x" plus "traffic_stop_followup_location" gives
        /// "x+traffic_stop_followup_location". A blank source is replaced by the added tag.
        /// </summary>
        private static string AppendSource(string source, string add)
        {
            if (string.IsNullOrWhiteSpace(source)) return add;
            return source + "+" + add;
        }

        /// <summary>
        /// Lowercases the text and turns every character outside a–z and 0–9 into a space, then
        /// collapses and trims spaces. For example, "Two-Door, SUV!" becomes "two door suv", and
        /// "don't" becomes "don t".
        /// </summary>
        private static string NormalizeSpeech(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";

            string lower = text.ToLowerInvariant();
            char[] chars = lower.ToCharArray();

            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
                {
                    continue;
                }

                chars[i] = ' ';
            }

            string normalized = new string(chars);
            while (normalized.IndexOf("  ", StringComparison.Ordinal) >= 0)
            {
                normalized = normalized.Replace("  ", " ");
            }

            return normalized.Trim();
        }

        /// <summary>
        /// Pads both strings with spaces so only whole words match: "red" is found in "a red car"
        /// but not in "reduced".
        /// </summary>
        private static bool ContainsWholePhrase(string normalizedText, string normalizedPhrase)
        {
            if (string.IsNullOrWhiteSpace(normalizedText) || string.IsNullOrWhiteSpace(normalizedPhrase)) return false;

            string haystack = " " + normalizedText + " ";
            string needle = " " + normalizedPhrase.Trim() + " ";

            return haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Uses a plain case-insensitive substring search, unlike ContainsWholePhrase. It returns
        /// on the first hit and skips blank needles.
        /// </summary>
        private static bool ContainsAny(string text, string[] needles)
        {
            if (string.IsNullOrWhiteSpace(text) || needles == null) return false;

            for (int i = 0; i < needles.Length; i++)
            {
                string needle = needles[i];
                if (string.IsNullOrWhiteSpace(needle)) continue;

                if (text.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Flattens line breaks and trims first, then keeps max-3 characters plus "..." when the
        /// text is longer than max.
        /// </summary>
        private static string Shorten(string text, int max)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            text = text.Replace("\r", " ").Replace("\n", " ").Trim();
            if (text.Length <= max) return text;
            return text.Substring(0, Math.Max(0, max - 3)) + "...";
        }
    }
}
