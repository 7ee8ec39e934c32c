/*
 * Decides whether a recorded WAV holds speech by measuring its 16-bit samples. Analyze pulls the
 * PCM out with StripWavHeader, computes normalized RMS, peak and the share of samples below a
 * silence limit, and flags silence using thresholds from Settings. LooksLikeNoSpeech always fills
 * the stats but reports silence only when detection is enabled.
 */
using System;

namespace AIDispatch
{
    internal sealed class AudioSpeechStats
    {
        public double Rms = 0.0;
        public double Peak = 0.0;
        public double SilencePercent = 0.0;
        public int Samples = 0;
        public bool LooksSilent = false;
    }

    internal static class AudioSpeechDetector
    {
        public static bool LooksLikeNoSpeech(byte[] wav, out AudioSpeechStats stats)
        {
            stats = Analyze(wav);
            if (!Settings.NoSpeechDetectionEnabled)
                return false;
            return stats.LooksSilent;
        }

        public static AudioSpeechStats Analyze(byte[] wav)
        {
            AudioSpeechStats output = new AudioSpeechStats();
            try
            {
                byte[] pcm = StripWavHeader(wav);
                // Fewer than two samples counts as silent.
                if (pcm == null || pcm.Length < 4)
                {
                    output.LooksSilent = true;
                    return output;
                }

                int sampleCount = pcm.Length / 2;
                double sumSquares = 0.0;
                double peak = 0.0;
                int silent = 0;
                // The limit is SilenceRmsThreshold of full scale with a floor of 0.0005, so a
                // threshold of 0.01 gives 327.67.
                double silenceLimit = Math.Max(0.0005, Settings.SilenceRmsThreshold) * 32767.0;

                for (int i = 0; i < sampleCount; i++)
                {
                    short s = BitConverter.ToInt16(pcm, i * 2);
                    double abs = Math.Abs((int)s);
                    if (abs > peak) peak = abs;
                    sumSquares += (double)s * (double)s;
                    if (abs < silenceLimit) silent++;
                }

                output.Samples = sampleCount;
                output.Peak = peak / 32767.0;
                output.Rms = sampleCount > 0 ? Math.Sqrt(sumSquares / sampleCount) / 32767.0 : 0.0;
                output.SilencePercent = sampleCount > 0 ? (silent * 100.0 / sampleCount) : 100.0;
                // The audio is silent when both RMS and peak fall under their thresholds, or when
                // enough samples are near zero.
                output.LooksSilent = (output.Rms < Settings.SilenceRmsThreshold && output.Peak < Settings.SilencePeakThreshold) || output.SilencePercent >= Settings.SilencePercentThreshold;
                return output;
            }
            catch (Exception ex)
            {
                // A failure reports not silent, so the audio is treated as containing speech.
                Logger.Log("AudioSpeechDetector failed: " + ex.Message);
                output.LooksSilent = false;
                return output;
            }
        }

        internal static byte[] StripWavHeader(byte[] wav)
        {
            // A WAV of 44 bytes or fewer leaves no room for samples after a standard header.
            if (wav == null || wav.Length <= 44) return new byte[0];

            // Handle normal 44-byte headers and fall back to searching for the data chunk.
            try
            {
                // Scans from byte 12, past the RIFF and WAVE identifiers, for a data chunk id and
                // its 4-byte length. A non-positive length, or one running past the array, ends
                // the scan and falls back to skipping 44 bytes.
                for (int i = 12; i < wav.Length - 8; i++)
                {
                    if (wav[i] == 'd' && wav[i + 1] == 'a' && wav[i + 2] == 't' && wav[i + 3] == 'a')
                    {
                        int len = BitConverter.ToInt32(wav, i + 4);
                        int start = i + 8;
                        if (len <= 0 || start + len > wav.Length) break;
                        byte[] pcm = new byte[len];
                        Buffer.BlockCopy(wav, start, pcm, 0, len);
                        return pcm;
                    }
                }
            }
            catch { }

            byte[] fallback = new byte[wav.Length - 44];
            Buffer.BlockCopy(wav, 44, fallback, 0, fallback.Length);
            return fallback;
        }
    }
}
