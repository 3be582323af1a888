/*
 * Draws the exertion HUD and logs a full diagnostic line for the plugin's movement, exertion and
 * recovery state, and holds the Harmony hook bodies and small helper types. LateUpdate hides the
 * game's own stamina bar while a recovery state is active. DrawRecoveryStatus then draws a red
 * progress bar in that bar's screen rectangle, which it reads from the Hud by reflection. The
 * static patch methods each fetch the plugin singleton and pass the game's arguments and private
 * fields to it. RecoveryMovementPolicy turns the recovery flags into a sprint, jog or walk limit
 * and a speed cap. SurvivalMovementExertionBridge lets other code supply bounded multipliers.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace SurvivalMovementExertion
{
    public sealed partial class SurvivalMovementExertionPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Stages of the push and adrenaline sequence. Normal is the first member, so a
        /// default-initialised value is Normal. The recovery bar treats RecoveryTwo as the
        /// walk-only phase and RecoveryOne as the jog-cap-plus-breathing-taper phase.
        /// </summary>
        private enum PushState
        {
            Normal,
            Pushing,
            Adrenaline,
            RecoveryOne,
            RecoveryTwo
        }

        /// <summary>
        /// Last field-of-view value pushed to the camera. It starts at 60 and is only read back
        /// here for the diagnostic log.
        /// </summary>
        private float lastAppliedFov = 60f;

        private string baselineExhaustionBreathingStatus = "idle";
        private float lastRunDrainMultiplier = 1f;
        private float factorRefreshTimer = 999f;
        /// <summary>
        /// A negative value means no stamina sample has been taken yet. The diagnostic reports the
        /// stamina refund as active only when a push or adrenaline state is running and this is
        /// zero or more.
        /// </summary>
        private float lastObservedStaminaForAdrenalineRefund = -1f;
        /// <summary>
        /// Timestamps of recent E taps. The diagnostic compares its count with the tap count
        /// required per second.
        /// </summary>
        private readonly Queue<float> tapTimes = new Queue<float>();
        /// <summary>
        /// A negative value means no fast-tap streak is running. The diagnostic then reports zero
        /// continuous seconds.
        /// </summary>
        private float fastTapStartedAt = -1f;
        private float lastFastTapSatisfiedTime = -1f;
        private float adrenalineFovOverride = -1f;
        private float adrenalineCombatLostAt = -1f;
        /// <summary>
        /// float.MaxValue stands for no enemy seen. The diagnostic prints it as "none" rather than
        /// as a distance.
        /// </summary>
        private float adrenalineLastEnemyDistance = float.MaxValue;
        private float audioListenerVolumeBeforeAdrenalineMute = 1f;
        /// <summary>
        /// The terrain, weather and injury multipliers all start at 1, the neutral value for a
        /// product. The log prints them under the terrain, weather and injury groups.
        /// </summary>
        private float terrainSpeedMultiplier = 1f;
        private float terrainDrainMultiplier = 1f;
        private float terrainExertionMultiplier = 1f;
        private float weatherSpeedMultiplier = 1f;
        private float weatherDrainMultiplier = 1f;
        private float weatherExertionMultiplier = 1f;
        private float weatherRecoveryMultiplier = 1f;
        private float injurySpeedMultiplier = 1f;
        private float injuryExertionMultiplier = 1f;
        /// <summary>
        /// Start at float.MaxValue until a camera position has been observed.
        /// </summary>
        private float latestCameraDistance = float.MaxValue;
        private float latestCameraMinimumDistance = float.MaxValue;
        private float visualTransitionToTier = -1f;
        /// <summary>
        /// The heartbeat and blood-pulse status strings and asset paths are only echoed in the
        /// diagnostic line.
        /// </summary>
        private string heartbeatStatus = "not loaded";
        private string heartbeatAssetPath = string.Empty;
        private readonly MovementAudioSequencer movementAudioSequence = new MovementAudioSequencer();
        private string lastMovementAudioSelection = string.Empty;
        private string depthOfFieldStatus = "not resolved";
        private string motionBlurStatus = "not resolved";
        private string flowColorStatus = "not resolved";
        private string bloodPulseStatus = "not loaded";
        private string bloodPulseAssetPath = string.Empty;
        /// <summary>
        /// Starts far in the past, so the first heartbeat is not measured against a real earlier
        /// beat.
        /// </summary>
        private float lastHeartbeatBeatTime = -999f;
        private float lastHeartbeatBeatVolume = 1f;
        /// <summary>
        /// Draws a single-line debug readout in the top-left corner when the showDiagnosticHud
        /// setting is on. The GUIStyle is created on the first call and cached in diagnosticStyle,
        /// so later frames reuse it instead of allocating one each time.
        /// </summary>
        private void DrawDiagnosticHud(Player player)
        {
            if (!showDiagnosticHud.Value)
            {
                return;
            }

            if (diagnosticStyle == null)
            {
                diagnosticStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 15
                };
                diagnosticStyle.normal.textColor = Color.white;
            }

            // The fixed 840 by 44 pixel rect at (12, 12) holds the exertion percentage, sprint
            // build, fatigue flag, slope, weather flags and the last run-drain multiplier.
            GUI.Label(
                new Rect(12f, 12f, 840f, 44f),
                "EXERTION " + exertion.ToString("0") +
                "%  |  Sprint build " + sprintBuild.ToString("0.00") +
                "  |  Fatigue " + fatigueRecoveryActive.ToString() +
                "  |  Slope " + cachedSlopeAngle.ToString("0") + "°" +
                "  |  Wet " + cachedWet.ToString() + " Cold " + cachedCold.ToString() + " Freezing " + cachedFreezing.ToString() +
                "  |  Run drain x" + lastRunDrainMultiplier.ToString("0.00"),
                diagnosticStyle);
        }

        /// <summary>
        /// Fills a bar in place of the hidden native stamina bar and shows how far the current
        /// recovery has progressed. The branches are checked in priority order: RecoveryTwo, then
        /// RecoveryOne, then baseline fatigue recovery. Nothing is drawn when none applies, or when
        /// the native bar's rectangle cannot be found.
        /// </summary>
        private void DrawRecoveryStatus(Player player)
        {
            if (!IsRecoveryBarActive(player))
            {
                return;
            }

            float progress;
            float remaining;
            if (pushState == PushState.RecoveryTwo)
            {
                // Mathf.Max(1, ...) keeps the division defined when the setting is zero. Example:
                // 20 s configured and 5 s remaining gives progress 1 - 0.25 = 0.75.
                float total = Mathf.Max(1f, recoveryTwoWalkOnlySeconds.Value);
                progress = 1f - Mathf.Clamp01(pushStateRemaining / total);
                remaining = pushStateRemaining;
            }
            else if (pushState == PushState.RecoveryOne)
            {
                // The RecoveryOne span is the jog cap plus the breathing taper. Example: 10 s + 5
                // s = 15 s with 6 s remaining gives progress 0.6.
                float total = Mathf.Max(1f, recoveryOneJogCapSeconds.Value + recoveryOneBreathingTaperSeconds.Value);
                remaining = Mathf.Max(0f, pushStateRemaining);
                progress = 1f - Mathf.Clamp01(remaining / total);
            }
            else if (fatigueRecoveryActive)
            {
                // Fatigue recovery has no countdown of its own. Remaining time is estimated from
                // the breathing progress and the jog duration when the player is moving and not
                // walking, or the rest duration otherwise. Example: progress 0.4 with a 30 s
                // duration gives (1 - 0.4) * 30 = 18 s.
                progress = baselineExhaustionBreathingProgress;
                float total = player.GetMoveDir().sqrMagnitude > 0.000001f && !player.IsWalking()
                    ? exhaustionBreathJogRecoverySeconds.Value
                    : exhaustionBreathRestRecoverySeconds.Value;
                remaining = Mathf.Max(0f, (1f - progress) * Mathf.Max(1f, total));
            }
            else
            {
                return;
            }

            Rect nativeRect;
            if (!TryGetNativeStaminaBarRect(out nativeRect))
            {
                return;
            }

            // The bar is half the native bar's height and centred vertically in it. Example: a 20
            // px bar yields a 10 px strip offset 5 px down.
            float height = nativeRect.height * 0.5f;
            Rect rect = new Rect(nativeRect.x, nativeRect.y + (nativeRect.height - height) * 0.5f, nativeRect.width, height);
            // A dark red background is drawn over the full width, and a brighter red fill is drawn
            // over the clamped progress fraction.
            GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, new Color(0.2f, 0.015f, 0.015f, 0.92f), 0f, 0f);
            Rect fill = new Rect(rect.x, rect.y, rect.width * Mathf.Clamp01(progress), rect.height);
            GUI.DrawTexture(fill, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, new Color(0.82f, 0.06f, 0.04f, 0.96f), 0f, 0f);
            // A fresh label style is built on each call. It is white 14-point text used for both
            // the caption and the seconds.
            GUIStyle label = new GUIStyle(GUI.skin.label);
            label.fontSize = 14;
            label.normal.textColor = Color.white;
            GUI.Label(new Rect(rect.x, rect.y - 20f, rect.width, 18f), "RECOVERING", label);
            if (showRecoverySeconds.Value)
            {
                // Remaining seconds are rounded to whole numbers and placed just right of the bar.
                GUI.Label(new Rect(rect.xMax + 6f, rect.y - 1f, 80f, rect.height + 4f), remaining.ToString("0") + "s", label);
            }
        }

        /// <summary>
        /// Returns false for a missing player or full stamina, even when a recovery state is still
        /// set. This means reaching full stamina ends both the custom bar and the hiding of the
        /// native one.
        /// </summary>
        private bool IsRecoveryBarActive(Player player)
        {
            if (player == null || player.GetStaminaPercentage() >= 1f)
            {
                return false;
            }

            return pushState == PushState.RecoveryTwo || pushState == PushState.RecoveryOne || fatigueRecoveryActive;
        }

        /// <summary>
        /// Runs every frame. It hides the native bar only when the mod is enabled, the player is
        /// eligible and a recovery bar is active. In every other case it asks for visibility, which
        /// restores the bar only if this plugin hid it.
        /// </summary>
        private void LateUpdate()
        {
            Player player = Player.m_localPlayer;
            bool hideNativeBar = modEnabled.Value && IsMovementEligible(player) && IsRecoveryBarActive(player);
            ApplyNativeStaminaBarVisibility(!hideNativeBar);
        }

        /// <summary>
        /// Shows or hides the Hud's m_staminaBar2Root by toggling its GameObject.
        /// nativeStaminaBarHiddenByUs is set only when this code deactivates an active bar, so a
        /// bar deactivated by the game is never re-enabled here. The reflection handles are
        /// resolved when hudInstanceField is still null, so the lookup repeats until m_instance is
        /// found.
        /// </summary>
        private void ApplyNativeStaminaBarVisibility(bool visible)
        {
            try
            {
                if (hudInstanceField == null)
                {
                    hudInstanceField = typeof(Hud).GetField("m_instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    hudStaminaBarRootField = typeof(Hud).GetField("m_staminaBar2Root", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    hudIsVisibleMethod = typeof(Hud).GetMethod("IsVisible", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                }

                // m_instance is read as a static field, hence the null target. A missing Hud or
                // root field simply skips the frame.
                Hud hud = hudInstanceField == null ? null : hudInstanceField.GetValue(null) as Hud;
                RectTransform root = hud == null || hudStaminaBarRootField == null ? null : hudStaminaBarRootField.GetValue(hud) as RectTransform;
                if (root == null)
                {
                    return;
                }

                if (!visible)
                {
                    // The activeSelf check keeps the flag false when the bar was already inactive.
                    // The restore branch below will therefore not turn on a bar the game hid.
                    if (root.gameObject.activeSelf)
                    {
                        nativeStaminaBarHiddenByUs = true;
                        root.gameObject.SetActive(false);
                    }
                }
                else if (nativeStaminaBarHiddenByUs)
                {
                    nativeStaminaBarHiddenByUs = false;
                    root.gameObject.SetActive(true);
                }
            }
            catch
            {
                // The vanilla bar is purely presentational; never let a HUD lifecycle change affect gameplay.
            }
        }

        /// <summary>
        /// Finds the native stamina bar's rectangle in IMGUI coordinates for DrawRecoveryStatus. It
        /// returns false when the Hud, the field or the root is missing, when Hud.IsVisible reports
        /// false, or when any reflection call throws.
        /// </summary>
        private bool TryGetNativeStaminaBarRect(out Rect screenRect)
        {
            screenRect = new Rect();
            try
            {
                if (hudInstanceField == null)
                {
                    hudInstanceField = typeof(Hud).GetField("m_instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    hudStaminaBarRootField = typeof(Hud).GetField("m_staminaBar2Root", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    hudIsVisibleMethod = typeof(Hud).GetMethod("IsVisible", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                }

                Hud hud = hudInstanceField == null ? null : hudInstanceField.GetValue(null) as Hud;
                if (hud == null || hudStaminaBarRootField == null)
                {
                    return false;
                }

                // IsVisible is consulted only if it exists and returns bool. A hidden HUD
                // therefore suppresses the recovery bar as well.
                if (hudIsVisibleMethod != null &&
                    hudIsVisibleMethod.ReturnType == typeof(bool) &&
                    !(bool)hudIsVisibleMethod.Invoke(hud, null))
                {
                    return false;
                }

                RectTransform root = hudStaminaBarRootField.GetValue(hud) as RectTransform;
                if (root == null)
                {
                    return false;
                }

                Vector3[] corners = new Vector3[4];
                root.GetWorldCorners(corners);
                // Taking the min and max over all four corners gives an axis-aligned box even if
                // the transform is rotated or flipped.
                float left = Mathf.Min(corners[0].x, corners[1].x, corners[2].x, corners[3].x);
                float right = Mathf.Max(corners[0].x, corners[1].x, corners[2].x, corners[3].x);
                float top = Mathf.Max(corners[0].y, corners[1].y, corners[2].y, corners[3].y);
                float bottom = Mathf.Min(corners[0].y, corners[1].y, corners[2].y, corners[3].y);
                // Corner y grows upward, while GUI y grows downward from the top of the screen, so
                // y is flipped against Screen.height. Example: on a 1080 px screen with top 100
                // and bottom 80, the rect starts at y 980 with height 20. Width and height are
                // kept at least 1.
                screenRect = new Rect(left, Screen.height - top, Mathf.Max(1f, right - left), Mathf.Max(1f, top - bottom));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes one Info log line with the plugin's full live state, then runs the audio audit.
        /// With no local player it logs a single notice and stops.
        /// </summary>
        private void WriteDiagnostic()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Logger.LogInfo("Realistic Running: no local player is available yet.");
                return;
            }

            float velocity = player.GetVelocity().magnitude;
            float directionalMultiplier = GetDirectionalSpeedMultiplier(player);
            float worldMultiplier = GetWorldMovementMultiplier(player);
            float jogMultiplier = GetJogSpeedMultiplier(player);
            float runMultiplier = GetRunSpeedMultiplier(player);
            string rrFactorState;
            try
            {
                // The character's base speeds are read and GetJogSpeedFactor/GetRunSpeedFactor are
                // invoked by reflection. The computed jog speed and run ceiling are base speed
                // times factor. Any reflection failure is reduced to the exception's type name so
                // the rest of the line is still logged.
                float baseSpeed = (float)AccessTools.Field(typeof(Character), "m_speed").GetValue(player);
                float baseRun = (float)AccessTools.Field(typeof(Character), "m_runSpeed").GetValue(player);
                float baseWalk = (float)AccessTools.Field(typeof(Character), "m_walkSpeed").GetValue(player);
                float jogFactor = (float)AccessTools.Method(typeof(Player), "GetJogSpeedFactor", Type.EmptyTypes).Invoke(player, null);
                float runFactor = (float)AccessTools.Method(typeof(Player), "GetRunSpeedFactor", Type.EmptyTypes).Invoke(player, null);
                rrFactorState =
                    "nativeJogFactor=" + jogFactor.ToString("0.000") +
                    ", nativeRunFactor=" + runFactor.ToString("0.000") +
                    ", jogSpeed=" + (baseSpeed * jogFactor).ToString("0.00") +
                    ", runSpeedCeiling=" + (baseRun * runFactor).ToString("0.00") +
                    ", nativeWalkSpeed=" + baseWalk.ToString("0.00");
            }
            catch (Exception exception)
            {
                rrFactorState = "unavailable: " + exception.GetType().Name;
            }

            // The required tap count is the configured rate per second rounded up, never below 1.
            // Example: 4.5 gives 5, and 0 is first raised to 0.1, which gives 1.
            int requiredTapCount = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(0.1f, pushTapRatePerSecond.Value)));
            int observedTapCount = tapTimes.Count;
            bool fastTapThresholdMet = observedTapCount >= requiredTapCount;
            // The length of the current fast-tap streak, measured from fastTapStartedAt to now.
            float fastTapContinuousSeconds = fastTapStartedAt < 0f ? 0f : Mathf.Max(0f, Time.time - fastTapStartedAt);

            // The visual tier values multiply the smoothed and target visual intensity by 3, so
            // they appear on a 0–3 scale. Null or unloaded audio layers are summarised through
            // GetLoopingAudioStatus.
            Logger.LogInfo(
                "Realistic Running diagnostic: build=" + PluginVersion +
                ", dll=" + GetType().Assembly.Location +
                ", enabled=" + modEnabled.Value +
                ", running=" + player.IsRunning() +
                ", moving=" + (player.GetMoveDir().sqrMagnitude > 0.000001f) +
                ", stamina=" + player.GetStaminaPercentage().ToString("0.000") +
                ", exertion=" + exertion.ToString("0.0") +
                ", visualIntensity=" + GetVisualIntensity(player).ToString("0.00") +
                ", sprintBuild=" + sprintBuild.ToString("0.00") +
                ", exhaustedJogRemaining=" + exhaustedJogRemaining.ToString("0.00") +
                ", fatigueRecovery=" + fatigueRecoveryActive +
                ", recoveryMovement=[baselineActive=" + RecoveryMovementPolicy.BaselineActive(baselineMovementRecoveryActive, exhaustedJogRemaining) +
                ", sprintLocked=" + IsRecoveryMovementLocked(player) +
                ", limit=" + GetRecoveryMovementLimit() +
                ", exhaustedJogMultiplier=" + Mathf.Clamp(exhaustedJogSpeedMultiplier.Value, 0.35f, 1f).ToString("0.000") +
                ", " + rrFactorState + "]" +
                ", baselineExhaustionBreathing=[active=" + baselineExhaustionBreathingActive +
                ", progress=" + baselineExhaustionBreathingProgress.ToString("0.00") +
                ", status=" + baselineExhaustionBreathingStatus + "]" +
                ", push=[state=" + pushState +
                ", adrenalineActive=" + (pushState == PushState.Adrenaline) +
                ", stateRemaining=" + pushStateRemaining.ToString("0.0") +
                ", persistenceLoaded=" + pushStateLoaded +
                ", movementRecoveryActive=" + pushMovementRecoveryActive +
                ", minimumRecoveryRemaining=" + pushMinimumRecoveryRemaining.ToString("0.00") +
                ", eTapsLastSecond=" + observedTapCount + "/" + requiredTapCount +
                ", fastTapThresholdMet=" + fastTapThresholdMet +
                ", tapGrace=" + Mathf.Clamp(pushTapGraceSeconds.Value, 0f, 2f).ToString("0.00") +
                ", continuousFastTapSeconds=" + fastTapContinuousSeconds.ToString("0.00") +
                ", tierOneSustainTarget=" + pushTapSustainSeconds.Value.ToString("0.00") +
                ", adrenalineTarget=" + adrenalineContinuousTapSeconds.Value.ToString("0.00") +
                ", adrenalineSpeed=" + adrenalineSpeedMultiplier.Value.ToString("0.00") +
                ", adrenalineDrain=" + adrenalineStaminaDrainMultiplier.Value.ToString("0.00") +
                ", pushDrain=" + pushStaminaDrainMultiplier.Value.ToString("0.00") +
                ", eTapNativeCost=" + eTapNativeStaminaCost.Value.ToString("0.000") +
                ", staminaRefundActive=" + (IsPushOrAdrenaline() && lastObservedStaminaForAdrenalineRefund >= 0f) +
                ", staminaTotalObservedDrop=" + adrenalineRefundTotalDrop.ToString("0.00") +
                ", staminaTotalRefunded=" + adrenalineRefundTotalRefunded.ToString("0.00") +
                ", nativeStamina=" + player.GetStamina().ToString("0.00") + "/" + player.GetMaxStamina().ToString("0.00") +
                ", sprintLocked=" + IsRecoveryMovementLocked(player) +
                ", movementLimit=" + GetRecoveryMovementLimit() + "]" +
                ", runDrainMultiplier=" + lastRunDrainMultiplier.ToString("0.000") +
                ", actualVelocity=" + velocity.ToString("0.00") +
                ", multipliers=[direction=" + directionalMultiplier.ToString("0.000") +
                ", world=" + worldMultiplier.ToString("0.000") +
                ", rrJogMultiplier=" + jogMultiplier.ToString("0.000") +
                ", rrRunMultiplierBeforeCap=" + runMultiplier.ToString("0.000") + "]" +
                ", visual=[tier=" + (smoothedExertionVisual * 3f).ToString("0.00") + "/" + (targetExertionVisual * 3f).ToString("0.00") +
                ", tierTransition=" + visualTierTransitionSeconds.Value.ToString("0.00") +
                ", fov=" + (GetGameplayCamera() == null ? "unavailable" : GetGameplayCamera().fieldOfView.ToString("0.00")) +
                ", appliedFov=" + lastAppliedFov.ToString("0.00") +
                ", fovHookCalls=" + cameraFovHookCalls +
                ", fovPatch=" + cameraFovPatchInstalled +
                ", renderer=" + (exertionVisualRenderer == null ? "not attached" : exertionVisualRenderer.Status) + "]" +
                ", adrenalineSensory=[onsetSeconds=" + adrenalineOnsetSeconds.Value.ToString("0.0") +
                ", onsetAudioDucking=" + adrenalineOnsetAudioMuted +
                ", duckBlend=" + adrenalineAudioDuckBlend.ToString("0.00") +
                ", listenerVolume=" + AudioListener.volume.ToString("0.00") +
                ", fovOverride=" + adrenalineFovOverride.ToString("0.00") +
                ", combatSpike=" + adrenalineCombatSpike.ToString("0.00") +
                ", nearestEnemy=" + (adrenalineLastEnemyDistance == float.MaxValue ? "none" : adrenalineLastEnemyDistance.ToString("0.0")) + "]" +
                ", fovAuthority=[sourcePatch=" + cameraFovSourcePatchInstalled +
                ", latePatch=" + cameraFovLatePatchInstalled +
                ", nativeSourceClaimed=" + nativeFovClaimed + "]" +
                ", survivalViewBridge=[authorityClaimed=" + survivalViewAuthorityClaimed + "]" +
                ", nativeDof=[available=" + depthOfFieldAvailable +
                ", status=" + depthOfFieldStatus + "]" +
                ", nativeMotionBlur=[available=" + motionBlurAvailable +
                ", status=" + motionBlurStatus + "]" +
                ", flowColor=[status=" + flowColorStatus + "]" +
                ", heartbeat=[status=" + heartbeatStatus + ", pressure=" + heartbeatCurrentPressure.ToString("0.00") + ", bpm=" + heartbeatCurrentBpm.ToString("0") + ", asset=" + heartbeatAssetPath + "]" +
                ", bloodPulse=[status=" + bloodPulseStatus + ", vignetteAlpha=" + bloodPulseVignetteAlpha.ToString("0.000") + ", asset=" + bloodPulseAssetPath + ", nativeStaminaBarHidden=" + nativeStaminaBarHiddenByUs + "]" +
                ", movementAudio=[shallow=" + GetLoopingAudioStatus(shallowBreathLayer) +
                ", flow=" + GetLoopingAudioStatus(flowBreathLayer) +
                ", heavy=" + GetLoopingAudioStatus(heavyBreathLayer) +
                ", stomps=" + GetLoopingAudioStatus(stompFootstepLayer) +
                ", quiet=disabled (Valheim native footsteps)]" +
                ", slopeAngle=" + cachedSlopeAngle.ToString("0.0") +
                ", terrain=[speed=" + terrainSpeedMultiplier.ToString("0.00") + ", drain=" + terrainDrainMultiplier.ToString("0.00") + ", exertion=" + terrainExertionMultiplier.ToString("0.00") + "]" +
                ", weather=[wet=" + cachedWet + ", cold=" + cachedCold + ", freezing=" + cachedFreezing +
                ", speed=" + weatherSpeedMultiplier.ToString("0.00") + ", drain=" + weatherDrainMultiplier.ToString("0.00") + ", exertion=" + weatherExertionMultiplier.ToString("0.00") + "]" +
                ", injury=[available=" + injuryReflectionUsable + ", speed=" + injurySpeedMultiplier.ToString("0.00") + ", exertion=" + injuryExertionMultiplier.ToString("0.00") + "]" +
                ", hookCalls=[controls=" + setControlsHookCalls + ", jog=" + jogSpeedHookCalls + ", run=" + runSpeedHookCalls + ", checkRun=" + checkRunHookCalls + ", camera=" + cameraHookCalls + ", dof=" + depthOfFieldHookCalls + "]" +
                ", patches=[controls=" + setControlsPatchInstalled + ", jog=" + jogSpeedPatchInstalled + ", run=" + runSpeedPatchInstalled + ", checkRun=" + checkRunPatchInstalled + ", camera=" + cameraPositionPatchInstalled + ", dof=" + depthOfFieldPatchInstalled + ", recoveryWalking=" + recoveryWalkingPatchInstalled + "].");

            WriteLiveAudioAudit();
        }

        /// <summary>
        /// Groups the state of one looping audio layer: its source, its clip, a status string and
        /// the asset path. Volume has no setter here and is read from the fade envelope, so changes
        /// in loudness go through Fade.
        /// </summary>
        private sealed class LoopingAudioLayer
        {
            public readonly AudioFadeEnvelope Fade = new AudioFadeEnvelope();

            public AudioSource Source;
            public AudioClip Clip;
            public string Status = "not loaded";
            public string AssetPath = string.Empty;

            public float CurrentVolume { get { return Fade.Value; } }
        }
    }

    /// <summary>
    /// Bodies for the Harmony patches. Parameters named __instance, __result, __state, __0 and
    /// ___field follow Harmony's injection conventions. Each method does nothing, or lets the
    /// original run, when the plugin singleton is not set.
    /// </summary>
    internal static class SurvivalMovementPatches
    {
        /// <summary>
        /// The order matters. The recovery rules may clear run first. The visual run intent then
        /// records the possibly cleared flag. Finally the smoothed move vector replaces the first
        /// argument before SetControls runs.
        /// </summary>
        public static void PlayerSetControlsPrefix(Player __instance, ref Vector3 __0, ref bool run)
        {
            SurvivalMovementExertionPlugin plugin = SurvivalMovementExertionPlugin.Instance;
            if (plugin != null)
            {
                plugin.RecordSetControlsHook();
                plugin.EnforceRecoveryControls(__instance, ref run);
                plugin.RecordVisualRunInput(__instance, __0, run);
                __0 = plugin.SmoothMoveInput(__instance, __0);
            }
        }

        /// <summary>
        /// Scales the game's jog factor by the plugin multiplier, then applies the recovery cap.
        /// The cap is given runFactor false, so a jog-only limit leaves the jog factor alone.
        /// </summary>
        public static void PlayerGetJogSpeedFactorPostfix(Player __instance, ref float __result, float ___m_speed, float ___m_runSpeed, float ___m_walkSpeed)
        {
            SurvivalMovementExertionPlugin plugin = SurvivalMovementExertionPlugin.Instance;
            if (plugin != null)
            {
                plugin.RecordJogSpeedHook();
                __result *= plugin.GetJogSpeedMultiplier(__instance);
                plugin.EnforceRecoverySpeedCap(__instance, ref __result, ___m_speed, ___m_runSpeed, ___m_walkSpeed, false);
            }
        }

        /// <summary>
        /// Same as the jog postfix, but for the run factor. It passes runFactor true, so jog-only
        /// and walk-only limits both cap it.
        /// </summary>
        public static void PlayerGetRunSpeedFactorPostfix(Player __instance, ref float __result, float ___m_speed, float ___m_runSpeed, float ___m_walkSpeed)
        {
            SurvivalMovementExertionPlugin plugin = SurvivalMovementExertionPlugin.Instance;
            if (plugin != null)
            {
                plugin.RecordRunSpeedHook();
                __result *= plugin.GetRunSpeedMultiplier(__instance);
                plugin.EnforceRecoverySpeedCap(__instance, ref __result, ___m_speed, ___m_runSpeed, ___m_walkSpeed, true);
            }
        }

        /// <summary>
        /// Returning false would skip the original CheckRun. Without a plugin the state is
        /// defaulted and the original runs. __state carries data to the postfix and finalizer so
        /// they can restore m_runStaminaDrain.
        /// </summary>
        public static bool PlayerCheckRunPrefix(Player __instance, ref float ___m_runStaminaDrain, ref bool __result, ref RunDrainPatchState __state)
        {
            SurvivalMovementExertionPlugin plugin = SurvivalMovementExertionPlugin.Instance;
            if (plugin == null)
            {
                __state = default(RunDrainPatchState);
                return true;
            }

            return plugin.PrepareCheckRun(__instance, ref ___m_runStaminaDrain, ref __result, ref __state);
        }

        /// <summary>
        /// Puts the drain field back before the caller sees it. Even if the original allowed
        /// running, the result is forced to false while recovery locks movement.
        /// </summary>
        public static void PlayerCheckRunPostfix(Player __instance, ref bool __result, ref float ___m_runStaminaDrain, RunDrainPatchState __state)
        {
            SurvivalMovementExertionPlugin plugin = SurvivalMovementExertionPlugin.Instance;
            if (plugin != null)
            {
                plugin.RestoreCheckRunDrain(ref ___m_runStaminaDrain, __state);
                if (plugin.IsRecoveryMovementLocked(__instance)) __result = false;
            }
        }

        /// <summary>
        /// Harmony finalizers run whether or not the original threw, so the drain field is restored
        /// on the exception path too. Returning __exception passes the exception on unchanged.
        /// </summary>
        public static Exception PlayerCheckRunFinalizer(Exception __exception, ref float ___m_runStaminaDrain, RunDrainPatchState __state)
        {
            SurvivalMovementExertionPlugin plugin = SurvivalMovementExertionPlugin.Instance;
            if (plugin != null)
            {
                plugin.RestoreCheckRunDrain(ref ___m_runStaminaDrain, __state);
            }

            return __exception;
        }

        /// <summary>
        /// __state is reset first, so RestoreWalk stays false unless PrepareRecoveryWalking sets
        /// it. A forced walk flag therefore lasts only for this UpdateWalking call.
        /// </summary>
        public static void CharacterUpdateWalkingPrefix(Character __instance, ref bool ___m_run, ref bool ___m_walk, ref RecoveryWalkPatchState __state)
        {
            __state = default(RecoveryWalkPatchState);
            SurvivalMovementExertionPlugin.Instance?.PrepareRecoveryWalking(__instance, ref ___m_run, ref ___m_walk, ref __state);
        }

        /// <summary>
        /// Restores the player's own walk flag after UpdateWalking, but only when the prefix
        /// recorded that it changed it.
        /// </summary>
        public static void CharacterUpdateWalkingPostfix(ref bool ___m_walk, RecoveryWalkPatchState __state)
        {
            if (__state.RestoreWalk) ___m_walk = __state.OriginalWalk;
        }

        /// <summary>
        /// Repeats the restore for the case where UpdateWalking throws, then passes the exception
        /// on.
        /// </summary>
        public static Exception CharacterUpdateWalkingFinalizer(Exception __exception, ref bool ___m_walk, RecoveryWalkPatchState __state)
        {
            if (__state.RestoreWalk) ___m_walk = __state.OriginalWalk;
            return __exception;
        }

        /// <summary>
        /// Passes the computed camera position to the plugin with the camera's current and minimum
        /// zoom distances. The sway is applied to the local player's view.
        /// </summary>
        public static void GameCameraGetCameraPositionPostfix(GameCamera __instance, ref Vector3 pos, float ___m_distance, float ___m_minDistance)
        {
            SurvivalMovementExertionPlugin plugin = SurvivalMovementExertionPlugin.Instance;
            if (plugin != null)
            {
                plugin.ApplyCameraSway(Player.m_localPlayer, __instance, ref pos, ___m_distance, ___m_minDistance);
            }
        }

        public static void GameCameraUpdateCameraFovPostfix(Camera ___m_camera, Camera ___m_skyCamera)
        {
            SurvivalMovementExertionPlugin.Instance?.ApplyGameCameraFov(___m_camera, ___m_skyCamera);
        }

        /// <summary>
        /// Returning true lets the game's UpdateFov run. Without a plugin it always runs; otherwise
        /// the plugin decides and may set m_fov and m_fovTarget itself.
        /// </summary>
        public static bool GameCameraUpdateFovPrefix(GameCamera __instance, ref float ___m_fov, ref float ___m_fovTarget)
        {
            SurvivalMovementExertionPlugin plugin = SurvivalMovementExertionPlugin.Instance;
            return plugin == null || plugin.ApplyNativeFovSource(__instance, ref ___m_fov, ref ___m_fovTarget);
        }

        public static void CameraEffectsUpdateDofPostfix(CameraEffects __instance)
        {
            SurvivalMovementExertionPlugin plugin = SurvivalMovementExertionPlugin.Instance;
            if (plugin != null)
            {
                plugin.ApplyExhaustionDepthOfField(__instance);
            }
        }
    }

    /// <summary>
    /// Pure rules that turn recovery flags and stamina values into movement limits. They hold no
    /// state, so the same inputs always give the same answer.
    /// </summary>
    internal static class RecoveryMovementPolicy
    {
        /// <summary>
        /// Baseline recovery counts as active while the movement-recovery flag is set or
        /// exhausted-jog time remains.
        /// </summary>
        internal static bool BaselineActive(bool movementRecovery, float exhaustedJogRemaining)
        {
            return movementRecovery || exhaustedJogRemaining > 0f;
        }

        /// <summary>
        /// All three conditions must hold. Example: recently sprinting, stamina 0, and 0% at or
        /// below a 5% threshold begins baseline recovery; any positive stamina does not.
        /// </summary>
        internal static bool ShouldBeginBaseline(bool recentlySprinting, float stamina, float staminaPercentage, float exhaustionThreshold)
        {
            return recentlySprinting && stamina <= 0f && staminaPercentage <= exhaustionThreshold;
        }

        internal static bool ShouldBeginTierMovementRecovery(float stamina)
        {
            return stamina <= 0f;
        }

        /// <summary>
        /// Movement is released only once the jog timer has run out and stamina has climbed back to
        /// the release percentage.
        /// </summary>
        internal static bool CanReleaseMovement(float exhaustedJogRemaining, float staminaPercentage, float releaseStaminaPercentage)
        {
            return exhaustedJogRemaining <= 0f && staminaPercentage >= releaseStaminaPercentage;
        }

        /// <summary>
        /// RecoveryTwo takes precedence and allows walking only. Baseline recovery or RecoveryOne
        /// allow jogging, and anything else has no limit.
        /// </summary>
        internal static RecoveryMovementLimit GetLimit(bool baselineRecovery, bool recoveryOne, bool recoveryTwo)
        {
            if (recoveryTwo) return RecoveryMovementLimit.WalkOnly;
            if (baselineRecovery || recoveryOne) return RecoveryMovementLimit.JogOnly;
            return RecoveryMovementLimit.None;
        }

        internal static bool AllowSprint(RecoveryMovementLimit limit, bool requested)
        {
            return requested && limit == RecoveryMovementLimit.None;
        }

        /// <summary>
        /// Only adds walking. A walk the player asked for is kept under every limit.
        /// </summary>
        internal static bool ForceWalk(RecoveryMovementLimit limit, bool requestedWalk)
        {
            return requestedWalk || limit == RecoveryMovementLimit.WalkOnly;
        }
        /// <summary>
        /// Caps a speed factor so that base speed times factor does not exceed the limit's target
        /// speed; a smaller factor is never raised. Example: WalkOnly with a run base of 7 and a
        /// walk base of 1.6 caps the run factor at 1.6/7 ≈ 0.229. JogOnly with a jog base of 4 and
        /// a jog multiplier of 0.7 caps the run factor at 2.8/7 = 0.4. The 0.01 floor avoids
        /// division by zero.
        /// </summary>
        internal static float CapSpeedFactor(RecoveryMovementLimit limit, float factor, float jogBaseSpeed, float runBaseSpeed, float walkBaseSpeed, float jogMultiplier, bool runFactor)
        {
            if (limit == RecoveryMovementLimit.None || (!runFactor && limit == RecoveryMovementLimit.JogOnly)) return factor;
            float baseSpeed = runFactor ? runBaseSpeed : jogBaseSpeed;
            float target = limit == RecoveryMovementLimit.WalkOnly ? walkBaseSpeed : jogBaseSpeed * jogMultiplier;
            return Math.Min(factor, target / Math.Max(0.01f, baseSpeed));
        }
    }

    /// <summary>
    /// The visual sprint target equals activeTier only when the player is eligible, moving, asking
    /// to sprint, not locked by recovery and has stamina. Otherwise it is 0.
    /// </summary>
    internal static class VisualRunIntent
    {
        internal static float GetTarget(bool eligible, bool moving, bool sprintRequested, bool recoveryLocked, bool hasStamina, float activeTier)
        {
            return eligible && moving && sprintRequested && !recoveryLocked && hasStamina ? activeTier : 0f;
        }
    }

    /// <summary>
    /// Public hooks through which other code can scale movement, run drain, exertion gain and
    /// recovery for a player. Each getter returns 1 when no provider is set or the provider throws,
    /// and otherwise clamps the result to its own range. Example: a movement provider returning 10
    /// yields 1.35.
    /// </summary>
    public static class SurvivalMovementExertionBridge
    {
        public static Func<Player, float> ExternalMovementMultiplier;
        public static Func<Player, float> ExternalRunDrainMultiplier;
        public static Func<Player, float> ExternalExertionGainMultiplier;
        public static Func<Player, float> ExternalRecoveryMultiplier;

        public static float GetMovementMultiplier(Player player)
        {
            return GetSafeMultiplier(ExternalMovementMultiplier, player, 0.2f, 1.35f);
        }

        public static float GetRunDrainMultiplier(Player player)
        {
            return GetSafeMultiplier(ExternalRunDrainMultiplier, player, 0.25f, 4f);
        }

        public static float GetExertionGainMultiplier(Player player)
        {
            return GetSafeMultiplier(ExternalExertionGainMultiplier, player, 0.25f, 4f);
        }

        public static float GetRecoveryMultiplier(Player player)
        {
            return GetSafeMultiplier(ExternalRecoveryMultiplier, player, 0.1f, 2f);
        }

        /// <summary>
        /// Shared by all four getters. Using a neutral 1 on a missing or failing provider means a
        /// broken provider leaves behaviour unchanged instead of breaking the caller.
        /// </summary>
        private static float GetSafeMultiplier(Func<Player, float> provider, Player player, float minimum, float maximum)
        {
            if (provider == null)
            {
                return 1f;
            }

            try
            {
                return Mathf.Clamp(provider(player), minimum, maximum);
            }
            catch
            {
                return 1f;
            }
        }
    }

    /// <summary>
    /// Immutable set of six values for one streak. The readonly fields are set once in the
    /// constructor and never change.
    /// </summary>
    internal struct WindStreak
    {
        public readonly float AngleRadians;
        public readonly float InnerRadius;
        public readonly float Phase;
        public readonly float Speed;
        public readonly float Length;
        public readonly float Alpha;

        public WindStreak(float angleRadians, float innerRadius, float phase, float speed, float length, float alpha)
        {
            AngleRadians = angleRadians;
            InnerRadius = innerRadius;
            Phase = phase;
            Speed = speed;
            Length = length;
            Alpha = alpha;
        }
    }

    /// <summary>
    /// Silent is the first member, so a default-initialised phase is Silent.
    /// </summary>
    internal enum MovementAudioPhase
    {
        Silent,
        Start,
        Flow,
        Hill,
        Push,
        Adrenaline
    }
}
