/*
 * Plays a radio-talk animation on the local player, and can add a talking facial clip and a radio
 * prop attached to a bone. Start turns the configured mode into a canonical key with
 * NormalizeMode, picks a clip, loads it with a bounded wait, plays it and records the result in
 * static fields. Stop uses those fields to end the clip, delete the prop and clear the facial
 * animation, then resets them. Start calls Stop first, so only one clip and one prop exist at a
 * time. Loading waits use GameFiber.Sleep, so Start blocks the calling fiber for up to about 1.7
 * seconds plus the configured start delay.
 */
using System;
using Rage;
using Rage.Native;

namespace AIDispatch
{
    internal static class RadioAnimation
    {
        /// <summary>
        /// Together with _mode, this lets a repeated Start for the mode already playing return
        /// early. It is set only after playback begins and is cleared only in Stop's finally block.
        /// </summary>
        private static bool _playing = false;
        private static string _mode = "";
        /// <summary>
        /// These hold the clip Stop must end. PickAnimation fills them through out parameters
        /// before playback. If Start returns after that point, for example because the talk key was
        /// released, they stay set and the next Stop still stops that clip.
        /// </summary>
        private static string _dict = "";
        private static string _anim = "";

        /// <summary>
        /// This is the handle of the spawned prop, and 0 means no prop exists. DeleteRadioProp
        /// always sets it back to 0.
        /// </summary>
        private static int _propHandle = 0;

        public static void Start()
        {
            if (!Settings.RadioAnimationEnabled)
                return;

            string mode = NormalizeMode(Settings.RadioAnimationMode);

            if (mode == "none")
                return;

            try
            {
                // A repeat call for the same mode keeps the running clip instead of restarting it.
                if (_playing && _mode == mode)
                    return;

                // Switching modes, for example from shouldermic to radioinhand, first removes the
                // old clip and prop.
                Stop();

                Rage.Ped player = Rage.Game.LocalPlayer.Character;
                if (!IsPedUsable(player))
                    return;

                // Both settings test the same vehicle condition, so turning on either one blocks
                // the animation inside a vehicle.
                if (Settings.RadioAnimationDisableInVehicle && IsInVehicle(player))
                    return;

                if (Settings.RadioAnimationOnlyOnFoot && IsInVehicle(player))
                    return;

                PickAnimation(mode, out _dict, out _anim);

                if (string.IsNullOrWhiteSpace(_dict) || string.IsNullOrWhiteSpace(_anim))
                    return;

                // This waits at most 800 ms for the dictionary and plays the clip even if loading
                // has not finished.
                RequestAnimDict(_dict, 800);

                // After the delay the talk key must still be down, so a short tap plays nothing
                // and _playing stays false.
                if (Settings.RadioAnimationStartDelayMilliseconds > 0)
                {
                    GameFiber.Sleep(Settings.RadioAnimationStartDelayMilliseconds);

                    if (!NativeKey.IsDown(Settings.DispatchTalkKey))
                        return;
                }

                NativeFunction.Natives.TASK_PLAY_ANIM(
                    player,
                    _dict,
                    _anim,
                    4.0f,
                    -4.0f,
                    -1,
                    49,
                    0.0f,
                    false,
                    false,
                    false);

                // Only the radioinhand mode spawns a prop.
                if (mode == "radioinhand")
                {
                    TryAttachRadioProp(player);
                }

                // The facial talking clip runs in every mode that reaches playback, whether or not
                // the prop attached.
                StartMouthAnimation(player);

                // State is recorded only after playback succeeds. An exception earlier leaves
                // _playing false, so the next Start tries again.
                _mode = mode;
                _playing = true;

                Logger.Log("Radio animation started: mode=" + mode + " dict=" + _dict + " anim=" + _anim + " prop=" + _propHandle);
            }
            catch (Exception ex)
            {
                Logger.Log("RadioAnimation.Start failed: " + ex.Message);
            }
        }

