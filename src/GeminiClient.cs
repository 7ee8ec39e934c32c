/*
 * Turns a recorded WAV clip into a DispatchCommand by asking Gemini to classify the officer's
 * speech as one dispatch intent. AnalyzeAudio hands the clip to LiveGeminiClient first when the
 * live API is enabled. It falls through to the HTTP generateContent path only when settings
 * permit. That path builds a model list and posts the audio, with BuildPrompt's instructions, to
 * each model in turn until one reply parses. ParseCommandJson handles fenced, wrapped or truncated
 * JSON by extracting the first balanced object, or failing that by pulling fields out with regular
 * expressions. The only state is read from Settings plus the one DispatchCommand built per call,
 * which every model attempt reuses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AIDispatch
{
    internal static class GeminiClient
    {
        /// <summary>
        /// Can return null: this happens when the live API is on, fallback is off and the live
        /// client gave no result. Every other failure comes back with Intent "unknown". ApiError is
        /// set when requests were attempted and failed, or when native-audio-only mode got no live
        /// result.
        /// </summary>
        public static DispatchCommand AnalyzeAudio(byte[] wavData)
        {
            // When the live API is off, this whole block is skipped and generateContent is the
            // only path.
            if (Settings.UseLiveApi)
            {
                DispatchCommand liveCmd = LiveGeminiClient.AnalyzeAudio(wavData);

                // Native Audio only mode: the live stream is the source of truth.
                // Do not call generateContent. If the live stream returns unknown/failure,
                // return unknown so the UI/chat shows audio-model failure clearly.
                if (Settings.NativeAudioOnly)
                {
                    if (liveCmd != null)
                    {
                        if (liveCmd.Intent == "unknown")
                        {
                            Logger.Log("NativeAudioOnly=true; generateContent fallback skipped. Notes=" + liveCmd.Notes);
                        }
                        return liveCmd;
                    }
                    // This is the only branch here that sets ApiError itself; a live result with
                    // an unknown intent keeps whatever flags the live client gave it.
                    return new DispatchCommand
                    {
                        Intent = "unknown",
                        Confidence = 0.0,
                        ApiError = true,
                        Notes = "Native Audio only mode is enabled and Live API returned no result. generateContent fallback is disabled."
                    };
                }

                // In mixed mode a recognized live intent wins outright, and an unknown one is
                // returned only if fallback is disabled.
                if (liveCmd != null)
                {
                    if (liveCmd.Intent != "unknown")
                    {
                        return liveCmd;
                    }

                    if (!Settings.FallbackToGenerateContentOnLiveFailure)
                    {
                        return liveCmd;
                    }
                }

                // Also reached when liveCmd is null; with fallback off, that null is what the
                // caller receives.
                if (!Settings.FallbackToGenerateContentOnLiveFailure)
                {
                    return liveCmd;
                }

                // Execution continues into the generateContent path below with the same wavData.
                Logger.Log("Live API returned unknown/failed; falling back to generateContent. Notes=" + (liveCmd == null ? "null" : liveCmd.Notes));
            }

            // One command object is shared by every model attempt, so RawText from the last
            // attempt that got a response can remain on the final unknown result.
            DispatchCommand cmd = new DispatchCommand();

            // Clips under 1000 bytes are treated as no recording, so no request is sent and
            // ApiError stays false.
            if (wavData == null || wavData.Length < 1000)
            {
                cmd.Intent = "unknown";
                cmd.Notes = "No audio recorded.";
                return cmd;
            }

            // A blank key, or one still holding the placeholder text from the ini file, stops here
            // without any network call.
            if (string.IsNullOrWhiteSpace(Settings.ApiKey) || Settings.ApiKey.Contains("PUT_YOUR"))
            {
                cmd.Intent = "unknown";
                cmd.Notes = "Gemini API key is missing in AIDispatch.ini.";
                return cmd;
            }

            // The list always has at least one entry, so the loop below runs at least once.
            string[] modelsToTry = BuildModelAttemptList();
            string lastError = "";

            // Each iteration tries one model. Success returns at once, while a parse failure or a
            // non-rate-limit error moves on to the next model.
            for (int attempt = 0; attempt < modelsToTry.Length; attempt++)
            {
                try
                {
                    string model = modelsToTry[attempt];
                    // The model name is escaped by NormalizeModelForUrl and the key by
                    // EscapeDataString, then both are substituted into the {MODEL} and {API_KEY}
                    // slots of the configured endpoint template.
                    string urlModel = NormalizeModelForUrl(model);
                    string url = Settings.ApiEndpoint
                        .Replace("{MODEL}", urlModel)
                        .Replace("{API_KEY}", Uri.EscapeDataString(Settings.ApiKey));

                    Logger.Log("Gemini request model=" + model + " urlModel=" + urlModel + " attempt=" + (attempt + 1) + "/" + modelsToTry.Length);

                    // The whole WAV, header included, is sent inline as base64, which is about 4/3
                    // of its byte size: a 300,000-byte clip becomes 400,000 characters.
                    string audioBase64 = Convert.ToBase64String(wavData);

                    // Builds {contents:[{parts:[{text:prompt},{inline_data:{mime_type,data}}]}],
                    // generationConfig:{...}}, with the prompt part placed before the audio part.
                    JObject request = new JObject();
                    JArray contents = new JArray();
                    JObject content = new JObject();
                    JArray parts = new JArray();

                    parts.Add(new JObject(new JProperty("text", BuildPrompt())));

                    JObject inlineData = new JObject();
                    inlineData["mime_type"] = "audio/wav";
                    inlineData["data"] = audioBase64;

                    JObject audioPart = new JObject();
                    audioPart["inline_data"] = inlineData;
                    parts.Add(audioPart);

                    content["parts"] = parts;
                    contents.Add(content);
                    request["contents"] = contents;
                    // Temperature 0 keeps the classification as repeatable as the model allows,
                    // and 512 tokens leaves room for the small JSON reply. responseMimeType asks
                    // for JSON rather than prose, though the parser below still copes with fences
                    // or extra text.
                    request["generationConfig"] = new JObject
                    {
                        new JProperty("temperature", 0.0),
                        new JProperty("maxOutputTokens", 512),
                        new JProperty("responseMimeType", "application/json")
                    };

                    string body = request.ToString();
                    byte[] bytes = Encoding.UTF8.GetBytes(body);

                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "POST";
                    req.ContentType = "application/json";
                    // The same limit covers waiting for the response and each read or write on the
                    // request and response streams.
                    req.Timeout = Settings.TimeoutMilliseconds;
                    req.ReadWriteTimeout = Settings.TimeoutMilliseconds;
                    // ContentLength has to be set before GetRequestStream, since the request
                    // headers are fixed once the stream is opened.
                    req.ContentLength = bytes.Length;

                    using (Stream s = req.GetRequestStream())
                    {
                        s.Write(bytes, 0, bytes.Length);
                    }

                    string responseJson;
                    // GetResponse throws WebException for error HTTP status codes, so 4xx and 5xx
                    // replies land in the catch below instead of reaching parsing.
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    {
                        // StreamReader defaults to UTF-8 here, and the whole reply is read into
                        // memory at once.
                        using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                        {
                            responseJson = sr.ReadToEnd();
                        }
                    }

                    if (Settings.LogRawGeminiResponse)
                    {
                        Logger.Verbose("Gemini raw response: " + responseJson);
                    }

                    // A reply without candidates[0].content.parts[0].text yields "".
                    // ParseCommandJson accepts that as an unknown intent, so such a reply ends the
                    // loop instead of trying the next model.
                    string text = ExtractModelText(responseJson);
                    cmd.RawText = text;

                    // A false result means both JSON parsing and regex recovery failed. The throw
                    // routes it to the generic catch, which replaces lastError with the exception
                    // text and tries the next model.
                    bool parsed = ParseCommandJson(text, cmd);
                    if (!parsed)
                    {
                        lastError = "Gemini returned malformed JSON after cleanup. raw=" + ShortenForLog(text, 240);
                        Logger.Log(lastError);
                        throw new InvalidDataException(lastError);
                    }

                    // Marks the result as coming from this HTTP path rather than from the live
                    // stream.
                    cmd.Source = "generate_content";
                    return cmd;
                }
                catch (WebException ex)
                {
                    // The error response body carries the API's own message. Reading it is
                    // best-effort, and any failure there is swallowed so the original exception is
                    // still logged.
                    string err = "";
                    try
                    {
                        if (ex.Response != null)
                        {
                            using (StreamReader sr = new StreamReader(ex.Response.GetResponseStream()))
                            {
                                err = sr.ReadToEnd();
                            }
                        }
                    }
                    catch
                    {
                    }

                    lastError = ex.Message + " " + err;
                    Logger.Log("Gemini WebException on model attempt " + (attempt + 1) + ": " + lastError);

                    // Rate-limit detection is a case-insensitive substring search over the message
                    // and body. On a match the remaining models are skipped, and the method
                    // returns the unknown result with this error.
                    if (lastError.IndexOf("429", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        lastError.IndexOf("RESOURCE_EXHAUSTED", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        lastError.IndexOf("Too Many Requests", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        Logger.Log("Gemini rate/quota limit detected. Stopping generateContent fallback attempts.");
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure is recorded and the next model is tried; this covers
                    // network problems, an unparseable response envelope and the thrown parse
                    // error above.
                    lastError = ex.ToString();
                    Logger.Log("Gemini analysis failed on model attempt " + (attempt + 1) + ": " + ex);
                }
            }

            // Reached after every model failed or a rate limit ended the loop; Notes holds only
            // the most recent failure.
            cmd.Intent = "unknown";
            cmd.ApiError = true;
            cmd.Notes = lastError;
            return cmd;
        }

        /// <summary>
        /// Puts Settings.Model first, then each FallbackModels entry in listed order, with AddModel
        /// dropping duplicates. Example: Model "models/a" and FallbackModels "a; b,,c" give
        /// ["models/a", "b", "c"]. Here "a" matches the first entry once its prefix is ignored, and
        /// the empty piece between the commas is removed by Split.
        /// </summary>
        private static string[] BuildModelAttemptList()
        {
            // The locked build ignores configured models and lists one model twice, which gives
            // that model a second attempt.
            if (IsPublicLockedBuild())
            {
                return new string[] { "gemini-2.5-flash", "gemini-2.5-flash" };
            }

            List<string> list = new List<string>();
            AddModel(list, Settings.Model);

            if (!string.IsNullOrWhiteSpace(Settings.FallbackModels))
            {
                string[] parts = Settings.FallbackModels.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < parts.Length; i++)
                {
                    AddModel(list, parts[i]);
                }
            }

            // Reached when Model is blank and no fallback entries survive, so AnalyzeAudio's loop
            // never gets an empty list.
            if (list.Count == 0)
            {
                list.Add("gemini-2.5-flash");
            }

            return list.ToArray();
        }

        /// <summary>
        /// Appends the trimmed name unless an existing entry matches it case-insensitively once any
        /// leading "models/" is ignored; blank names are dropped. Entries keep their original form,
        /// so NormalizeModelForUrl strips the prefix again later.
        /// </summary>
        private static void AddModel(List<string> list, string model)
        {
            if (string.IsNullOrWhiteSpace(model))
            {
                return;
            }

            string clean = model.Trim();

            for (int i = 0; i < list.Count; i++)
            {
                if (string.Equals(NormalizeModelForComparison(list[i]), NormalizeModelForComparison(clean), StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            list.Add(clean);
        }

        /// <summary>
        /// Used only for duplicate checks. It strips one leading "models/" but keeps case, leaving
        /// case folding to the OrdinalIgnoreCase comparison in AddModel.
        /// </summary>
        private static string NormalizeModelForComparison(string model)
        {
            if (string.IsNullOrWhiteSpace(model))
            {
                return "";
            }

            string clean = model.Trim();

            if (clean.StartsWith("models/", StringComparison.OrdinalIgnoreCase))
            {
                clean = clean.Substring("models/".Length);
            }

            return clean;
        }

        /// <summary>
        /// Yields the bare, URL-escaped model name for the {MODEL} slot: " models/gemini-2.5-flash
        /// " becomes gemini-2.5-flash, whose letters, digits, dots and hyphens need no escaping. A
        /// blank name falls back to the default model instead of producing an empty path segment.
        /// </summary>
        private static string NormalizeModelForUrl(string model)
        {
            if (string.IsNullOrWhiteSpace(model))
            {
                return "gemini-2.5-flash";
            }

            string clean = model.Trim();

            if (clean.StartsWith("models/", StringComparison.OrdinalIgnoreCase))
            {
                clean = clean.Substring("models/".Length);
            }

            return Uri.EscapeDataString(clean);
        }

        /// <summary>
        /// Builds the instruction text sent ahead of the audio. The intent names listed are the
        /// vocabulary the model should answer with, and ParseCommandJson stores whatever intent
        /// string comes back without checking it against this list.
        /// </summary>
        internal static string BuildPrompt()
        {
            // BuildPromptContext and CustomPhrasePrompt are spliced in after the fixed rules and
            // before the clarify/unknown catch-alls and the return format, and both are
            // re-evaluated on every call. The example reply ends with a semicolon; if the model
            // copies it, ExtractFirstBalancedJsonObject stops at the closing brace and drops the
            // semicolon.
            return
@"You are an intent parser for an LSPDFR police dispatch voice-control plugin.
Listen to the officer audio and choose exactly one supported intent.
The officer may have an accent, imperfect English, background noise, or natural phrasing.
Do not roleplay as dispatch. Do not answer conversationally.
Return JSON only, no markdown, no explanation.

Supported intents:
run_nearest_ped
run_nearest_vehicle
run_plate
run_vin
request_local_code1
request_local_code2
request_local_code3
request_state_code1
request_state_code2
request_state_code3
request_female_code1
request_female_code2
request_female_code3
request_state_female_code1
request_state_female_code2
request_state_female_code3
request_k9_code1
request_k9_code2
request_k9_code3
request_state_k9_code1
request_state_k9_code2
request_state_k9_code3
request_traffic_stop_backup_code1
request_traffic_stop_backup_code2
request_traffic_stop_backup_code3
request_traffic_stop_k9_code2
request_traffic_stop_k9_code3
request_ems_code1
request_ems_code2
request_ems_code3
request_fire_code1
request_fire_code2
request_fire_code3
request_swat_code1
request_swat_code2
request_swat_code3
request_noose_code1
request_noose_code2
request_noose_code3
request_prisoner_transport
request_tow
request_coroner
request_animal_control
request_panic_backup
request_group_backup
request_officer_down
request_pursuit_backup
request_spike_strips
request_air_pursuit
request_noose_air_pursuit
request_pit
request_pit_maneuver
traffic_control_stop
traffic_control_slow
traffic_control_clear
dismiss_backup
initiate_felony_stop
status_available
status_10_8
status_clear
code_four
status_busy
status_unavailable
status_responding
status_enroute_call
status_on_scene
status_arrived
status_traffic_stop
traffic_stop_location
traffic_stop_vehicle_description
traffic_stop_vehicle_description_unknown
traffic_stop_code4
status_code6
status_investigating
status_transporting
status_at_station
status_at_hospital
status_enroute_station
status_enroute_hospital
status_enroute_jail
status_enroute_court
status_enroute_gas
status_enroute_impound
status_one95_custody
one_95_in_custody
status_code5
status_felony_stop
status_subject_fleeing
pursuit_location_update
pursuit_lost_visual
pursuit_lost_visual_location
pursuit_lost_visual_location_unknown
pursuit_vehicle_description
pursuit_vehicle_description_unknown
pursuit_visual_reacquired
pursuit_update_high_speed
pursuit_update_1050_vehicle
pursuit_update_fixed_object
pursuit_update_crashed
pursuit_update_disabled
pursuit_update_bailing
pursuit_update_on_foot
pursuit_update_reentered_vehicle
pursuit_update_wrong_way
pursuit_update_sidewalk
pursuit_update_ramming
pursuit_update_vehicle_weapon
pursuit_update_pedestrian_struck
end_pursuit
accept_callout
decline_callout
ask_backup_response_code
chain_prompt_multi_ems
chain_prompt_multi_fire
thank_you
clarify
unknown

Rules:
- Prefer the closest supported dispatch action when the officer's meaning is reasonably understandable, even if the wording is vague, casual, tentative, polite, accented, or imperfect.
- This plugin is intentionally looser than strict keyword systems. Do not require exact command phrases or clean 10-codes.
- A request like 'can you send someone to deal with that', 'send me a friend', 'I might need help over here', 'someone is hurt', or 'I think I see a fire' should still map to the likely dispatch action.
- Recover common speech-to-text mistakes when context supports them: 'this patch', 'this batch', or 'despatch' may mean dispatch; 'traffic stuff' may mean traffic stop; 'throw truck' may mean tow truck; 'but maneuver' may mean PIT maneuver; 'pet check' may mean ped check.
- Use clarify only when there is no reasonable dispatch action to infer.
- If the officer says run this person, check this guy, run a name, ID check, ped check, warrant check: run_nearest_ped.
- If the officer says plate, license plate, registration check, run the tag: run_plate.
- If the officer says vehicle check without specifying plate/VIN: run_nearest_vehicle.
- If the officer asks for VIN: run_vin.
- one additional/local unit/backup usually means request_local_code2 unless code is specified.
- female unit/female officer/female backup means request_female_code2 unless code is specified.
- state patrol/state unit/highway unit means request_state_code2 unless code is specified.
- state female unit means request_state_female_code2 unless code is specified.
- K9/dog unit means request_k9_code2 unless state K9 is specified.
- traffic stop backup/backup for my stop means request_traffic_stop_backup_code2 unless code is specified.
- K9 for my traffic stop means request_traffic_stop_k9_code2 or code3 if urgent.
- If code three, urgent, emergency, step it up: use code3 variant.
- If code one, no rush: use code1 variant. If code two/normal: use code2 variant.
- If ambulance, EMS, medic, medical, person hurt/down/injured: request_ems_code3 unless code specified.
- If multiple people are injured/wounded/hurt and no exact EMS count is given: chain_prompt_multi_ems.
- If fire truck/fire department/vehicle fire: request_fire_code3 unless code specified.
- If big fire/large fire/building fire/major fire and no exact fire count is given: chain_prompt_multi_fire.
- If SWAT/tactical team: request_swat_code3 unless code specified.
- If NOOSE/heavy tactical: request_noose_code3 unless code specified.
- If transport, prisoner transport, paddy wagon: request_prisoner_transport.
- If tow, flatbed, tow truck: request_tow.
- If coroner/dead body/10-79: request_coroner.
- If animal control: request_animal_control.
- If panic, shots fired, code 99, 10-99, officer needs help: request_panic_backup or request_officer_down if officer down is explicitly said.
- If pursuit backup is clearly requested: request_pursuit_backup.
- If air support/helicopter for pursuit: request_air_pursuit. If NOOSE air: request_noose_air_pursuit.
- If spike strips/stop sticks: request_spike_strips.
- If PIT, pit maneuver, permission to pit, PIT authorization, authorize pit, requesting pit: request_pit.
- If officer says they are in pursuit, chasing a vehicle, vehicle is failing to yield, or suspect vehicle is fleeing: status_subject_fleeing. Do not try to create or target a chase; Policing Redefined handles actual pursuit targeting.
- If the officer gives a pursuit direction/location update, such as heading northbound on El Rancho Boulevard or pursuit is westbound on Dorset: pursuit_location_update. This must not request backup by itself.
- If the officer says last seen / last known location, even without saying lost visual: pursuit_lost_visual_location.
- If the officer says lost visual/lost eyes/lost the suspect: pursuit_lost_visual. If they also give last seen direction/street/area: pursuit_lost_visual_location. Do not end the pursuit for lost visual unless they clearly say terminate/cancel/end pursuit.
- If the officer gives a vehicle description after lost visual: pursuit_vehicle_description. If they say they do not know the vehicle description: pursuit_vehicle_description_unknown.
- If visual reacquired / eyes back / got visual: pursuit_visual_reacquired.
- If suspect is ramming vehicles or using vehicle as a weapon: pursuit_update_ramming or pursuit_update_vehicle_weapon; authorize PIT only and do not request backup/EMS.
- If suspect struck/hit a pedestrian: pursuit_update_pedestrian_struck; authorize PIT and advise medical if needed, but do not dispatch EMS unless asked.
- If suspect is high speed, wrong way, on sidewalk, crashed, disabled, 10-50, bailing, on foot, or re-entered vehicle: use matching pursuit_update_* intent. These are context/audio updates only and must not spawn units.
- If the pursuit is over, terminate pursuit, cancel pursuit, end pursuit, suspect escaped, or pursuit ended: end_pursuit.
- If suspect fleeing/vehicle failed to yield/subject running: status_subject_fleeing.
- If officer says I'll take it, accept the call, assign that call to me, put me on that call, or show me responding to that call: accept_callout.
- If officer says decline that call, negative on that call, I cannot take that call, or I cannot respond: decline_callout.
- If stop traffic/block traffic/shut road: traffic_control_stop.
- If slow traffic: traffic_control_slow.
- If clear/open traffic: traffic_control_clear.
- If cancel/dismiss backup/all units can clear: dismiss_backup.
- If another unit on scene is requested without Code 2/Code 3: ask_backup_response_code.
- If thank you / thanks dispatch / appreciate it: thank_you.
- If 10-8, available, back available, back in service, ready for calls, back on duty: status_available.
- If 10-6, busy, unavailable, out of service, not available for calls, 10-7, lunch break, meal break, taking a break, grabbing food, bathroom break, personal break, out for a bit: status_busy.
- If show me responding/en route to the call/10-76/10-17: status_responding.
- If show me on scene/arrived/10-23: status_on_scene.
- If show me on a traffic stop/out with a vehicle/10-11: status_traffic_stop. If the same sentence includes direction/street and/or a vehicle description, traffic_stop_location is acceptable; the local post-processor can also convert status_traffic_stop into traffic_stop_location.
- If clearing a traffic stop such as traffic stop is code 4, clear on my traffic stop, latest traffic stop is code 4, or not on a traffic stop anymore: traffic_stop_code4.
- If the officer answers the traffic stop vehicle-description follow-up with a color/type like blue two-door sports car, black SUV, red sedan, or no description/unknown: use traffic_stop_vehicle_description or traffic_stop_vehicle_description_unknown.
- If code 4/code four/clear from scene and available: code_four or status_clear.
- If code 5/felony stop/high risk stop: status_code5 or initiate_felony_stop.
- If code 6/code six/code 6'ing/investigating/on scene investigating: status_code6. Code 6 means investigating; 10-6 means busy/unavailable.
- If transporting/en route with prisoner/taking one to jail: status_transporting or status_enroute_jail.
- If at station/arrived station: status_at_station. If at hospital/arrived hospital: status_at_hospital.
- If en route to station/route to nearest station/heading to station: status_enroute_station.
- If en route to hospital/route to nearest hospital/heading to hospital: status_enroute_hospital.
- If en route to jail/route me to jail/taking prisoner to jail: status_enroute_jail.
- If route me to court/courthouse: status_enroute_court.
- If route me to gas/fuel station: status_enroute_gas.
- If route me to impound/tow yard: status_enroute_impound.
- If one 95/one ninety-five/suspect in custody/one arrested: status_one95_custody.
" + DispatchContext.BuildPromptContext() + CustomPhrasePrompt() + @"
- If unsure but sounds like a dispatch request, use clarify.
- If unrelated speech/no command: unknown.

Return format exactly:
{""intent"":""run_plate"",""confidence"":0.95,""heard"":""rough transcript of what the officer said"",""notes"":""short note""};

Important for the public Gemini 2.5 build:
- Always include the heard field.
- The heard field can be approximate; it is used locally for traffic stop direction, pursuit direction, and debugging.
- If you cannot hear speech, return intent unknown, confidence 0.0, heard empty, and notes No clear speech.";
        }

        /// <summary>
        /// Returns extra prompt lines for phrase mappings, or an empty string when custom phrases
        /// are disabled or blank. In the locked build a fixed hint line replaces the user's text,
        /// but it still appears only when custom phrases are enabled and non-blank. Any exception
        /// yields an empty string, so this never breaks prompt building.
        /// </summary>
        internal static string CustomPhrasePrompt()
        {
            try
            {
                if (!Settings.EnableCustomPhrases || String.IsNullOrWhiteSpace(Settings.CustomPhrasesText))
                {
                    return "";
                }

                if (IsPublicLockedBuild())
                {
                    return "\nCompact public phrase hints: play check/blade check/paycheck may mean plate check; pet check/bed check/person check/paycheck for a name may mean ped check; this patch/despatch means dispatch; traffic stuff means traffic stop; shots fired/code 99 means panic backup; on foot/ramming/wrong way/sidewalk/high speed are pursuit updates; permission to pit/can I pit means request_pit.\n";
                }

                // The user's text is inserted verbatim after a header line, in whatever format the
                // settings hold it.
                return "Custom phrase mappings provided by the user/tester:\n" + Settings.CustomPhrasesText + "\n";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Reads only the first part of the first candidate, so a reply split across several parts
        /// keeps just its first piece. A non-JSON envelope makes JObject.Parse throw, and
        /// AnalyzeAudio's generic catch turns that into another model attempt.
        /// </summary>
        private static string ExtractModelText(string responseJson)
        {
            JObject root = JObject.Parse(responseJson);
            JToken textToken = root.SelectToken("candidates[0].content.parts[0].text");
            return textToken == null ? "" : textToken.ToString();
        }

        /// <summary>
        /// Fills cmd from the model's reply text and reports whether a usable result was obtained,
        /// with blank text counting as success with intent unknown. Otherwise the cleaned text is
        /// parsed as JSON, and if that throws, regex recovery runs. Only when that also finds no
        /// intent does it return false, with unknown intent, zero confidence and the parse error in
        /// Notes.
        /// </summary>
        internal static bool ParseCommandJson(string text, DispatchCommand cmd)
        {
            if (cmd == null)
            {
                return false;
            }

            if (String.IsNullOrWhiteSpace(text))
            {
                cmd.Intent = "unknown";
                cmd.Notes = "Empty Gemini response.";
                return true;
            }

            // Regex recovery reads this raw text rather than the cleaned copy, so fields outside
            // the extracted object can still be reached.
            string original = text;
            string clean = CleanGeminiJsonText(text);

            try
            {
                JObject obj = JObject.Parse(clean);
                ApplyParsedObject(obj, cmd);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("Gemini JSON parse cleanup failed: " + ex.Message + " raw=" + ShortenForLog(original, 220));

                if (TryApplyRegexFields(original, cmd))
                {
                    // The recovery note is appended after any notes value the regex pulled out.
                    cmd.Notes = AppendNote(cmd.Notes, "Recovered from malformed Gemini JSON.");
                    return true;
                }

                // This false result makes AnalyzeAudio throw and move on to the next model.
                cmd.Intent = "unknown";
                cmd.Confidence = 0.0;
                cmd.Notes = "Malformed Gemini JSON: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Maps the parsed object onto cmd and accepts alternate key names: intent falls back to
        /// action, then command, then "unknown". A missing notes key becomes an empty string.
        /// Confidence and quantity keep their previous values when they are absent or cannot be
        /// converted.
        /// </summary>
        private static void ApplyParsedObject(JObject obj, DispatchCommand cmd)
        {
            cmd.Intent = FirstNonEmpty(
                SafeString(obj["intent"]),
                SafeString(obj["action"]),
                SafeString(obj["command"]),
                "unknown"
            ).Trim();

            double confidence;
            string confText = SafeString(obj["confidence"]);
            // NumberStyles.Any with the invariant culture accepts text such as "0.95" or " 1 ". If
            // the token's text doesn't parse, Newtonsoft's own double conversion is tried, and a
            // failure there is ignored.
            if (Double.TryParse(confText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out confidence))
            {
                cmd.Confidence = confidence;
            }
            else
            {
                try
                {
                    if (obj["confidence"] != null)
                    {
                        cmd.Confidence = obj["confidence"].Value<double>();
                    }
                }
                catch
                {
                }
            }

            cmd.Notes = SafeString(obj["notes"]);
            // The first non-blank of these keys becomes the transcript; it is trimmed only when
            // present, so a missing transcript leaves an empty string.
            cmd.HeardText = FirstNonEmpty(
                SafeString(obj["heard"]),
                SafeString(obj["heard_text"]),
                SafeString(obj["transcript"]),
                SafeString(obj["input_transcript"]),
                SafeString(obj["officer"]),
                SafeString(obj["speech"])
            );

            if (!String.IsNullOrWhiteSpace(cmd.HeardText))
            {
                cmd.HeardText = cmd.HeardText.Trim();
            }

            // Quantity is optional, and a value that isn't an integer is ignored rather than
            // failing the whole parse.
            try
            {
                if (obj["quantity"] != null)
                {
                    cmd.Quantity = obj["quantity"].Value<int>();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Narrows a reply to the JSON object inside it. Example: a reply wrapped in ```json fences
        /// loses the fences, and the balanced-object scan then returns just {"intent":"run_plate"}.
        /// A reply like "Sure: {...} hope this helps" is cut at the first brace and ends at the
        /// matching close.
        /// </summary>
        private static string CleanGeminiJsonText(string text)
        {
            string clean = text == null ? "" : text.Trim();

            // Fence markers are stripped only when the text begins with one, and then every
            // occurrence is removed.
            if (clean.StartsWith("```", StringComparison.OrdinalIgnoreCase))
            {
                clean = clean.Replace("```json", "").Replace("```JSON", "").Replace("```", "").Trim();
            }

            // Dropping leading prose lets JObject.Parse start at the object. When there is no
            // brace at all, the text passes through unchanged and parsing falls to regex recovery.
            int firstBrace = clean.IndexOf('{');
            if (firstBrace > 0)
            {
                clean = clean.Substring(firstBrace);
            }

            string balanced = ExtractFirstBalancedJsonObject(clean);
            if (!String.IsNullOrWhiteSpace(balanced))
            {
                return balanced;
            }

            // Used for text whose braces never balance, such as a truncated object. The text is
            // cut after the last closing brace when this check holds, and otherwise returned
            // whole.
            int lastBrace = clean.LastIndexOf('}');
            if (firstBrace >= 0 && lastBrace > firstBrace)
            {
                return clean.Substring(0, lastBrace + 1).Trim();
            }

            return clean.Trim();
        }

        /// <summary>
        /// Scans from the first '{' and counts depth only outside string literals, skipping the
        /// character after any backslash. Example: {"notes":"a } b"} comes back whole, because the
        /// inner brace sits inside quotes. Returns "" when depth never returns to zero.
        /// </summary>
        private static string ExtractFirstBalancedJsonObject(string text)
        {
            if (String.IsNullOrWhiteSpace(text))
            {
                return "";
            }

            int start = text.IndexOf('{');
            if (start < 0)
            {
                return "";
            }

            bool inString = false;
            bool escaped = false;
            int depth = 0;

            for (int i = start; i < text.Length; i++)
            {
                char c = text[i];

                // The character after a backslash is consumed here, so an escaped quote doesn't
                // toggle inString.
                if (escaped)
                {
                    escaped = false;
                    continue;
                }

                if (c == '\\')
                {
                    escaped = true;
                    continue;
                }

                if (c == '"')
                {
                    inString = !inString;
                    continue;
                }

                if (!inString)
                {
                    if (c == '{')
                    {
                        depth++;
                    }
                    else if (c == '}')
                    {
                        // Depth reaching zero marks the brace that closes the starting one; nested
                        // objects raise and lower depth along the way.
                        depth--;
                        if (depth == 0)
                        {
                            return text.Substring(start, (i - start) + 1).Trim();
                        }
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Pulls fields directly out of text that isn't valid JSON, such as a reply cut off
        /// mid-string. Returns false and leaves cmd untouched when no intent, action or command
        /// value is found. Example: the truncated text {"intent":"request_tow","heard":"need a tow
        /// gives intent request_tow, confidence 0.82 and heard "need a tow".
        /// </summary>
        private static bool TryApplyRegexFields(string text, DispatchCommand cmd)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(text))
                {
                    return false;
                }

                string intent = RegexValue(text, "intent");
                if (String.IsNullOrWhiteSpace(intent))
                {
                    intent = RegexValue(text, "action");
                }
                if (String.IsNullOrWhiteSpace(intent))
                {
                    intent = RegexValue(text, "command");
                }

                if (String.IsNullOrWhiteSpace(intent))
                {
                    return false;
                }

                cmd.Intent = intent.Trim();

                string confText = RegexNumberValue(text, "confidence");
                double confidence;
                // A missing or unreadable confidence becomes 0.82 for a real intent; for "unknown"
                // the previous confidence stays.
                if (Double.TryParse(confText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out confidence))
                {
                    cmd.Confidence = confidence;
                }
                else
                {
                    if (cmd.Intent != "unknown")
                    {
                        cmd.Confidence = 0.82;
                    }
                }

                // Same key order as ApplyParsedObject, except that "officer" is not tried.
                cmd.HeardText = FirstNonEmpty(
                    RegexValue(text, "heard"),
                    RegexValue(text, "heard_text"),
                    RegexValue(text, "transcript"),
                    RegexValue(text, "input_transcript"),
                    RegexValue(text, "speech")
                );

                cmd.Notes = RegexValue(text, "notes");
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first quoted string value for the key, matched case-insensitively anywhere
        /// in the text, including inside nested objects. The capture runs to the next quote or to
        /// the end of the text, which lets truncated values be read. A value holding an escaped
        /// quote is cut just before that quote and keeps the backslash. Numbers, booleans and null
        /// don't match and give "".
        /// </summary>
        private static string RegexValue(string text, string key)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(text) || String.IsNullOrWhiteSpace(key))
                {
                    return "";
                }

                Match m = Regex.Match(
                    text,
                    "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"([^\"]*)",
                    RegexOptions.IgnoreCase
                );

                if (m.Success)
                {
                    return m.Groups[1].Value;
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Matches only an unquoted, unsigned decimal such as 0.95 or 1. A quoted, negative or
        /// leading-dot number gives "", and an exponent form like 1e-1 yields just its leading 1.
        /// </summary>
        private static string RegexNumberValue(string text, string key)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(text) || String.IsNullOrWhiteSpace(key))
                {
                    return "";
                }

                Match m = Regex.Match(
                    text,
                    "\"" + Regex.Escape(key) + "\"\\s*:\\s*([0-9]+(?:\\.[0-9]+)?)",
                    RegexOptions.IgnoreCase
                );

                if (m.Success)
                {
                    return m.Groups[1].Value;
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Converts a token to text without throwing: null gives "", a JSON string gives its value
        /// without quotes, and an object or array gives its JSON text.
        /// </summary>
        private static string SafeString(JToken token)
        {
            try
            {
                return token == null ? "" : token.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the first argument that isn't null or whitespace, untrimmed, or "" when none
        /// qualify, so callers trim afterwards. Example: ("", " ", "run_plate") returns
        /// "run_plate".
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null)
            {
                return "";
            }

            for (int i = 0; i < values.Length; i++)
            {
                if (!String.IsNullOrWhiteSpace(values[i]))
                {
                    return values[i];
                }
            }

            return "";
        }

        /// <summary>
        /// Turns line breaks into spaces and caps the length at max, ellipsis included: a
        /// 300-character reply with max 240 becomes 237 characters plus "...". Blank input gives
        /// "".
        /// </summary>
        private static string ShortenForLog(string text, int max)
        {
            if (String.IsNullOrWhiteSpace(text))
            {
                return "";
            }

            text = text.Replace("\r", " ").Replace("\n", " ");
            if (text.Length <= max)
            {
                return text;
            }

            return text.Substring(0, Math.Max(0, max - 3)) + "...";
        }

        /// <summary>
        /// Joins two notes with a single space, or returns whichever one is non-blank when the
        /// other is blank.
        /// </summary>
        private static string AppendNote(string existing, string add)
        {
            if (String.IsNullOrWhiteSpace(existing))
            {
                return add ?? "";
            }
            if (String.IsNullOrWhiteSpace(add))
            {
                return existing;
            }
            return existing + " " + add;
        }

        /// <summary>
        /// Checks whether the embedded build label contains the locked-build marker. Both strings
        /// are literals, so the answer is fixed for a given build. The result gates the fixed model
        /// list and the compact phrase hints.
        /// </summary>
        private static bool IsPublicLockedBuild()
        {
            try
            {
                return "0.90.0-alpha-g25-public-calloutendfix-pr-v1.0.0.5".IndexOf("0.90.0-alpha-g25-public-locked", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
