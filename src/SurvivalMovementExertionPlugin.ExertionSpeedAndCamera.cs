/*
 * Tracks the local player's running exertion and drives the speed, stamina-drain, recovery-lock,
 * camera-sway, field-of-view and adrenaline audio effects built from it; warnings 612 and 618
 * (obsolete members) are silenced for the whole file. UpdateExertion runs each frame: it raises or
 * lowers exertion and sprintBuild and moves the player in and out of baseline recovery. The
 * internal methods are called from game hooks to rescale jog and run speed, scale the run stamina
 * drain and put it back, cap speed, and force jogging or walking while recovery limits apply.
 * UpdateVisualMotion computes smoothed sway offsets that ApplyCameraSway later adds to the camera
 * position. Field of view follows smoothedExertionVisual through a chain of tiers, and adrenaline
 * handles threat checks and audio ducking.
 */
#pragma warning disable 612, 618

using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SurvivalMovementExertion
{
    public sealed partial class SurvivalMovementExertionPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns recovery breathing progress from 0 (just started) to 1 (done). Fatigue recovery
        /// takes precedence and uses the baseline breathing progress. Push recovery stages derive
        /// it from time left: with a 20 s jog cap, a 10 s taper and 15 s remaining, RecoveryOne
        /// gives 1 - 15/30 = 0.5. Outside any recovery the result is 1.
        /// </summary>
        private float GetRecoveryBreathingProgress()
        {
            if (fatigueRecoveryActive)
                return baselineExhaustionBreathingProgress;
            if (pushState == PushState.RecoveryOne)
            {
                // A floor of one second keeps the division defined even when both settings are
                // zero.
                float duration = Mathf.Max(
                    1f,
                    recoveryOneJogCapSeconds.Value
                    + recoveryOneBreathingTaperSeconds.Value);
                // Clamping the ratio keeps progress at 0 if more time is left than the configured
                // duration.
                return 1f - Mathf.Clamp01(pushStateRemaining / duration);
            }

            if (pushState == PushState.RecoveryTwo)
            {
                float duration = Mathf.Max(
                    1f,
                    recoveryTwoWalkOnlySeconds.Value);
                return 1f - Mathf.Clamp01(pushStateRemaining / duration);
            }

            // No recovery stage is active, so breathing counts as finished.
            return 1f;
        }

        /// <summary>
        /// Per-frame exertion model, with exertion kept in 0..100. While sprinting, exertion rises
        /// by the gain rate times the terrain, weather, injury and bridge multipliers times dt. For
        /// example, 10 per second at a combined 1.2 over a 0.02 s frame adds 0.24. Otherwise it
        /// falls toward 0. sprintBuild ramps to 1 over the build-up time and back to 0 over the
        /// recovery time. The method then handles when baseline recovery starts and ends.
        /// </summary>
        private void UpdateExertion(Player player)
        {
            Vector3 moveDirection = player.GetMoveDir();
            moveDirection.y = 0f;

            // Compares squared lengths against the squared threshold, which avoids a square root.
            bool moving = moveDirection.sqrMagnitude > MinimumInputMagnitude * MinimumInputMagnitude;
            // A forced exhausted jog does not count as sprinting, so exertion cannot keep climbing
            // while the lock holds.
            bool actuallySprinting = player.IsRunning() && moving && !ShouldForceExhaustedJog(player);
            float dt = Time.deltaTime;

            if (actuallySprinting)
            {
                float bridgeGain = SurvivalMovementExertionBridge.GetExertionGainMultiplier(player);
                float gain = terrainExertionMultiplier
                    * weatherExertionMultiplier
                    * injuryExertionMultiplier
                    * bridgeGain;

                exertion = Mathf.Clamp(
                    exertion + Mathf.Max(0f, exertionGainPerSecond.Value) * gain * dt,
                    0f,
                    100f);

                sprintBuild = Mathf.MoveTowards(
                    sprintBuild,
                    1f,
                    dt / Mathf.Max(
                        MinimumDuration,
                        sprintBuildUpSeconds.Value));
            }
            else
            {
                // Standing still uses the stationary multiplier, floored at 1 so standing never
                // recovers slower than moving.
                float stationaryMultiplier = moving
                    ? 1f
                    : Mathf.Max(1f, stationaryRecoveryMultiplier.Value);
                float recovery = Mathf.Max(0f, exertionRecoveryPerSecond.Value)
                    * weatherRecoveryMultiplier
                    * SurvivalMovementExertionBridge.GetRecoveryMultiplier(player)
                    * stationaryMultiplier;

                // MoveTowards stops exactly at 0 and never overshoots into negative exertion.
                exertion = Mathf.MoveTowards(exertion, 0f, recovery * dt);

                sprintBuild = Mathf.MoveTowards(
                    sprintBuild,
                    0f,
                    dt / Mathf.Max(
                        MinimumDuration,
                        sprintBuildRecoverySeconds.Value));
            }

            // One movement-recovery lock persists from first fatigue until its
            // own requirements are met; breathing has an independent release.
            float stamina = Mathf.Clamp01(player.GetStaminaPercentage());
            // The trigger is capped at 25% stamina whatever the configured value.
            float triggerThreshold = Mathf.Clamp(exhaustionTriggerStaminaPercentage.Value, 0f, 0.25f);
            // Including last frame's sprint and any build above 0.2 means stamina that runs out
            // just as the sprint key drops still counts as sprint fatigue.
            bool sprintContext = actuallySprinting || wasSprinting || sprintBuild > 0.2f;
            if (pushState == PushState.Normal && RecoveryMovementPolicy.ShouldBeginBaseline(
                sprintContext,
                player.GetStamina(),
                stamina,
                triggerThreshold))
            {
                // Breathing starts only on the transition into the lock, so it is not restarted
                // every frame while the condition stays true.
                if (!baselineMovementRecoveryActive)
                    BeginBaselineExhaustionBreathing("stamina threshold reached");

                baselineMovementRecoveryActive = true;
                fatigueRecoveryActive = true;
                // Taking the maximum means a repeated trigger never shortens a jog timer that is
                // already running.
                exhaustedJogRemaining = Mathf.Max(
                    exhaustedJogRemaining,
                    Mathf.Max(0f, exhaustedJogSeconds.Value));
            }

            // The countdown is floored at 0, so later checks can compare it with 0 directly.
            if (exhaustedJogRemaining > 0f)
                exhaustedJogRemaining = Mathf.Max(0f, exhaustedJogRemaining - dt);

            // Only the movement lock is released here. fatigueRecoveryActive and breathing stay on
            // until the separate check below passes.
            if (baselineMovementRecoveryActive && RecoveryMovementPolicy.CanReleaseMovement(
                exhaustedJogRemaining,
                stamina,
                Mathf.Clamp(emergencySprintReleaseStaminaPercentage.Value, 0.05f, 1f)))
            {
                baselineMovementRecoveryActive = false;
                LogVerbose("Realistic Running: baseline sprint lock released; breathing recovery continues independently.");
            }

            // Fatigue recovery ends only after the jog timer has run out and stamina, exertion and
            // breathing all pass. When baseline breathing is disabled, breathing is treated as
            // already satisfied.
            if (fatigueRecoveryActive && exhaustedJogRemaining <= 0f)
            {
                float recoveryStamina = Mathf.Clamp(recoveryStaminaPercentage.Value, 0.05f, 1f);
                float recoveryExertion = Mathf.Clamp(recoveryExertionPercentage.Value, 0f, 100f);
                bool breathingSafe = !enableBaselineExhaustionBreathing.Value
                    || baselineExhaustionBreathingCompleted;

                if (stamina >= recoveryStamina
                    && exertion <= recoveryExertion
                    && breathingSafe)
                {
                    fatigueRecoveryActive = false;
                    EndBaselineExhaustionBreathing();
                }
            }

            // Saved last so that the next frame's sprintContext can see this frame's sprint.
            wasSprinting = actuallySprinting;
        }

        /// <summary>
        /// Each Record*Hook method only increments its own call counter. PrepareCheckRun and
        /// ApplyCameraSway call two of them in this file.
        /// </summary>
        internal void RecordSetControlsHook()
        {
            setControlsHookCalls++;
        }

        internal void RecordJogSpeedHook()
        {
            jogSpeedHookCalls++;
        }

        internal void RecordRunSpeedHook()
        {
            runSpeedHookCalls++;
        }

        internal void RecordCheckRunHook()
        {
            checkRunHookCalls++;
        }

        internal void RecordCameraHook()
        {
            cameraHookCalls++;
        }

        /// <summary>
        /// Smooths only the length of the movement input and leaves its direction raw. The length
        /// moves toward the target by dt/duration per frame, so a full 0→1 change takes the
        /// acceleration time, and a drop takes the deceleration time. With 0.5 s acceleration and
        /// 0.02 s frames, it rises 0.04 per frame. Ineligible players, or smoothing turned off, get
        /// the raw input back.
        /// </summary>
        internal Vector3 SmoothMoveInput(Player player, Vector3 rawMoveDirection)
        {
            if (!IsMovementEligible(player) || !enableInputSmoothing.Value)
                return rawMoveDirection;

            float targetMagnitude = Mathf.Clamp01(rawMoveDirection.magnitude);
            float duration = targetMagnitude > smoothedInputMagnitude
                ? Mathf.Max(MinimumDuration, accelerationSeconds.Value)
                : Mathf.Max(MinimumDuration, decelerationSeconds.Value);

            smoothedInputMagnitude = Mathf.MoveTowards(
                smoothedInputMagnitude,
                targetMagnitude,
                Time.deltaTime / duration);

            // With no meaningful input the result is zero at once. The smoothed magnitude has
            // still decayed this frame, so the next press starts from that lower value.
            if (targetMagnitude <= MinimumInputMagnitude)
                return Vector3.zero;

            return rawMoveDirection.normalized * Mathf.Clamp01(smoothedInputMagnitude);
        }

        /// <summary>
        /// Jog speed is the direction factor times the world factor, scaled further by the
        /// exhausted-jog factor (clamped 0.35..1) while the baseline lock forces a jog. The product
        /// is clamped to 0.2..1.35. Ineligible players get 1, leaving game speed unchanged.
        /// </summary>
        internal float GetJogSpeedMultiplier(Player player)
        {
            if (!IsMovementEligible(player))
                return 1f;

            float multiplier = GetDirectionalSpeedMultiplier(player);
            multiplier *= GetWorldMovementMultiplier(player);

            if (ShouldForceExhaustedJog(player))
                multiplier *= Mathf.Clamp(exhaustedJogSpeedMultiplier.Value, 0.35f, 1.0f);

            return Mathf.Clamp(multiplier, 0.2f, 1.35f);
        }

        /// <summary>
        /// Sprint speed multiplier. While the player is forced to jog or push-locked it returns the
        /// jog value, so sprinting gains nothing. Otherwise it multiplies the direction factor, the
        /// build ramp, the high-exertion slowdown and the world factor, then applies the push or
        /// adrenaline boost. The final clamp of 0.2..8 is wider than the jog clamp so that those
        /// boosts can take effect.
        /// </summary>
        internal float GetRunSpeedMultiplier(Player player)
        {
            if (!IsMovementEligible(player))
                return 1f;

            if (ShouldForceExhaustedJog(player) || IsPushSprintLocked())
                return GetJogSpeedMultiplier(player);

            float topMultiplier = Mathf.Clamp(topSprintSpeedMultiplier.Value, 0.8f, 1.65f);
            float startFraction = Mathf.Clamp(sprintStartSpeedFraction.Value, 0.35f, 1.0f);
            // Build ramps from top × start fraction to top. With top 1.2, start 0.6 and build 0.5,
            // lerp(0.72, 1.2, 0.5) = 0.96.
            float buildMultiplier = Mathf.Lerp(
                topMultiplier * startFraction,
                topMultiplier,
                Mathf.Clamp01(sprintBuild));

            float exertionFraction = GetHighExertionFraction();
            // At full high exertion the run factor reaches the configured slowdown (0.5..1). Below
            // the high-exertion start it stays at 1.
            float exertionMultiplier = Mathf.Lerp(
                1f,
                Mathf.Clamp(highExertionRunSpeedMultiplier.Value, 0.5f, 1.0f),
                exertionFraction);

            float multiplier = GetDirectionalSpeedMultiplier(player);
            multiplier *= buildMultiplier;
            multiplier *= exertionMultiplier;
            multiplier *= GetWorldMovementMultiplier(player);

            if (pushState == PushState.Pushing)
                multiplier *= Mathf.Clamp(pushSpeedMultiplier.Value, 1.0f, 4.0f);
            else if (pushState == PushState.Adrenaline)
                multiplier *= Mathf.Clamp(adrenalineSpeedMultiplier.Value, 0.1f, 6.0f);

            return Mathf.Clamp(multiplier, 0.2f, 8f);
        }

        /// <summary>
        /// Combines the terrain, weather and injury speed factors with the bridge factor, clamped
        /// to 0.2..1.35 so stacked penalties cannot stop movement entirely.
        /// </summary>
        private float GetWorldMovementMultiplier(Player player)
        {
            float multiplier = terrainSpeedMultiplier
                * weatherSpeedMultiplier
                * injurySpeedMultiplier;

            multiplier *= SurvivalMovementExertionBridge.GetMovementMultiplier(player);

            return Mathf.Clamp(multiplier, 0.2f, 1.35f);
        }

        /// <summary>
        /// Hook before the native run check. When the player is locked into a jog or push recovery,
        /// it sets result to false and returns false to deny running. Otherwise it scales the drain
        /// in place and returns true. It records the original drain in state so that
        /// RestoreCheckRunDrain can put it back afterward.
        /// </summary>
        internal bool PrepareCheckRun(
            Player player,
            ref float nativeRunStaminaDrain,
            ref bool result,
            ref RunDrainPatchState state)
        {
            // Resetting state first leaves RestoreDrain false on every early return, which makes
            // the later restore a no-op there.
            state = default;
            RecordCheckRunHook();

            if (!IsMovementEligible(player))
                return true;

            if (ShouldForceExhaustedJog(player) || IsPushSprintLocked())
            {
                result = false;
                return false;
            }

            state.RestoreDrain = true;
            state.OriginalDrain = nativeRunStaminaDrain;
            // The restore writes back the unscaled value, so each call scales from the original
            // drain rather than from an already scaled one.
            nativeRunStaminaDrain = nativeRunStaminaDrain * GetRunStaminaDrainMultiplier(player);
            return true;
        }

        internal void RestoreCheckRunDrain(
            ref float nativeRunStaminaDrain,
            RunDrainPatchState state)
        {
            if (state.RestoreDrain)
                nativeRunStaminaDrain = state.OriginalDrain;
        }

        /// <summary>
        /// Run drain is the product of the base factor (0.02..2), the high-exertion rise (1 up to a
        /// cap of 1..4), terrain slope cost, weather and the bridge factor. The unclamped product
        /// is kept in lastRunDrainMultiplier, and the returned value is clamped to 0.01..configured
        /// maximum.
        /// </summary>
        private float GetRunStaminaDrainMultiplier(Player player)
        {
            float baseMultiplier = Mathf.Clamp(baseRunStaminaDrainMultiplier.Value, 0.02f, 2f);
            float exertionFraction = GetHighExertionFraction();
            float exertionMultiplier = Mathf.Lerp(
                1f,
                Mathf.Clamp(highExertionDrainMultiplier.Value, 1f, 4f),
                exertionFraction);

            float bridgeMultiplier = SurvivalMovementExertionBridge
                .GetRunDrainMultiplier(player);

            float slopeCost = terrainDrainMultiplier;
            // While boosted on a climb, only 70% of the slope's extra cost applies. For example, a
            // slope cost of 1.5 becomes 1 + 0.5 × 0.7 = 1.35.
            if (IsPushOrAdrenaline() && cachedClimbingSlope)
            {
                float excess = Mathf.Max(0f, slopeCost - 1f);
                // Uphill pressure remains but cannot instantly outdrain a boost.
                slopeCost = 1f + excess * 0.7f;
            }

            lastRunDrainMultiplier = baseMultiplier
                * exertionMultiplier
                * slopeCost
                * weatherDrainMultiplier
                * bridgeMultiplier;

            float maximum = Mathf.Clamp(maximumCombinedRunDrainMultiplier.Value, 0.25f, 8f);
            return Mathf.Clamp(
                lastRunDrainMultiplier,
                0.01f,
                maximum);
        }

        /// <summary>
        /// True while the baseline lock or its jog timer is still active for an eligible player.
        /// </summary>
        private bool ShouldForceExhaustedJog(Player player)
        {
            return IsMovementEligible(player)
                && RecoveryMovementPolicy.BaselineActive(
                    baselineMovementRecoveryActive,
                    exhaustedJogRemaining);
        }

        /// <summary>
        /// Folds the baseline lock and the two push recovery stages into one limit for
        /// RecoveryMovementPolicy. The push stages count only while the push sprint lock holds.
        /// </summary>
        private RecoveryMovementLimit GetRecoveryMovementLimit()
        {
            return RecoveryMovementPolicy.GetLimit(
                RecoveryMovementPolicy.BaselineActive(
                    baselineMovementRecoveryActive,
                    exhaustedJogRemaining),
                IsPushSprintLocked() && pushState == PushState.RecoveryOne,
                IsPushSprintLocked() && pushState == PushState.RecoveryTwo);
        }

        /// <summary>
        /// Records the sprint request before the policy can overwrite it, so the raw intent stays
        /// available. The push state is loaded before the limit is read, because the limit depends
        /// on it.
        /// </summary>
        internal void EnforceRecoveryControls(Player player, ref bool run)
        {
            if (!IsMovementEligible(player)) return;
            EnsurePushStateLoaded(player);
            lastSprintInputRequested = run;
            run = RecoveryMovementPolicy.AllowSprint(
                GetRecoveryMovementLimit(),
                run);
        }

        internal bool IsRecoveryMovementLocked(Player player)
        {
            return IsMovementEligible(player)
                && GetRecoveryMovementLimit() != RecoveryMovementLimit.None;
        }

        /// <summary>
        /// The run flag is filtered on every call. Walk is forced only under WalkOnly, and only
        /// then is the original walk flag saved in state so that it can be restored.
        /// </summary>
        internal void PrepareRecoveryWalking(
            Character character,
            ref bool run,
            ref bool walk,
            ref RecoveryWalkPatchState state)
        {
            // Cleared first so that RestoreWalk is false whenever no walk override was applied.
            state = default;
            Player player = character as Player;
            if (!IsMovementEligible(player)) return;
            EnsurePushStateLoaded(player);

            RecoveryMovementLimit limit = GetRecoveryMovementLimit();
            run = RecoveryMovementPolicy.AllowSprint(limit, run);
            if (limit == RecoveryMovementLimit.WalkOnly)
            {
                state.RestoreWalk = true;
                state.OriginalWalk = walk;
                walk = RecoveryMovementPolicy.ForceWalk(limit, walk);
            }
        }

        /// <summary>
        /// Applies the policy's speed cap only while a recovery limit is active. It passes the
        /// current jog multiplier, so the cap tracks the same jog speed the jog hook produces.
        /// </summary>
        internal void EnforceRecoverySpeedCap(
            Player player,
            ref float speedFactor,
            float jogBaseSpeed,
            float runBaseSpeed,
            float walkBaseSpeed,
            bool runFactor)
        {
            if (!IsMovementEligible(player)) return;
            RecoveryMovementLimit limit = GetRecoveryMovementLimit();
            if (limit == RecoveryMovementLimit.None) return;

            speedFactor = RecoveryMovementPolicy.CapSpeedFactor(
                limit,
                speedFactor,
                jogBaseSpeed,
                runBaseSpeed,
                walkBaseSpeed,
                GetJogSpeedMultiplier(player),
                runFactor);
        }

        /// <summary>
        /// Weights the speed penalty by how much of the local movement points backward or sideways,
        /// normalised by the sum of the components. For example, a forward-right diagonal gives
        /// forward 0.707 and side 0.707. With a sideways factor of 0.8, that is (0.707 + 0.566) /
        /// 1.414 ≈ 0.9.
        /// </summary>
        private float GetDirectionalSpeedMultiplier(Player player)
        {
            Vector3 moveDirection = player.GetMoveDir();
            moveDirection.y = 0f;

            // Without input there is no direction to judge, so speed is left unchanged.
            if (moveDirection.sqrMagnitude <= MinimumInputMagnitude * MinimumInputMagnitude)
                return 1f;

            Vector3 localDirection = player.transform.InverseTransformDirection(
                moveDirection.normalized);

            float forward = Mathf.Max(0f, localDirection.z);
            float backward = Mathf.Max(0f, -localDirection.z);
            float side = Mathf.Abs(localDirection.x);
            float total = forward + backward + side;

            if (total <= MinimumInputMagnitude)
                return 1f;

            float backwardMultiplier = Mathf.Clamp(backwardSpeedMultiplier.Value, 0.35f, 1.0f);
            float sidewaysMultiplier = Mathf.Clamp(sidewaysSpeedMultiplier.Value, 0.35f, 1.0f);

            float weighted = forward * 1f
                           + backward * backwardMultiplier
                           + side * sidewaysMultiplier;

            return weighted / total;
        }

        /// <summary>
        /// Fraction of the way from the high-exertion start to 100. With the start at 70 and
        /// exertion at 85, that is 15/30 = 0.5. Clamping the start to 1..99 keeps the denominator
        /// at least 1.
        /// </summary>
        private float GetHighExertionFraction()
        {
            float start = Mathf.Clamp(highExertionStart.Value, 1f, 99f);
            return Mathf.Clamp01((exertion - start) / (100f - start));
        }

        /// <summary>
        /// Visual intensity is the largest of three signals: eased exertion between the
        /// tunnel-vision start and full points, low stamina scaled to 0.6, and unfinished recovery
        /// breathing scaled to 0.96. For example, at 23.5% stamina the low-stamina term is 0.5,
        /// which contributes 0.3.
        /// </summary>
        private float GetVisualIntensity(Player player)
        {
            if (!IsMovementEligible(player))
                return 0f;

            float start = Mathf.Clamp(tunnelVisionStartExertion.Value, 0f, 95f);
            // A full point at least 0.1 above the start keeps InverseLerp from getting a
            // zero-width range.
            float full = Mathf.Clamp(tunnelVisionFullExertion.Value, start + 0.1f, 100f);
            float normalized = Mathf.InverseLerp(start, full, exertion);

            // Eased edges remove the visible threshold at vision 0 and full intensity.
            float exertionIntensity = SmoothStep01(normalized);

            float stamina = Mathf.Clamp01(player.GetStaminaPercentage());
            // This is 1 at or below 5% stamina and falls to 0 at 42%.
            float lowStaminaIntensity = 1f - Mathf.InverseLerp(
                0.05f,
                0.42f,
                stamina);

            // The breathing term starts at 1 and fades as progress reaches 1.
            float recoveryBreathing = IsAnyRecoveryBreathingActive()
                ? 1f - Mathf.Clamp01(GetRecoveryBreathingProgress())
                : 0f;

            return Mathf.Clamp01(Mathf.Max(
                exertionIntensity,
                lowStaminaIntensity * 0.6f,
                recoveryBreathing * 0.96f));
        }

        /// <summary>
        /// Hermite smoothstep 3v² − 2v³ with zero slope at both ends. For example, 0.25 maps to
        /// 0.15625 and 0.5 maps to 0.5.
        /// </summary>
        private static float SmoothStep01(float value)
        {
            value = Mathf.Clamp01(value);
            return value * value * (3f - 2f * value);
        }

        /// <summary>
        /// Builds target sway from a run cycle and a breathing cycle, then eases the smoothed
        /// offsets toward it. Ineligible players, and sway switched off, ease toward zero instead
        /// of snapping, so any existing offset fades out.
        /// </summary>
        private void UpdateVisualMotion(Player player)
        {
            if (!IsMovementEligible(player))
            {
                SmoothCameraSwayToward(0f, 0f);
                return;
            }

            Vector3 moveDirection = player.GetMoveDir();
            moveDirection.y = 0f;

            bool moving = moveDirection.sqrMagnitude > MinimumInputMagnitude * MinimumInputMagnitude;
            float visualIntensity = GetVisualIntensity(player);

            if (!enableCameraSway.Value)
            {
                SmoothCameraSwayToward(0f, 0f);
                return;
            }

            Vector3 velocity = player.GetVelocity();
            velocity.y = 0f;
            float speed = velocity.magnitude;

            // Full sway scale is reached at 10 m/s times the top sprint multiplier. A multiplier
            // of 1.2 needs 12 m/s of horizontal speed.
            float speedSwayScale = Mathf.Clamp01(speed / Mathf.Max(
                0.1f,
                10f * Mathf.Max(1f, topSprintSpeedMultiplier.Value)));

            // Sprint sway blends 65% speed and 35% build, and applies only to a real, unforced
            // sprint with input.
            float sprintSway = player.IsRunning()
                && moving
                && !ShouldForceExhaustedJog(player)
                    ? Mathf.Clamp01(speedSwayScale * 0.65f + Mathf.Clamp01(sprintBuild) * 0.35f)
                    : 0f;

            float sprintFrequency = Mathf.Lerp(
                Mathf.Clamp(sprintSwayFrequencyLow.Value, 0.2f, 4f),
                Mathf.Clamp(sprintSwayFrequencyHigh.Value, 0.2f, 4f),
                sprintSway);

            float breathingFrequency = Mathf.Lerp(
                Mathf.Clamp(breathSwayFrequencyLow.Value, 0.05f, 1.5f),
                Mathf.Clamp(breathSwayFrequencyHigh.Value, 0.05f, 1.5f),
                visualIntensity);

            float runPhase = Time.time * Mathf.PI * 2f * sprintFrequency;
            float breathPhase = Time.time * Mathf.PI * 2f * breathingFrequency;

            // A gentle run cycle plus a return beat gives pacing without a heavy head bob.
            float runCycleVertical = Mathf.Sin(runPhase) * 0.66f
                                   + Mathf.Sin(runPhase * 2f + 0.55f) * 0.09f;
            // The side sway runs at half the run frequency, so there is one side swing for every
            // two vertical cycles.
            float runCycleSide = Mathf.Sin(runPhase * 0.5f + 0.35f);
            float breathSway = Mathf.Sin(breathPhase);

            float vertical =
                  runCycleVertical * Mathf.Max(0f, sprintBobVerticalMeters.Value) * sprintSway
                + breathSway * Mathf.Max(0f, fatigueBreathSwayMeters.Value) * visualIntensity;

            // Side sway is damped to 85% and has no breathing term, so breathing moves the view
            // only vertically.
            float side =
                  runCycleSide * Mathf.Max(0f, sprintBobSideMeters.Value) * sprintSway * 0.85f;

            SmoothCameraSwayToward(vertical, side);
        }

        /// <summary>
        /// SmoothDamp keeps its velocity in the two velocity fields between frames, which needs one
        /// call per frame for smooth motion. The 0.03 s floor avoids a near-zero smoothing time,
        /// and the infinite speed cap lets the easing time alone govern movement.
        /// </summary>
        private void SmoothCameraSwayToward(float targetVertical, float targetSide)
        {
            float duration = Mathf.Max(0.03f, cameraSwaySmoothingSeconds.Value);

            smoothedCameraSwayVertical = Mathf.SmoothDamp(
                smoothedCameraSwayVertical,
                targetVertical,
                ref cameraSwayVerticalVelocity,
                duration,
                float.PositiveInfinity,
                Time.deltaTime);

            smoothedCameraSwaySide = Mathf.SmoothDamp(
                smoothedCameraSwaySide,
                targetSide,
                ref cameraSwaySideVelocity,
                duration,
                float.PositiveInfinity,
                Time.deltaTime);
        }

        /// <summary>
        /// Adds the smoothed sway to the camera position. Distance and minimum distance are stored
        /// before any early exit, so they stay current even while sway is skipped. With
        /// closest-zoom-only set, sway applies only within the tolerance of the minimum distance.
        /// Side sway follows the camera's right axis, and vertical sway follows world up.
        /// </summary>
        internal void ApplyCameraSway(
            Player player,
            GameCamera camera,
            ref Vector3 position,
            float distance,
            float minimumDistance)
        {
            RecordCameraHook();
            latestCameraDistance = distance;
            latestCameraMinimumDistance = minimumDistance;

            if (!enableCameraSway.Value
                || !IsMovementEligible(player)
                || camera == null)
            {
                return;
            }

            if (cameraSwayClosestZoomOnly.Value
                && distance > minimumDistance + Mathf.Max(0f, closestZoomTolerance.Value))
            {
                return;
            }

            if (Mathf.Abs(smoothedCameraSwayVertical) <= 1e-05f
                && Mathf.Abs(smoothedCameraSwaySide) <= 1e-05f)
            {
                return;
            }

            position += camera.transform.right * smoothedCameraSwaySide;
            position += Vector3.up * smoothedCameraSwayVertical;
        }

        private float GetExertionVisualIntensity()
        {
            return smoothedExertionVisual;
        }

        /// <summary>
        /// Stores only the local player's input for that frame. Other characters' calls are
        /// ignored, so GetVisualTierTarget can tell from visualInputPlayer whether measured input
        /// exists.
        /// </summary>
        internal void RecordVisualRunInput(Player player, Vector3 rawMovement, bool allowedRun)
        {
            if (player == null || player != Player.m_localPlayer) return;
            visualInputPlayer = player;
            rawMovement.y = 0f;
            visualRawMovementRequested = rawMovement.sqrMagnitude > MinimumInputMagnitude * MinimumInputMagnitude;
            visualSprintRequested = allowedRun;
        }

        /// <summary>
        /// Prefers the input recorded by RecordVisualRunInput and falls back to the live move
        /// direction and running flag when none was recorded for this player. The tier is 3 for
        /// adrenaline, 2 for pushing and 1 otherwise. Recovery limits and whether any stamina is
        /// left are also passed to VisualRunIntent.
        /// </summary>
        private float GetVisualTierTarget(Player player)
        {
            if (!IsMovementEligible(player)) return 0f;
            Vector3 fallbackMove = player.GetMoveDir();
            fallbackMove.y = 0f;
            bool inputMeasured = visualInputPlayer == player;
            bool rawMovement = inputMeasured ? visualRawMovementRequested : fallbackMove.sqrMagnitude > MinimumInputMagnitude * MinimumInputMagnitude;
            bool sprintRequested = inputMeasured ? visualSprintRequested : player.IsRunning();
            float tier = pushState == PushState.Adrenaline ? 3f : pushState == PushState.Pushing ? 2f : 1f;
            return VisualRunIntent.GetTarget(
                true,
                rawMovement,
                sprintRequested,
                GetRecoveryMovementLimit() != RecoveryMovementLimit.None,
                player.GetStamina() > 0f,
                tier);
        }

        /// <summary>
        /// Each clamp floors the next tier at the previous one, so the field of view never
        /// decreases from walk to flow to push to adrenaline. Tiers 0–1, 1–2 and 2–3 interpolate
        /// between those pairs. For example, tier 1.5 lands halfway between the flow and push
        /// values.
        /// </summary>
        private float GetFovForVisualTier(float tier)
        {
            float walk = Mathf.Clamp(flowStateBaseFov.Value, 40f, 100f);
            float flow = Mathf.Clamp(flowStateMaximumFov.Value, walk, 110f);
            float push = Mathf.Clamp(pushStateFov.Value, flow, 115f);
            float adrenaline = Mathf.Clamp(adrenalineStateFov.Value, push, 120f);
            if (tier <= 1f) return Mathf.Lerp(walk, flow, Mathf.Clamp01(tier));
            if (tier <= 2f) return Mathf.Lerp(flow, push, Mathf.Clamp01(tier - 1f));
            return Mathf.Lerp(push, adrenaline, Mathf.Clamp01(tier - 2f));
        }

        private float GetSaturationForVisualTier(float tier)
        {
            float flow = Mathf.Clamp(flowSaturationMultiplier.Value, 1f, 1.25f);
            // Tier 1 reaches half of the saturation boost, and each tier above adds 0.25. For
            // example, tier 2 gives 0.75 and tier 3 gives the full value.
            float amount = tier <= 1f ? Mathf.Clamp01(tier) * 0.5f : 0.5f + (Mathf.Clamp(tier, 1f, 3f) - 1f) * 0.25f;
            return Mathf.Lerp(1f, flow, amount);
        }

        /// <summary>
        /// Outside adrenaline, this clears the combat fields and fades out the audio duck each
        /// frame. Inside adrenaline, the onset window is measured as 210 minus the time remaining.
        /// For example, with 208 s remaining and a 3 s onset, 2 s have elapsed and audio stays
        /// ducked. adrenalineFovOverride ends at -1 on every path.
        /// </summary>
        private void UpdateAdrenalineSensory(Player player)
        {
            if (pushState != PushState.Adrenaline || player == null)
            {
                adrenalineFovOverride = -1f;
                adrenalineCombatSpike = 0f;
                adrenalineCombatLostAt = -1f;
                adrenalineLastEnemyDistance = float.MaxValue;
                EndAdrenalineOnsetAudioMute();
                return;
            }

            float onset = Mathf.Clamp(adrenalineOnsetSeconds.Value, 0.1f, 20f);
            float elapsed = Mathf.Max(0f, 210f - pushStateRemaining);
            bool inOnset = elapsed < onset;

            UpdateAdrenalineCombatState(player);

            if (inOnset)
            {
                BeginAdrenalineOnsetAudioMute();
            }
            else
            {
                EndAdrenalineOnsetAudioMute();
            }

            adrenalineFovOverride = -1f;
        }

        /// <summary>
        /// Finds monster-faction characters via reflected methods, cached after the first lookup. A
        /// threat counts as faced when it is within range and the horizontal gaze dot product meets
        /// the threshold. Facing one sets the spike to 1. After that the spike decays as 1 −
        /// progress², taking longer near the nearest threat. For example, 2 s into a 4 s decay
        /// gives 0.75.
        /// </summary>
        private void UpdateAdrenalineCombatState(Player player)
        {
            float range = Mathf.Clamp(adrenalineCombatRange.Value, 4f, 100f);
            float requiredDot = Mathf.Clamp(adrenalineFacingDotThreshold.Value, -1f, 1f);
            float nearestDistance = float.MaxValue;
            bool threatFaced = false;

            try
            {
                if (getAllCharactersMethod == null)
                    getAllCharactersMethod = AccessTools.Method(
                        typeof(Character),
                        "GetAllCharacters");

                if (isMonsterFactionMethod == null)
                    isMonsterFactionMethod = AccessTools.Method(
                        typeof(Character),
                        "IsMonsterFaction");

                IEnumerable enumeration = getAllCharactersMethod == null
                    ? null
                    : getAllCharactersMethod.Invoke(null, null) as IEnumerable;

                Camera gameplayCamera = GetGameplayCamera();
                Vector3 gaze = gameplayCamera == null
                    ? player.transform.forward
                    : gameplayCamera.transform.forward;

                gaze.y = 0f;
                // When the camera points almost straight up or down, its flattened forward vector
                // is too short, so the player's facing is used instead.
                if (gaze.sqrMagnitude < MinimumInputMagnitude)
                    gaze = player.transform.forward;

                gaze.Normalize();

                if (enumeration != null)
                {
                    foreach (object candidateObject in enumeration)
                    {
                        Character candidate =
                            candidateObject as Character;

                        if (candidate == null
                            || candidate == player
                            || !candidate.gameObject.activeInHierarchy)
                        {
                            continue;
                        }

                        bool isThreat = isMonsterFactionMethod != null
                            && (bool)isMonsterFactionMethod.Invoke(
                                candidate,
                                null);

                        if (!isThreat)
                            continue;

                        Vector3 offset =
                            candidate.transform.position
                            - player.transform.position;

                        float distance = offset.magnitude;
                        // The nearest distance is recorded before the range check, so threats out
                        // of range still set the decay speed.
                        nearestDistance = Mathf.Min(
                            nearestDistance,
                            distance);

                        // Targets closer than 0.05 m are skipped because their direction is
                        // unreliable.
                        if (distance > range
                            || distance < 0.05f)
                        {
                            continue;
                        }

                        offset.y = 0f;
                        if (offset.sqrMagnitude <=
                            MinimumInputMagnitude)
                        {
                            continue;
                        }

                        float dot = Vector3.Dot(
                            gaze,
                            offset.normalized);

                        if (dot >= requiredDot)
                            threatFaced = true;
                    }
                }
            }
            catch
            {
                // Combat sensation is non-critical and must not destabilise movement.
            }

            if (threatFaced)
            {
                adrenalineCombatSpike = 1f;
                adrenalineCombatLostAt = -1f;
                adrenalineLastEnemyDistance = nearestDistance;
                return;
            }

            // An already faded spike is snapped to 0 so the decay timing below is not started.
            if (adrenalineCombatSpike <= MinimumInputMagnitude)
            {
                adrenalineCombatSpike = 0f;
                return;
            }

            // The loss time is stamped only once, so decay progress is measured from when the
            // threat was last faced.
            if (adrenalineCombatLostAt < 0f)
                adrenalineCombatLostAt = Time.time;

            // With no threat seen at all, proximity is 0 and the far decay time applies.
            float proximity = nearestDistance == float.MaxValue
                ? 0f
                : Mathf.InverseLerp(range, 0f, nearestDistance);

            float decayDuration = Mathf.Lerp(
                Mathf.Clamp(adrenalineCombatDecayFarSeconds.Value, 0.5f, 30f),
                Mathf.Clamp(adrenalineCombatDecayNearSeconds.Value, 0.5f, 30f),
                proximity);

            float progress = Mathf.Clamp01(
                (Time.time - adrenalineCombatLostAt)
                / Mathf.Max(0.1f, decayDuration));

            adrenalineCombatSpike = 1f
                - (progress * progress);
            adrenalineLastEnemyDistance = nearestDistance;
        }

        /// <summary>
        /// The first call saves the listener volume and sets the heartbeat source to ignore
        /// listener volume so it stays audible. It also schedules the next beat immediately. Every
        /// call then moves the duck further toward full.
        /// </summary>
        private void BeginAdrenalineOnsetAudioMute()
        {
            if (!adrenalineOnsetAudioMuted)
            {
                audioListenerVolumeBeforeAdrenalineMute = AudioListener.volume;
                if (heartbeatAudioSource != null)
                    SetBooleanProperty(
                        heartbeatAudioSource.GetType(),
                        heartbeatAudioSource,
                        "ignoreListenerVolume",
                        true);

                heartbeatNextBeatTime = Time.unscaledTime;
                adrenalineOnsetAudioMuted = true;
            }

            UpdateAdrenalineAudioDuck(1f);
        }

        /// <summary>
        /// The fade-out is gradual unless immediate is set. Volume and the heartbeat setting are
        /// restored only once the blend reaches 0, so this must keep being called until then, which
        /// UpdateAdrenalineSensory does every frame.
        /// </summary>
        private void EndAdrenalineOnsetAudioMute(bool immediate = false)
        {
            if (!adrenalineOnsetAudioMuted) return;

            if (immediate)
                adrenalineAudioDuckBlend = 0f;
            else
                UpdateAdrenalineAudioDuck(0f);

            if (adrenalineAudioDuckBlend > 0f) return;

            AudioListener.volume = audioListenerVolumeBeforeAdrenalineMute;
            if (heartbeatAudioSource != null)
                SetBooleanProperty(
                    heartbeatAudioSource.GetType(),
                    heartbeatAudioSource,
                    "ignoreListenerVolume",
                    false);

            adrenalineOnsetAudioMuted = false;
        }

        /// <summary>
        /// Listener volume is the saved volume times lerp(1, 0.3, eased blend), so a full duck
        /// leaves 30%. For example, a blend of 0.5 eases to 0.5 and gives 65%. Unscaled time keeps
        /// the fade moving when the game's time scale changes.
        /// </summary>
        private void UpdateAdrenalineAudioDuck(float target)
        {
            float fadeSeconds = Mathf.Clamp(
                adrenalineAudioFadeSeconds.Value,
                0.1f,
                5f);

            adrenalineAudioDuckBlend = Mathf.MoveTowards(
                adrenalineAudioDuckBlend,
                target,
                Time.unscaledDeltaTime / fadeSeconds);

            AudioListener.volume = audioListenerVolumeBeforeAdrenalineMute
                * Mathf.Lerp(
                    1f,
                    0.3f,
                    SmoothStep01(adrenalineAudioDuckBlend));
        }

        /// <summary>
        /// Returns the world camera captured by ApplyGameCameraFov, or Camera.main if none has been
        /// captured yet.
        /// </summary>
        private Camera GetGameplayCamera()
        {
            return gameplayCamera != null
                ? gameplayCamera
                : Camera.main;
        }

        /// <summary>
        /// While active, this claims the given camera manager. It saves its field of view and
        /// target once per manager, overwrites both with the tier value and returns false. When the
        /// mod is off or there is no local player, it writes the saved values back, but only for
        /// the manager it claimed, and returns true.
        /// </summary>
        internal bool ApplyNativeFovSource(
            GameCamera manager,
            ref float nativeFov,
            ref float nativeTarget)
        {
            if (!modEnabled.Value
                || Player.m_localPlayer == null)
            {
                if (nativeFovClaimed && ownedFovManager == manager)
                {
                    nativeFov = nativeFovBeforeClaim;
                    nativeTarget = nativeFovTargetBeforeClaim;
                    nativeFovClaimed = false;
                }

                return true;
            }

            if (!nativeFovClaimed || ownedFovManager != manager)
            {
                ownedFovManager = manager;
                nativeFovBeforeClaim = nativeFov;
                nativeFovTargetBeforeClaim = nativeTarget;
                nativeFovClaimed = true;
            }

            // Scaling by 3 maps the smoothed visual onto the tier range, so a visual of 0.5
            // becomes tier 1.5.
            nativeFov = nativeTarget = GetFovForVisualTier(
                smoothedExertionVisual * 3f);
            return false;
        }

        /// <summary>
        /// Writes the saved field of view back to the claimed manager through reflected fields. The
        /// null-conditional calls skip any field that is not found.
        /// </summary>
        private void RestoreNativeFovOwnership()
        {
            if (!nativeFovClaimed || ownedFovManager == null)
                return;

            AccessTools.Field(typeof(GameCamera), "m_fov")
                ?.SetValue(ownedFovManager, nativeFovBeforeClaim);
            AccessTools.Field(typeof(GameCamera), "m_fovTarget")
                ?.SetValue(ownedFovManager, nativeFovTargetBeforeClaim);
            nativeFovClaimed = false;
        }

        /// <summary>
        /// Caches the world camera for GetGameplayCamera and gives the sky camera the same field of
        /// view so the two views line up.
        /// </summary>
        internal void ApplyGameCameraFov(Camera worldCamera, Camera skyCamera)
        {
            if (!modEnabled.Value || Player.m_localPlayer == null || worldCamera == null)
                return;

            gameplayCamera = worldCamera;
            float fov = GetFovForVisualTier(smoothedExertionVisual * 3f);
            worldCamera.fieldOfView = fov;
            if (skyCamera != null) skyCamera.fieldOfView = fov;
            lastAppliedFov = fov;
            cameraFovHookCalls++;
        }
    }
}
