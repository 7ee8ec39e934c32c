/*
 * Plays radio sound effects, preferring a configured WAV file and otherwise falling back to a
 * built-in game frontend sound, with everything gated by the RadioSoundsEnabled setting. The
 * key-down, key-up and fail sounds are one-shots routed through Play. The looping static is kept
 * in a shared field so that StopStaticLoop can end it, and starting a new loop stops the previous
 * one first. Relative file paths resolve under plugins\LSPDFR\AIDispatch.
 */
using System;
using System.IO;
using System.Media;
using Rage;
using Rage.Native;

namespace AIDispatch
{
    internal static class RadioSounds
    {
        /// <summary>
        /// Holds the current looping player, or null when no loop is running.
        /// </summary>
        private static SoundPlayer _staticLoop;

        public static void PlayKeyDown()
        {
            Play(Settings.RadioKeyDownSound, "RADIO_KEY_DOWN");
        }

        public static void PlayKeyUp()
        {
            Play(Settings.RadioKeyUpSound, "RADIO_KEY_UP");
        }

        public static void PlayFail()
        {
            Play(Settings.RadioFailSound, "RADIO_FAIL");
        }

        /// <summary>
        /// Unlike the one-shot sounds, a missing or unset loop file plays nothing at all, with no
        /// game-sound fallback.
        /// </summary>
        public static void PlayStaticLoop()
        {
            if (!Settings.RadioSoundsEnabled) return;

            try
            {
                string path = ResolvePath(Settings.RadioStaticLoopSound);

                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    // Stops and disposes any running loop before the field is replaced, so the old
                    // loop does not keep playing after its reference is lost.
                    StopStaticLoop();
                    _staticLoop = new SoundPlayer(path);
                    _staticLoop.PlayLooping();
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Radio static loop failed: " + ex.Message);
            }
        }

        public static void StopStaticLoop()
        {
            try
            {
                if (_staticLoop != null)
                {
                    _staticLoop.Stop();
                    _staticLoop.Dispose();
                    _staticLoop = null;
                }
            }
            catch
            {
                // Ignore.
            }
        }

        /// <summary>
        /// When the resolved file exists it plays asynchronously and the method returns. Otherwise,
        /// including when no path is configured, the game's NAV_UP_DOWN frontend sound plays
        /// instead.
        /// </summary>
        private static void Play(string configuredPath, string fallback)
        {
            if (!Settings.RadioSoundsEnabled) return;

            try
            {
                string path = ResolvePath(configuredPath);

                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    SoundPlayer player = new SoundPlayer(path);
                    player.Play();
                    return;
                }

                NativeFunction.Natives.PLAY_SOUND_FRONTEND(
                    -1,
                    "NAV_UP_DOWN",
                    "HUD_FRONTEND_DEFAULT_SOUNDSET",
                    true
                );
            }
            catch (Exception ex)
            {
                Logger.Log("RadioSounds failed: " + ex.Message);
            }
        }

        private static string ResolvePath(string path)
        {
            // A blank setting yields an empty path, which callers treat as no file.
            if (string.IsNullOrWhiteSpace(path)) return "";

            if (Path.IsPathRooted(path))
            {
                return path;
            }

            // Example: "radio\click.wav" becomes plugins\LSPDFR\AIDispatch\radio\click.wav, which
            // File.Exists checks relative to the process's current directory.
            return Path.Combine(
                "plugins",
                "LSPDFR",
                "AIDispatch",
                path
            );
        }
    }
}
