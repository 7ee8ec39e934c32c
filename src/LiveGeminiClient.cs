/*
 * Turns one recorded WAV clip into a DispatchCommand through a single blocking Live API session.
 * The steps run in order: connect, send setup and wait for setupComplete, stream the PCM chunks,
 * send audioStreamEnd, then read server messages. Reading stops at turnComplete, at a time limit,
 * or at an early close after a tool call. All socket calls are waited on synchronously, so the
 * calling thread is held for the whole exchange. That time is bounded by the per-send, setup,
 * response and tool-call limits. Transcript and model text build up across messages and feed the
 * fallbacks used when no valid tool call arrives.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace AIDispatch
{
    /// <summary>
    /// One push-to-talk transmission through Gemini's Live API. It opens the WebSocket, sends the
    /// session setup (model, response modality, prompt and one declared function whose arguments
    /// are the fields GeminiClient parses), streams the recording's PCM in chunks, ends the stream,
    /// then reads the answers: the first valid function call is the command, the input
    /// transcription is what was heard, and without a call the intent is recovered from the
    /// model's text or from the transcript and recent context, as the settings allow.
    /// </summary>
    internal static class LiveGeminiClient
    {
        /// <summary>
        /// Used in the function declaration and in the prompt's closing instruction; ApplyToolCall
        /// does not compare an incoming call's name with it.
        /// </summary>
        private const string ToolName = "report_dispatch_intent";

        public static DispatchCommand AnalyzeAudio(byte[] wavData)
        {
            DispatchCommand cmd = new DispatchCommand();
            cmd.Source = "live_api";

            byte[] pcm = AudioSpeechDetector.StripWavHeader(wavData);
            // A clip under 1000 bytes counts as no recording, as does a WAV that leaves no PCM
            // once its header is stripped; both return before any network work.
            if (wavData == null || wavData.Length < 1000 || pcm.Length == 0)
            {
                return Fail(cmd, "No audio recorded.");
            }

            if (string.IsNullOrWhiteSpace(Settings.ApiKey) || Settings.ApiKey.Contains("PUT_YOUR"))
            {
                return Fail(cmd, "Gemini API key is missing in AIDispatch.ini.");
            }

            // Measured from the start of the method, so connecting and uploading use up this
            // budget; it is only used to cap toolDeadline below.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(1000, Settings.LiveOverallTimeoutMilliseconds));
            string transcript = "";
            string modelText = "";
            bool toolCalled = false;
            bool turnComplete = false;

            try
            {
                using (ClientWebSocket socket = new ClientWebSocket())
                {
                    string url = Settings.LiveEndpoint;
                    if (Settings.LiveApiKeyInQuery)
                    {
                        // Joins with & when the endpoint already has a query, e.g. ".../ws?alt=x"
                        // becomes ".../ws?alt=x&key=...", otherwise with ?.
                        url += (url.Contains("?") ? "&" : "?") + "key=" + Uri.EscapeDataString(Settings.ApiKey);
                    }
                    else
                    {
                        socket.Options.SetRequestHeader("x-goog-api-key", Settings.ApiKey);
                    }

                    // This token bounds only the connect; each Send makes its own token, and
                    // Receive takes an explicit wait.
                    using (CancellationTokenSource cts = new CancellationTokenSource(Math.Max(1000, Settings.LiveTimeoutMilliseconds)))
                    {
                        socket.ConnectAsync(new Uri(url), cts.Token).GetAwaiter().GetResult();
                    }
                    Logger.Log("Live API connected. model=" + Settings.LiveModel + " modality=" + Settings.LiveResponseModality + " audioBytes=" + pcm.Length);

                    Send(socket, BuildSetup());
                    JObject setupReply = Receive(socket, Settings.LiveSetupWaitMilliseconds);
                    // Fails on a timeout, a close, or a first message that is anything other than
                    // setupComplete; malformed JSON throws from Receive and ends in the outer
                    // catch.
                    if (setupReply == null || setupReply["setupComplete"] == null)
                    {
                        return Fail(cmd, "Live API setup was not confirmed within " + Settings.LiveSetupWaitMilliseconds + " ms.");
                    }

                    // Example: 10000 PCM bytes with 3200-byte chunks gives four messages of 3200,
                    // 3200, 3200 and 400 bytes; the last length comes from the Math.Min below.
                    int chunkBytes = Math.Max(320, Settings.LiveAudioChunkBytes);
                    // Only the declared rate is floored at 8000; the PCM itself is sent unchanged,
                    // so it must already match Settings.SampleRate.
                    string mimeType = "audio/pcm;rate=" + Math.Max(8000, Settings.SampleRate);
                    for (int offset = 0; offset < pcm.Length; offset += chunkBytes)
                    {
                        JObject audio = new JObject();
                        audio["data"] = Convert.ToBase64String(pcm, offset, Math.Min(chunkBytes, pcm.Length - offset));
                        audio["mimeType"] = mimeType;
                        Send(socket, new JObject(new JProperty("realtimeInput", new JObject(new JProperty("audio", audio)))));
                        if (Settings.LiveChunkDelayMilliseconds > 0) Thread.Sleep(Settings.LiveChunkDelayMilliseconds);
                    }
                    // Sent once, after the last chunk, to mark that the whole recording has gone
                    // out; from here on the session only reads.
                    Send(socket, new JObject(new JProperty("realtimeInput", new JObject(new JProperty("audioStreamEnd", true)))));

                    DateTime toolDeadline = DateTime.UtcNow.AddMilliseconds(Math.Max(500, Settings.LiveToolCallTimeoutMilliseconds));
                    // Example: the overall limit is 20 s and 15 s went to connect and upload,
                    // while the tool limit is 8 s; the tool deadline is cut to the 5 s left.
                    if (toolDeadline > deadline) toolDeadline = deadline;

                    while (!turnComplete)
                    {
                        // Each wait is the smaller of the per-message wait and the time left. With
                        // 3000 ms and 1200 ms left, it waits 1200 ms. Once time runs out the value
                        // is zero or negative, and the loop ends through the null below.
                        int wait = (int)Math.Min(Settings.LiveResponseWaitMilliseconds, (toolDeadline - DateTime.UtcNow).TotalMilliseconds);
                        JObject message = wait > 0 ? Receive(socket, wait) : null;
                        if (message == null)
                        {
                            // A timeout or a server close leaves turnComplete false, which the
                            // timeout check near the end relies on.
                            break;
                        }

                        if (Settings.LogVerboseLiveJson)
                        {
                            Logger.Verbose("Live API message: " + Shorten(message.ToString(Newtonsoft.Json.Formatting.None), 600));
                        }

                        JToken content = message["serverContent"];
                        if (content != null)
                        {
                            // Pieces are appended without separators, in arrival order; the output
                            // transcription and the text parts both go into modelText.
                            transcript += TextOf(content.SelectToken("inputTranscription.text"));
                            modelText += TextOf(content.SelectToken("outputTranscription.text"));
                            JArray parts = content.SelectToken("modelTurn.parts") as JArray;
                            if (parts != null)
                            {
                                foreach (JToken part in parts) modelText += TextOf(part["text"]);
                            }
                            // Reassigned on each serverContent message, but the loop exits right
                            // after the first one carrying a real boolean true.
                            turnComplete = content["turnComplete"] != null && content["turnComplete"].Type == JTokenType.Boolean && (bool)content["turnComplete"];
                        }

                        // A message may carry both serverContent and toolCall, so both are checked
                        // on every message.
                        JArray calls = message.SelectToken("toolCall.functionCalls") as JArray;
                        if (calls != null)
                        {
                            foreach (JToken call in calls)
                            {
                                // With ExecuteOnFirstValidToolCall on, the first valid call's
                                // fields stay in cmd. Otherwise each later valid call overwrites
                                // them, so the last one wins.
                                if (toolCalled && Settings.ExecuteOnFirstValidToolCall) break;
                                if (ApplyToolCall(call, cmd))
                                {
                                    toolCalled = true;
                                    // The response is only sent while the session stays open, so
                                    // the model can go on to finish its turn.
                                    if (!Settings.CancelLiveAfterToolCall) SendToolResponse(socket, call);
                                }
                            }
                        }

                        // The early close needs both settings on; with either one off, reading
                        // goes on until turnComplete or the deadline.
                        if (toolCalled && Settings.ExecuteOnFirstValidToolCall && Settings.CancelLiveAfterToolCall)
                        {
                            Logger.Log("Live API: valid tool call received; closing the session early.");
                            break;
                        }
                    }

                    try
                    {
                        // A best-effort close bounded to one second; any error is dropped because
                        // the results are already gathered.
                        using (CancellationTokenSource cts = new CancellationTokenSource(1000))
                        {
                            socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "done", cts.Token).Wait(1000);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the synchronous waits can arrive wrapped in AggregateException, so
                // the inner error gives the logged type and message.
                Exception inner = ex is AggregateException && ex.InnerException != null ? ex.InnerException : ex;
                Logger.Log("Live API failed: " + inner.GetType().Name + ": " + inner.Message);
                // If a valid tool call was already applied, the error is only logged and the
                // command is still returned below.
                if (!toolCalled)
                {
                    return Fail(cmd, "Live API failed: " + inner.Message);
                }
            }

            transcript = transcript.Trim();
            if (transcript.Length > 0)
            {
                // Overwrites the heard text taken from the tool call's arguments whenever the
                // server's input transcription is not empty.
                cmd.HeardText = transcript;
            }

            if (Settings.LogHeardText)
            {
                Logger.Log("Live API heard: '" + Shorten(cmd.HeardText, 200) + "' toolCall=" + toolCalled + " turnComplete=" + turnComplete);
            }

            if (toolCalled)
            {
                return cmd;
            }

            // The fallbacks run in a fixed order: JSON in the model's text, then the transcript
            // with context, then a timeout failure, then a plain unknown.
            if (Settings.RecoverIntentFromLiveText && !string.IsNullOrWhiteSpace(modelText))
            {
                DispatchCommand fromText = new DispatchCommand();
                // Unlike a tool call, a parsed text answer whose intent is "unknown" is not
                // accepted here.
                if (GeminiClient.ParseCommandJson(modelText, fromText) && fromText.Intent != "unknown")
                {
                    fromText.RawText = modelText;
                    fromText.Source = "live_text";
                    if (transcript.Length > 0) fromText.HeardText = transcript;
                    Logger.Log("Live API: intent recovered from the model's text: " + fromText.Intent);
                    return fromText;
                }
            }

            if (Settings.RecoverIntentFromInputTranscript && transcript.Length > 0)
            {
                string intent;
                double confidence;
                string notes;
                if (DispatchContext.TryRecoverIntentFromContext(transcript, out intent, out confidence, out notes))
                {
                    cmd.Intent = intent;
                    cmd.Confidence = confidence;
                    cmd.Notes = notes;
                    cmd.Source = "live_transcript_context";
                    Logger.Log("Live API: intent recovered from the transcript and context: " + intent);
                    return cmd;
                }
            }

            // This only counts as a timeout when nothing at all came back; a completed turn with
            // no command falls through to a plain unknown with no ApiError set.
            if (!turnComplete && transcript.Length == 0 && modelText.Length == 0)
            {
                return Fail(cmd, "Live API timed out waiting for a response.");
            }

            cmd.Intent = "unknown";
            cmd.RawText = modelText;
            cmd.Notes = "Live API returned no tool call.";
            return cmd;
        }

        private static JObject BuildSetup()
        {
            // The schema's fields are the ones GeminiClient.ParseCommandJson reads, so
            // ApplyToolCall can feed the arguments back through that parser.
            JObject parameters = JObject.Parse(
                "{\"type\":\"OBJECT\",\"properties\":{" +
                "\"intent\":{\"type\":\"STRING\",\"description\":\"Exactly one supported intent.\"}," +
                "\"confidence\":{\"type\":\"NUMBER\",\"description\":\"0.0 to 1.0\"}," +
                "\"heard\":{\"type\":\"STRING\",\"description\":\"Rough transcript of what the officer said.\"}," +
                "\"notes\":{\"type\":\"STRING\",\"description\":\"Short note.\"}," +
                "\"quantity\":{\"type\":\"INTEGER\",\"description\":\"Number of units asked for, 1 when not said.\"}}," +
                "\"required\":[\"intent\",\"confidence\",\"heard\"]}");

            JObject function = new JObject();
            function["name"] = ToolName;
            function["description"] = "Report the dispatch intent parsed from the officer's radio transmission.";
            function["parameters"] = parameters;

            // Falls back to Settings.Model when LiveModel is blank, then adds the "models/" prefix
            // if missing, e.g. "abc" becomes "models/abc".
            string model = string.IsNullOrWhiteSpace(Settings.LiveModel) ? Settings.Model : Settings.LiveModel.Trim();
            if (!model.StartsWith("models/", StringComparison.OrdinalIgnoreCase)) model = "models/" + model;

            JObject setup = new JObject();
            setup["model"] = model;
            setup["generationConfig"] = new JObject(new JProperty("responseModalities", new JArray(Settings.LiveResponseModality)));
            setup["systemInstruction"] = new JObject(new JProperty("parts", new JArray(new JObject(new JProperty("text", BuildPrompt())))));
            setup["tools"] = new JArray(new JObject(new JProperty("functionDeclarations", new JArray(function))));
            // An empty object is enough to turn on input transcription, which fills the transcript
            // fallback.
            setup["inputAudioTranscription"] = new JObject();
            // Output transcription is only requested for AUDIO replies, where the spoken answer is
            // otherwise not available as text.
            if (string.Equals(Settings.LiveResponseModality, "AUDIO", StringComparison.OrdinalIgnoreCase))
            {
                setup["outputAudioTranscription"] = new JObject();
            }

            return new JObject(new JProperty("setup", setup));
        }

        private static string BuildPrompt()
        {
            // The compact prompt keeps GeminiClient's header and intent list and drops its long rules.
            string prompt = GeminiClient.BuildPrompt();
            // When compact mode is off or the marker is not found, the full prompt is kept and
            // neither the context nor the custom phrases are added here.
            int rules = prompt.IndexOf("\nRules:", StringComparison.Ordinal);
            if (Settings.LiveUseCompactPrompt && rules > 0)
            {
                prompt = prompt.Substring(0, rules) + DispatchContext.BuildPromptContext();
                if (Settings.LiveIncludeCustomPhrasesInPrompt) prompt += GeminiClient.CustomPhrasePrompt();
            }

            // The closing instruction is appended in both the compact and full cases.
            return prompt + "\nAnswer only by calling the " + ToolName + " function once; its arguments are the fields of the JSON answer.";
        }

        private static bool ApplyToolCall(JToken call, DispatchCommand cmd)
        {
            JToken args = call["args"];
            if (args == null || args.Type != JTokenType.Object)
            {
                Logger.Log("Live API: tool call without arguments ignored. name=" + TextOf(call["name"]));
                return false;
            }

            DispatchCommand parsed = new DispatchCommand();
            string json = args.ToString(Newtonsoft.Json.Formatting.None);
            // Only a blank intent is rejected, so a call reporting "unknown" still counts as valid
            // and stops the text and transcript fallbacks.
            if (!GeminiClient.ParseCommandJson(json, parsed) || string.IsNullOrWhiteSpace(parsed.Intent))
            {
                return false;
            }

            // Fields are copied onto the caller's command rather than replacing it, so the object
            // that AnalyzeAudio returns stays the same.
            cmd.Intent = parsed.Intent;
            cmd.Confidence = parsed.Confidence;
            cmd.HeardText = parsed.HeardText;
            cmd.Notes = parsed.Notes;
            cmd.Quantity = parsed.Quantity;
            cmd.RawText = json;
            cmd.Source = "live_tool_call";
            Logger.Log("Live API tool call: " + Shorten(json, 300));
            return true;
        }

        private static void SendToolResponse(ClientWebSocket socket, JToken call)
        {
            JObject response = new JObject();
            // The id and name are echoed back so the server can match the response to its call;
            // the result is always "ok".
            response["id"] = call["id"];
            response["name"] = call["name"];
            response["response"] = new JObject(new JProperty("result", "ok"));
            Send(socket, new JObject(new JProperty("toolResponse", new JObject(new JProperty("functionResponses", new JArray(response))))));
        }

        private static void Send(ClientWebSocket socket, JObject message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(message.ToString(Newtonsoft.Json.Formatting.None));
            using (CancellationTokenSource cts = new CancellationTokenSource(Math.Max(1000, Settings.LiveTimeoutMilliseconds)))
            {
                socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cts.Token).GetAwaiter().GetResult();
            }
        }

        // Returns null when the server closes the session or says nothing within the wait.
        private static JObject Receive(ClientWebSocket socket, int waitMilliseconds)
        {
            // Frames are gathered until EndOfMessage, so a message longer than this buffer is
            // still read whole.
            byte[] buffer = new byte[16384];
            using (System.IO.MemoryStream message = new System.IO.MemoryStream())
            using (CancellationTokenSource cts = new CancellationTokenSource(Math.Max(1, waitMilliseconds)))
            {
                try
                {
                    while (true)
                    {
                        // A cancelled receive leaves a ClientWebSocket aborted, so after a timeout
                        // the session cannot be used again. Callers stop reading at that point,
                        // and the close attempt's error is swallowed.
                        WebSocketReceiveResult result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token).GetAwaiter().GetResult();
                        if (result.MessageType == WebSocketMessageType.Close) return null;
                        message.Write(buffer, 0, result.Count);
                        if (result.EndOfMessage) break;
                    }
                }
                catch (OperationCanceledException)
                {
                    return null;
                }

                // Parse errors are not caught here; they reach AnalyzeAudio's outer catch.
                return JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
            }
        }

        /// <summary>
        /// Sets ApiError and zero confidence, which marks a failed request apart from an answer
        /// that merely held no command.
        /// </summary>
        private static DispatchCommand Fail(DispatchCommand cmd, string reason)
        {
            Logger.Log("Live API request failed: " + reason);
            cmd.Intent = "unknown";
            cmd.Confidence = 0.0;
            cmd.ApiError = true;
            cmd.Notes = reason;
            return cmd;
        }

        private static string TextOf(JToken token)
        {
            // Missing tokens and JSON nulls both give "", so the concatenations above never add
            // the text "null" or fail.
            return token == null || token.Type == JTokenType.Null ? "" : token.ToString();
        }

        private static string Shorten(string text, int max)
        {
            if (string.IsNullOrEmpty(text)) return "";
            text = text.Replace("\r", " ").Replace("\n", " ");
            // Example: a 15-character text with max 10 becomes its first 7 characters plus "...",
            // with line breaks already turned into spaces.
            return text.Length <= max ? text : text.Substring(0, Math.Max(0, max - 3)) + "...";
        }
    }
}
