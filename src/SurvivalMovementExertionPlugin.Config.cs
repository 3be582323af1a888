/*
 * Registers every tunable setting of the movement plug-in with BepInEx and keeps each returned
 * ConfigEntry in a field of the partial plug-in class. Settings are grouped under sections such as
 * General, Debug, Movement, Sprint, Push State Machine, Terrain, Weather, Visuals and Audio. Each
 * entry's type follows its default literal, so most are float, toggles are bool and the diagnostic
 * key is a KeyCode. Binding order does not follow section order: several sections are bound in
 * more than one place. Many file keys also differ from their field names, so search the file by
 * key rather than by field.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using UnityEngine;

namespace SurvivalMovementExertion
{
    public sealed partial class SurvivalMovementExertionPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Each Bind returns the value already saved in the BepInEx .cfg file when that section and
        /// key exist; the default only fills a missing key. Renaming a section or key string
        /// therefore orphans players' saved values, while renaming the C# field does not. Every
        /// field assigned here stays null until this method runs, so nothing may read them earlier.
        /// </summary>
        private void BindConfig()
        {
            // Defaults to true, so a newly created file starts with the plug-in on. The push state
            // machine has its own separate toggle further down.
            modEnabled = Config.Bind("General", "Enabled", true, "Turns Realistic Running on or off without removing the DLL.");
            // The entry is typed KeyCode from its F8 default, so a saved value has to name a
            // KeyCode member.
            diagnosticKey = Config.Bind("Debug", "DiagnosticKey", KeyCode.F8, "Diagnostic key used only while EnableDebugControls is true.");
            // The DiagnosticKey entry above exists in the file whether or not this gate is on.
            enableDebugControls = Config.Bind("Debug", "EnableDebugControls", false, "Enables test-only F7/F8/F9/F10 controls. Leave disabled during normal play.");
            // Both this logging switch and the HUD below default to false, so a fresh file logs
            // and shows nothing extra.
            enableVerboseLogging = Config.Bind("Debug", "EnableVerboseLogging", false, "Writes detailed audio transitions, state changes and stamina accounting to BepInEx/LogOutput.log. Leave disabled during normal play.");
            showDiagnosticHud = Config.Bind("Debug", "ShowDiagnosticHud", false, "Shows a small top-left exertion readout for balancing. Leave off for normal play.");

            enableInputSmoothing = Config.Bind("Movement", "EnableInputSmoothing", true,
                "Smooths input magnitude while preserving immediate turning direction. This creates acceleration and deceleration without steering lag.");
            // With defaults, building up takes 0.28 s and settling takes 0.18 s, so starting is
            // 0.1 s slower than stopping.
            accelerationSeconds = Config.Bind("Movement", "AccelerationSeconds", 0.28f,
                "Seconds for a stationary player to build toward full movement input. Higher values feel heavier.");
            decelerationSeconds = Config.Bind("Movement", "DecelerationSeconds", 0.18f,
                "Seconds for movement input to settle after keys are released. Higher values feel less abrupt.");
            // Defaults rank the directions as sideways 0.86 and backward 0.7. A speed of 10 scaled
            // by them would become 8.6 sideways and 7 backward.
            backwardSpeedMultiplier = Config.Bind("Movement", "BackwardSpeedMultiplier", 0.7f,
                "Speed while moving directly backward. Diagonal movement blends naturally between forward, sideways and backward values.");
            sidewaysSpeedMultiplier = Config.Bind("Movement", "SidewaysSpeedMultiplier", 0.86f,
                "Speed while moving directly sideways.");

            // With the default start fraction of 0.72, the remaining 0.28 of top sprint speed is
            // gained across these 1.35 s.
            sprintBuildUpSeconds = Config.Bind("Sprint", "SprintBuildUpSeconds", 1.35f,
                "Seconds for sprinting to build from the initial run into maximum speed.");
            // With defaults, sprint starts at 0.72 × 1.45 ≈ 1.04 times native run speed, barely
            // above a normal run, and climbs to 1.45 over 1.35 seconds.
            sprintStartSpeedFraction = Config.Bind("Sprint", "SprintStartSpeedFraction", 0.72f,
                "Fraction of top sprint speed available the instant sprinting begins. It rises to full TopSprintSpeedMultiplier over SprintBuildUpSeconds. V1.1.1 starts close to normal run speed, then visibly builds into a faster sprint.");
            // Measured against native run speed, a native speed of 10 would reach 14.5 at this
            // default before exertion, terrain and weather.
            topSprintSpeedMultiplier = Config.Bind("Sprint", "TopSprintSpeedMultiplier", 1.45f,
                "Maximum healthy forward sprint multiplier relative to Valheim's native running speed. V1.1.4 gives a clearly faster full sprint while retaining build-up, exertion and recovery.");
            // The build fades in 0.6 s but takes 1.35 s to build, so stopping briefly loses the
            // build more than twice as fast as it was gained.
            sprintBuildRecoverySeconds = Config.Bind("Sprint", "SprintBuildRecoverySeconds", 0.6f,
                "Seconds for sprint build-up to fade after the player stops running.");
            // At 0.15 the native drain falls to 15%, so the same pool lasts about 6.7 times as
            // long before terrain, weather and exertion apply.
            baseRunStaminaDrainMultiplier = Config.Bind("Sprint", "BaseRunStaminaDrainMultiplier", 0.15f,
                "Multiplier applied to Valheim's native run stamina drain. 0.15 aims for roughly 45-60 seconds of healthy sustained running with the same stamina pool, before terrain and exertion are considered.");
            // For scale, the default maxima 1.9 (exertion) × 1.5 (uphill) × 1.25 (freezing)
            // multiply to about 3.56, well past this 2.25 cap.
            maximumCombinedRunDrainMultiplier = Config.Bind("Safety", "MaximumCombinedRunDrainMultiplier", 2.25f,
                "Safety cap for all combined run-drain effects from exertion, terrain, weather and compatible survival mods. It keeps a bad situation difficult without making every sprint attempt instantly empty the bar.");
            // On a 100-point pool this is 22 points, 6 short of the 28 that
            // RecoveryStaminaPercentage asks for.
            emergencySprintReleaseStaminaPercentage = Config.Bind("Safety", "EmergencySprintReleaseStaminaPercentage", 0.22f,
                "After the minimum exhausted-jog time ends, sprinting is allowed again once stamina reaches this fraction even while exertion recovery continues. This prevents a long no-sprint lock while keeping escape costly.");

            // "Enabled" also exists under General. The two are separate entries because their
            // sections differ.
            enablePushStateMachine = Config.Bind("Push State Machine", "Enabled", true, "Enables tap-driven Pushing, Adrenaline and fixed recovery states.");
            // At the default rate, entering Pushing takes about 3 × 1.5 = 4.5 taps held over 1.5
            // seconds. Adrenaline then needs a further 13.5 seconds, about 40 more taps.
            pushTapRatePerSecond = Config.Bind("Push State Machine", "TapRatePerSecond", 3f, "E-key taps per second required to begin Pushing. Tune after playtesting. 4/sec proved too hard to sustain continuously for real players in practice.");
            // Like TapRatePerSecond and TapGraceSeconds, this key drops the field's push prefix.
            pushTapSustainSeconds = Config.Bind("Push State Machine", "TapSustainSeconds", 1.5f, "Continuous fast-tap duration required to enter Pushing.");
            // The 0.5 s default is a third of TapSustainSeconds. This bridges a hitch while a real
            // pause still ends the fast-tap state.
            pushTapGraceSeconds = Config.Bind("Push State Machine", "TapGraceSeconds", 0.5f, "How long the fast-tap state survives after the per-second tap count last held. Absorbs single frame hitches (terrain loads, hard landings) that would otherwise expire several taps at once and eject the player from Pushing/Adrenaline build-up.");
            // With defaults, reaching Adrenaline from the first fast tap takes 1.5 + 13.5 = 15 s
            // of tapping, about 45 taps at 3 per second.
            adrenalineContinuousTapSeconds = Config.Bind("Push State Machine", "AdrenalineContinuousTapSeconds", 13.5f, "Continuous fast-tap duration from Pushing before Adrenaline begins.");
            // The stated 1.0 minimum is not enforced by this binding, so a saved value below 1
            // loads as-is.
            pushSpeedMultiplier = Config.Bind("Push State Machine", "PushSpeedMultiplier", 1f, "Multiplier relative to normal sprint speed while Pushing. Minimum 1.0: tapping E must never slow normal sprinting. Adrenaline uses its separate multiplier.");
            // 1.1 against PushSpeedMultiplier's default of 1 gives Adrenaline a 10% edge over
            // Pushing.
            adrenalineSpeedMultiplier = Config.Bind("Push State Machine", "AdrenalineSpeedMultiplier", 1.1f, "Final movement multiplier while Adrenaline is active.");
            // Halving the drain doubles the distance: 0.5 × native drain lasts twice as long on
            // the same pool.
            adrenalineStaminaDrainMultiplier = Config.Bind("Push State Machine", "AdrenalineStaminaDrainMultiplier", 0.5f, "Multiplier applied to Valheim's native sprint stamina drain for the full Adrenaline duration. 0.5 doubles effective stamina range.");
            // At 3 accepted taps per second this adds about 0.15 native stamina points per second
            // on top of normal sprint drain.
            eTapNativeStaminaCost = Config.Bind("Push State Machine", "ETapNativeStaminaCost", 0.05f, "Extra native stamina points spent per accepted E tap while running. Recovery starts only when native stamina is zero.");
            // Keys in the Adrenaline Sensory section omit the field's adrenaline prefix, so this
            // one is OnsetSeconds in the file. The described 70% fall takes game audio from full
            // volume down to 0.3.
            adrenalineOnsetSeconds = Config.Bind("Adrenaline Sensory", "OnsetSeconds", 5f, "Duration of onset audio focus: game audio fades down by 70% and heartbeat_double.wav fades up to full volume. FOV follows the normal Adrenaline tier.");
            // 45 degrees is 40 below the 85-degree AdrenalineStateFov default and 15 below the
            // 60-degree FlowStateBaseFov default.
            adrenalineOnsetFov = Config.Bind("Adrenaline Sensory", "OnsetFov", 45f, "Sharp tunnel FOV used during Adrenaline onset and when an enemy encounter fully re-tightens the tunnel.");
            // Taken with the facing threshold below, these entries describe a monster within 30
            // units and inside the forward cone.
            adrenalineCombatRange = Config.Bind("Adrenaline Sensory", "CombatRange", 30f, "Maximum distance at which a faced monster counts as an Adrenaline combat encounter.");
            // The threshold is a cosine. acos(0.35) ≈ 69.5 degrees off the forward axis, giving a
            // cone about 139 degrees wide. Raising the value narrows the cone.
            adrenalineFacingDotThreshold = Config.Bind("Adrenaline Sensory", "FacingDotThreshold", 0.35f, "Minimum forward-dot value required for a nearby monster to count as faced/engaged. 0.35 is roughly a 70 degree forward cone.");
            // 124 BPM is one double-beat about every 0.48 s.
            adrenalineHeartbeatBaselineBpm = Config.Bind("Adrenaline Sensory", "HeartbeatBaselineBPM", 124f, "Elevated baseline heartbeat throughout Adrenaline sustained phase.");
            // With defaults, 124 × 1.25 = 155 BPM during a faced encounter, above the 150
            // HeartbeatMaximumBPM default.
            adrenalineCombatHeartbeatMultiplier = Config.Bind("Adrenaline Sensory", "CombatHeartbeatMultiplier", 1.25f, "Heartbeat multiplier during a faced combat encounter. 1.25 is the specified +25% spike.");
            // Losing a near encounter decays over 8 s and a far one over 2.5 s, so the far decay
            // runs 3.2 times faster.
            adrenalineCombatDecayNearSeconds = Config.Bind("Adrenaline Sensory", "CombatDecayNearSeconds", 8f, "Slow-start then accelerating decay time after losing a nearby enemy encounter.");
            adrenalineCombatDecayFarSeconds = Config.Bind("Adrenaline Sensory", "CombatDecayFarSeconds", 2.5f, "Faster decay time once clear of nearby enemies.");
            // Bound after the Adrenaline Sensory entries even though its section is Push State
            // Machine. The statement after it works on the value just read: a stored value within
            // 0.0001 of 0.5 is overwritten with 1, so 0.5 cannot be kept, while 0.49 or 0.6 stay
            // as written.
            pushStaminaDrainMultiplier = Config.Bind("Push State Machine", "PushStaminaDrainMultiplier", 1f, "Normal native sprint drain while Pushing, plus ETapNativeStaminaCost per accepted E tap. Adrenaline has its separate drain multiplier.");
            // One-time migration for players who saved the meaningless previous default.
            if (Mathf.Abs(pushStaminaDrainMultiplier.Value - 0.5f) < 0.0001f) pushStaminaDrainMultiplier.Value = 1f;
            // Sprint and push stay locked for both Recovery One phases added together: 50 + 30 =
            // 80 seconds with defaults.
            recoveryOneJogCapSeconds = Config.Bind("Push State Machine", "RecoveryOneJogCapSeconds", 50f, "First phase of Pushing recovery. Walking/jogging allowed; sprint/push remain locked until all of Recovery One finishes.");
            // This phase follows the 50-second jog-cap phase, so with defaults it covers seconds
            // 50 to 80 of recovery.
            recoveryOneBreathingTaperSeconds = Config.Bind("Push State Machine", "RecoveryOneBreathingTaperSeconds", 30f, "Final breathing taper phase of Recovery One; sprint/push stay locked until this phase also completes.");
            // The 120-second burnout is longer than both Recovery One phases combined.
            recoveryTwoWalkOnlySeconds = Config.Bind("Push State Machine", "RecoveryTwoWalkOnlySeconds", 120f, "Adrenaline burnout duration during which jogging, sprinting and pushing are locked.");

            // Bound apart from the other Terrain entries further down; all of them share the
            // Terrain section name.
            flatSlopeDrainBonus = Config.Bind("Terrain", "FlatSlopeDrainBonus", 0.0135f,
                "Flat stamina-drain bonus on any slope, replacing the previous angle-scaled slope drain.");
            // The key adds a Sprint prefix that the field lacks. At a constant 1.5 per second,
            // exertion goes from 0 to the 35 high-exertion start in about 23.3 s and to 100 in
            // about 66.7 s.
            exertionGainPerSecond = Config.Bind("Exertion", "SprintExertionGainPerSecond", 1.5f,
                "Exertion gained per second while sprinting on neutral ground. A long hard run approaches high exertion.");
            // At constant rates, walking recovery of 2.5 per second takes exertion from 100 to the
            // 55 recovery threshold in 45 / 2.5 = 18 s. Standing uses 2.5 × 1.75 = 4.375 per
            // second and takes about 10.3 s. Sprint gain of 1.5 per second is slower than either.
            exertionRecoveryPerSecond = Config.Bind("Exertion", "RecoveryPerSecond", 2.5f,
                "Exertion removed per second while walking or resting. Recovery is intentionally slower than the old version so hard running has a believable after-effect.");
            stationaryRecoveryMultiplier = Config.Bind("Exertion", "StationaryRecoveryMultiplier", 1.75f,
                "Extra exertion recovery while standing still. Resting should recover you faster than walking onward.");
            // This value is on the 0–100 exertion scale. Late-run speed moves toward
            // HighExertionRunSpeedMultiplier (0.84) between here and 100.
            highExertionStart = Config.Bind("Exertion", "HighExertionStart", 35f,
                "Exertion percentage where heavy breathing, tunnel vision and late-run penalties begin building. V1.1.1 starts the feedback earlier so the player can feel effort building before complete exhaustion.");
            // The 0.84 late-run floor is a little below the 0.88 exhausted-jog multiplier.
            highExertionRunSpeedMultiplier = Config.Bind("Exertion", "HighExertionRunSpeedMultiplier", 0.84f,
                "Minimum late-run speed multiplier at 100 exertion. Exhaustion should feel heavy, not like walking through glue.");
            // 1.9 on its own stays under the 2.25 combined cap.
            highExertionDrainMultiplier = Config.Bind("Exertion", "HighExertionDrainMultiplier", 1.9f,
                "Additional stamina-drain multiplier reached at maximum exertion. Sustained hard running becomes less efficient instead of ending abruptly.");

            // Stamina thresholds here are fractions of the pool (0.08 = 8%), while the exertion
            // thresholds are on a 0–100 scale (35, 55, 8, 88). With defaults the stamina
            // thresholds run 0.08 trigger, 0.22 emergency release, 0.28 full recovery.
            exhaustionTriggerStaminaPercentage = Config.Bind("Fatigue Recovery", "ExhaustionTriggerStaminaPercentage", 0.08f,
                "Stamina percentage threshold used after native stamina reaches zero. Remaining stamina never starts a recovery movement lock.");
            // The file key is MinimumExhaustedJogSeconds, not the field name.
            exhaustedJogSeconds = Config.Bind("Fatigue Recovery", "MinimumExhaustedJogSeconds", 5.5f,
                "Minimum number of seconds the player remains in a hard-jog recovery state after sprinting to near-zero stamina.");
            // As a multiplier, 0.88 turns a jog of 5 units per second into 4.4.
            exhaustedJogSpeedMultiplier = Config.Bind("Fatigue Recovery", "ExhaustedJogSpeedMultiplier", 0.88f,
                "Jog-speed multiplier during hard fatigue recovery.");
            // The descriptions ask for both this stamina fraction and the exertion threshold
            // below; with defaults that means 28% of the pool and exertion down to 55.
            recoveryStaminaPercentage = Config.Bind("Fatigue Recovery", "RecoveryStaminaPercentage", 0.28f,
                "Stamina percentage required before hard fatigue can end.");
            recoveryExertionPercentage = Config.Bind("Fatigue Recovery", "RecoveryExertionPercentage", 55f,
                "Exertion percentage required before hard fatigue can end. This gives exhaustion a believable recovery period after a long run.");

            // Defaults to on. The angle entries below are in degrees.
            enableHillEffects = Config.Bind("Terrain", "EnableHillEffects", true,
                "Applies uphill and downhill movement/exertion effects using Valheim's real ground normal.");
            // Hill effects span the 28 degrees between the 7-degree grace angle and the 35-degree
            // full-penalty angle. Slopes below the grace angle have no hill effect.
            hillGraceAngle = Config.Bind("Terrain", "HillGraceAngle", 7f, "Slope angle in degrees before hill effects begin.");
            // 35 is also the HighExertionStart default, but this one is degrees of slope and that
            // one is an exertion value.
            hillFullPenaltyAngle = Config.Bind("Terrain", "HillFullPenaltyAngle", 35f, "Slope angle in degrees where maximum hill effects apply.");
            // The key adds a Max prefix. At full penalty the default leaves 1 − 0.22 = 0.78 of
            // speed when moving directly uphill.
            uphillSpeedPenalty = Config.Bind("Terrain", "MaxUphillSpeedPenalty", 0.22f,
                "Maximum speed reduction while moving directly uphill on a steep slope.");
            uphillDrainMultiplier = Config.Bind("Terrain", "MaxUphillDrainMultiplier", 1.5f,
                "Maximum extra run stamina drain while moving directly uphill on a steep slope.");
            // The uphill maxima default to 1.5 for drain and 1.65 for exertion, so exertion climbs
            // more steeply than drain on the same hill.
            uphillExertionMultiplier = Config.Bind("Terrain", "MaxUphillExertionMultiplier", 1.65f,
                "Maximum extra exertion build while moving directly uphill on a steep slope.");
            // A 0.04 bonus is 4%, far smaller than the 22% uphill loss.
            downhillSpeedBonus = Config.Bind("Terrain", "MaxDownhillSpeedBonus", 0.04f,
                "Maximum small speed bonus while moving directly downhill. Kept low to avoid unsafe runaway movement.");
            // A 0.12 reduction leaves 0.88 of sprint drain at full downhill.
            downhillDrainReduction = Config.Bind("Terrain", "MaxDownhillDrainReduction", 0.12f,
                "Maximum reduction in sprint stamina drain while moving directly downhill.");

            // Cold binds drain and exertion entries but no speed entry, so only wet and freezing
            // have a movement multiplier here.
            enableWeatherEffects = Config.Bind("Weather", "EnableWeatherEffects", true,
                "Applies realistic movement and exertion effects for wet, cold and freezing conditions.");
            wetSpeedMultiplier = Config.Bind("Weather", "WetSpeedMultiplier", 0.97f, "Movement multiplier while wet. Kept mild: wetness should make travel harder without feeling sticky.");
            // The drain keys add Run (WetRunDrainMultiplier, ColdRunDrainMultiplier,
            // FreezingRunDrainMultiplier), which the fields omit.
            wetDrainMultiplier = Config.Bind("Weather", "WetRunDrainMultiplier", 1.14f, "Sprint stamina-drain multiplier while wet.");
            wetExertionMultiplier = Config.Bind("Weather", "WetExertionMultiplier", 1.16f, "Exertion-gain multiplier while wet.");
            coldDrainMultiplier = Config.Bind("Weather", "ColdRunDrainMultiplier", 1.08f, "Sprint stamina-drain multiplier in cold weather.");
            coldExertionMultiplier = Config.Bind("Weather", "ColdExertionMultiplier", 1.1f, "Exertion-gain multiplier in cold weather.");
            // Freezing slows more than wet: 0.95 against 0.97.
            freezingSpeedMultiplier = Config.Bind("Weather", "FreezingSpeedMultiplier", 0.95f, "Movement multiplier in freezing conditions.");
            freezingDrainMultiplier = Config.Bind("Weather", "FreezingRunDrainMultiplier", 1.25f, "Sprint stamina-drain multiplier in freezing conditions.");
            // The exertion multipliers climb from cold 1.1 through wet 1.16 to freezing 1.28.
            freezingExertionMultiplier = Config.Bind("Weather", "FreezingExertionMultiplier", 1.28f, "Exertion-gain multiplier in freezing conditions.");

            // The file keys here spell out the injury add-on's name, while the fields do not.
            enableInjuryCompatibility = Config.Bind("Compatibility", "EnableYoureInjuredCompatibility", true,
                "Reads the installed You're Injured mod through safe reflection. It makes leg injuries build exertion faster and can apply its leg-speed penalty to Player overrides in current Valheim builds.");
            // The default of 0.85 keeps the link at 85% strength; its description treats 0 as off.
            injuryExertionPenaltyStrength = Config.Bind("Compatibility", "InjuryExertionPenaltyStrength", 0.85f,
                "How strongly leg injuries increase exertion. 0 disables the extra exertion link while preserving any direct injury speed effect.");
            applyInjurySpeedCompatibilityPenalty = Config.Bind("Compatibility", "ApplyYoureInjuredSpeedCompatibilityPenalty", true,
                "Applies the existing You're Injured leg-speed multiplier to Player movement. Leave true for current builds where the original injury speed patch targets Character instead of Player. Turn off only if a later You're Injured update already patches Player speed directly.");
            // 0.15 s is about 6–7 refreshes per second, so terrain, weather and injury factors can
            // trail real conditions by up to that long.
            factorRefreshSeconds = Config.Bind("Compatibility", "FactorRefreshSeconds", 0.15f,
                "How often terrain, weather and optional-mod factors are refreshed. Lower values react faster; defaults are light on performance.");

            // The file key is EnableExhaustionTunnelVision, longer than the field name.
            enableTunnelVision = Config.Bind("Visuals", "EnableExhaustionTunnelVision", true,
                "Narrows peripheral vision progressively during sustained sprinting. The effect begins mild, then tightens and pulses more strongly as exertion builds toward exhaustion.");
            // Tunnel vision ramps across an 80-point exertion span, from 8 to 88, so it peaks
            // before exertion reaches 100.
            tunnelVisionStartExertion = Config.Bind("Visuals", "TunnelVisionStartExertion", 8f,
                "Exertion percentage where a faint peripheral narrowing begins during a sustained run. The effect then builds continuously instead of appearing only at complete exhaustion.");
            tunnelVisionFullExertion = Config.Bind("Visuals", "TunnelVisionFullExertion", 88f,
                "Exertion percentage where the tunnel effect reaches its intended maximum before hard exhaustion. Keep this below 100 so the player feels pressure before their stamina is empty.");
            // Alpha on a 0–1 scale. It shares the 0.68 default with CoolEdgeTintStrength, but the
            // two are separate entries.
            maximumTunnelVisionAlpha = Config.Bind("Visuals", "MaximumTunnelVisionAlpha", 0.68f,
                "Maximum edge opacity of the sprint-exhaustion tunnel vision. V1.1.4 narrows the clear centre more rather than simply making the whole screen darker.");
            tunnelVisionPulseStrength = Config.Bind("Visuals", "TunnelVisionPulseStrength", 0.3f,
                "How strongly the tunnel vision gently swells with heavy breathing. This only becomes noticeable as exertion rises.");
            // The tunnel keeps a 0.82 clear radius while the peripheral blur overlay keeps 0.92,
            // so the blur begins further out than the tunnel.
            tunnelVisionClearRadiusAtExhaustion = Config.Bind("Visuals", "TunnelVisionClearRadiusAtExhaustion", 0.82f,
                "Size of the fully clear central view at heavy exhaustion. Lower values make the field of view feel more tightly narrowed; 0.82 keeps combat readable while making fatigue unmistakable.");
            enableWindRushStreaks = Config.Bind("Visuals", "EnableWindRushStreaks", true,
                "Draws subtle pale wind streaks that burst outward from the centre toward all screen edges during a fresh full sprint. The centre remains clear for aiming and combat.");
            // The default comes from DefaultWindStreakCount, and the generic Bind takes the
            // entry's type from that constant.
            windRushStreakCount = Config.Bind("Visuals", "WindRushStreakCount", DefaultWindStreakCount,
                "Number of radial wind streaks. Higher values create a fuller all-angle speed field but can feel visually busy.");
            // A build fraction on a 0–1 scale: 0.52 is just over half of the sprint build.
            windRushStartSprintBuild = Config.Bind("Visuals", "WindRushStartSprintBuild", 0.52f,
                "Sprint build percentage at which wind streaks start. This keeps them out of normal jogging and the first moments of a run.");
            // Only this entry carries an AcceptableValueRange, so BepInEx clamps it to 0.05–0.65,
            // including hand-edited file values. Every other entry accepts any value of its type.
            // Ranges written into their descriptions, such as 0–0.25, 0–0.08 or a 3-second
            // maximum, are not enforced by binding.
            windRushMaximumAlpha = Config.Bind(
                new ConfigDefinition("Visuals", "WindRushMaximumAlpha"),
                0.24f,
                new ConfigDescription(
                    "Brightness / visibility of individual wind streaks at full sprint. This is a slider in BepInEx Configuration Manager when that mod is installed. 0.24 is the current balanced default; try 0.32 for clearer streaks or 0.40 for a much stronger speed effect.",
                    new AcceptableValueRange<float>(0.05f, 0.65f)));
            // Shares the 1.35 default with SprintBuildUpSeconds, but the two are separate entries.
            windRushTravelSpeed = Config.Bind("Visuals", "WindRushTravelSpeed", 1.35f,
                "How quickly radial wind streaks travel away from the screen centre at full sprint.");
            enableCameraSway = Config.Bind("Visuals", "EnableCameraSway", true,
                "Adds subtle sprint bob and heavier breathing sway. It patches the final camera position so it layers after Survival View's Raised Head View.");
            cameraSwayClosestZoomOnly = Config.Bind("Visuals", "CameraSwayClosestZoomOnly", true,
                "When true, camera sway appears only at closest zoom / Survival View, avoiding unwanted third-person camera motion.");
            // The key adds Meters; 0.08 m is 8 cm.
            closestZoomTolerance = Config.Bind("Visuals", "ClosestZoomToleranceMeters", 0.08f,
                "Tolerance used by CameraSwayClosestZoomOnly to recognise Valheim's closest normal third-person zoom.");
            // Sway amplitudes are in metres: 0.013 is 13 mm of vertical bob, 0.009 is 9 mm
            // sideways, and breathing sway peaks at 20 mm.
            sprintBobVerticalMeters = Config.Bind("Visuals", "SprintBobVerticalMeters", 0.013f,
                "Maximum vertical camera bob while sprinting at low exertion. This is deliberately noticeable in Survival View without becoming nauseating.");
            sprintBobSideMeters = Config.Bind("Visuals", "SprintBobSideMeters", 0.009f,
                "Maximum sideways camera bob while sprinting at low exertion.");
            fatigueBreathSwayMeters = Config.Bind("Visuals", "FatigueBreathSwayMeters", 0.02f,
                "Maximum slow breathing sway at high exertion or hard fatigue recovery. This is intentionally small so it feels heavy rather than jittery.");
            // 1.45 Hz is about 87 gait cycles per minute, and the 2.15 Hz high value is about 129.
            sprintSwayFrequencyLow = Config.Bind("Visuals", "SprintSwayFrequencyLowHz", 1.45f,
                "Slow sprint gait frequency in cycles per second. Lower values feel steadier and less jittery.");
            sprintSwayFrequencyHigh = Config.Bind("Visuals", "SprintSwayFrequencyHighHz", 2.15f,
                "Fast sprint gait frequency in cycles per second at full pace.");
            // 0.2 Hz is one breathing cycle every 5 s, about 12 per minute.
            breathSwayFrequencyLow = Config.Bind("Visuals", "BreathSwayFrequencyLowHz", 0.2f,
                "Slow breathing sway frequency at the beginning of visible exertion.");
            breathSwayFrequencyHigh = Config.Bind("Visuals", "BreathSwayFrequencyHighHz", 0.48f,
                "Heavy breathing sway frequency near exhaustion. 0.48 Hz is about 29 breaths per minute.");
            cameraSwaySmoothingSeconds = Config.Bind("Visuals", "CameraSwaySmoothingSeconds", 0.2f,
                "How gently camera sway eases toward its target. Higher values are smoother and reduce jitter.");
            coolEdgeTintStrength = Config.Bind("Visuals", "CoolEdgeTintStrength", 0.68f,
                "How much the peripheral haze shifts toward an airy blue-grey before deepening toward charcoal near exhaustion.");
            // Both depth-of-field toggles here default to true.
            enableNativeDepthOfField = Config.Bind("Visuals", "EnableNativeDepthOfField", true,
                "Uses Valheim's own CameraEffects depth-of-field component during heavy exertion. It focuses on the object in the centre of the view and applies only a mild depth blur.");
            depthOfFieldClosestZoomOnly = Config.Bind("Visuals", "DepthOfFieldClosestZoomOnly", true,
                "When true, exhaustion depth of field only runs at closest zoom / Survival View to keep normal third-person gameplay clear.");
            // On the visual-intensity scale the peripheral blur overlay starts at 0.22, before
            // depth of field starts at 0.34.
            depthOfFieldStartVisualIntensity = Config.Bind("Visuals", "DepthOfFieldStartVisualIntensity", 0.34f,
                "Visual-exhaustion intensity where mild focus blur begins. Tunnel tint can start earlier, but focus blur waits until exertion is meaningful.");
            depthOfFieldMaximumBlurSize = Config.Bind("Visuals", "DepthOfFieldMaximumBlurSize", 0.55f,
                "Maximum native depth-of-field blur size near exhaustion. Kept deliberately modest so the screen centre remains usable in combat.");
            depthOfFieldFocalSizeAtExhaustion = Config.Bind("Visuals", "DepthOfFieldFocalSizeAtExhaustion", 1.1f,
                "Focal range around the point you are looking at near exhaustion. Smaller values create a narrower, more focused view.");
            // The 18 m fallback lies inside the 80 m ray limit bound next.
            depthOfFieldFallbackFocusDistance = Config.Bind("Visuals", "DepthOfFieldFallbackFocusDistance", 18f,
                "Focus distance used when the centre camera ray does not hit terrain or an object.");
            depthOfFieldMaximumFocusDistance = Config.Bind("Visuals", "DepthOfFieldMaximumFocusDistance", 80f,
                "Maximum centre-view ray distance used for exhaustion focus.");

            // The default FOV tiers climb 60 → 70 (flow) → 80 (Pushing) → 85 (Adrenaline), and
            // each step takes VisualTierTransitionSeconds.
            flowStateBaseFov = Config.Bind("Visuals", "FlowStateBaseFov", 60f, "Resting FOV floor. Realistic Running never drives FOV below this value.");
            flowStateMaximumFov = Config.Bind("Visuals", "FlowStateMaximumFov", 70f, "FOV reached as a healthy run settles into flow. This replaces the retired SprintFovBoostDegrees setting.");
            pushStateFov = Config.Bind("Visuals", "PushStateFov", 80f, "FOV reached during E-tap Pushing.");
            adrenalineStateFov = Config.Bind("Visuals", "AdrenalineStateFov", 85f, "FOV reached during automatic Adrenaline.");
            // At the default 1 s per step, the flow-to-Pushing change covers 10 degrees per second
            // and the Pushing-to-Adrenaline change covers 5 degrees per second.
            visualTierTransitionSeconds = Config.Bind("Visuals", "VisualTierTransitionSeconds", 1f,
                "Exact seconds for each transition in both directions, starting at the currently visible FOV. All tier-based effects share this transition.");
            // The default 0.8 s fade is much shorter than the 5 s OnsetSeconds.
            adrenalineAudioFadeSeconds = Config.Bind("Adrenaline Sensory", "AudioFadeSeconds", 0.8f,
                "Smooth fade into and out of onset audio: game audio falls by 70% while the heartbeat rises to full clip volume.");
            // With one exponential time constant, a step change is about 63% complete after 3 s
            // and about 95% after 9 s, the same rising and falling.
            exertionVisualTimeConstantSeconds = Config.Bind("Visuals", "ExertionVisualTimeConstantSeconds", 3f,
                "Single exponential time constant shared by FOV, saturation, clarity, wind rush and peripheral motion blur. Applies equally as exertion rises and falls.");
            enableControlledMotionBlur = Config.Bind("Visuals", "EnableControlledMotionBlur", true,
                "Enables masked radial scene blur in the wind-rush clear-centre zone, scaled by the shared exertion visual value. Native full-frame motion blur stays disabled.");
            enableFlowColorSaturation = Config.Bind("Visuals", "EnableFlowColorSaturation", true,
                "Adds modest saturation from the same exertion-driven flow value as FOV and speed cues.");
            // 1.2 is 20% above the neutral 1.0.
            flowSaturationMultiplier = Config.Bind("Visuals", "FlowSaturationMultiplier", 1.2f,
                "A restrained realistic saturation multiplier at full Adrenaline visuals. Flow and Pushing use proportionally less; neutral is 1.0.");
            enableFlowClarity = Config.Bind("Visuals", "EnableFlowClarity", true,
                "Subtle clarity from the shared smoothed exertion visual value.");
            flowClarityStrength = Config.Bind("Visuals", "FlowClarityStrength", 0.12f,
                "Conservative sharpening strength at full exertion visuals (0-0.25).");
            peripheralMotionBlurStrength = Config.Bind("Visuals", "PeripheralMotionBlurStrength", 0.05f,
                "Radial blur sample distance at full exertion visuals (0-0.08). Always zero inside the wind-rush clear centre.");

            // Unlike the visual toggles around it, this one defaults to false.
            enablePeripheralMotionAwareness = Config.Bind("Visuals", "EnablePeripheralMotionAwareness", false,
                "Optional experimental camera-compensated moving silhouette contrast preservation. Disabled by default to retain the proven rendering. No creature recognition or fine-detail sharpening; does not undo native DOF.");
            peripheralMotionAwarenessStrength = Config.Bind("Visuals", "PeripheralMotionAwarenessStrength", 0.65f,
                "Moving broad-contrast preservation strength (0-1). Applies only outside the existing clear centre; stationary scenery is not intentionally enhanced.");
            enablePeripheralBlurOverlay = Config.Bind("Visuals", "EnablePeripheralBlurOverlay", true,
                "Adds a soft blue-grey focus-softening overlay around the outer edge as exertion builds. It complements Valheim's native depth of field without obscuring the centre.");
            peripheralBlurStartIntensity = Config.Bind("Visuals", "PeripheralBlurStartIntensity", 0.22f,
                "Visual-exhaustion intensity where the subtle peripheral blur overlay begins to appear.");
            // Shares the 0.24 default with WindRushMaximumAlpha, but only that entry is
            // range-checked.
            peripheralBlurMaximumAlpha = Config.Bind("Visuals", "PeripheralBlurMaximumAlpha", 0.24f,
                "Maximum opacity of the soft peripheral blur overlay near heavy exhaustion.");
            peripheralBlurClearRadiusAtExhaustion = Config.Bind("Visuals", "PeripheralBlurClearRadiusAtExhaustion", 0.92f,
                "Clear central radius that remains crisp when the peripheral blur overlay is at maximum strength. Lower values create more outer-edge focus loss.");
            enableExhaustionHeartbeat = Config.Bind("Audio", "EnableExhaustionHeartbeat", true,
                "Plays the supplied double-heartbeat sample as physical exhaustion builds, then spaces the beats out and fades them during recovery.");
            // A value on the pressure scale. The description keeps the heartbeat silent below
            // 0.42.
            heartbeatStartPressure = Config.Bind("Audio", "HeartbeatStartPressure", 0.42f,
                "Exhaustion pressure where the heartbeat first becomes audible. It remains silent during ordinary jogging and light sprinting.");
            // The 88 BPM recovery floor is 36 BPM below the 124 Adrenaline baseline.
            heartbeatRecoveryBpm = Config.Bind("Audio", "HeartbeatRecoveryBPM", 88f,
                "Slowest audible heartbeat rate during the tail end of recovery.");
            // 150 BPM is one double-beat every 0.4 s, and the 88 BPM recovery floor is one about
            // every 0.68 s.
            heartbeatMaximumBpm = Config.Bind("Audio", "HeartbeatMaximumBPM", 150f,
                "Fastest heartbeat rate at hard exhaustion. Values above 160 tend to feel artificial with this double-beat sample.");
            // The heartbeat peak of 0.30 sits below the 0.42 initial exhaustion-breath volume.
            heartbeatMaximumVolume = Config.Bind("Audio", "HeartbeatMaximumVolume", 0.30f,
                "Maximum heartbeat volume at hard exhaustion. Keep low enough that Valheim combat, rain and music still remain audible.");
            heartbeatIntensitySmoothingSeconds = Config.Bind("Audio", "HeartbeatIntensitySmoothingSeconds", 0.75f,
                "How gently the heartbeat rate responds to changing exhaustion. This prevents abrupt BPM jumps when you stop running.");
            enableBloodPulse = Config.Bind("Audio", "EnableBloodPulse", true,
                "Layers a soft, low pressure whoosh swell under the heartbeat thump, plus a faint synced screen-edge pulse. Rides on the existing heartbeat pressure/BPM value; not an independent system.");
            // Whoosh volume spans a tenfold range, from 0.035 at rest to 0.35 at full pressure.
            bloodPulseMinVolume = Config.Bind("Audio", "BloodPulseMinVolume", 0.035f,
                "Whoosh volume at rest, riding under the heartbeat.");
            bloodPulseMaxVolume = Config.Bind("Audio", "BloodPulseMaxVolume", 0.35f,
                "Whoosh volume at full adrenaline pressure. Always kept well below the heartbeat clip's own peak volume so it never competes with the thump.");
            // Bound under Visuals although it sits among Audio entries, so it is found in the file
            // with the visual settings.
            bloodPulseVignetteMaxAlpha = Config.Bind("Visuals", "BloodPulseVignetteMaxAlpha", 0.10f,
                "Maximum opacity of the subtle screen-edge brightness/darkness pulse timed to the heartbeat. Near-subliminal at rest, only clearly perceptible under real exertion or adrenaline.");
            enableMovementAudio = Config.Bind("Audio", "EnableMovementAudio", true,
                "Plays the supplied breathing and footstep layers alongside Valheim's native surface sounds.");
            // Default layer volumes are shallow 0.18, flow 0.16 and heavy 0.28, with stomps at
            // 0.16.
            shallowBreathVolume = Config.Bind("Audio", "ShallowBreathVolume", 0.18f,
                "Volume of Shallow_Breath.wav at run start.");
            flowBreathVolume = Config.Bind("Audio", "FlowBreathVolume", 0.16f,
                "Volume of Medium_Flow_Breathing.wav during a settled run.");
            heavyBreathVolume = Config.Bind("Audio", "HeavyBreathVolume", 0.28f,
                "Volume of Breathing_Heavy.wav on hills, Pushing and Adrenaline.");
            stompFootstepVolume = Config.Bind("Audio", "StompFootstepVolume", 0.16f,
                "Volume of Stomps_Footsteps.wav during the initial run phase.");
            runStartAudioSeconds = Config.Bind("Audio", "RunStartAudioSeconds", 15f,
                "Initial stomp-footstep phase length. Normal breathing and flow visuals use exertion thresholds instead.");
            // The 0 and 3-second limits are descriptive only, because no range is attached to this
            // entry.
            movementAudioCrossfadeSeconds = Config.Bind("Audio", "MovementAudioCrossfadeSeconds", 0.8f,
                "Smooth breathing/footstep transitions in seconds (0 disables fading, maximum 3). Outgoing clips stop when their fade finishes; run phase timing stays unchanged.");
            enableBaselineExhaustionBreathing = Config.Bind("Audio", "EnableBaselineExhaustionBreathing", true,
                "Plays abrupt gasping heavy breathing when normal sprint stamina hits the exhaustion threshold.");
            // Jogging recovery at 120 s takes twice as long as the 60 s of resting.
            exhaustionBreathRestRecoverySeconds = Config.Bind("Audio", "ExhaustionBreathRestRecoverySeconds", 60f,
                "Baseline exhaustion breathing reaches calm after this many seconds while standing or walking.");
            exhaustionBreathJogRecoverySeconds = Config.Bind("Audio", "ExhaustionBreathJogRecoverySeconds", 120f,
                "Baseline exhaustion breathing reaches calm after this many seconds while exhausted and continuing to jog.");
            // 0.42 starts the gasp louder than the 0.28 heavy-breath layer.
            exhaustionBreathInitialVolume = Config.Bind("Audio", "ExhaustionBreathInitialVolume", 0.42f,
                "Immediate heavy-breath volume when normal sprint exhaustion begins.");
            // A pitch of 1.15 plays the clip 15% above normal pitch.
            exhaustionBreathInitialPitch = Config.Bind("Audio", "ExhaustionBreathInitialPitch", 1.15f,
                "Initial heavy-breath clip pitch. The gasp rate itself slows through timed retriggers during recovery.");
            // A bool under its own Interface section, defaulting to false.
            showRecoverySeconds = Config.Bind("Interface", "ShowRecoverySeconds", false,
                "Shows the remaining recovery seconds beside the red recovery bar. Off by default.");
        }
    }
}
