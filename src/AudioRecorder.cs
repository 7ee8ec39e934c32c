/*
 * Records 16-bit PCM from a winmm wave-in device and returns it as a WAV byte array. Start opens
 * the device with a function callback, queues four unmanaged buffers and starts capture. Each
 * filled buffer arrives in WaveInCallback, which appends its bytes to a shared MemoryStream and
 * hands the buffer back to the driver from a thread-pool thread. StopAndGetWav stops the device,
 * takes the collected PCM through optional trimming, gating, gain and limiting, wraps it in a WAV
 * header, and releases everything through Cleanup. The _lock object guards the stream and the
 * device handle between the callback, the re-queue work items and teardown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace AIDispatch
{
    internal sealed class AudioRecorder : IDisposable
    {
        private const int CALLBACK_FUNCTION = 0x00030000;
        private const int MMSYSERR_NOERROR = 0;
        private const int WIM_DATA = 0x3C0;

        /// <summary>
        /// Native wave-in entry points. Each returns an MMRESULT code, where MMSYSERR_NOERROR (0)
        /// means success, and the callers here log nonzero codes instead of throwing.
        /// </summary>
        [DllImport("winmm.dll")]
        private static extern int waveInOpen(out IntPtr hWaveIn, uint uDeviceID, ref WaveFormatEx lpFormat, WaveInProc dwCallback, IntPtr dwInstance, int dwFlags);

        [DllImport("winmm.dll")]
        private static extern int waveInPrepareHeader(IntPtr hWaveIn, IntPtr lpWaveInHdr, uint uSize);

        [DllImport("winmm.dll")]
        private static extern int waveInUnprepareHeader(IntPtr hWaveIn, IntPtr lpWaveInHdr, uint uSize);

        [DllImport("winmm.dll")]
        private static extern int waveInAddBuffer(IntPtr hWaveIn, IntPtr lpWaveInHdr, uint uSize);

        [DllImport("winmm.dll")]
        private static extern int waveInStart(IntPtr hWaveIn);

        [DllImport("winmm.dll")]
        private static extern int waveInStop(IntPtr hWaveIn);

        [DllImport("winmm.dll")]
        private static extern int waveInReset(IntPtr hWaveIn);

        [DllImport("winmm.dll")]
        private static extern int waveInClose(IntPtr hWaveIn);

        /// <summary>
        /// Device handle from waveInOpen, where IntPtr.Zero means no device is open. The callback's
        /// re-queue work checks it under _lock before touching the device.
        /// </summary>
        private IntPtr _waveIn = IntPtr.Zero;
        /// <summary>
        /// The delegate passed to waveInOpen is held in this field so it stays reachable while the
        /// driver can still call it. A delegate referenced only by native code could be
        /// garbage-collected.
        /// </summary>
        private WaveInProc _callback;
        /// <summary>
        /// Accumulates raw interleaved PCM from every filled buffer. The callback writes it and
        /// StopAndGetWav reads it, both under _lock, and Cleanup disposes it.
        /// </summary>
        private MemoryStream _rawPcm;
        private readonly object _lock = new object();
        private DateTime _startUtc;
        private bool _recording;
        private List<BufferInfo> _buffers;

        public bool IsRecording { get { return _recording; } }

        public int ElapsedMilliseconds
        {
            get
            {
                if (!_recording) return 0;
                return (int)(DateTime.UtcNow - _startUtc).TotalMilliseconds;
            }
        }

        public void Start()
        {
            if (_recording) return;

            try
            {
                _rawPcm = new MemoryStream();
                _buffers = new List<BufferInfo>();
                _callback = new WaveInProc(WaveInCallback);

                // Describes 16-bit PCM (format tag 1) with at least one channel and at least 8000
                // Hz. For 16000 Hz mono, nBlockAlign is 1*2 = 2 bytes and nAvgBytesPerSec is
                // 16000*2 = 32000.
                WaveFormatEx fmt = new WaveFormatEx();
                fmt.wFormatTag = 1;
                fmt.nChannels = (ushort)Math.Max(1, Settings.Channels);
                fmt.nSamplesPerSec = (uint)Math.Max(8000, Settings.SampleRate);
                fmt.wBitsPerSample = 16;
                fmt.nBlockAlign = (ushort)(fmt.nChannels * (fmt.wBitsPerSample / 8));
                fmt.nAvgBytesPerSec = fmt.nSamplesPerSec * fmt.nBlockAlign;
                fmt.cbSize = 0;

                // Negative device numbers are clamped to 0. On failure the handle is released
                // through Cleanup, and Start returns with IsRecording still false.
                int rc = waveInOpen(out _waveIn, (uint)Math.Max(0, Settings.DeviceNumber), ref fmt, _callback, IntPtr.Zero, CALLBACK_FUNCTION);
                if (rc != MMSYSERR_NOERROR)
                {
                    Logger.Log("waveInOpen failed: " + rc);
                    Cleanup();
                    return;
                }

                // Each buffer holds a fifth of a second of audio and is at least 4096 bytes, so at
                // 32000 bytes per second it is 6400 bytes. Four are queued at once, so the driver
                // has spare buffers while one is being copied.
                int bufferSize = Math.Max(4096, (int)(fmt.nAvgBytesPerSec / 5));
                for (int i = 0; i < 4; i++)
                {
                    BufferInfo b = new BufferInfo();
                    b.Data = Marshal.AllocHGlobal(bufferSize);
                    b.Header = new WaveHeader();
                    b.Header.lpData = b.Data;
                    b.Header.dwBufferLength = (uint)bufferSize;
                    b.Header.dwBytesRecorded = 0;
                    b.Header.dwUser = IntPtr.Zero;
                    b.Header.dwFlags = 0;
                    b.Header.dwLoops = 0;
                    b.Header.lpNext = IntPtr.Zero;
                    b.Header.reserved = IntPtr.Zero;

                    // The driver works on the unmanaged copy at HeaderPtr, not on the managed
                    // Header field. The header is prepared before it is added. A failed prepare or
                    // add is only logged, and that buffer is then never filled.
                    b.HeaderPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WaveHeader)));
                    Marshal.StructureToPtr(b.Header, b.HeaderPtr, false);

                    int prep = waveInPrepareHeader(_waveIn, b.HeaderPtr, (uint)Marshal.SizeOf(typeof(WaveHeader)));
                    if (prep != MMSYSERR_NOERROR) Logger.Log("waveInPrepareHeader failed: " + prep);

                    int add = waveInAddBuffer(_waveIn, b.HeaderPtr, (uint)Marshal.SizeOf(typeof(WaveHeader)));
                    if (add != MMSYSERR_NOERROR) Logger.Log("waveInAddBuffer failed: " + add);

                    _buffers.Add(b);
                }

                // _recording is set before waveInStart so the first WIM_DATA callbacks already see
                // it true and keep their data. If the start fails, it is cleared and everything is
                // released.
                _recording = true;
                _startUtc = DateTime.UtcNow;

                int start = waveInStart(_waveIn);
                if (start != MMSYSERR_NOERROR)
                {
                    Logger.Log("waveInStart failed: " + start);
                    _recording = false;
                    Cleanup();
                }
            }
            catch (Exception ex)
            {
                Logger.Log("AudioRecorder.Start failed: " + ex);
                _recording = false;
                Cleanup();
            }
        }

        /// <summary>
        /// Runs on a driver thread for each wave-in message. Only WIM_DATA carries a filled buffer,
        /// whose header address arrives in dwParam1.
        /// </summary>
        private void WaveInCallback(IntPtr hwi, int uMsg, IntPtr dwInstance, IntPtr dwParam1, IntPtr dwParam2)
        {
            if (uMsg != WIM_DATA || dwParam1 == IntPtr.Zero) return;

            try
            {
                WaveHeader hdr = (WaveHeader)Marshal.PtrToStructure(dwParam1, typeof(WaveHeader));
                // Copies dwBytesRecorded bytes out of the unmanaged buffer before appending them
                // under _lock. Buffers returned after _recording has been cleared, as waveInReset
                // does during a stop, are dropped.
                if (_recording && hdr.dwBytesRecorded > 0 && hdr.lpData != IntPtr.Zero)
                {
                    byte[] chunk = new byte[hdr.dwBytesRecorded];
                    Marshal.Copy(hdr.lpData, chunk, 0, chunk.Length);
                    lock (_lock)
                    {
                        if (_rawPcm != null) _rawPcm.Write(chunk, 0, chunk.Length);
                    }
                }

                if (_recording && _waveIn != IntPtr.Zero)
                {
                    hdr.dwBytesRecorded = 0;
                    Marshal.StructureToPtr(hdr, dwParam1, true);
                    // No wave function may be called from the driver callback: re-queue the buffer on another thread.
                    ThreadPool.QueueUserWorkItem(delegate(object param)
                    {
                        try
                        {
                            lock (_lock)
                            {
                                // The check is repeated under _lock because Cleanup resets the
                                // device under the same lock. A work item that runs after a stop,
                                // or after the handle is zeroed, does nothing.
                                if (_recording && _waveIn != IntPtr.Zero) waveInAddBuffer(_waveIn, dwParam1, (uint)Marshal.SizeOf(typeof(WaveHeader)));
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("WaveInCallback failed: " + ex.Message);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Log("WaveInCallback failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns an empty array when nothing was started. Clearing _recording first stops the
        /// callback from appending or re-queuing, and waveInStop and waveInReset then hand back
        /// pending buffers before the PCM is copied out.
        /// </summary>
        public byte[] StopAndGetWav()
        {
            if (!_recording && _rawPcm == null) return new byte[0];

            try
            {
                _recording = false;
                if (_waveIn != IntPtr.Zero)
                {
                    waveInStop(_waveIn);
                    waveInReset(_waveIn);
                }

                byte[] pcm;
                lock (_lock)
                {
                    pcm = _rawPcm != null ? _rawPcm.ToArray() : new byte[0];
                }

                // Sample rate and channel count are read again from Settings with the same clamps
                // as in Start, and they fill the WAV header.
                int sampleRate = Math.Max(8000, Settings.SampleRate);
                int channels = Math.Max(1, Settings.Channels);
                LogPcmStats("raw", pcm, sampleRate, channels);
                pcm = PreprocessPcm16(pcm, sampleRate, channels);
                LogPcmStats("processed", pcm, sampleRate, channels);
                byte[] wav = BuildWav(pcm, sampleRate, channels, 16);
                // Cleanup closes the device and nulls _rawPcm, so a second call returns an empty
                // array through the first check.
                Cleanup();
                return wav;
            }
            catch (Exception ex)
            {
                Logger.Log("StopAndGetWav failed: " + ex);
                Cleanup();
                return new byte[0];
            }
        }

        /// <summary>
        /// Works on interleaved 16-bit samples in this order: optional silence trim, optional noise
        /// gate, then input gain with optional peak normalization and soft limiting, rebuilt as
        /// bytes. Input under 4 bytes, disabled preprocessing or any exception returns the input
        /// unchanged. A trailing odd byte is dropped from the result.
        /// </summary>
        private static byte[] PreprocessPcm16(byte[] pcm, int sampleRate, int channels)
        {
            if (pcm == null || pcm.Length < 4) return pcm ?? new byte[0];
            if (!Settings.AudioPreProcessingEnabled) return pcm;

            try
            {
                int sampleCount = pcm.Length / 2;
                short[] samples = new short[sampleCount];
                long absSum = 0;
                int peak = 0;

                for (int i = 0; i < sampleCount; i++)
                {
                    short s = BitConverter.ToInt16(pcm, i * 2);
                    samples[i] = s;
                    int abs = Math.Abs((int)s);
                    if (abs > peak) peak = abs;
                    absSum += abs;
                }

                double avgAbs = sampleCount > 0 ? (double)absSum / sampleCount : 0;

                if (Settings.TrimSilence && sampleCount > 0)
                {
                    // The threshold is a fraction of full scale clamped to 50..16000, so a setting
                    // of 0.01 gives 327. Padding is counted in samples across all channels: 200 ms
                    // at 16000 Hz stereo gives 16000*0.2*2 = 6400.
                    int threshold = (int)Math.Max(50, Math.Min(16000, Settings.TrimSilenceThreshold * 32767));
                    int pad = (int)(sampleRate * Math.Max(0, Settings.TrimSilencePaddingMilliseconds) / 1000.0 * Math.Max(1, channels));
                    int start = -1;
                    int end = -1;

                    // start and end become the first and last samples at or above the threshold.
                    // If no sample qualifies, both stay -1 and nothing is trimmed.
                    for (int i = 0; i < sampleCount; i++)
                    {
                        if (Math.Abs((int)samples[i]) >= threshold) { start = i; break; }
                    }
                    for (int i = sampleCount - 1; i >= 0; i--)
                    {
                        if (Math.Abs((int)samples[i]) >= threshold) { end = i; break; }
                    }

                    if (start >= 0 && end >= start)
                    {
                        start = Math.Max(0, start - pad);
                        end = Math.Min(sampleCount - 1, end + pad);
                        // Keep whole frames, so interleaved channels stay in order.
                        int frame = Math.Max(1, channels);
                        // With 2 channels, start 5 moves back to 4 and end 8 moves to 9, the last
                        // sample of its frame, capped at the final sample.
                        start -= start % frame;
                        end = Math.Min(sampleCount - 1, end - end % frame + frame - 1);
                        int newCount = end - start + 1;
                        short[] trimmed = new short[newCount];
                        Array.Copy(samples, start, trimmed, 0, newCount);
                        samples = trimmed;
                        sampleCount = samples.Length;
                    }
                }

                if (Settings.NoiseGateEnabled && sampleCount > 0)
                {
                    // Samples whose magnitude is below the gate, clamped to 0..16000, are set to
                    // zero. A zero threshold leaves every sample unchanged.
                    int gate = (int)Math.Max(0, Math.Min(16000, Settings.NoiseGateThreshold * 32767));
                    for (int i = 0; i < sampleCount; i++)
                    {
                        if (Math.Abs((int)samples[i]) < gate) samples[i] = 0;
                    }
                }

                // Peak and average are measured again after trimming and gating, so normalization
                // and the log use only the kept samples.
                peak = 0;
                absSum = 0;
                for (int i = 0; i < sampleCount; i++)
                {
                    int abs = Math.Abs((int)samples[i]);
                    if (abs > peak) peak = abs;
                    absSum += abs;
                }
                avgAbs = sampleCount > 0 ? (double)absSum / sampleCount : 0;

                // Input gain has a floor of 0.05. Normalization only boosts: a target of 0.9
                // (29490) with a peak of 8000 gives 3.69. That value is capped by MaxNormalizeGain
                // (taken as at least 1) and multiplied into the input gain.
                double gainApplied = Math.Max(0.05, Settings.InputGain);
                if (Settings.NormalizeAudio && peak > 0)
                {
                    double targetPeak = Math.Max(0.1, Math.Min(0.98, Settings.NormalizeTargetPeak)) * 32767.0;
                    double normalizeGain = targetPeak / peak;
                    normalizeGain = Math.Min(Math.Max(1.0, normalizeGain), Math.Max(1.0, Settings.MaxNormalizeGain));
                    gainApplied *= normalizeGain;
                }

                if (Settings.LogAudioStats)
                {
                    Logger.Log("Audio clarity stats: samples=" + sampleCount + " peak=" + peak + " avgAbs=" + avgAbs.ToString("0") + " gain=" + gainApplied.ToString("0.00"));
                }

                byte[] output = new byte[sampleCount * 2];
                for (int i = 0; i < sampleCount; i++)
                {
                    // Each sample is scaled to the -1..1 range with the total gain. The soft
                    // limiter maps v to v/(1+0.35|v|), so 1.0 becomes 0.74 and 2.0 becomes 1.18,
                    // which the hard clamp then holds at 1.0.
                    double v = samples[i] * gainApplied / 32767.0;
                    if (Settings.SoftLimitAudio)
                    {
                        // Gentle limiter for normalized/input-amplified speech; avoids dry sharp clipping artifacts.
                        v = v / (1.0 + Math.Abs(v) * 0.35);
                    }
                    if (v > 1.0) v = 1.0;
                    if (v < -1.0) v = -1.0;
                    short outSample = (short)Math.Round(v * 32767.0);
                    byte[] bytes = BitConverter.GetBytes(outSample);
                    output[i * 2] = bytes[0];
                    output[i * 2 + 1] = bytes[1];
                }

                return output;
            }
            catch (Exception ex)
            {
                Logger.Log("Audio preprocessing failed: " + ex.Message);
                return pcm;
            }
        }


        /// <summary>
        /// Runs only when LogAudioStats is set. It counts samples at or above 32000 as clipped and
        /// samples at or below the trim threshold as silent. Duration is the sample count divided
        /// by rate times channels, so 64000 samples at 16000 Hz mono is 4.00 s.
        /// </summary>
        private static void LogPcmStats(string label, byte[] pcm, int sampleRate, int channels)
        {
            if (!Settings.LogAudioStats) return;
            try
            {
                if (pcm == null || pcm.Length < 2)
                {
                    Logger.Log("Audio stats " + label + ": empty");
                    return;
                }
                int sampleCount = pcm.Length / 2;
                long sum = 0;
                int peak = 0;
                int clipped = 0;
                int silent = 0;
                int silenceThreshold = (int)Math.Max(50, Math.Min(16000, Settings.TrimSilenceThreshold * 32767));
                for (int i = 0; i < sampleCount; i++)
                {
                    short s = BitConverter.ToInt16(pcm, i * 2);
                    int abs = Math.Abs((int)s);
                    if (abs > peak) peak = abs;
                    if (abs >= 32000) clipped++;
                    if (abs <= silenceThreshold) silent++;
                    sum += (long)s * (long)s;
                }
                double rms = 0;
                if (sampleCount > 0) rms = Math.Sqrt((double)sum / sampleCount) / 32767.0;
                double peakNorm = peak / 32767.0;
                double clipPct = sampleCount > 0 ? (clipped * 100.0 / sampleCount) : 0;
                double silencePct = sampleCount > 0 ? (silent * 100.0 / sampleCount) : 0;
                double dur = sampleRate > 0 && channels > 0 ? (double)sampleCount / (sampleRate * channels) : 0;
                Logger.Log("Audio stats " + label + ": duration=" + dur.ToString("0.00") + "s peak=" + peakNorm.ToString("0.000") + " rms=" + rms.ToString("0.000") + " clipping=" + clipPct.ToString("0.0") + "% silence=" + silencePct.ToString("0.0") + "% bytes=" + pcm.Length);
            }
            catch (Exception ex)
            {
                Logger.Log("Audio stats failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes a 44-byte RIFF/WAVE header with a 16-byte PCM fmt chunk and one data chunk, in
        /// little-endian order as BinaryWriter writes. The RIFF size is 36 plus the data length,
        /// which is the file size minus 8, so 32000 data bytes give 32036.
        /// </summary>
        private static byte[] BuildWav(byte[] pcm, int sampleRate, int channels, int bitsPerSample)
        {
            if (pcm == null) pcm = new byte[0];
            ushort blockAlign = (ushort)(channels * bitsPerSample / 8);
            uint byteRate = (uint)(sampleRate * blockAlign);

            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                bw.Write(new char[] { 'R', 'I', 'F', 'F' });
                bw.Write((uint)(36 + pcm.Length));
                bw.Write(new char[] { 'W', 'A', 'V', 'E' });
                bw.Write(new char[] { 'f', 'm', 't', ' ' });
                bw.Write((uint)16);
                bw.Write((ushort)1);
                bw.Write((ushort)channels);
                bw.Write((uint)sampleRate);
                bw.Write(byteRate);
                bw.Write(blockAlign);
                bw.Write((ushort)bitsPerSample);
                bw.Write(new char[] { 'd', 'a', 't', 'a' });
                bw.Write((uint)pcm.Length);
                bw.Write(pcm);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Releases everything Start created and can run at any stage of a failed start. Each step
        /// checks for null or IntPtr.Zero, and any exception is swallowed.
        /// </summary>
        private void Cleanup()
        {
            try
            {
                // Queued buffers are returned first, so they can be unprepared and the device closed.
                lock (_lock)
                {
                    if (_waveIn != IntPtr.Zero) waveInReset(_waveIn);
                }

                // Headers are unprepared before waveInClose. Their unmanaged memory is freed only
                // after the device is closed and can no longer write into it.
                if (_waveIn != IntPtr.Zero && _buffers != null)
                {
                    foreach (BufferInfo b in _buffers)
                    {
                        try { waveInUnprepareHeader(_waveIn, b.HeaderPtr, (uint)Marshal.SizeOf(typeof(WaveHeader))); } catch { }
                    }
                }

                if (_waveIn != IntPtr.Zero)
                {
                    waveInClose(_waveIn);
                    _waveIn = IntPtr.Zero;
                }

                if (_buffers != null)
                {
                    foreach (BufferInfo b in _buffers)
                    {
                        if (b.HeaderPtr != IntPtr.Zero) Marshal.FreeHGlobal(b.HeaderPtr);
                        if (b.Data != IntPtr.Zero) Marshal.FreeHGlobal(b.Data);
                    }
                    _buffers.Clear();
                    _buffers = null;
                }

                if (_rawPcm != null)
                {
                    _rawPcm.Dispose();
                    _rawPcm = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Uses the same stop sequence as StopAndGetWav without building a WAV. A repeated call
        /// finds the handle zero and the buffer list null, and does nothing further.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _recording = false;
                if (_waveIn != IntPtr.Zero)
                {
                    waveInStop(_waveIn);
                    waveInReset(_waveIn);
                }
                Cleanup();
            }
            catch { }
        }

        /// <summary>
        /// Field order and sizes follow the native WAVEFORMATEX that waveInOpen reads. A cbSize of
        /// 0 means there are no extra format bytes.
        /// </summary>
        private struct WaveFormatEx
        {
            public ushort wFormatTag;
            public ushort nChannels;
            public uint nSamplesPerSec;
            public uint nAvgBytesPerSec;
            public ushort nBlockAlign;
            public ushort wBitsPerSample;
            public ushort cbSize;
        }

        private struct WaveHeader
        {
            public IntPtr lpData;
            public uint dwBufferLength;
            public uint dwBytesRecorded;
            public IntPtr dwUser;
            public uint dwFlags;
            public uint dwLoops;
            public IntPtr lpNext;
            public IntPtr reserved;
        }

        private delegate void WaveInProc(IntPtr hwi, int uMsg, IntPtr dwInstance, IntPtr dwParam1, IntPtr dwParam2);

        /// <summary>
        /// Header holds the managed initial values. Data and HeaderPtr are unmanaged blocks from
        /// AllocHGlobal, and Cleanup frees them.
        /// </summary>
        private sealed class BufferInfo
        {
            public IntPtr Data;
            public IntPtr HeaderPtr;
            public WaveHeader Header;
        }
    }
}