        public static void Stop()
        {
            try
            {
                // The prop is removed first, even when the player ped is missing or dead.
                DeleteRadioProp();

                Rage.Ped player = Rage.Game.LocalPlayer.Character;

                // If the ped is gone or dead, no animation natives are called and only the fields
                // are reset.
                if (IsPedUsable(player))
                {
                    if (!string.IsNullOrWhiteSpace(_dict) && !string.IsNullOrWhiteSpace(_anim))
                    {
                        try
                        {
                            NativeFunction.Natives.STOP_ANIM_TASK(player, _dict, _anim, 2.0f);
                        }
                        catch
                        {
                        }
                    }

                    StopMouthAnimation(player);

                    try
                    {
                        // This runs after the named clip is stopped and clears any secondary task
                        // still left on the player.
                        NativeFunction.Natives.CLEAR_PED_SECONDARY_TASK(player);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("RadioAnimation.Stop failed: " + ex.Message);
            }
            finally
            {
                // The finally block resets state even when teardown throws, so a later Start never
                // thinks a clip is still playing.
                _playing = false;
                _mode = "";
                _dict = "";
                _anim = "";
            }
        }

        /// <summary>
        /// Modes cycle ShoulderMic, HandToEar, RadioInHand, None, then back to ShoulderMic. Empty
        /// or unknown input normalizes to shouldermic, so it returns HandToEar.
        /// </summary>
        public static string NextMode(string current)
        {
            string normalized = NormalizeMode(current);

            if (normalized == "shouldermic")
                return "HandToEar";

            if (normalized == "handtoear")
                return "RadioInHand";

            if (normalized == "radioinhand")
                return "None";

            return "ShoulderMic";
        }

        /// <summary>
        /// This walks the same cycle in reverse. For example, "Hand-To-Ear" normalizes to
        /// handtoear, matches no branch and returns ShoulderMic.
        /// </summary>
        public static string PreviousMode(string current)
        {
            string normalized = NormalizeMode(current);

            if (normalized == "shouldermic")
                return "None";

            if (normalized == "none")
                return "RadioInHand";

            if (normalized == "radioinhand")
                return "HandToEar";

            return "ShoulderMic";
        }

        /// <summary>
        /// Any unrecognized text normalizes to shouldermic and is labelled "Shoulder Mic".
        /// </summary>
        public static string DisplayMode(string current)
        {
            string normalized = NormalizeMode(current);

            if (normalized == "handtoear")
                return "Hand-To-Ear";

            if (normalized == "radioinhand")
                return "Radio In-Hand Prop";

            if (normalized == "none")
                return "No Animation";

            return "Shoulder Mic";
        }

        /// <summary>
        /// This maps free-form text to one of four lowercase keys. Null, blank or unknown text
        /// falls back to shouldermic. For example, " Radio_In-Hand " becomes "radioinhand".
        /// </summary>
        private static string NormalizeMode(string mode)
        {
            if (string.IsNullOrWhiteSpace(mode))
                return "shouldermic";

            string lowered = mode.Trim().ToLowerInvariant();
            // Removing dashes, underscores and spaces lets "Hand-To-Ear", "hand_to_ear" and "hand
            // to ear" all match handtoear.
            lowered = lowered.Replace("-", "").Replace("_", "").Replace(" ", "");

            if (
                lowered == "handear" ||
                lowered == "handtoear" ||
                lowered == "ear")
            {
                return "handtoear";
            }

            if (
                lowered == "radio" ||
                lowered == "radioinhand" ||
                lowered == "inhand" ||
                lowered == "radioinhandprop")
            {
                return "radioinhand";
            }

            if (
                lowered == "none" ||
                lowered == "off" ||
                lowered == "noanimation" ||
                lowered == "disabled")
            {
                return "none";
            }

            return "shouldermic";
        }

        private static void PickAnimation(string mode, out string dict, out string anim)
        {
            // These defaults cover any key without a branch, such as none, which Start never
            // passes here.
            dict = "random@arrests";
            anim = "generic_radio_chatter";

            if (mode == "handtoear")
            {
                dict = "cellphone@";
                anim = "cellphone_call_listen_base";
                return;
            }

            if (mode == "radioinhand")
            {
                // The configured dictionary and clip are used only when they are not blank.
                // Otherwise the built-in cellphone clip is used.
                dict = string.IsNullOrWhiteSpace(Settings.RadioInHandAnimDict) ? "cellphone@" : Settings.RadioInHandAnimDict;
                anim = string.IsNullOrWhiteSpace(Settings.RadioInHandAnimName) ? "cellphone_text_read_base" : Settings.RadioInHandAnimName;
                return;
            }

            if (mode == "shouldermic")
            {
                dict = "random@arrests";
                anim = "generic_radio_chatter";
                return;
            }
        }

        private static void StartMouthAnimation(Rage.Ped ped)
        {
            try
            {
                if (!Settings.RadioMouthAnimationEnabled)
                    return;

                if (ped == null || !ped.Exists())
                    return;

                // Blank settings fall back to the built-in facial dictionary and clip.
                string dict = string.IsNullOrWhiteSpace(Settings.RadioMouthAnimDict) ? "mp_facial" : Settings.RadioMouthAnimDict;
                string anim = string.IsNullOrWhiteSpace(Settings.RadioMouthAnimName) ? "mic_chatter" : Settings.RadioMouthAnimName;

                try
                {
                    // A failed or timed-out load is ignored, and the facial clip is attempted
                    // anyway.
                    RequestAnimDict(dict, 800);
                }
                catch
                {
                }

                try
                {
                    NativeFunction.Natives.PLAY_FACIAL_ANIM(ped, anim, dict);
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                Logger.Log("RadioAnimation.StartMouthAnimation failed: " + ex.Message);
            }
        }

        private static void StopMouthAnimation(Rage.Ped ped)
        {
            try
            {
                if (!Settings.RadioMouthAnimationEnabled)
                    return;

                if (ped == null || !ped.Exists())
                    return;

                try
                {
                    // A neutral facial clip replaces the talking one instead of stopping it.
                    NativeFunction.Natives.PLAY_FACIAL_ANIM(ped, "mood_normal_1", "facials@gen_male@variations@normal");
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        private static void TryAttachRadioProp(Rage.Ped ped)
        {
            try
            {
                // Any earlier prop is removed first, so _propHandle never loses track of a live
                // object.
                DeleteRadioProp();

                if (ped == null || !ped.Exists())
                    return;

                string propModel = Settings.RadioAnimationPropModel;

                if (string.IsNullOrWhiteSpace(propModel))
                    return;

                // A hash of 0 is treated as an unusable model name.
                int modelHash = NativeFunction.Natives.GET_HASH_KEY<int>(propModel);

                if (modelHash == 0)
                {
                    Logger.Log("Radio prop model hash failed: " + propModel);
                    return;
                }

                NativeFunction.Natives.REQUEST_MODEL(modelHash);

                // This polls every 10 ms for up to 900 ms. If the model never reports loaded,
                // object creation is still attempted.
                DateTime loadDeadline = DateTime.UtcNow.AddMilliseconds(900);

                while (DateTime.UtcNow < loadDeadline)
                {
                    bool loaded = false;

                    try
                    {
                        loaded = NativeFunction.Natives.HAS_MODEL_LOADED<bool>(modelHash);
                    }
                    catch
                    {
                        // A throwing check counts as loaded, so the wait ends at once instead of
                        // spinning until the deadline.
                        loaded = true;
                    }

                    if (loaded)
                        break;

                    GameFiber.Sleep(10);
                }

                Vector3 pos = ped.Position;

                // The object is created 0.2 units above the ped's position and then attached, so
                // the spawn point only needs to be near the ped.
                _propHandle = NativeFunction.Natives.CREATE_OBJECT<int>(
                    modelHash,
                    pos.X,
                    pos.Y,
                    pos.Z + 0.2f,
                    true,
                    true,
                    false);

                if (_propHandle == 0)
                {
                    Logger.Log("Radio prop create failed: " + propModel);
                    return;
                }

                // The bone id comes from settings, and the offset and rotation below are relative
                // to that bone.
                int boneIndex = NativeFunction.Natives.GET_PED_BONE_INDEX<int>(ped, Settings.RadioAnimationPropBone);

                NativeFunction.Natives.ATTACH_ENTITY_TO_ENTITY(
                    _propHandle,
                    ped,
                    boneIndex,
                    Settings.RadioPropOffsetX,
                    Settings.RadioPropOffsetY,
                    Settings.RadioPropOffsetZ,
                    Settings.RadioPropRotX,
                    Settings.RadioPropRotY,
                    Settings.RadioPropRotZ,
                    false,
                    false,
                    false,
                    false,
                    2,
                    true);

                try
                {
                    // Releasing the model after the object exists does not remove the attached
                    // prop.
                    NativeFunction.Natives.SET_MODEL_AS_NO_LONGER_NEEDED(modelHash);
                }
                catch
                {
                }

                Logger.Log("Radio prop attached: model=" + propModel + " handle=" + _propHandle + " bone=" + Settings.RadioAnimationPropBone);
            }
            catch (Exception ex)
            {
                Logger.Log("RadioAnimation.TryAttachRadioProp failed: " + ex.Message);
                // If any step throws after creation, the half-set-up object is deleted.
                DeleteRadioProp();
            }
        }

        private static void DeleteRadioProp()
        {
            if (_propHandle == 0)
                return;

            try
            {
                // DELETE_ENTITY takes the handle by ref, so a local copy is passed. The field is
                // cleared in the finally block instead.
                int handle = _propHandle;

                try
                {
                    NativeFunction.Natives.DETACH_ENTITY(handle, true, true);
                }
                catch
                {
                }

                try
                {
                    // The prop is detached and marked before DELETE_ENTITY. DELETE_OBJECT is tried
                    // only if DELETE_ENTITY throws.
                    NativeFunction.Natives.SET_ENTITY_AS_MISSION_ENTITY(handle, true, true);
                }
                catch
                {
                }

                try
                {
                    NativeFunction.Natives.DELETE_ENTITY(ref handle);
                }
                catch
                {
                    try
                    {
                        NativeFunction.Natives.DELETE_OBJECT(ref handle);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("RadioAnimation.DeleteRadioProp failed: " + ex.Message);
            }
            finally
            {
                _propHandle = 0;
            }
        }

        /// <summary>
        /// This returns silently on load, timeout or error, so callers cannot tell whether the
        /// dictionary actually loaded.
        /// </summary>
        private static void RequestAnimDict(string dict, int timeoutMs)
        {
            try
            {
                NativeFunction.Natives.REQUEST_ANIM_DICT(dict);

                DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);

                while (DateTime.UtcNow < deadline)
                {
                    bool loaded = false;

                    try
                    {
                        loaded = NativeFunction.Natives.HAS_ANIM_DICT_LOADED<bool>(dict);
                    }
                    catch
                    {
                        // As with the model wait, an exception from the check ends the loop.
                        loaded = true;
                    }

                    if (loaded)
                        return;

                    GameFiber.Sleep(10);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Any exception is reported as not in a vehicle, so the vehicle settings do not block the
        /// animation then.
        /// </summary>
        private static bool IsInVehicle(Rage.Ped ped)
        {
            try
            {
                if (ped == null || !ped.Exists())
                    return false;

                Rage.Vehicle vehicle = ped.CurrentVehicle;
                return vehicle != null && vehicle.Exists();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A ped that throws on any check is treated as unusable.
        /// </summary>
        private static bool IsPedUsable(Rage.Ped ped)
        {
            try
            {
                if (ped == null)
                    return false;

                if (!ped.Exists())
                    return false;

                if (ped.IsDead)
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
