/*
 * Covers what happens when the plug-in first loads. Each test calls Scene.Start with config
 * entries written before load, then checks the generated config file, the plug-in log and the
 * loaded audio clips. Two tests check the migration of old default values: values still at a
 * legacy default are rewritten once, hand-tuned values stay, and the four escape-safety values
 * migrate only as a complete set.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Jobs 1 and 2: loading and the legacy-default migrations.</summary>
    public class LoadTests
    {
        [Fact]
        public void LoadWritesEveryEntryPatchesEveryTargetAndLoadsTheSounds()
        {
            // Verbose logging is switched on so the log records each patched target.
            var host = Scene.Start("Debug/EnableVerboseLogging=true");
            string config = File.ReadAllText(Scene.ConfigPath);
            // Only lines with " = " that are not "#" comments count as entries, so descriptions
            // and range notes in the file are left out of the 143.
            Assert.Equal(143, config.Split('\n').Count(l => l.Contains(" = ") && !l.StartsWith("#")));
            Assert.Contains("WindRushMaximumAlpha = 0.24", config);
            Assert.Contains("# Acceptable value range: From 0.05 to 0.65", config);

            string log = Scene.Log;
            // Exactly ten "patched" lines are expected, and none may report a missing or failed
            // target.
            Assert.Equal(10, log.Split('\n').Count(l => l.Contains("Realistic Running: patched ")));
            Assert.DoesNotContain("could not find", log);
            Assert.DoesNotContain("failed to patch", log);
            Assert.Contains("[Info   :Realistic Running] Realistic Running 1.6.11 loaded.", log);

            // The names are sorted so the check does not depend on the order the clips were loaded
            // in.
            string[] clips = UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.AudioClip>().Select(c => c.name).OrderBy(n => n).ToArray();
            Assert.Equal(new[] { "RealisticRunning_BloodPulse", "RealisticRunning_FlowBreath", "RealisticRunning_HeavyBreath", "RealisticRunning_ShallowBreath", "RealisticRunning_StompFootsteps", "SurvivalMovementExertion_Heartbeat" }, clips);

            // The debug controls were not enabled, so F8 must not produce any diagnostic output.
            host.Run("key F8");
            Assert.DoesNotContain("diagnostic", Scene.Log);
        }
    
        [Fact]
        public void LoadMigratesUntouchedLegacyDefaultsOnceAndKeepsHandTunedValues()
        {
            // TopSprintSpeedMultiplier=1.3 is the only value here that is not a legacy default, so
            // it is the one expected to survive.
            var host = Scene.Start(
                "Sprint/SprintStartSpeedFraction=0.78", "Sprint/TopSprintSpeedMultiplier=1.3",
                "Fatigue Recovery/MinimumExhaustedJogSeconds=8", "Fatigue Recovery/ExhaustedJogSpeedMultiplier=0.84",
                "Fatigue Recovery/RecoveryStaminaPercentage=0.38", "Fatigue Recovery/RecoveryExertionPercentage=45",
                "Push State Machine/TapRatePerSecond=4", "Visuals/PushStateFov=77", "Audio/RunStartAudioSeconds=7.5");
            string config = File.ReadAllText(Scene.ConfigPath);
            foreach (string migrated in new[] { "SprintStartSpeedFraction = 0.72", "MinimumExhaustedJogSeconds = 5.5", "ExhaustedJogSpeedMultiplier = 0.88",
                "RecoveryStaminaPercentage = 0.28", "TapRatePerSecond = 3", "PushStateFov = 80", "RunStartAudioSeconds = 15" })
                Assert.Contains(migrated, config);
            Assert.Contains("TopSprintSpeedMultiplier = 1.3", config);
            // Seven keys change but only five migration lines are expected, which fits the four
            // fatigue values migrating as one group.
            Assert.Equal(5, Scene.Log.Split('\n').Count(l => l.Contains("Realistic Running: migrated")));

            // Loading the migrated file again changes nothing, so nothing is saved.
            System.DateTime written = File.GetLastWriteTimeUtc(Scene.ConfigPath);
            // The pause makes sure a second save would get a later write time than the first one.
            System.Threading.Thread.Sleep(20);
            host.Run("reload");
            Assert.Equal(written, File.GetLastWriteTimeUtc(Scene.ConfigPath));
            Assert.Equal(5, Scene.Log.Split('\n').Count(l => l.Contains("Realistic Running: migrated")));
        }

        [Fact]
        public void EscapeSafetyProfileMigratesOnlyWhenAllFourValuesAreLegacy()
        {
            // RecoveryExertionPercentage is 50 here, so only three of the four values match the
            // legacy set and none of them may change.
            Scene.Start("Fatigue Recovery/MinimumExhaustedJogSeconds=8", "Fatigue Recovery/ExhaustedJogSpeedMultiplier=0.84",
                "Fatigue Recovery/RecoveryStaminaPercentage=0.38", "Fatigue Recovery/RecoveryExertionPercentage=50");
            string config = File.ReadAllText(Scene.ConfigPath);
            Assert.Contains("MinimumExhaustedJogSeconds = 8", config);
            Assert.Contains("RecoveryExertionPercentage = 50", config);
            Assert.DoesNotContain("escape safety", Scene.Log);
        }
    }
}
