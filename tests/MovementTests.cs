/*
 * Drives a player through timed inputs and checks the measured speed, the stamina used and the log
 * against expected figures. Each test starts a fresh host from Scene.Start and sends commands such
 * as "run 2", where the number is the seconds spent doing it. The tests cover input easing, sprint
 * build-up, direction and exertion factors, scaled run drain, the exhaustion lock, the tap-driven
 * push states and how those states survive a reload. RunFactor reads the multiplier actually
 * applied, taken as speed divided by move magnitude times m_runSpeed.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Jobs 3 to 9: input smoothing, speed, run drain, exertion, the fatigue lock, push states and their persistence.</summary>
    public class MovementTests
    {
        [Fact]
        public void InputSmoothingEasesTheMagnitudeAndKeepsTheHeading()
        {
            var host = Scene.Start();
            host.Run("jog 0.1");
            // After 0.1 s the eased speed must be above 0.5 but still under half of the jog speed
            // of 7, while the heading already points exactly forward.
            Assert.InRange(Scene.Speed(host), 0.5f, 7f * 0.5f);
            Assert.Equal(1f, Vector3.Dot(host.Player.GetMoveDir().normalized, Vector3.forward), 3);
            host.Run("jog 1");
            Assert.Equal(7f, Scene.Speed(host), 2);
        }

        [Fact]
        public void SprintBuildsUpAndDirectionAndHighExertionShapeTheRunSpeed()
        {
            var host = Scene.Start();
            host.Run("run 0.02");
            // Early in a sprint the factor is the start fraction 0.72 times the top 1.45, about
            // 1.04; after 1.36 s more it has risen to the full 1.45.
            Assert.Equal(0.72f * 1.45f, Scene.RunFactor(host), 2);
            host.Run("run 1.36");
            Assert.Equal(1.45f, Scene.RunFactor(host), 2);
            host.Run("back 1");
            // Running backward is expected at 0.7 of the top factor and sideways at 0.86 of it.
            Assert.Equal(1.45f * 0.7f, Scene.RunFactor(host), 2);
            host.Run("side 1");
            Assert.Equal(1.45f * 0.86f, Scene.RunFactor(host), 2);

            // The large stamina pool lets the 60 s run push exertion high without stamina running
            // out, so the factor drops to between 0.84 and 0.9 of 1.45.
            host.Player.m_maxStamina = host.Player.m_stamina = 1000f;
            host.Run("run 60");
            Assert.InRange(Scene.RunFactor(host), 1.45f * 0.84f, 1.45f * 0.9f);
        }

        [Fact]
        public void RunDrainIsScaledWhileSprintingAndTheGameFieldKeepsItsValue()
        {
            var host = Scene.Start();
            host.Run("run 1");
            float before = host.Player.GetStamina();
            host.Run("run 2");
            // Expected loss over 2 s is 0.15 × 10 × 2 = 3 stamina, while the game field itself
            // must still read 10.
            Assert.Equal(0.15f * 10f * 2f, before - host.Player.GetStamina(), 1);
            Assert.Equal(10f, host.Player.m_runStaminaDrain);
        }

        /// <summary>
        /// Used as a Harmony prefix so that UseStamina throws partway through CheckRun.
        /// </summary>
        private static void Throw() { throw new InvalidOperationException("stamina failed"); }

        [Fact]
        public void RunDrainIsRestoredWhenCheckRunThrows()
        {
            var host = Scene.Start();
            var harmony = new Harmony("tests.throwing-stamina");
            harmony.Patch(AccessTools.Method(typeof(Player), "UseStamina"), new HarmonyMethod(typeof(MovementTests), nameof(Throw)));
            try
            {
                MethodInfo checkRun = AccessTools.Method(typeof(Player), "CheckRun");
                // Reflection wraps the exception thrown inside CheckRun, so the inner exception is
                // what identifies the injected failure.
                var thrown = Assert.Throws<TargetInvocationException>(() => checkRun.Invoke(host.Player, new object[] { Vector3.forward, 0.02f }));
                Assert.IsType<InvalidOperationException>(thrown.InnerException);
                // The drain field must be back at 10 even though CheckRun ended with an exception.
                Assert.Equal(10f, host.Player.m_runStaminaDrain);
            }
            finally { harmony.UnpatchAll("tests.throwing-stamina"); }
        }

        [Fact]
        public void ExertionRisesWhileSprintingAndFallsFasterStandingThanWalking()
        {
            var host = Scene.Start("Debug/ShowDiagnosticHud=true");
            host.Run("run 10");
            // HudValue parses the text the HUD drew in the last frame, which is why the HUD
            // setting is turned on. A 10 s sprint gives about 15; walking 2 s takes off about 5,
            // and standing 2 s takes it down to about 0 to 2.
            Assert.InRange(Scene.HudValue("EXERTION "), 14f, 16f);
            host.Run("walk 2");
            Assert.InRange(Scene.HudValue("EXERTION "), 9f, 11f);
            host.Run("stand 2");
            Assert.InRange(Scene.HudValue("EXERTION "), 0f, 2f);
        }

        [Fact]
        public void SprintingToZeroStaminaForcesTheSlowerJogUntilTimeAndStaminaRelease()
        {
            var host = Scene.Start();
            // Two stamina runs out almost at once, which locks the sprint and holds the player at
            // the jog speed 7 × 0.88.
            host.Player.m_stamina = 2f;
            host.Run("run 2");
            Assert.False(host.Player.IsRunning());
            Assert.Equal(7f * 0.88f, Scene.Speed(host), 2);
            // 6.2 s after the lock began the time is over, but stamina is still under 22 %.
            host.Run("run 5.5");
            Assert.InRange(host.Player.GetStaminaPercentage(), 0.1f, 0.219f);
            Assert.Equal(7f * 0.88f, Scene.Speed(host), 2);
            // Once stamina has refilled enough during 1.6 s more, running is allowed again.
            host.Run("run 1.6");
            Assert.True(host.Player.IsRunning());
        }

        [Fact]
        public void TapsEnterPushingThenAdrenalineWhichRunsFasterAndRefundsHalfTheDrain()
        {
            var host = Scene.Start("Debug/EnableVerboseLogging=true");
            host.Run("tap 1");
            // Measured after the first second of taps, so the half second that follows covers only
            // the accepted taps and the drain.
            float before = host.Player.GetStamina();
            host.Run("tap 0.5");
            // Two accepted taps at 0.05 each over the drain of half a second.
            Assert.Equal(0.75f + 0.1f, before - host.Player.GetStamina(), 2);
            host.Run("tap 1");
            Assert.Contains("entered Pushing.", Scene.Log);
            host.Run("tap 14");
            Assert.Contains("entered Adrenaline", Scene.Log);
            // In Adrenaline the run factor is 1.1 times the top 1.45.
            Assert.Equal(1.45f * 1.1f, Scene.RunFactor(host), 2);
            before = host.Player.GetStamina();
            host.Run("run 2");
            // Run drain is half of the normal 0.15 × 10 × 2.
            Assert.Equal(0.15f * 10f * 2f * 0.5f, before - host.Player.GetStamina(), 1);
        }

        [Fact]
        public void PushingReturnsToNormalWhenTapsStopWithStaminaLeft()
        {
            var host = Scene.Start("Debug/EnableVerboseLogging=true");
            host.Run("tap 2");
            host.Run("run 1");
            // When the taps stop and stamina is left, the factor goes back to the plain 1.45.
            Assert.Contains("returned to Normal movement (stamina available)", Scene.Log);
            Assert.Equal(1.45f, Scene.RunFactor(host), 2);
        }

        [Fact]
        public void ZeroStaminaWhilePushingLocksSprintButAllowsTheJog()
        {
            var host = Scene.Start("Debug/EnableVerboseLogging=true");
            // Four stamina is used up by three seconds of tapping, which leads into Pushing
            // recovery rather than the ordinary exhaustion lock.
            host.Player.m_stamina = 4f;
            host.Run("tap 3");
            Assert.Contains("entered Pushing recovery", Scene.Log);
            host.Run("run 1");
            Assert.False(host.Player.IsRunning());
            // Unlike the lock after a normal sprint, the jog here runs at the full 7 with no 0.88
            // penalty.
            Assert.Equal(7f, Scene.Speed(host), 2);
        }

        [Fact]
        public void ZeroStaminaInAdrenalineAllowsOnlyWalkingAndGivesTheWalkFlagBack()
        {
            var host = Scene.Start("Debug/EnableDebugControls=true", "Debug/EnableVerboseLogging=true");
            host.Run("jog 0.1");
            host.Player.m_stamina = 0.5f;
            // With debug controls on, F7 puts the player into Adrenaline; 0.5 stamina then runs
            // out within the next second.
            host.Run("key F7");
            host.Run("run 1");
            Assert.Contains("native stamina exhausted during Adrenaline", Scene.Log);
            host.Run("run 1");
            Assert.True(host.Player.IsWalking());
            Assert.Equal(2f, Scene.Speed(host), 2);
            // The private m_walk field is read by reflection: walking is forced by the push state,
            // and the player's own walk flag must be left unset.
            Assert.False((bool)AccessTools.Field(typeof(Character), "m_walk").GetValue(host.Player));
        }

        [Fact]
        public void ReloadRestoresAdrenalineAndRecoveryFromThePlayersSavedState()
        {
            var host = Scene.Start("Debug/EnableDebugControls=true", "Debug/EnableVerboseLogging=true");
            host.Run("jog 0.1");
            host.Run("key F7");
            host.Run("run 2");
            host.Run("reload");
            host.Run("run 2");
            // The regex accepts 207 or 208 seconds so that frame timing does not make the test
            // fail.
            Assert.Matches("restored push state Adrenaline with 20[78]\\.[0-9] seconds remaining", Scene.Log);
            Assert.Equal(1.45f * 1.1f, Scene.RunFactor(host), 2);

            // A second fresh host repeats the check for the recovery state that follows
            // Adrenaline, which allows walking only at speed 2.
            host = Scene.Start("Debug/EnableDebugControls=true", "Debug/EnableVerboseLogging=true");
            host.Run("jog 0.1");
            host.Player.m_stamina = 0.5f;
            host.Run("key F7");
            host.Run("run 1");
            host.Run("reload");
            host.Run("run 1");
            Assert.Matches("restored push state RecoveryTwo with 119\\.[0-9] seconds remaining", Scene.Log);
            Assert.Equal(2f, Scene.Speed(host), 2);
        }
    }
}
