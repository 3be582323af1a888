/*
 * Exercises the visual side of the plug-in through a scripted Scene host: each test starts a scene
 * with optional settings, drives the player with text commands such as "run 1" or "zoom close",
 * then reads the camera, effect components, GUI draw records or HUD text. GUI.Draws holds the
 * draws from the latest frames, so assertions after a command see what that command produced.
 * Unload is checked wherever the plug-in takes over game state, to show the game's own values come
 * back.
 */
using System.Linq;
using SurvivalMovementExertion;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Jobs 15 to 21: field of view, camera sway, depth of field, the renderer, overlays, the recovery bar and the HUD.</summary>
    public class VisualTests
    {
        /// <summary>
        /// Picks out the full-screen tints from the GUI draws so the overlay test can compare their
        /// alpha apart from streaks and smaller textures.
        /// </summary>
        private static GUIDraw[] FullScreenDraws()
        {
            // A draw counts as full-screen only if it has a texture and its rect matches the
            // screen size exactly.
            return GUI.Draws.Where(d => d.texture != null && d.rect.width == Screen.width && d.rect.height == Screen.height).ToArray();
        }

        [Fact]
        public void FieldOfViewFollowsTheTierAndTheGameGetsItsOwnBackOnUnload()
        {
            // Debug controls are the only setting changed here, ahead of the F7 key press below.
            var host = Scene.Start("Debug/EnableDebugControls=true");
            host.Run("stand 0.1");
            Assert.Equal(60f, host.WorldCamera.fieldOfView, 1);
            host.Run("run 0.5");
            // Half a second of running gives a value strictly between the standing 60 and the
            // running 70, so the change is eased and not snapped.
            Assert.InRange(host.WorldCamera.fieldOfView, 61f, 69f);
            host.Run("run 1");
            Assert.Equal(70f, host.WorldCamera.fieldOfView, 1);
            host.Run("tap 3.2");
            Assert.Equal(80f, host.WorldCamera.fieldOfView, 1);
            // After F7, another stretch of running reaches 85, five above the 80 reached after
            // tapping.
            host.Run("key F7");
            host.Run("run 1.1");
            Assert.Equal(85f, host.WorldCamera.fieldOfView, 1);
            // The game's own UpdateFOV is skipped: its fields carry the plug-in's value.
            Assert.Equal(85f, host.GameCamera.m_fov, 1);

            host.Unload();
            // Unloading hands back 65 in both the game's current and target fields, not the
            // plug-in's 85.
            Assert.Equal(65f, host.GameCamera.m_fov);
            Assert.Equal(65f, host.GameCamera.m_fovTarget);
            host.Run("stand 0.1");
            // A later frame with the plug-in gone leaves the world camera at the game's 65.
            Assert.Equal(65f, host.WorldCamera.fieldOfView);
        }

        [Fact]
        public void CameraSwaysWhileSprintingAtClosestZoomOnly()
        {
            var host = Scene.Start();
            host.Run("zoom close");
            float largest = 0f;
            for (int i = 0; i < 20; i++)
            {
                host.Run("run 0.1");
                // Rebuilds where the game itself would put the camera: 1.8 above the player and
                // m_distance behind along its facing, so the difference is only the added sway.
                Vector3 gameSet = host.Player.transform.position + Vector3.up * 1.8f - host.Player.transform.forward * host.GameCamera.m_distance;
                Vector3 sway = host.WorldCamera.transform.position - gameSet;
                Assert.InRange(Mathf.Abs(sway.y), 0f, 0.013f);
                Assert.InRange(Mathf.Abs(sway.x), 0f, 0.009f);
                largest = Mathf.Max(largest, Mathf.Abs(sway.y));
            }
            // The lower bound makes a camera with no sway fail, since the bounds above would let
            // zero through.
            Assert.True(largest > 0.002f, "no sway: " + largest);

            host.Run("zoom far");
            host.Run("run 1");
            // At far zoom the expected position uses a fixed distance of 4 and the offset must be
            // exactly zero, so sway is off away from the closest zoom.
            Vector3 expected = host.Player.transform.position + Vector3.up * 1.8f - host.Player.transform.forward * 4f;
            Assert.Equal(0f, (host.WorldCamera.transform.position - expected).magnitude);
        }

        [Fact]
        public void DepthOfFieldFollowsTheVisualsAndNativeMotionBlurIsSwitchedOff()
        {
            var host = Scene.Start();
            host.Run("stand 0.1");
            DepthOfField dof = host.Effects.m_dof;
            Assert.True(dof.enabled);
            Assert.Equal(18f, dof.focalDistance);
            // At rest the effect blend is 0.22 toward the exhaustion values (focal size 0.9, blur 0.65, aperture 2.8).
            Assert.Equal(4.25f + (0.9f - 4.25f) * 0.22f, dof.focalSize, 3);
            Assert.Equal(0.035f + (0.65f - 0.035f) * 0.22f, dof.maxBlurSize, 3);
            Assert.Equal(4.6f + (2.8f - 4.6f) * 0.22f, dof.aperture, 3);
            Assert.False(host.Effects.m_postProcessing.profile.motionBlur.enabled);
            host.Run("run 3");
            // Three seconds of running pulls the focal size below 3, further toward the exhaustion
            // value of 0.9 than the resting blend.
            Assert.True(dof.focalSize < 3f, "focal size " + dof.focalSize);

            host = Scene.Start("Visuals/EnableNativeDepthOfField=false");
            // The effect is switched on by hand first, so the next frame must actively turn it
            // off.
            host.Effects.m_dof.enabled = true;
            host.Run("stand 0.1");
            Assert.False(host.Effects.m_dof.enabled);
            Assert.False(host.Effects.m_postProcessing.profile.motionBlur.enabled);
        }

        [Fact]
        public void RendererSitsOnTheGameplayCameraAndCountsFramesWhileVisualsShow()
        {
            var host = Scene.Start();
            host.Run("stand 1");
            ExertionVisualRenderer renderer = host.WorldCamera.GetComponent<ExertionVisualRenderer>();
            Assert.NotNull(renderer);
            Assert.Equal("ready: masked radial blur + clarity", renderer.Status);
            // No frames are counted while standing, because no visuals show at rest.
            Assert.Equal(0, renderer.RenderedFrames);
            host.Run("run 1");
            // One second of running must yield between 40 and 50 rendered frames.
            Assert.InRange(renderer.RenderedFrames, 40, 50);
        }

        [Fact]
        public void OverlaysRiseWithExertionAndStayOffAtRestOrWhenDisabled()
        {
            var host = Scene.Start();
            host.Run("stand 1");
            Assert.DoesNotContain(GUI.Draws, d => d.texture != null);
            host.Run("run 10");
            // More than ten draws with the plain white texture are counted as wind rush streaks.
            Assert.True(GUI.Draws.Count(d => d.texture == Texture2D.whiteTexture) > 10, "wind rush streaks");
            float early = FullScreenDraws().Max(d => d.color.a);
            host.Run("run 20");
            GUIDraw[] screen = FullScreenDraws();
            // Two 160-wide full-screen textures must both be present, one tinted (red below 1) and
            // one with full red.
            Assert.Contains(screen, d => d.texture.width == 160 && d.color.r < 1f);
            Assert.Contains(screen, d => d.texture.width == 160 && d.color.r == 1f);
            Assert.True(screen.Max(d => d.color.a) > early + 0.1f, "tint alpha did not rise");
            host.Run("run 1");
            // A 128-wide texture shows up after one more second of running.
            Assert.Contains(GUI.Draws, d => d.texture != null && d.texture.width == 128);

            host = Scene.Start("Visuals/EnableWindRushStreaks=false", "Visuals/EnablePeripheralBlurOverlay=false",
                "Visuals/EnableExhaustionTunnelVision=false", "Audio/EnableBloodPulse=false");
            // With the three visual overlays and the blood pulse all off, even thirty seconds of
            // running draws no textured GUI element.
            host.Run("run 30");
            Assert.DoesNotContain(GUI.Draws, d => d.texture != null);
        }

        [Fact]
        public void RecoveryBarReplacesTheStaminaBarUntilRecoveryEnds()
        {
            var host = Scene.Start("Interface/ShowRecoverySeconds=true");
            // Stamina is set to 1 so that a second of running exhausts it and starts recovery.
            host.Player.m_stamina = 1f;
            host.Run("run 1");
            Assert.False(host.StaminaBar.gameObject.activeSelf);
            Assert.Contains(GUI.Draws, d => d.text == "RECOVERING");
            // The seconds label sits 6 to the right of the bar's end: 810 + 300 + 6 = 1116.
            Assert.Contains(GUI.Draws, d => d.text != null && d.text.EndsWith("s") && d.rect.x == 810f + 300f + 6f);
            // The recovery bar is drawn at x 810, y 1080 - 70 + 5 = 1015, 300 wide and 10 high.
            Assert.Contains(GUI.Draws, d => d.texture != null && d.rect.x == 810f && d.rect.y == 1080f - 70f + 5f && d.rect.width == 300f && d.rect.height == 10f);

            // Still recovering with a few stamina points: the bar stays until stamina is full or recovery ends.
            host.Run("stand 2");
            Assert.False(host.StaminaBar.gameObject.activeSelf);
            Assert.Contains(GUI.Draws, d => d.text == "RECOVERING");

            host.Run("stand 65");
            // After 65 more seconds of standing the game's stamina bar is back and the label is
            // gone.
            Assert.True(host.StaminaBar.gameObject.activeSelf);
            Assert.DoesNotContain(GUI.Draws, d => d.text == "RECOVERING");

            host.Player.m_stamina = 1f;
            host.Run("run 1");
            Assert.False(host.StaminaBar.gameObject.activeSelf);
            host.Unload();
            // Unloading mid-recovery must reactivate the hidden stamina bar.
            Assert.True(host.StaminaBar.gameObject.activeSelf);
        }

        [Fact]
        public void DiagnosticHudIsDrawnOnlyWhenEnabled()
        {
            Scene.Start().Run("run 1");
            // Without the HUD setting nothing is stored in Scene.Hud.
            Assert.Null(Scene.Hud);
            Scene.Start("Debug/ShowDiagnosticHud=true").Run("run 1");
            // The whole HUD line is matched, so its separators, field order and the fixed sprint
            // build and run drain values must stay as they are.
            Assert.Matches(@"^EXERTION [0-9]+%  \|  Sprint build 0\.74  \|  Fatigue False  \|  Slope 0°  \|  Wet False Cold False Freezing False  \|  Run drain x0\.15$", Scene.Hud);
        }
    }
}
