/*
 * Checks how terrain, weather, leg injury and the external bridges change speed, stamina drain and
 * exertion, reading results from the diagnostic HUD through Scene.HudValue, Scene.RunFactor and
 * Scene.Speed, and from the log. Bridge providers and the Survival View authority delegates are
 * static, so tests set them directly and then check how the plug-in reads or clears them.
 */
using System;
using SurvivalMovementExertion;
using SurvivalView;
using Xunit;

namespace Tests
{
    /// <summary>Jobs 10 to 14: hills, weather, injury, the Survival View bridge and the public bridge.</summary>
    public class WorldTests
    {
        [Fact]
        public void SlopeAddsTheDrainBonusAndMarksTheClimbForTheHillBreathing()
        {
            // The HUD and verbose logging are both on because the test reads HUD values and the
            // log; the flat slope bonus is set to 0.5.
            var host = Scene.Start("Debug/ShowDiagnosticHud=true", "Debug/EnableVerboseLogging=true", "Terrain/FlatSlopeDrainBonus=0.5");
            host.Run("slope 10");
            host.Run("run 17");
            Assert.Equal(10f, Scene.HudValue("Slope "));
            // At a slope of 10 the drain is raised by the 0.5 bonus: 0.15 x 1.5 = 0.225.
            Assert.Equal(0.15f * 1.5f, Scene.HudValue("Run drain x"), 2);
            Assert.Contains("audio transition: Hill/RealisticRunning_HeavyBreath", Scene.Log);

            host.Run("slope 0");
            host.Run("run 0.5");
            Assert.Equal(0f, Scene.HudValue("Slope "));
            // Back on flat ground the drain returns to the plain 0.15.
            Assert.Equal(0.15f, Scene.HudValue("Run drain x"), 2);
        }

        [Fact]
        public void WetColdAndFreezingScaleSpeedDrainExertionAndRecovery()
        {
            var host = Scene.Start("Debug/ShowDiagnosticHud=true");
            // The wet status effect is added straight to the player's effect list, with no weather
            // command.
            host.Player.GetSEMan().m_effects.Add(SEMan.s_statusEffectWet);
            host.Run("run 2");
            Assert.Contains("Wet True Cold False Freezing False", Scene.Hud);
            // Wet running is 3% slower and drains 14% more: 1.45 x 0.97 and 0.15 x 1.14.
            Assert.Equal(1.45f * 0.97f, Scene.RunFactor(host), 2);
            Assert.Equal(0.15f * 1.14f, Scene.HudValue("Run drain x"), 2);

            host = Scene.Start("Debug/ShowDiagnosticHud=true");
            host.Run("weather freezing");
            host.Run("run 10");
            Assert.Equal(1.45f * 0.95f, Scene.RunFactor(host), 2);
            Assert.Equal(0.15f * 1.25f, Scene.HudValue("Run drain x"), 2);
            // Ten seconds of freezing running must land exertion between 18.5 and 19.9.
            Assert.InRange(Scene.HudValue("EXERTION "), 18.5f, 19.9f);
            host.Run("stand 2");
            // Two seconds of standing bring it down to between 12 and 13.9.
            Assert.InRange(Scene.HudValue("EXERTION "), 12f, 13.9f);

            host.Run("weather cold");
            host.Run("run 0.5");
            Assert.Contains("Wet False Cold True Freezing False", Scene.Hud);
            Assert.Equal(0.15f * 1.08f, Scene.HudValue("Run drain x"), 2);
            host.Run("weather wet");
            host.Run("run 0.5");
            // Switching the weather to wet clears the cold flag.
            Assert.Contains("Wet True Cold False", Scene.Hud);
        }

        [Fact]
        public void LegInjuryFromTheAddOnSlowsRunAndJogAndRaisesExertion()
        {
            var host = Scene.Start("Debug/ShowDiagnosticHud=true");
            host.Run("injury 0.7");
            host.Run("run 10");
            // A 0.7 injury scales the run factor to 1.45 x 0.7 = 1.015.
            Assert.Equal(1.45f * 0.7f, Scene.RunFactor(host), 2);
            Assert.InRange(Scene.HudValue("EXERTION "), 18f, 19.5f);
            host.Run("jog 1");
            // Jogging is scaled the same way: 7 x 0.7 = 4.9.
            Assert.Equal(7f * 0.7f, Scene.Speed(host), 2);

            // Clearing the injury plug-in instance removes the slowdown on the next run.
            YoureInjured.YoureInjuredPlugin.Instance = null;
            host.Run("run 2");
            Assert.Equal(1.45f, Scene.RunFactor(host), 2);
        }

        [Fact]
        public void SurvivalViewAuthorityIsClaimedOnLoadAndReleasedOnlyWhereStillHeld()
        {
            var host = Scene.Start();
            Assert.NotNull(SurvivalViewBridge.ExternalFovAuthority);
            Assert.Same(SurvivalViewBridge.ExternalFovAuthority, SurvivalViewBridge.ExternalMovementAuthority);
            // Both delegates are the same function, and it returns true.
            Assert.True(SurvivalViewBridge.ExternalFovAuthority());

            Func<bool> other = () => false;
            SurvivalViewBridge.ExternalMovementAuthority = other;
            host.Unload();
            Assert.Null(SurvivalViewBridge.ExternalFovAuthority);
            // Unload clears only the authority that still holds the plug-in's function, leaving
            // the one replaced by another handler.
            Assert.Same(other, SurvivalViewBridge.ExternalMovementAuthority);
        }

        [Fact]
        public void BridgeProvidersScaleMovementDrainExertionAndRecoveryWithinTheirRanges()
        {
            var host = Scene.Start("Debug/ShowDiagnosticHud=true");
            SurvivalMovementExertionBridge.ExternalMovementMultiplier = p => 10f;
            SurvivalMovementExertionBridge.ExternalRunDrainMultiplier = p => 2f;
            SurvivalMovementExertionBridge.ExternalExertionGainMultiplier = p => 0f;
            SurvivalMovementExertionBridge.ExternalRecoveryMultiplier = p => throw new InvalidOperationException();
            host.Run("run 6");
            // A movement multiplier of 10 is capped, giving 1.45 x 1.35.
            Assert.Equal(1.45f * 1.35f, Scene.RunFactor(host), 2);
            Assert.Equal(0.15f * 2f, Scene.HudValue("Run drain x"), 2);
            // Gain 0 is clamped to 0.25: 6 s x 1.5 x 0.25 = 2.25; the throwing recovery provider counts as 1.
            Assert.Equal(2f, Scene.HudValue("EXERTION "));
            host.Run("stand 0.2");
            // Two tenths of a second standing lower the shown exertion to 1, so recovery still
            // runs.
            Assert.Equal(1f, Scene.HudValue("EXERTION "));
        }
    }
}
