// Stand-in for the Gemini Live API server (BidiGenerateContent over WebSocket).
// It understands no speech: it counts the audio it is sent, and when the client
// ends the audio stream it answers with the next line of the replies file, which
// stands in for the model. WebSocket handshake and framing (RFC 6455) are done by
// hand over TcpListener, because Mono 6.8's HttpListener cannot accept WebSockets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GeminiLive
{
    public class GeminiLiveServer
    {
        readonly List<string> replies;
        readonly List<TcpClient> clients = new List<TcpClient>();
        readonly object gate = new object();
        readonly TcpListener listener;
        int nextReply, nextCall;

        public GeminiLiveServer(int port, string repliesPath) : this(port, File.ReadAllLines(repliesPath)) { }

        public GeminiLiveServer(int port, IEnumerable<string> replyLines)
        {
            replies = replyLines.Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToList();
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>The port actually listened on (useful when constructed with port 0).</summary>
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public void Start()
        {
            listener.Start();
            Console.WriteLine("[Gemini] listening on ws://127.0.0.1:" + Port + "/ (" + replies.Count + " reply lines)");
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
            lock (gate) { foreach (var c in clients) c.Close(); clients.Clear(); }
        }

        void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; } // listener stopped
                lock (gate) clients.Add(client);
                new Thread(() => RunSession(client)) { IsBackground = true }.Start();
            }
        }

        void RunSession(TcpClient client)
        {
            try
            {
                var stream = client.GetStream();
                stream.ReadTimeout = 10000; // only the handshake is timed; a live session may be silent for long
                string path = Handshake(stream);
                stream.ReadTimeout = Timeout.Infinite;
                if (path != null) Converse(stream, path);
            }
            catch (Exception e) { Console.WriteLine("[Gemini] session closed (" + e.GetType().Name + ": " + e.Message + ")"); } // dropped, never fatal
            finally { lock (gate) clients.Remove(client); client.Close(); }
        }

        // One session: setup, audio, then a scripted answer per audioStreamEnd.
        void Converse(Stream stream, string path)
        {
            string functionName = "dispatch_intent";
            long audioBytes = 0, audioChunks = 0;
            string text;
            while ((text = ReadMessage(stream)) != null)
            {
                JObject msg;
                try { msg = JObject.Parse(text); }
                catch (JsonException e) { Console.WriteLine("[Gemini] bad JSON from client: " + e.Message); continue; }

                var setup = msg["setup"] as JObject;
                var input = msg["realtimeInput"] as JObject;
                if (setup != null)
                {
                    var functions = setup.SelectTokens("tools[*].functionDeclarations[*]").ToList();
                    if (functions.Count > 0) functionName = (string)functions[0]["name"];
                    var tools = functions.Select(f => f["name"] + "(" + string.Join(", ",
                        ((f.SelectToken("parameters.properties") as JObject) ?? new JObject()).Properties().Select(p => p.Name)) + ")");
                    var modalities = string.Join(",", setup.SelectTokens("generationConfig.responseModalities[*]").Select(t => (string)t));
                    var prompt = setup["systemInstruction"] is JValue ? (string)setup["systemInstruction"]
                        : string.Concat(setup.SelectTokens("systemInstruction.parts[*].text").Select(t => (string)t));
                    // Neither a query key nor a header key is checked, only whether a key appears
                    // in the path; the Live API refuses a session that has no valid key.
                    bool key = path.Contains("?key=") || path.Contains("&key=");
                    Console.WriteLine("[Gemini] setup: model=" + setup["model"] + " modality=" + (modalities.Length > 0 ? modalities : "none")
                        + " tools=" + (functions.Count > 0 ? string.Join(", ", tools) : "none")
                        + " prompt=" + (prompt ?? "").Length + " chars key=" + (key ? "yes" : "no"));
                    // setupComplete is sent for any model name and modality, whereas the Live API
                    // rejects a model it does not serve.
                    Send(stream, new JObject(new JProperty("setupComplete", new JObject())));
                }
                else if (input != null)
                {
                    var chunks = input.SelectTokens("mediaChunks[*].data").ToList();
                    if (input["audio"] != null) chunks.Add(input["audio"]["data"]);
                    foreach (var data in chunks)
                    {
                        audioBytes += Convert.FromBase64String((string)data ?? "").Length;
                        audioChunks++;
                    }
                    if ((bool?)input["audioStreamEnd"] == true)
                    {
                        Console.WriteLine("[Gemini] audio: " + audioBytes + " bytes in " + audioChunks + " chunks");
                        audioBytes = audioChunks = 0;
                        Answer(stream, functionName);
                    }
                }
                else if (msg["toolResponse"] != null) Console.WriteLine("[Gemini] toolResponse received");
                else Console.WriteLine("[Gemini] ignored message: " + string.Join(", ", msg.Properties().Select(p => p.Name)));
            }
            Console.WriteLine("[Gemini] session closed");
        }

        // Plays the next reply line as the model's answer.
        void Answer(Stream stream, string functionName)
        {
            string line = null;
            lock (gate) { if (nextReply < replies.Count) line = replies[nextReply++]; }
            Console.WriteLine("[Gemini] reply: " + (line ?? "none left"));
            JObject reply = new JObject();
            try { if (line != null) reply = JObject.Parse(line); }
            catch (JsonException e) { Console.WriteLine("[Gemini] reply line is not a JSON object (" + e.Message + "), using {}"); }

            if (!string.IsNullOrEmpty((string)reply["heard"]))
                Send(stream, JObject.FromObject(new { serverContent = new { inputTranscription = new { text = (string)reply["heard"] } } }));
            if (!string.IsNullOrEmpty((string)reply["intent"]))
            {
                var call = new JObject(new JProperty("id", "call-" + Interlocked.Increment(ref nextCall)),
                    new JProperty("name", functionName), new JProperty("args", reply));
                Send(stream, new JObject(new JProperty("toolCall", new JObject(new JProperty("functionCalls", new JArray(call))))));
            }
            if (reply["text"] != null)
                Send(stream, JObject.FromObject(new { serverContent = new { modelTurn = new { parts = new[] { new { text = (string)reply["text"] } } } } }));
            Send(stream, JObject.FromObject(new { serverContent = new { turnComplete = true } }));
        }

        // ---- WebSocket (RFC 6455) ----

        // Reads the HTTP upgrade request, answers 101, and returns the request path (null if not a WebSocket request).
        static string Handshake(Stream stream)
        {
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0 || head.Length > 16384) return null;
                head.Append((char)b);
            }
            var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            string path = lines[0].Split(' ').Length > 1 ? lines[0].Split(' ')[1] : "/";
            string key = lines.Where(l => l.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                .Select(l => l.Substring(l.IndexOf(':') + 1).Trim()).FirstOrDefault();
            string response;
            if (key == null) response = "HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
            else
            {
                string accept;
                using (var sha1 = SHA1.Create())
                    accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                response = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n";
            }
            var bytes = Encoding.ASCII.GetBytes(response);
            stream.Write(bytes, 0, bytes.Length);
            return key == null ? null : path;
        }

        // Returns the next text/binary message as a string (fragments joined), or null once the client closes.
        static string ReadMessage(Stream stream)
        {
            var message = new MemoryStream();
            while (true)
            {
                var head = ReadExactly(stream, 2);
                bool fin = (head[0] & 0x80) != 0, masked = (head[1] & 0x80) != 0;
                int opcode = head[0] & 0x0F;
                long length = head[1] & 0x7F;
                if (length == 126) { var ext = ReadExactly(stream, 2); length = (ext[0] << 8) | ext[1]; }
                else if (length == 127) { length = 0; foreach (var b in ReadExactly(stream, 8)) length = (length << 8) | b; }
                if (length > 64 * 1024 * 1024) throw new IOException("frame too large: " + length);
                var mask = masked ? ReadExactly(stream, 4) : null;
                var payload = ReadExactly(stream, (int)length);
                for (int i = 0; masked && i < payload.Length; i++) payload[i] ^= mask[i % 4];

                if (opcode == 8) { WriteFrame(stream, 8, payload.Take(2).ToArray()); return null; } // close: echo the code
                if (opcode == 9) { WriteFrame(stream, 10, payload); continue; }                    // ping -> pong
                if (opcode == 10) continue;                                                          // pong
                message.Write(payload, 0, payload.Length);
                if (fin) return Encoding.UTF8.GetString(message.ToArray());
            }
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int got = 0, n; got < count; got += n)
                if ((n = stream.Read(buffer, got, count - got)) <= 0) throw new EndOfStreamException("connection lost");
            return buffer;
        }

        static void Send(Stream stream, JObject message)
        {
            WriteFrame(stream, 1, Encoding.UTF8.GetBytes(message.ToString(Formatting.None)));
        }

        // Server frames are never masked.
        static void WriteFrame(Stream stream, int opcode, byte[] payload)
        {
            var frame = new MemoryStream();
            frame.WriteByte((byte)(0x80 | opcode));
            if (payload.Length < 126) frame.WriteByte((byte)payload.Length);
            else if (payload.Length <= 0xFFFF) { frame.WriteByte(126); frame.WriteByte((byte)(payload.Length >> 8)); frame.WriteByte((byte)payload.Length); }
            else { frame.WriteByte(127); for (int i = 7; i >= 0; i--) frame.WriteByte((byte)((long)payload.Length >> (8 * i))); }
            frame.Write(payload, 0, payload.Length);
            lock (stream) frame.WriteTo(stream);
        }
    }
}
