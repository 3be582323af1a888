/*
 * Keeps the plugin's saved settings current and wires it into the game. A group of migration
 * methods compares individual config entries against specific earlier default values, overwrites
 * only exact matches, and saves the file once if anything changed. InstallPatches hooks player
 * movement, stamina, walking and camera methods through Harmony, and records per target whether
 * the hook went in, so a missing method disables only that feature. Two optional reflection
 * bridges reach other loaded plugins: one hands a Func<bool> authority callback to another
 * plugin's static fields and later withdraws it, and the other reads an injury plugin's run-speed
 * ceiling. The remaining methods decide whether the local player is eligible, wind down per-run
 * state when they are not, and recompute the terrain, weather and injury multipliers that the
 * movement code reads.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace SurvivalMovementExertion
{
    public sealed partial class SurvivalMovementExertionPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Rewrites each listed setting only when it sits within MinimumInputMagnitude of one of
        /// its earlier defaults, using a tolerance instead of ==. Any value that is not listed is
        /// kept. The blocks run top to bottom within one call, so some of them chain: a later block
        /// can pick up a value that an earlier block has just written.
        /// </summary>
        private void MigratePerceptibilityDefaults()
        {
            // Collects whether any entry was rewritten, so the file is saved and the message
            // logged once at the end rather than after every entry.
            bool changed = false;

            // Only the untouched legacy values migrate, preserving deliberate
            // personal tuning.
            if (Mathf.Abs(sprintStartSpeedFraction.Value - 0.78f) < MinimumInputMagnitude)
            {
                sprintStartSpeedFraction.Value = 0.72f;
                changed = true;
            }

            // Both earlier defaults, 1.2 and 1.32, map to 1.45. A value such as 1.4, chosen by
            // hand, stays as it is.
            if (Mathf.Abs(topSprintSpeedMultiplier.Value - 1.2f) < MinimumInputMagnitude ||
                Mathf.Abs(topSprintSpeedMultiplier.Value - 1.32f) < MinimumInputMagnitude)
            {
                topSprintSpeedMultiplier.Value = 1.45f;
                changed = true;
            }

            if (Mathf.Abs(highExertionStart.Value - 55f) < MinimumInputMagnitude)
            {
                highExertionStart.Value = 35f;
                changed = true;
            }

            if (Mathf.Abs(highExertionRunSpeedMultiplier.Value - 0.89f) < MinimumInputMagnitude)
            {
                highExertionRunSpeedMultiplier.Value = 0.84f;
                changed = true;
            }

            if (Mathf.Abs(exhaustionTriggerStaminaPercentage.Value - 0.02f) < MinimumInputMagnitude)
            {
                exhaustionTriggerStaminaPercentage.Value = 0.08f;
                changed = true;
            }

            if (Mathf.Abs(maximumTunnelVisionAlpha.Value - 0.42f) < MinimumInputMagnitude ||
                Mathf.Abs(maximumTunnelVisionAlpha.Value - 0.58f) < MinimumInputMagnitude)
            {
                maximumTunnelVisionAlpha.Value = 0.78f;
                changed = true;
            }

            // This block and the 0.032 block further down run in the same call, so 0.018 becomes
            // 0.032 here and then 0.013 there. The side bob follows the same path, going from
            // 0.012 to 0.022 and then to 0.009.
            if (Mathf.Abs(sprintBobVerticalMeters.Value - 0.018f) < MinimumInputMagnitude)
            {
                sprintBobVerticalMeters.Value = 0.032f;
                changed = true;
            }

            if (Mathf.Abs(sprintBobSideMeters.Value - 0.012f) < MinimumInputMagnitude)
            {
                sprintBobSideMeters.Value = 0.022f;
                changed = true;
            }

            // Two different earlier breath-sway defaults, 0.032 here and 0.058 further down, both
            // end at 0.020.
            if (Mathf.Abs(fatigueBreathSwayMeters.Value - 0.032f) < MinimumInputMagnitude)
            {
                fatigueBreathSwayMeters.Value = 0.020f;
                changed = true;
            }

            // Migrate the exact earlier readable defaults to the current
            // calibration. Tuned values elsewhere remain untouched.
            if (Mathf.Abs(sprintBobVerticalMeters.Value - 0.032f) < MinimumInputMagnitude)
            {
                sprintBobVerticalMeters.Value = 0.013f;
                changed = true;
            }

            if (Mathf.Abs(sprintBobSideMeters.Value - 0.022f) < MinimumInputMagnitude)
            {
                sprintBobSideMeters.Value = 0.009f;
                changed = true;
            }

            if (Mathf.Abs(fatigueBreathSwayMeters.Value - 0.058f) < MinimumInputMagnitude)
            {
                fatigueBreathSwayMeters.Value = 0.020f;
                changed = true;
            }

            if (Mathf.Abs(maximumTunnelVisionAlpha.Value - 0.78f) < MinimumInputMagnitude ||
                Mathf.Abs(maximumTunnelVisionAlpha.Value - 0.62f) < MinimumInputMagnitude)
            {
                // Chains with the earlier alpha block: 0.42 or 0.58 become 0.78
                // there and then 0.68 here. A value of exactly 0.78 or 0.62 is treated as
                // untouched even if chosen by hand.
                maximumTunnelVisionAlpha.Value = 0.68f;
                changed = true;
            }

            if (Mathf.Abs(coolEdgeTintStrength.Value - 0.62f) < MinimumInputMagnitude)
            {
                coolEdgeTintStrength.Value = 0.68f;
                changed = true;
            }

            if (Mathf.Abs(depthOfFieldStartVisualIntensity.Value - 0.34f) < MinimumInputMagnitude)
            {
                depthOfFieldStartVisualIntensity.Value = 0.26f;
                changed = true;
            }

            if (Mathf.Abs(depthOfFieldMaximumBlurSize.Value - 0.55f) < MinimumInputMagnitude)
            {
                depthOfFieldMaximumBlurSize.Value = 0.70f;
                changed = true;
            }

            if (Mathf.Abs(depthOfFieldFocalSizeAtExhaustion.Value - 1.1f) < MinimumInputMagnitude)
            {
                depthOfFieldFocalSizeAtExhaustion.Value = 0.9f;
                changed = true;
            }

            // Only the untouched count of 12 streaks migrates, preserving every
            // other wind-rush parameter and any deliberate user count.
            if (windRushStreakCount.Value == 12)
            {
                // The streak count is an integer, so the test above is exact equality with no
                // tolerance.
                windRushStreakCount.Value = DefaultWindStreakCount;
                changed = true;
            }

            // Raise only the untouched baseline; other user values are preserved.
            if (Mathf.Abs(windRushMaximumAlpha.Value - 0.20f) < MinimumInputMagnitude)
            {
                windRushMaximumAlpha.Value = 0.24f;
                changed = true;
            }

            // When nothing matched, the config file is neither rewritten nor logged.
            if (changed)
            {
                Config.Save();
                Logger.LogInfo("Realistic Running: migrated untouched defaults to V1.1.8 slightly clearer radial wind-rush streaks.");
            }
        }

        /// <summary>
        /// Unlike the other migrations, these four recovery settings move together or not at all.
        /// If any one of them differs from its earlier default, all four are kept. For example,
        /// with a jog time of 8 but a recovery stamina of 0.30, nothing changes. After a migration
        /// none of them match their old values, so later calls return at once.
        /// </summary>
        private void MigrateEscapeSafetyDefaults()
        {
            bool hasExactReleaseDefaults =
                Mathf.Abs(exhaustedJogSeconds.Value - 8f) < MinimumInputMagnitude &&
                Mathf.Abs(exhaustedJogSpeedMultiplier.Value - 0.84f) < MinimumInputMagnitude &&
                Mathf.Abs(recoveryStaminaPercentage.Value - 0.38f) < MinimumInputMagnitude &&
                Mathf.Abs(recoveryExertionPercentage.Value - 45f) < MinimumInputMagnitude;

            if (!hasExactReleaseDefaults)
            {
                return;
            }

            exhaustedJogSeconds.Value = 5.5f;
            exhaustedJogSpeedMultiplier.Value = 0.88f;
            recoveryStaminaPercentage.Value = 0.28f;
            recoveryExertionPercentage.Value = 55f;
            // The save sits directly here because this path runs only when all four values were
            // just replaced.
            Config.Save();
            Logger.LogInfo("Realistic Running: migrated the exhausted-sprint recovery defaults to the ground-floor escape safety values.");
        }

        /// <summary>
        /// Migrates the push and adrenaline timing and speed settings with the same
        /// match-then-replace rule, saving once at the end if anything changed.
        /// </summary>
        private void MigratePushStateDefaults()
        {
            bool changed = false;

            if (Mathf.Abs(adrenalineOnsetSeconds.Value - 7f) < MinimumInputMagnitude)
            {
                adrenalineOnsetSeconds.Value = 5f;
                changed = true;
            }

            if (Mathf.Abs(pushTapSustainSeconds.Value - 0.5f) < MinimumInputMagnitude)
            {
                pushTapSustainSeconds.Value = 1.5f;
                changed = true;
            }

            if (Mathf.Abs(pushTapRatePerSecond.Value - 4f) < MinimumInputMagnitude)
            {
                pushTapRatePerSecond.Value = 3f;
                changed = true;
            }

            // Six earlier adrenaline multipliers collapse to 2.1 here, and the next block turns
            // 2.1 into 1.1. So 4.9, for example, ends at 1.1 in a single call, and a value already
            // at 2.1 or 1.5 also ends at 1.1.
            if (Mathf.Abs(adrenalineSpeedMultiplier.Value - 5.5f) < MinimumInputMagnitude ||
                Mathf.Abs(adrenalineSpeedMultiplier.Value - 4.7f) < MinimumInputMagnitude ||
                Mathf.Abs(adrenalineSpeedMultiplier.Value - 4.9f) < MinimumInputMagnitude ||
                Mathf.Abs(adrenalineSpeedMultiplier.Value - 3.3f) < MinimumInputMagnitude ||
                Mathf.Abs(adrenalineSpeedMultiplier.Value - 2.7f) < MinimumInputMagnitude ||
                Mathf.Abs(adrenalineSpeedMultiplier.Value - 2.4f) < MinimumInputMagnitude)
            {
                adrenalineSpeedMultiplier.Value = 2.1f;
                changed = true;
            }

            if (Mathf.Abs(adrenalineSpeedMultiplier.Value - 2.1f) < MinimumInputMagnitude)
            {
                adrenalineSpeedMultiplier.Value = 1.1f;
                changed = true;
            }

            if (Mathf.Abs(adrenalineSpeedMultiplier.Value - 1.5f) < MinimumInputMagnitude)
            {
                adrenalineSpeedMultiplier.Value = 1.1f;
                changed = true;
            }

            // This check also raises any value below 1 to 1, whether or not a user chose it. For
            // example, 0.8 becomes 1, while 1.2 is kept.
            if (Mathf.Abs(pushSpeedMultiplier.Value - 2.5f) < MinimumInputMagnitude ||
                Mathf.Abs(pushSpeedMultiplier.Value - 1.5f) < MinimumInputMagnitude ||
                pushSpeedMultiplier.Value < 1f)
            {
                pushSpeedMultiplier.Value = 1f;
                changed = true;
            }

            if (changed)
            {
                Config.Save();
                Logger.LogInfo("Realistic Running: migrated the push-state defaults.");
            }
        }

        /// <summary>
        /// Migrates the field-of-view and flow visual settings, saving once if any entry matched.
        /// </summary>
        private void MigrateFlowFovDefaults()
        {
            bool changed = false;

            if (Mathf.Abs(pushStateFov.Value - 77f) < MinimumInputMagnitude)
            {
                pushStateFov.Value = 80f;
                changed = true;
            }

            if (Mathf.Abs(adrenalineStateFov.Value - 83f) < MinimumInputMagnitude)
            {
                adrenalineStateFov.Value = 85f;
                changed = true;
            }

            // Both earlier transition times, 4.5 and 3.5 seconds, are cut to 1 second.
            if (Mathf.Abs(visualTierTransitionSeconds.Value - 4.5f) < MinimumInputMagnitude ||
                Mathf.Abs(visualTierTransitionSeconds.Value - 3.5f) < MinimumInputMagnitude)
            {
                visualTierTransitionSeconds.Value = 1f;
                changed = true;
            }

            if (Mathf.Abs(flowSaturationMultiplier.Value - 1.15f) < MinimumInputMagnitude ||
                Mathf.Abs(flowSaturationMultiplier.Value - 1.25f) < MinimumInputMagnitude)
            {
                flowSaturationMultiplier.Value = 1.2f;
                changed = true;
            }

            // This entry is compared with a fixed tolerance of 0.0001 instead of
            // MinimumInputMagnitude.
            if (Mathf.Abs(peripheralMotionBlurStrength.Value - 0.018f) < 0.0001f)
            {
                peripheralMotionBlurStrength.Value = 0.05f;
                changed = true;
            }

            if (Mathf.Abs(flowStateMaximumFov.Value - 75f) < MinimumInputMagnitude)
            {
                flowStateMaximumFov.Value = 70f;
                changed = true;
            }

            if (changed)
            {
                Config.Save();
                Logger.LogInfo("Realistic Running: migrated untouched flow visual defaults to the restrained staged running profile.");
            }
        }

        private void MigrateMovementAudioDefaults()
        {
            // Both earlier durations, 2 and 7.5 seconds, become 15. The save and the log sit
            // inside the branch because this is the only entry checked.
            if (Mathf.Abs(runStartAudioSeconds.Value - 2f) < MinimumInputMagnitude ||
                Mathf.Abs(runStartAudioSeconds.Value - 7.5f) < MinimumInputMagnitude)
            {
                runStartAudioSeconds.Value = 15f;
                Config.Save();
                Logger.LogInfo("Realistic Running: migrated the shallow-breath phase to 15 seconds.");
            }
        }

        /// <summary>
        /// Creates the Harmony instance under the plugin's ID and applies each hook through
        /// TryPatch, keeping one installed flag per target. If a target method is missing, only the
        /// feature tied to it is disabled and the rest still install. Hook methods are looked up by
        /// their string names on SurvivalMovementPatches, so renaming one there means renaming the
        /// string here too.
        /// </summary>
        private void InstallPatches()
        {
            harmony = new Harmony(PluginGuid);

            HarmonyMethod setControlsPrefix = new HarmonyMethod(
                typeof(SurvivalMovementPatches),
                "PlayerSetControlsPrefix");
            // Run after every ordinary Player.SetControls prefix so another
            // mod's authoritative movement cap remains the final word.
            setControlsPrefix.priority = Priority.Last;
            // Order explicitly after Survival View without rewriting another
            // mod's Harmony state.
            setControlsPrefix.after = new[] { "com.jalneto.survivalview" };
            // Passing null as the params array makes FindMethod return the first instance method
            // named SetControls, whatever its parameters. The calls below pin an exact signature
            // instead.
            setControlsPatchInstalled = TryPatch(
                FindMethod(typeof(Player), "SetControls", null),
                setControlsPrefix,
                null,
                null,
                "Player.SetControls(...)");

            // Last priority places this postfix after ordinary-priority postfixes on
            // GetJogSpeedFactor, so it sees their result.
            HarmonyMethod jogSpeedPostfix = new HarmonyMethod(
                typeof(SurvivalMovementPatches),
                "PlayerGetJogSpeedFactorPostfix");
            jogSpeedPostfix.priority = Priority.Last;
            // Type.EmptyTypes selects only the parameterless overload.
            jogSpeedPatchInstalled = TryPatch(
                FindMethod(typeof(Player), "GetJogSpeedFactor", Type.EmptyTypes),
                null,
                jogSpeedPostfix,
                null,
                "Player.GetJogSpeedFactor()");

            HarmonyMethod runSpeedPostfix = new HarmonyMethod(
                typeof(SurvivalMovementPatches),
                "PlayerGetRunSpeedFactorPostfix");
            runSpeedPostfix.priority = Priority.Last;
            runSpeedPatchInstalled = TryPatch(
                FindMethod(typeof(Player), "GetRunSpeedFactor", Type.EmptyTypes),
                null,
                runSpeedPostfix,
                null,
                "Player.GetRunSpeedFactor()");

            HarmonyMethod checkRunPostfix = new HarmonyMethod(
                typeof(SurvivalMovementPatches),
                "PlayerCheckRunPostfix");
            // Read the completed stamina decision after that body.
            checkRunPostfix.priority = Priority.Last;
            checkRunPostfix.after = new[] { "com.jalneto.survivalview" };
            // The prefix, postfix and finalizer are installed together. Harmony runs a finalizer
            // even when the original method or another patch throws, so code there runs on both
            // normal and exceptional exit.
            checkRunPatchInstalled = TryPatch(
                FindMethod(typeof(Player), "CheckRun", typeof(Vector3), typeof(float)),
                new HarmonyMethod(typeof(SurvivalMovementPatches), "PlayerCheckRunPrefix"),
                checkRunPostfix,
                new HarmonyMethod(typeof(SurvivalMovementPatches), "PlayerCheckRunFinalizer"),
                "Player.CheckRun(Vector3, float)");

            // This prefix, its postfix and its finalizer share the same lifetime guarantees as the
            // CheckRun trio above.
            HarmonyMethod recoveryWalkingPrefix = new HarmonyMethod(
                typeof(SurvivalMovementPatches),
                "CharacterUpdateWalkingPrefix");
            // Merge as late as this normal Character.UpdateWalking prefix is
            // allowed to merge.
            recoveryWalkingPrefix.priority = Priority.Last;
            recoveryWalkingPrefix.after = new[] { "com.jalneto.survivalview" };
            recoveryWalkingPatchInstalled = TryPatch(
                FindMethod(typeof(Character), "UpdateWalking", typeof(float)),
                recoveryWalkingPrefix,
                new HarmonyMethod(typeof(SurvivalMovementPatches), "CharacterUpdateWalkingPostfix"),
                new HarmonyMethod(typeof(SurvivalMovementPatches), "CharacterUpdateWalkingFinalizer"),
                "Character.UpdateWalking(float) recovery enforcement");

            // The camera-position postfix is ordered after the Harmony owner ID listed in after,
            // so it works on the position that patch already produced.
            HarmonyMethod cameraPositionPostfix = new HarmonyMethod(
                typeof(SurvivalMovementPatches),
                "GameCameraGetCameraPositionPostfix");
            cameraPositionPostfix.priority = Priority.Last;
            cameraPositionPostfix.after = new[] { "com.jalneto.survivalview" };
            // Reflection represents out parameters as by-reference types, so MakeByRefType is
            // required here. Without it the lookup returns null and the camera-position hook is
            // skipped.
            cameraPositionPatchInstalled = TryPatch(
                FindMethod(
                    typeof(GameCamera),
                    "GetCameraPosition",
                    typeof(float),
                    typeof(Vector3).MakeByRefType(),
                    typeof(Quaternion).MakeByRefType()),
                null,
                cameraPositionPostfix,
                null,
                "GameCamera.GetCameraPosition(float, out Vector3, out Quaternion)");

            HarmonyMethod depthOfFieldPostfix = new HarmonyMethod(
                typeof(SurvivalMovementPatches),
                "CameraEffectsUpdateDofPostfix");
            // This postfix keeps default priority and has no ordering constraint. FindMethod
            // called with no extra arguments passes an empty array, which matches only a
            // parameterless UpdateDOF.
            depthOfFieldPatchInstalled = TryPatch(
                FindMethod(typeof(CameraEffects), "UpdateDOF"),
                null,
                depthOfFieldPostfix,
                null,
                "CameraEffects.UpdateDOF()");

            HarmonyMethod cameraFovPostfix = new HarmonyMethod(
                typeof(SurvivalMovementPatches),
                "GameCameraUpdateCameraFovPostfix");
            cameraFovPostfix.priority = Priority.Last;
            cameraFovPostfix.after = new[] { "com.jalneto.survivalview" };
            // The same cameraFovPostfix object is reused for LateUpdate below, so both hooks carry
            // the same Last priority and after list.
            cameraFovPatchInstalled = TryPatch(
                FindMethod(typeof(GameCamera), "UpdateCamera", typeof(float)),
                null,
                cameraFovPostfix,
                null,
                "GameCamera.UpdateCamera(float) FOV authority");
            HarmonyMethod cameraFovPrefix = new HarmonyMethod(
                typeof(SurvivalMovementPatches),
                "GameCameraUpdateFovPrefix");
            // The UpdateFOV prefix is added with default priority and no after list.
            cameraFovSourcePatchInstalled = TryPatch(
                FindMethod(typeof(GameCamera), "UpdateFOV"),
                cameraFovPrefix,
                null,
                null,
                "GameCamera.UpdateFOV() shared tier authority");

            // The same final FOV postfix also runs after LateUpdate.
            cameraFovLatePatchInstalled = TryPatch(
                FindMethod(typeof(GameCamera), "LateUpdate"),
                null,
                cameraFovPostfix,
                null,
                "GameCamera.LateUpdate() final FOV authority");
        }

        /// <summary>
        /// Returns whether the target was hooked. A null target, meaning the lookup failed, is
        /// logged as an error and reported false without calling Harmony. An exception from
        /// Harmony.Patch is caught and logged as well, so one failing hook never stops
        /// InstallPatches from trying the rest. The null between the postfix and the finalizer
        /// fills the transpiler slot.
        /// </summary>
        private bool TryPatch(
            MethodInfo target,
            HarmonyMethod prefix,
            HarmonyMethod postfix,
            HarmonyMethod finalizer,
            string targetName)
        {
            if (target == null)
            {
                Logger.LogError("Realistic Running: could not find " + targetName + ". That feature is disabled.");
                return false;
            }

            try
            {
                harmony.Patch(target, prefix, postfix, null, finalizer);
                LogVerbose("Realistic Running: patched " + targetName + ".");
                return true;
            }
            catch (Exception exception)
            {
                Logger.LogError("Realistic Running: failed to patch " + targetName + ": " + exception);
                return false;
            }
        }

        /// <summary>
        /// This is the callback handed to the other plugin's bridge. It reports authority only
        /// while modEnabled exists and is true, so changing that setting changes the answer without
        /// registering again. A call made while modEnabled is still null gets false.
        /// </summary>
        private bool HasSurvivalViewAuthority()
        {
            return modEnabled != null && modEnabled.Value;
        }

        /// <summary>
        /// The flag makes repeat calls return at once after a successful claim. Every failure path
        /// leaves it false, so a later call can try again. When the bridge type is missing, the
        /// method simply returns without logging, since the bridge is optional.
        /// </summary>
        private void TryClaimSurvivalViewAuthority()
        {
            if (survivalViewAuthorityClaimed)
            {
                return;
            }

            // The lookup first tries the assembly-qualified name, passing false so a miss returns
            // null instead of throwing. It then scans the loaded assemblies whose simple name
            // matches case-insensitively.
            Type bridgeType = Type.GetType("SurvivalView.SurvivalViewBridge, SurvivalView", false);
            if (bridgeType == null)
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (!string.Equals(assembly.GetName().Name, "SurvivalView", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    bridgeType = assembly.GetType("SurvivalView.SurvivalViewBridge", false);
                    if (bridgeType != null)
                    {
                        break;
                    }
                }
            }

            if (bridgeType == null)
            {
                return;
            }

            FieldInfo fovField = bridgeType.GetField(
                "ExternalFovAuthority",
                BindingFlags.Public | BindingFlags.Static);
            FieldInfo movementField = bridgeType.GetField(
                "ExternalMovementAuthority",
                BindingFlags.Public | BindingFlags.Static);
            // Both public static fields must exist and be typed exactly Func<bool>. Otherwise a
            // warning is logged and neither field is written.
            if (fovField == null ||
                movementField == null ||
                fovField.FieldType != typeof(Func<bool>) ||
                movementField.FieldType != typeof(Func<bool>))
            {
                Logger.LogWarning("Realistic Running: Survival View bridge has an unsupported authority contract.");
                return;
            }

            try
            {
                // One delegate bound to this instance is built. If binding fails it throws, and
                // the catch below logs a warning with the claim still unmade.
                Delegate authority = Delegate.CreateDelegate(
                    typeof(Func<bool>),
                    this,
                    "HasSurvivalViewAuthority");
                // The same delegate goes into both fields and is kept afterwards, so release can
                // later check whether each field still holds it. The tracking fields and the flag
                // are set only after both writes have succeeded.
                fovField.SetValue(null, authority);
                movementField.SetValue(null, authority);
                survivalViewExternalFovAuthorityField = fovField;
                survivalViewExternalMovementAuthorityField = movementField;
                survivalViewAuthorityDelegate = authority;
                survivalViewAuthorityClaimed = true;
                LogVerbose("Realistic Running: claimed Survival View FOV and movement authority through its optional bridge.");
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Realistic Running: could not claim Survival View authority: " + exception.Message);
            }
        }

        /// <summary>
        /// Clears each bridge field only if it still holds this plugin's delegate, compared with
        /// Equals, which for delegates means the same target and method. A callback someone else
        /// stored there afterwards is left in place. Any exception is swallowed, and the finally
        /// block always drops the stored references and resets the flag, so
        /// TryClaimSurvivalViewAuthority can claim again later.
        /// </summary>
        private void ReleaseSurvivalViewAuthority()
        {
            if (!survivalViewAuthorityClaimed)
            {
                return;
            }

            try
            {
                if (survivalViewExternalFovAuthorityField != null &&
                    Equals(survivalViewExternalFovAuthorityField.GetValue(null), survivalViewAuthorityDelegate))
                {
                    survivalViewExternalFovAuthorityField.SetValue(null, null);
                }

                if (survivalViewExternalMovementAuthorityField != null &&
                    Equals(survivalViewExternalMovementAuthorityField.GetValue(null), survivalViewAuthorityDelegate))
                {
                    survivalViewExternalMovementAuthorityField.SetValue(null, null);
                }
            }
            catch
            {
                // Preserve the clean-disable path if another mod/assembly reloads.
            }
            finally
            {
                survivalViewExternalFovAuthorityField = null;
                survivalViewExternalMovementAuthorityField = null;
                survivalViewAuthorityDelegate = null;
                survivalViewAuthorityClaimed = false;
            }
        }

        /// <summary>
        /// When parameterTypes is not null, GetMethod matches that exact signature among instance
        /// methods of any visibility, and returns null if none match; an empty array therefore
        /// means parameterless. When it is null, the method returns the first instance method with
        /// the given name in GetMethods order, ignoring overloads. Static methods are never found
        /// with these flags.
        /// </summary>
        private static MethodInfo FindMethod(Type type, string methodName, params Type[] parameterTypes)
        {
            if (parameterTypes != null)
            {
                return type.GetMethod(
                    methodName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    parameterTypes,
                    null);
            }

            MethodInfo[] methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int index = 0; index < methods.Length; index++)
            {
                if (methods[index].Name == methodName)
                {
                    return methods[index];
                }
            }

            return null;
        }

        /// <summary>
        /// True only when the mod is enabled and the player is the local player, alive, not
        /// attached, not swimming and not flying. Any other player fails the reference comparison
        /// with m_localPlayer.
        /// </summary>
        private bool IsMovementEligible(Player player)
        {
            return modEnabled.Value &&
                player != null &&
                player == Player.m_localPlayer &&
                !player.IsDead() &&
                !player.IsAttached() &&
                !player.IsSwimming() &&
                !player.IsFlying();
        }

        /// <summary>
        /// Eases smoothed input, sprint build-up and exertion toward zero instead of zeroing them,
        /// so repeated calls wind them down over time. Starting from 1, input reaches 0 after 0.2 s
        /// at 5 per second, and sprint build after 0.25 s at 4 per second. Exertion falls at the
        /// configured recovery rate, with a negative rate treated as 0. Camera sway, heartbeat
        /// state, audio and world factors are reset on every call.
        /// </summary>
        private void ResetTransientMovementState()
        {
            visualInputPlayer = null;
            visualRawMovementRequested = visualSprintRequested = false;

            Player player = Player.m_localPlayer;
            // Push state, exhaustion recovery, tap history and breathing progress are cleared only
            // when the local player is missing or dead. A pause such as swimming or being attached
            // keeps them.
            bool playerMissingOrDead = player == null || player.IsDead();
            smoothedInputMagnitude = Mathf.MoveTowards(smoothedInputMagnitude, 0f, Time.deltaTime * 5f);
            sprintBuild = Mathf.MoveTowards(sprintBuild, 0f, Time.deltaTime * 4f);
            exertion = Mathf.MoveTowards(exertion, 0f, Time.deltaTime * Mathf.Max(0f, exertionRecoveryPerSecond.Value));
            wasSprinting = false;

            if (playerMissingOrDead)
            {
                exhaustedJogRemaining = 0f;
                fatigueRecoveryActive = false;
                baselineMovementRecoveryActive = false;
                pushState = PushState.Normal;
                pushStateRemaining = 0f;
                pushMovementRecoveryActive = false;
                pushMinimumRecoveryRemaining = 0f;
                tapTimes.Clear();
                fastTapStartedAt = -1f;
                lastFastTapSatisfiedTime = -1f;
                lastObservedStaminaForAdrenalineRefund = -1f;
                pushStateLoaded = false;
                pushStateSaveTimer = 0f;
                baselineExhaustionBreathingActive = false;
                baselineExhaustionBreathingCompleted = false;
                baselineExhaustionBreathingProgress = 0f;
                baselineSprintAttemptWasHeld = false;
                baselineExhaustionBreathingStatus = "idle";
            }
            // From here on, every reset applies whether or not the player is alive.
            cachedClimbingSlope = false;
            movementAudioSequence.Reset();
            lastRunDrainMultiplier = 1f;
            smoothedCameraSwayVertical = 0f;
            smoothedCameraSwaySide = 0f;
            cameraSwayVerticalVelocity = 0f;
            cameraSwaySideVelocity = 0f;
            latestCameraDistance = float.MaxValue;
            latestCameraMinimumDistance = float.MaxValue;
            heartbeatCurrentPressure = 0f;
            heartbeatPressureVelocity = 0f;
            heartbeatCurrentBpm = 0f;
            // Schedules the next beat 0.1 s of unscaled time ahead. The value -999 puts the
            // previous beat far in the past.
            heartbeatNextBeatTime = Time.unscaledTime + 0.1f;
            lastHeartbeatBeatTime = -999f;
            bloodPulseVignetteAlpha = 0f;
            StopHeartbeatAudio();
            StopBloodPulseAudio();
            StopMovementAudio();
            // Returns terrain, weather and injury multipliers to a neutral 1, so code reading them
            // sees no effect until RefreshWorldFactors runs again.
            ResetWorldFactors();
        }

        private void ResetWorldFactors()
        {
            terrainSpeedMultiplier = 1f;
            terrainDrainMultiplier = 1f;
            terrainExertionMultiplier = 1f;
            weatherSpeedMultiplier = 1f;
            weatherDrainMultiplier = 1f;
            weatherExertionMultiplier = 1f;
            weatherRecoveryMultiplier = 1f;
            injurySpeedMultiplier = 1f;
            injuryExertionMultiplier = 1f;
            cachedSlopeAngle = 0f;
            cachedWet = false;
            cachedCold = false;
            cachedFreezing = false;
        }

        /// <summary>
        /// The three updaters are independent. Each first resets its own outputs to neutral, then
        /// applies only what is enabled and detected.
        /// </summary>
        private void RefreshWorldFactors(Player player)
        {
            UpdateTerrainFactors(player);
            UpdateWeatherFactors(player);
            UpdateInjuryCompatibility(player);
        }

        /// <summary>
        /// Only the drain multiplier can change here; speed and exertion always end at 1. The
        /// method exits early with neutral values when hill effects are off, the player is not on
        /// the ground, there is no horizontal movement, or the ground normal is missing or flat.
        /// </summary>
        private void UpdateTerrainFactors(Player player)
        {
            terrainSpeedMultiplier = 1f;
            terrainDrainMultiplier = 1f;
            terrainExertionMultiplier = 1f;
            cachedSlopeAngle = 0f;
            cachedClimbingSlope = false;

            if (!enableHillEffects.Value || !player.IsOnGround())
            {
                return;
            }

            Vector3 movementDirection = player.GetMoveDir();
            // Only horizontal direction counts. A horizontal move with squared length up to 1e-6
            // exits with neutral values.
            movementDirection.y = 0f;
            if (movementDirection.sqrMagnitude <= 0.000001f)
            {
                return;
            }

            Vector3 normal = player.GetLastGroundNormal();
            if (normal.sqrMagnitude <= 0.01f)
            {
                return;
            }

            normal.Normalize();
            // The angle between the ground normal and world up equals the slope's incline, so flat
            // ground gives 0 and returns just below.
            cachedSlopeAngle = Vector3.Angle(normal, Vector3.up);
            if (cachedSlopeAngle <= 0.01f)
            {
                return;
            }

            // Projecting world up onto the ground plane gives the steepest uphill direction. Its
            // length is the sine of the slope angle, so the 0.0001 squared-length guard also exits
            // on slopes under about 0.57 degrees.
            Vector3 uphill = Vector3.ProjectOnPlane(Vector3.up, normal);
            if (uphill.sqrMagnitude <= 0.0001f)
            {
                return;
            }

            uphill.Normalize();
            float alignment = Vector3.Dot(movementDirection.normalized, uphill);
            // A positive dot product means the move has an uphill component. Moving straight
            // uphill gives 1, and moving across the slope gives about 0.
            cachedClimbingSlope = alignment > 0.01f;

            // The bonus applies on any qualifying slope, whether the player is moving up, across
            // or down, and is clamped to the range 0 to 0.5. For example, 0.2 gives a drain of
            // 1.2, and 0.8 is limited to 1.5.
            terrainDrainMultiplier = 1f + Mathf.Clamp(flatSlopeDrainBonus.Value, 0f, 0.5f);
        }

        /// <summary>
        /// Wet comes from either the player's status effect or the environment. Freezing and cold
        /// come from the environment, and cold counts only when it is not freezing, so those two
        /// never stack, while wet stacks with either. Speed factors are clamped to 0.7 to 1 and
        /// drain and exertion factors are floored at 1, so weather can only slow and tire the
        /// player.
        /// </summary>
        private void UpdateWeatherFactors(Player player)
        {
            weatherSpeedMultiplier = 1f;
            weatherDrainMultiplier = 1f;
            weatherExertionMultiplier = 1f;
            weatherRecoveryMultiplier = 1f;
            cachedWet = false;
            cachedCold = false;
            cachedFreezing = false;

            if (!enableWeatherEffects.Value)
            {
                return;
            }

            SEMan statusEffects = player.GetSEMan();
            // A null status-effect manager counts as no wet effect; the environment check still
            // applies.
            bool hasWetStatus = statusEffects != null && statusEffects.HaveStatusEffect(SEMan.s_statusEffectWet);
            cachedWet = hasWetStatus || EnvMan.IsWet();
            cachedFreezing = EnvMan.IsFreezing();
            cachedCold = !cachedFreezing && EnvMan.IsCold();

            // Stacked effects multiply. Wet and freezing together can bring speed down to 0.7 ×
            // 0.7 = 0.49 and recovery to 0.85 × 0.72 = 0.612.
            if (cachedWet)
            {
                weatherSpeedMultiplier *= Mathf.Clamp(wetSpeedMultiplier.Value, 0.7f, 1f);
                weatherDrainMultiplier *= Mathf.Max(1f, wetDrainMultiplier.Value);
                weatherExertionMultiplier *= Mathf.Max(1f, wetExertionMultiplier.Value);
                weatherRecoveryMultiplier *= 0.85f;
            }

            if (cachedFreezing)
            {
                weatherSpeedMultiplier *= Mathf.Clamp(freezingSpeedMultiplier.Value, 0.7f, 1f);
                weatherDrainMultiplier *= Mathf.Max(1f, freezingDrainMultiplier.Value);
                weatherExertionMultiplier *= Mathf.Max(1f, freezingExertionMultiplier.Value);
                weatherRecoveryMultiplier *= 0.72f;
            }
            else if (cachedCold)
            {
                weatherDrainMultiplier *= Mathf.Max(1f, coldDrainMultiplier.Value);
                weatherExertionMultiplier *= Mathf.Max(1f, coldExertionMultiplier.Value);
                weatherRecoveryMultiplier *= 0.88f;
            }
        }

        /// <summary>
        /// Leaves neutral values unless compatibility is enabled and the reflected members resolve.
        /// Otherwise it calls the injury plugin's IsActiveFor(player) and GetRunSpeedMultiplier()
        /// on its static Instance. Exertion is scaled whenever the injury is active, while the
        /// speed cap also needs the penalty setting to be on.
        /// </summary>
        private void UpdateInjuryCompatibility(Player player)
        {
            injurySpeedMultiplier = 1f;
            injuryExertionMultiplier = 1f;

            if (!enableInjuryCompatibility.Value)
            {
                return;
            }

            ResolveInjuryReflection();
            if (!injuryReflectionUsable)
            {
                return;
            }

            try
            {
                object injuryPlugin = injuryInstanceField.GetValue(null);
                if (injuryPlugin == null)
                {
                    return;
                }

                bool active = (bool)injuryIsActiveForMethod.Invoke(injuryPlugin, new object[] { player });
                if (!active)
                {
                    return;
                }

                // The returned ceiling is clamped to the range 0.3 to 1. A returned 0.1 therefore
                // counts as 0.3.
                float injuryMultiplier = Mathf.Clamp((float)injuryRunSpeedMultiplierMethod.Invoke(injuryPlugin, null), 0.3f, 1f);
                if (applyInjurySpeedCompatibilityPenalty.Value)
                {
                    // When a YoureInjured-compatible lost-sprint limitation is
                    // visibly active, its value is the limitation's own supplied
                    // running ceiling. Do not then cube or otherwise stack it with
                    // Valheim/Survival View's encumbrance/weight speed bands to
                    // create a second over-punitive sprint governor.
                    injurySpeedMultiplier = injuryMultiplier;
                }

                // Severity is the missing fraction of speed. A multiplier of 0.6 with strength 1.5
                // gives exertion 1 + 0.4 × 1.5 = 1.6, and a negative strength counts as 0.
                float severity = 1f - injuryMultiplier;
                injuryExertionMultiplier = 1f + severity * Mathf.Max(0f, injuryExertionPenaltyStrength.Value);
            }
            catch
            {
                // Any failure marks reflection unusable and restores neutral values. This includes
                // a throwing call or a return value that fails the bool or float cast. The plugin
                // type stays cached, so the next call fetches the members again and, if they are
                // found, retries.
                injuryReflectionUsable = false;
                injurySpeedMultiplier = 1f;
                injuryExertionMultiplier = 1f;
            }
        }

        /// <summary>
        /// Returns at once while reflection is usable. Assemblies are scanned until the plugin type
        /// is found, and the type is then cached. While the plugin is absent, every call scans
        /// again.
        /// </summary>
        private void ResolveInjuryReflection()
        {
            if (injuryReflectionUsable)
            {
                return;
            }

            if (injuryPluginType == null)
            {
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int assemblyIndex = 0; assemblyIndex < assemblies.Length; assemblyIndex++)
                {
                    Type candidate = assemblies[assemblyIndex].GetType("YoureInjured.YoureInjuredPlugin");
                    if (candidate != null)
                    {
                        injuryPluginType = candidate;
                        break;
                    }
                }
            }

            if (injuryPluginType == null)
            {
                return;
            }

            // All three members are fetched fresh each time this runs. Reflection counts as usable
            // only when the static Instance field, IsActiveFor(Player) and parameterless
            // GetRunSpeedMultiplier all exist.
            injuryInstanceField = injuryPluginType.GetField("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            injuryIsActiveForMethod = injuryPluginType.GetMethod(
                "IsActiveFor",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null,
                new[] { typeof(Player) },
                null);
            injuryRunSpeedMultiplierMethod = injuryPluginType.GetMethod(
                "GetRunSpeedMultiplier",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null,
                Type.EmptyTypes,
                null);
            injuryReflectionUsable = injuryInstanceField != null && injuryIsActiveForMethod != null && injuryRunSpeedMultiplierMethod != null;
        }
    }
}
