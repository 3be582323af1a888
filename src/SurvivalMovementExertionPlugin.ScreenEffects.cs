/*
 * Turns the plugin's exertion level into screen effects by three routes: an eased visual tier
 * pushed to a renderer component on the gameplay camera; immediate-mode GUI overlays (outward wind
 * streaks, a peripheral haze and a darkened tunnel) drawn from textures generated on first use;
 * and reflection writes into the game's native depth of field and post-processing motion blur.
 * UpdateExertionVisual owns the eased tier in smoothedExertionVisual, which the motion blur path
 * reads back. The Draw methods use GUI calls, which Unity only honours during OnGUI. The Destroy
 * methods free the generated textures and null their arrays so the next Ensure call rebuilds them,
 * and reflection lookups are cached in fields once found, with each path recording a readable
 * status string.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SurvivalMovementExertion
{
    public sealed partial class SurvivalMovementExertionPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Eases the visual tier toward its target over a configured duration, then pushes the
        /// result to the camera renderer. The tier runs on a 0 to 3 scale, since results are
        /// divided by 3 and clamped. A new transition starts from the current eased tier rather
        /// than from the old target, so a target change mid-transition carries on smoothly instead
        /// of jumping.
        /// </summary>
        private void UpdateExertionVisual(Player player)
        {
            float targetTier = GetVisualTierTarget(player);
            // The 0.1-second floor keeps the elapsed/duration division below defined, and the
            // 15-second cap limits how long a tier change can take.
            float transitionDuration = Mathf.Clamp(visualTierTransitionSeconds.Value, 0.1f, 15f);

            // Rebuilds the current tier from the stored 0–1 value; for example 0.5 becomes tier
            // 1.5, which becomes the start of a fresh transition if the target has just changed.
            float currentTier = smoothedExertionVisual * 3f;
            if (visualTransitionToTier != targetTier)
            {
                visualTransitionFromTier = currentTier;
                visualTransitionToTier = targetTier;
                visualTransitionElapsed = 0f;
            }

            // Elapsed time is capped at the duration, so the ratio passed to the easing stops at 1
            // and the blend settles on the target tier.
            visualTransitionElapsed = Mathf.Min(transitionDuration, visualTransitionElapsed + Time.deltaTime);
            float blendedTier = Mathf.Lerp(visualTransitionFromTier, visualTransitionToTier, SmoothStep01(visualTransitionElapsed / transitionDuration));
            // Both the eased and the target values are stored on the 0–1 scale; for example, a
            // blended tier of 2.25 is stored as 0.75.
            smoothedExertionVisual = Mathf.Clamp01(blendedTier / 3f);
            targetExertionVisual = Mathf.Clamp01(targetTier / 3f);

            // Saturation is derived from the blended tier rather than the target, so colour
            // follows the same easing; 1 leaves colour unchanged when the option is off.
            float saturationMultiplier = enableFlowColorSaturation.Value
                ? GetSaturationForVisualTier(blendedTier)
                : 1f;

            Camera viewCamera = GetGameplayCamera();
            // Without a gameplay camera the tier bookkeeping above still advances, but nothing is
            // configured or reported this frame.
            if (viewCamera == null)
            {
                return;
            }

            // The renderer must live on the current camera's GameObject. If the camera has
            // changed, the component on the old camera is destroyed, and one is reused or added on
            // the new camera, so only one instance is driven.
            if (exertionVisualRenderer == null ||
                exertionVisualRenderer.gameObject != viewCamera.gameObject)
            {
                if (exertionVisualRenderer != null)
                {
                    UnityEngine.Object.Destroy(exertionVisualRenderer);
                }

                exertionVisualRenderer = viewCamera.gameObject
                    .GetComponent<ExertionVisualRenderer>();
                if (exertionVisualRenderer == null)
                {
                    exertionVisualRenderer = viewCamera.gameObject
                        .AddComponent<ExertionVisualRenderer>();
                }
            }

            /* The renderer receives the eased intensity so every overlay (including
               motion) follows the same transition rather than snapping between tiers. */
            exertionVisualRenderer.Configure(
                smoothedExertionVisual,
                enableControlledMotionBlur.Value
                    ? Mathf.Clamp(peripheralMotionBlurStrength.Value, 0f, 0.08f)
                    : 0f,
                enableFlowClarity.Value
                    ? Mathf.Clamp(flowClarityStrength.Value, 0f, 0.25f)
                    : 0f,
                WindRushClearRadius,
                saturationMultiplier,
                enablePeripheralMotionAwareness.Value,
                Mathf.Clamp01(peripheralMotionAwarenessStrength.Value));
            // The status string reads values back from the renderer, so it shows what the
            // component holds after Configure rather than the inputs computed here.
            flowColorStatus = "shader multiplier="
                + exertionVisualRenderer.SaturationMultiplier.ToString("0.000")
                + ", renderedFrames="
                + exertionVisualRenderer.RenderedFrames
                + ", motionAwareness="
                + exertionVisualRenderer.MotionAwarenessStatus;
        }

        /* Travel lines radiate outward from a clear central tunnel. This gives the player
           directional motion information without a single central streak obstructing aim. */
        private void DrawWindRush(Player player)
        {
            if (!enableWindRushStreaks.Value)
            {
                return;
            }

            // Near-zero exertion returns before the streak table is built or any GUI state is
            // touched.
            float exertion = GetExertionVisualIntensity();
            if (exertion <= 0.005f)
            {
                return;
            }

            EnsureWindStreaks();
            if (windStreaks == null || windStreaks.Length == 0)
            {
                return;
            }

            // Alpha scales with exertion after the configured cap is clamped to 0.05–0.65; for
            // example, a cap of 0.4 at exertion 0.5 gives 0.2. Travel speed has a floor of 0.1, so
            // streaks never freeze.
            float maximumAlpha = Mathf.Clamp(windRushMaximumAlpha.Value, 0.05f, 0.65f) * exertion;
            float travelSpeed = Mathf.Max(0.1f, windRushTravelSpeed.Value);
            Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            // The GUI matrix and colour are global IMGUI state, so they are saved here and
            // restored after the loop; otherwise later GUI drawing would be rotated or tinted.
            Matrix4x4 previousMatrix = GUI.matrix;
            Color previousColor = GUI.color;

            for (int i = 0; i < windStreaks.Length; i++)
            {
                WindStreak streak = windStreaks[i];
                // Each streak runs its own repeating 0–1 cycle, offset by its phase and scaled by
                // its speed, so the streaks are spread out in time instead of pulsing together.
                float cycle = Mathf.Repeat(Time.time * travelSpeed * streak.Speed + streak.Phase, 1f);
                float distanceEase = SmoothStep01(cycle);
                // The streak fades in over the first 13% of the cycle and out over the last 32%;
                // between 0.13 and 0.68 both factors are 1.
                float lifeIn = SmoothStep01(Mathf.InverseLerp(0f, 0.13f, cycle));
                float lifeOut = 1f - SmoothStep01(Mathf.InverseLerp(0.68f, 1f, cycle));
                float alpha = maximumAlpha * streak.Alpha * lifeIn * lifeOut;
                // Nearly invisible streaks are skipped so no draw call is spent on them.
                if (alpha <= 0.002f)
                {
                    continue;
                }

                // A streak starts no closer to the centre than the shared clear radius, which
                // keeps the middle of the screen free, and travels out to 1.18, past the screen
                // edge at 1; for example, starting from 0.3, the position at half-way easing is
                // 0.74.
                float innerRadiusNormalised = Mathf.Max(WindRushClearRadius, streak.InnerRadius);
                float startRadius = Mathf.Lerp(innerRadiusNormalised, 1.18f, distanceEase);
                Vector2 direction = new Vector2(Mathf.Cos(streak.AngleRadians), Mathf.Sin(streak.AngleRadians));
                // The direction is scaled by half the width and half the height separately, so
                // equal radii trace an ellipse that matches the screen aspect ratio rather than a
                // circle.
                Vector2 streakCenter = center + new Vector2(
                    direction.x * Screen.width * 0.5f * startRadius,
                    direction.y * Screen.height * 0.5f * startRadius);
                // Length grows from 22 pixels to a fraction of the larger screen side; on a
                // 1920-wide screen a streak length of 0.1 ends at 192 pixels. Thickness grows from
                // 0.8 to 2.2 pixels as the streak moves out.
                float length = Mathf.Lerp(22f, Mathf.Max(Screen.width, Screen.height) * streak.Length, distanceEase);
                float thickness = Mathf.Lerp(0.8f, 2.2f, distanceEase);
                float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
                // RotateAroundPivot multiplies into the current GUI matrix, so the matrix is reset
                // for every streak; without this, each rotation would stack on the previous ones.
                GUI.matrix = previousMatrix;
                GUIUtility.RotateAroundPivot(angle, streakCenter);
                GUI.color = new Color(0.7f, 0.84f, 0.96f, alpha);
                // The rectangle begins at the streak centre and extends along the rotated x axis,
                // so it points away from the screen centre; the half-thickness offset centres it
                // on its line.
                GUI.DrawTexture(
                    new Rect(streakCenter.x, streakCenter.y - thickness * 0.5f, length, thickness),
                    Texture2D.whiteTexture);
            }

            GUI.matrix = previousMatrix;
            GUI.color = previousColor;
        }

        private void EnsureWindStreaks()
        {
            // The table is kept until the clamped count (4 to 48) changes. Editing the count
            // rebuilds it on the next draw, while the alpha and speed settings are read live each
            // frame.
            int desiredCount = Mathf.Clamp(windRushStreakCount.Value, 4, 48);
            if (windStreaks != null && windStreaks.Length == desiredCount)
            {
                return;
            }

            windStreaks = new WindStreak[desiredCount];
            for (int i = 0; i < desiredCount; i++)
            {
                // Each parameter uses its own seed offset from the index, so the values for one
                // streak are unrelated to each other yet identical on every rebuild, which keeps
                // the layout stable.
                float r0 = PseudoRandom01(i + 11);
                float r1 = PseudoRandom01(i + 37);
                float r2 = PseudoRandom01(i + 73);
                float r3 = PseudoRandom01(i + 101);
                float r4 = PseudoRandom01(i + 149);
                // Angles are spaced evenly around the circle, with a jitter of up to ±0.12
                // radians. With 24 streaks the spacing is about 0.26 radians, more than the
                // largest combined jitter of 0.24, so neighbours keep their order.
                float angle = (float)i / desiredCount * Mathf.PI * 2f + Mathf.Lerp(-0.12f, 0.12f, r0);
                windStreaks[i] = new WindStreak(
                    angle,
                    Mathf.Lerp(0.28f, 0.48f, r1),
                    r2,
                    Mathf.Lerp(0.72f, 1.40f, r3),
                    Mathf.Lerp(0.055f, 0.16f, r4),
                    Mathf.Lerp(0.4f, 1.0f, PseudoRandom01(i + 197)));
            }
        }

        private static float PseudoRandom01(int value)
        {
            // Returns the fractional part of a scaled sine, a value in [0, 1) that depends only on
            // the integer input, so the same seed gives the same value on each call.
            float sample = Mathf.Sin(value * 12.9898f) * 43758.5453f;
            return sample - Mathf.Floor(sample);
        }

        private void DrawPeripheralBlur(Player player)
        {
            if (!enablePeripheralBlurOverlay.Value)
            {
                return;
            }

            // The overlay only begins above the configured start intensity; for example, a start
            // of 0.6 and a visual intensity of 0.8 give 0.5 before easing. A start of 1 makes
            // InverseLerp return 0.
            float visual = GetVisualIntensity(player);
            float startIntensity = Mathf.Clamp01(peripheralBlurStartIntensity.Value);
            float amount = Mathf.InverseLerp(startIntensity, 1f, visual);
            amount = SmoothStep01(amount);
            if (amount <= 0.003f)
            {
                return;
            }

            EnsurePeripheralBlurTextures();
            if (peripheralBlurTextures == null || peripheralBlurTextures.Length == 0)
            {
                return;
            }

            // The eased amount picks one of the pre-built textures; with 11 textures an amount of
            // 0.6 selects index 6. The clamp guards the ends against rounding.
            int textureIndex = Mathf.Clamp(
                Mathf.RoundToInt(amount * (peripheralBlurTextures.Length - 1)),
                0,
                peripheralBlurTextures.Length - 1);

            // Alpha ranges from 12% to 100% of the configured maximum, itself capped at 0.45, and
            // a slow wave then scales it between 0.96 and 1.06. For example, a maximum of 0.3 at
            // amount 0.5 gives 0.168 before the wave.
            float maximumAlpha = Mathf.Clamp(peripheralBlurMaximumAlpha.Value, 0f, 0.45f);
            float alpha = maximumAlpha * Mathf.Lerp(0.12f, 1f, amount);
            float waveSpeed = Mathf.Lerp(0.18f, 0.42f, amount);
            // The wave frequency rises from 0.18 to 0.42 cycles per second as the amount grows, so
            // the haze breathes faster under heavier exertion.
            float wave = 0.5f + 0.5f * Mathf.Sin(Time.time * Mathf.PI * 2f * waveSpeed);
            alpha *= Mathf.Lerp(0.96f, 1.06f, wave);

            Color previousColor = GUI.color;
            GUI.color = new Color(0.92f, 0.95f, 1f, Mathf.Clamp01(alpha));
            GUI.DrawTexture(
                new Rect(0f, 0f, Screen.width, Screen.height),
                peripheralBlurTextures[textureIndex]);
            GUI.color = previousColor;
        }

        private void DrawTunnelVision(Player player)
        {
            if (!enableTunnelVision.Value)
            {
                return;
            }

            // Unlike the peripheral haze, the tunnel has no start threshold and appears for any
            // intensity above 0.005.
            float visual = GetVisualIntensity(player);
            if (visual <= 0.005f)
            {
                return;
            }

            EnsureTunnelTextures();
            if (tunnelTextures == null || tunnelTextures.Length == 0)
            {
                return;
            }

            // The pulse shifts which texture is chosen by up to ±0.08 times the pulse strength,
            // which itself scales with intensity. At visual 0.5 and a setting of 1 the shift is
            // ±0.04, so the tunnel edge appears to breathe. The pulse frequency rises from 0.2 to
            // 0.48 cycles per second.
            float pulseStrength = Mathf.Clamp01(tunnelVisionPulseStrength.Value) * visual;
            float pulseSpeed = Mathf.Lerp(0.2f, 0.48f, visual);
            float pulseWave = 0.5f + 0.5f * Mathf.Sin(Time.time * Mathf.PI * 2f * pulseSpeed);
            float pulseDelta = (pulseWave - 0.5f) * pulseStrength * 0.16f;
            float effectiveVisual = Mathf.Clamp01(visual + pulseDelta);

            // Texture choice uses the pulsed value, while the base alpha below uses the unpulsed
            // intensity.
            int textureIndex = Mathf.Clamp(
                Mathf.RoundToInt(effectiveVisual * (tunnelTextures.Length - 1)),
                0,
                tunnelTextures.Length - 1);

            // Alpha runs from 8% to 100% of the configured maximum, capped at 0.82. It is then
            // scaled by up to ±10% of the pulse strength in step with the same wave, so brightness
            // and edge position pulse together.
            float maximumAlpha = Mathf.Clamp(maximumTunnelVisionAlpha.Value, 0f, 0.82f);
            float alpha = maximumAlpha * Mathf.Lerp(0.08f, 1f, visual);
            alpha *= Mathf.Lerp(1f - pulseStrength * 0.1f, 1f + pulseStrength * 0.1f, pulseWave);

            Color previousColor = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(alpha));
            GUI.DrawTexture(
                new Rect(0f, 0f, Screen.width, Screen.height),
                tunnelTextures[textureIndex]);
            GUI.color = previousColor;
        }

        private void EnsurePeripheralBlurTextures()
        {
            // A non-null array means the textures are already built. The clear-radius setting is
            // read when they are built, so a change to it takes effect after
            // DestroyPeripheralBlurTextures clears the array.
            if (peripheralBlurTextures != null)
            {
                return;
            }

            peripheralBlurTextures = new Texture2D[TunnelTextureCount];
            // Each texture holds one step of the ramp from amount 0 to 1, and its radius, band
            // width, colour and overall opacity are all derived from that step's eased amount.
            for (int textureIndex = 0; textureIndex < TunnelTextureCount; textureIndex++)
            {
                // The last index maps to amount 1, the fully eased texture.
                float amount = textureIndex / (TunnelTextureCount - 1f);
                float eased = SmoothStep01(amount);
                float clearRadiusAtMaximum = Mathf.Clamp(
                    peripheralBlurClearRadiusAtExhaustion.Value,
                    0.72f,
                    1.1f);
                // clearRadius is the outer edge of the fade, where alpha reaches full, and
                // innerRadius is where the fade starts. At amount 0 the edge is 1.22 and the inner
                // radius 0.54; with the setting at its 0.72 floor, the fully eased texture has an
                // inner radius of 0.12.
                float clearRadius = Mathf.Lerp(1.22f, clearRadiusAtMaximum, eased);
                float fadeBandWidth = Mathf.Lerp(0.68f, 0.6f, eased);
                float outerRadius = clearRadius;
                float innerRadius = Mathf.Max(0f, clearRadius - fadeBandWidth);
                Color washedColdHighlight = new Color(0.82f, 0.89f, 0.97f, 1f);
                Color desaturatedCoolShade = new Color(0.34f, 0.42f, 0.52f, 1f);
                // The highlight moves up to 55% of the way from a pale cold tone toward a darker
                // grey-blue as the amount rises.
                Color highlightColour = Color.Lerp(washedColdHighlight, desaturatedCoolShade, eased * 0.55f);
                Color[] pixels = new Color[TunnelTextureSize * TunnelTextureSize];

                for (int y = 0; y < TunnelTextureSize; y++)
                {
                    for (int x = 0; x < TunnelTextureSize; x++)
                    {
                        // Pixel coordinates map to −1..1 on both axes. The vertical term is scaled
                        // by 0.84, so a pixel at the top edge has radius 0.84 and the clear region
                        // reaches farther vertically than horizontally. A corner has radius about
                        // 1.31, beyond the 1.22 edge of the first texture.
                        float normalisedX = (x / (float)(TunnelTextureSize - 1) - 0.5f) * 2f;
                        float normalisedY = (y / (float)(TunnelTextureSize - 1) - 0.5f) * 2f;
                        float radius = Mathf.Sqrt(
                            normalisedX * normalisedX +
                            normalisedY * 0.84f * (normalisedY * 0.84f));
                        // Alpha rises linearly from innerRadius to outerRadius before easing, and
                        // the Max with MinimumInputMagnitude keeps the divisor from reaching zero.
                        float alpha = Mathf.Clamp01(
                            (radius - innerRadius) / Mathf.Max(MinimumInputMagnitude, outerRadius - innerRadius));
                        alpha = SmoothStep01(alpha);
                        // The ramp is then scaled from 10% to 82% opacity, so the first texture is
                        // only a faint wash.
                        alpha *= Mathf.Lerp(0.10f, 0.82f, eased);
                        pixels[y * TunnelTextureSize + x] = new Color(
                            highlightColour.r,
                            highlightColour.g,
                            highlightColour.b,
                            alpha);
                    }
                }

                // Clamp wrapping keeps bilinear filtering from blending opposite edges, mipmaps
                // are off, and Apply uploads the pixel data before the texture is drawn.
                Texture2D texture = new Texture2D(TunnelTextureSize, TunnelTextureSize, TextureFormat.RGBA32, false);
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                texture.SetPixels(pixels);
                texture.Apply();
                peripheralBlurTextures[textureIndex] = texture;
            }
        }

        /// <summary>
        /// Uses the same lazy build and elliptical ramp as the blur textures, but allows a smaller
        /// clear radius (down to 0.55) and leaves the edges at full opacity, since DrawTunnelVision
        /// applies the overall alpha each frame.
        /// </summary>
        private void EnsureTunnelTextures()
        {
            if (tunnelTextures != null)
            {
                return;
            }

            tunnelTextures = new Texture2D[TunnelTextureCount];
            for (int textureIndex = 0; textureIndex < TunnelTextureCount; textureIndex++)
            {
                float amount = textureIndex / (TunnelTextureCount - 1f);
                float eased = SmoothStep01(amount);
                float clearRadiusAtMaximum = Mathf.Clamp(
                    tunnelVisionClearRadiusAtExhaustion.Value,
                    0.55f,
                    1.1f);

                // At amount 0 the fade runs from 0.56 to 1.2. At the full amount, with the setting
                // at its 0.55 floor, the inner radius clamps to 0 and the fade runs from 0 to
                // 0.55, shrinking the clear centre to a small ellipse.
                float clearRadius = Mathf.Lerp(1.2f, clearRadiusAtMaximum, eased);
                float fadeBandWidth = Mathf.Lerp(0.64f, 0.56f, eased);
                float outerRadius = clearRadius;
                float innerRadius = Mathf.Max(0f, clearRadius - fadeBandWidth);

                // The cool tint falls from 95% to 38% of the configured strength as the amount
                // rises, so deeper tunnels lean toward the near-black shade; a strength of 0 gives
                // near-black at every step.
                float colourAmount = Mathf.Clamp01(coolEdgeTintStrength.Value) * Mathf.Lerp(0.95f, 0.38f, eased);
                Color washedShade = new Color(0.13f, 0.23f, 0.34f, 1f);
                Color nearlyTransparentShade = new Color(0.015f, 0.025f, 0.05f, 1f);
                Color shadeColour = Color.Lerp(nearlyTransparentShade, washedShade, colourAmount);
                Color[] pixels = new Color[TunnelTextureSize * TunnelTextureSize];

                for (int y = 0; y < TunnelTextureSize; y++)
                {
                    for (int x = 0; x < TunnelTextureSize; x++)
                    {
                        float normalisedX = (x / (float)(TunnelTextureSize - 1) - 0.5f) * 2f;
                        float normalisedY = (y / (float)(TunnelTextureSize - 1) - 0.5f) * 2f;

                        float radius = Mathf.Sqrt(
                            normalisedX * normalisedX +
                            normalisedY * 0.84f * (normalisedY * 0.84f));
                        float alpha = Mathf.Clamp01(
                            (radius - innerRadius) / Mathf.Max(MinimumInputMagnitude, outerRadius - innerRadius));
                        alpha = SmoothStep01(alpha);
                        // Alpha is not scaled here, so each texture reaches full opacity at its
                        // edge.
                        pixels[y * TunnelTextureSize + x] = new Color(
                            shadeColour.r,
                            shadeColour.g,
                            shadeColour.b,
                            alpha);
                    }
                }

                Texture2D texture = new Texture2D(TunnelTextureSize, TunnelTextureSize, TextureFormat.RGBA32, false);
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                texture.SetPixels(pixels);
                texture.Apply();
                tunnelTextures[textureIndex] = texture;
            }
        }

        /// <summary>
        /// Runs the motion blur step first, and that step handles a null CameraEffects itself;
        /// native depth of field is driven after it. The hook counter counts every call, including
        /// those that return early.
        /// </summary>
        internal void ApplyExhaustionDepthOfField(CameraEffects cameraEffects)
        {
            depthOfFieldHookCalls++;
            Player player = Player.m_localPlayer;
            ApplyControlledMotionBlur(cameraEffects, player);

            if (cameraEffects == null)
            {
                return;
            }

            object dof;
            if (!TryResolveDepthOfField(cameraEffects, out dof))
            {
                return;
            }

            Behaviour dofBehaviour = dof as Behaviour;
            // When the option is off or the player is not eligible, the native component is
            // switched off rather than left at its last values. It is switched back on below on
            // the next eligible call.
            if (!enableNativeDepthOfField.Value || !IsMovementEligible(player))
            {
                if (dofBehaviour != null)
                {
                    dofBehaviour.enabled = false;
                }

                depthOfFieldStatus = "controlled DOF disabled outside active player view";
                return;
            }

            if (dofBehaviour != null)
            {
                dofBehaviour.enabled = true;
            }

            Camera viewCamera = GetGameplayCamera();
            if (viewCamera == null)
            {
                depthOfFieldStatus = "native DOF found, gameplay camera unavailable";
                return;
            }

            float exertionVisualIntensity = GetExertionVisualIntensity();
            // effectBlend adds a 0.12 base to the larger of the exertion and visual drives, so it
            // never falls below 0.22 here; for example, exertion 0.5 and visual 0.6 give max(0.5,
            // 0.27) + 0.12 = 0.62.
            float focusBlend = Mathf.Lerp(0.1f, 0.9f, exertionVisualIntensity);
            float visualBoost = GetVisualIntensity(player) * 0.45f;
            float effectBlend = Mathf.Clamp01(0.12f + Mathf.Max(focusBlend, visualBoost));
            float focusDistance = GetDepthOfFieldFocusDistance(viewCamera, cameraEffects);
            // Focal size moves from 4.25 toward the clamped setting (0.35–8), and max blur moves
            // from 0.035 toward its clamped setting. At a blend of 0.62 with settings of 1.5 and
            // 0.3, focal size is about 2.55 and max blur about 0.199.
            float focalSize = Mathf.Lerp(
                4.25f,
                Mathf.Clamp(depthOfFieldFocalSizeAtExhaustion.Value, 0.35f, 8f),
                effectBlend);
            float maxBlurSize = Mathf.Lerp(
                0.035f,
                Mathf.Clamp(depthOfFieldMaximumBlurSize.Value, 0.035f, 0.65f),
                effectBlend);

            // Each write is tried on its own and the results are ORed, so the status reads active
            // if any member accepted its value; aperture is optional and eases from 4.6 to 2.8.
            bool changed = false;
            changed |= TrySetNumericMember(dof, dofFocusDistanceMember, focusDistance);
            changed |= TrySetNumericMember(dof, dofFocalSizeMember, focalSize);
            changed |= TrySetNumericMember(dof, dofMaxBlurSizeMember, maxBlurSize);
            if (dofApertureMember != null)
            {
                changed |= TrySetNumericMember(dof, dofApertureMember, Mathf.Lerp(4.6f, 2.8f, effectBlend));
            }

            depthOfFieldStatus = changed
                ? "active " + dof.GetType().FullName
                : "native DOF found but recognised focus members were unavailable";
        }

        /* This only removes the baseline forward full-frame motion streak from the native
           profile. */
        private void ApplyControlledMotionBlur(CameraEffects cameraEffects, Player player)
        {
            // Sets the native motion blur's enabled member to false on every call rather than
            // once, and reports the computed intensity in the status text.
            if (cameraEffects == null)
            {
                return;
            }

            object motionBlur;
            if (!TryResolveMotionBlur(cameraEffects, out motionBlur))
            {
                return;
            }

            TrySetBooleanMember(motionBlur, motionBlurEnabledMember, false);
            float targetIntensity = enableControlledMotionBlur.Value
                ? GetControlledMotionBlurIntensity(player)
                : 0f;
            motionBlurStatus = "native full-frame MotionBlur disabled; peripheral wind-rush "
                + (targetIntensity > 0.005f ? "active (intensity="
                    + targetIntensity.ToString("0.00") + ")" : "inactive");
        }

        /* Motion blur follows the same smoothed exertion tier as the overlays, so it eases
           in with the tier progression instead of snapping between tiers. */
        private float GetControlledMotionBlurIntensity(Player player)
        {
            return smoothedExertionVisual;
        }

        private bool TryResolveDepthOfField(CameraEffects cameraEffects, out object dof)
        {
            dof = null;
            // The field lookups run while the cache is null, so if m_dof is missing they repeat on
            // each call. The ray mask field is resolved alongside, so GetDepthOfFieldFocusDistance
            // can read it later.
            if (cameraEffectsDofField == null)
            {
                cameraEffectsDofField = typeof(CameraEffects).GetField(
                    "m_dof",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                cameraEffectsDofRayMaskField = typeof(CameraEffects).GetField(
                    "m_dofRayMask",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }

            if (cameraEffectsDofField == null)
            {
                depthOfFieldStatus = "CameraEffects.m_dof not found";
                return false;
            }

            // The component is read fresh on each call, so a replaced instance is picked up; a
            // null value is reported and returns false.
            dof = cameraEffectsDofField.GetValue(cameraEffects);
            if (dof == null)
            {
                depthOfFieldStatus = "CameraEffects.m_dof is null";
                return false;
            }

            // Members are resolved once, against the type of the first component seen, and the
            // result is cached in depthOfFieldAvailable for later calls. Aperture is looked up but
            // is not needed for the component to count as available.
            if (!depthOfFieldReflectionReady)
            {
                Type dofType = dof.GetType();
                dofFocusDistanceMember = FindNumericMember(
                    dofType,
                    new[] { "focusDistance", "focalDistance", "objectFocus" });
                dofFocalSizeMember = FindNumericMember(dofType, new[] { "focalSize", "focusRange" });
                dofMaxBlurSizeMember = FindNumericMember(dofType, new[] { "maxBlurSize", "blurSize" });
                dofApertureMember = FindNumericMember(dofType, new[] { "aperture" });
                depthOfFieldReflectionReady = true;
                depthOfFieldAvailable = dofFocusDistanceMember != null
                    || dofFocalSizeMember != null
                    || dofMaxBlurSizeMember != null;
                depthOfFieldStatus = depthOfFieldAvailable
                    ? "native DOF members resolved on " + dofType.FullName
                    : "native DOF component found but no supported members resolved";
            }

            return depthOfFieldAvailable;
        }

        private bool TryResolveMotionBlur(CameraEffects cameraEffects, out object motionBlur)
        {
            motionBlur = null;
            // Follows m_postProcessing, then its profile member, then the profile's motionBlur
            // member. Each link's member info is cached once found, but the values are reread on
            // each call, and the status names the first link that came back null.
            if (cameraEffectsMotionBlurField == null)
            {
                cameraEffectsMotionBlurField = typeof(CameraEffects).GetField(
                    "m_postProcessing",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }

            if (cameraEffectsMotionBlurField == null)
            {
                motionBlurStatus = "CameraEffects.m_postProcessing not found";
                return false;
            }

            object postProcessing = cameraEffectsMotionBlurField.GetValue(cameraEffects);
            if (postProcessing == null)
            {
                motionBlurStatus = "CameraEffects.m_postProcessing is null";
                return false;
            }

            if (postProcessingProfileMember == null)
            {
                postProcessingProfileMember = FindWritableOrReadableMember(postProcessing.GetType(), "profile");
            }

            object profile = GetMemberValue(postProcessing, postProcessingProfileMember);
            if (profile == null)
            {
                motionBlurStatus = "PostProcessing profile is null";
                return false;
            }

            if (postProcessingMotionBlurMember == null)
            {
                postProcessingMotionBlurMember = FindWritableOrReadableMember(profile.GetType(), "motionBlur");
            }

            motionBlur = GetMemberValue(profile, postProcessingMotionBlurMember);
            if (motionBlur == null)
            {
                motionBlurStatus = "PostProcessing profile MotionBlur is null";
                return false;
            }

            // Only the boolean enabled member is needed. As with depth of field, it is resolved
            // once and the cached answer is returned afterwards.
            if (!motionBlurReflectionReady)
            {
                Type motionBlurType = motionBlur.GetType();
                motionBlurEnabledMember = FindBooleanMember(motionBlurType, new[] { "enabled" });
                motionBlurReflectionReady = true;
                motionBlurAvailable = motionBlurEnabledMember != null;
                motionBlurStatus = motionBlurAvailable
                    ? "native MotionBlur members resolved on " + motionBlurType.FullName
                    : "native MotionBlur component found but no supported members resolved";
            }

            return motionBlurAvailable;
        }

        /// <summary>
        /// Tries each candidate name in order and returns a float field for that name, or else a
        /// writable float property. An exact type match is required, so a double member is passed
        /// over, and null is returned when no name matches.
        /// </summary>
        private static MemberInfo FindNumericMember(Type type, string[] candidateNames)
        {
            for (int i = 0; i < candidateNames.Length; i++)
            {
                FieldInfo field = type.GetField(
                    candidateNames[i],
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null && field.FieldType == typeof(float))
                {
                    return field;
                }

                PropertyInfo property = type.GetProperty(
                    candidateNames[i],
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null && property.CanWrite && property.PropertyType == typeof(float))
                {
                    return property;
                }
            }

            return null;
        }

        /// <summary>
        /// Same ordered search as FindNumericMember, matching int fields or writable int
        /// properties.
        /// </summary>
        private static MemberInfo FindIntegerMember(Type type, string[] candidateNames)
        {
            for (int i = 0; i < candidateNames.Length; i++)
            {
                FieldInfo field = type.GetField(
                    candidateNames[i],
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null && field.FieldType == typeof(int))
                {
                    return field;
                }

                PropertyInfo property = type.GetProperty(
                    candidateNames[i],
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null && property.CanWrite && property.PropertyType == typeof(int))
                {
                    return property;
                }
            }

            return null;
        }

        /// <summary>
        /// Same ordered search, matching bool fields or writable bool properties.
        /// </summary>
        private static MemberInfo FindBooleanMember(Type type, string[] candidateNames)
        {
            for (int i = 0; i < candidateNames.Length; i++)
            {
                FieldInfo field = type.GetField(
                    candidateNames[i],
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null && field.FieldType == typeof(bool)) return field;
                PropertyInfo property = type.GetProperty(
                    candidateNames[i],
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null && property.CanWrite && property.PropertyType == typeof(bool)) return property;
            }
            return null;
        }

        /// <summary>
        /// Returns a field of any type first, or else a readable property, which lets the motion
        /// blur path step from object to object without knowing their declared types.
        /// </summary>
        private static MemberInfo FindWritableOrReadableMember(Type type, string name)
        {
            FieldInfo field = type.GetField(
                name,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null) return field;
            PropertyInfo property = type.GetProperty(
                name,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return property != null && property.CanRead ? property : null;
        }

        private static object GetMemberValue(object target, MemberInfo member)
        {
            // Any exception from a read is swallowed and reported as null, so callers treat a
            // failing getter the same as a missing member.
            if (target == null || member == null) return null;
            try
            {
                FieldInfo field = member as FieldInfo;
                if (field != null) return field.GetValue(target);
                PropertyInfo property = member as PropertyInfo;
                if (property != null) return property.GetValue(target, null);
            }
            catch
            {
            }
            return null;
        }

        private static bool TrySetObjectMember(object target, MemberInfo member, object value)
        {
            // A null target, member or value returns false without a write, and an exception
            // during the write also returns false.
            if (target == null || member == null || value == null) return false;
            try
            {
                FieldInfo field = member as FieldInfo;
                if (field != null)
                {
                    field.SetValue(target, value);
                    return true;
                }

                PropertyInfo property = member as PropertyInfo;
                if (property != null && property.CanWrite)
                {
                    property.SetValue(target, value, null);
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        private static bool TrySetNumericMember(object target, MemberInfo member, float value)
        {
            // The float is boxed for SetValue, so the member must accept a float.
            // FindNumericMember returns only float fields or writable float properties, and any
            // exception, such as a type mismatch, yields false.
            if (target == null || member == null)
            {
                return false;
            }

            try
            {
                FieldInfo field = member as FieldInfo;
                if (field != null)
                {
                    field.SetValue(target, value);
                    return true;
                }

                PropertyInfo property = member as PropertyInfo;
                if (property != null)
                {
                    property.SetValue(target, value, null);
                    return true;
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        private static bool TrySetIntegerMember(object target, MemberInfo member, int value)
        {
            // Mirrors TrySetNumericMember for int members such as those found by
            // FindIntegerMember.
            if (target == null || member == null)
            {
                return false;
            }

            try
            {
                FieldInfo field = member as FieldInfo;
                if (field != null)
                {
                    field.SetValue(target, value);
                    return true;
                }

                PropertyInfo property = member as PropertyInfo;
                if (property != null)
                {
                    property.SetValue(target, value, null);
                    return true;
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        private static bool TrySetBooleanMember(object target, MemberInfo member, bool value)
        {
            // Used to force native effect flags such as the motion blur enabled member; false
            // means nothing was written.
            if (target == null || member == null) return false;
            try
            {
                FieldInfo field = member as FieldInfo;
                if (field != null)
                {
                    field.SetValue(target, value);
                    return true;
                }
                PropertyInfo property = member as PropertyInfo;
                if (property != null)
                {
                    property.SetValue(target, value, null);
                    return true;
                }
            }
            catch
            {
                /* Native effect remains unchanged when a field is unavailable. */
            }
            return false;
        }

        private float GetDepthOfFieldFocusDistance(Camera viewCamera, CameraEffects cameraEffects)
        {
            // The maximum has a floor of 1 unit, and the fallback is clamped into [1, maximum], so
            // both results below share the same range.
            float maximumDistance = Mathf.Max(1f, depthOfFieldMaximumFocusDistance.Value);
            float fallbackDistance = Mathf.Clamp(depthOfFieldFallbackFocusDistance.Value, 1f, maximumDistance);
            // A mask of −1 sets every bit, so the raycast tests all layers unless the game's own
            // DOF ray mask can be read. A LayerMask is unwrapped, other values are converted to
            // int, and a failed conversion falls back to −1.
            int rayMask = -1;
            if (cameraEffectsDofRayMaskField != null)
            {
                try
                {
                    object maskValue = cameraEffectsDofRayMaskField.GetValue(cameraEffects);
                    if (maskValue is LayerMask)
                    {
                        rayMask = ((LayerMask)maskValue).value;
                    }
                    else if (maskValue != null)
                    {
                        rayMask = Convert.ToInt32(maskValue);
                    }
                }
                catch
                {
                    rayMask = -1;
                }
            }

            RaycastHit hit;
            // Focus follows what the camera faces: a hit at 0.4 units is raised to 1, and a miss
            // returns the fallback distance. The ray length equals the maximum, so a hit cannot
            // land beyond it.
            if (Physics.Raycast(viewCamera.transform.position, viewCamera.transform.forward, out hit, maximumDistance, rayMask))
            {
                return Mathf.Clamp(hit.distance, 1f, maximumDistance);
            }

            return fallbackDistance;
        }

        /// <summary>
        /// Destroys each generated texture, since runtime Unity textures are not freed by garbage
        /// collection alone, and nulls the array so EnsureTunnelTextures rebuilds from current
        /// settings on the next draw.
        /// </summary>
        private void DestroyTunnelTextures()
        {
            if (tunnelTextures == null)
            {
                return;
            }

            for (int i = 0; i < tunnelTextures.Length; i++)
            {
                if (tunnelTextures[i] != null)
                {
                    UnityEngine.Object.Destroy(tunnelTextures[i]);
                }
            }

            tunnelTextures = null;
        }

        /// <summary>
        /// Same cleanup for the peripheral blur textures; the null array makes
        /// EnsurePeripheralBlurTextures rebuild on its next call.
        /// </summary>
        private void DestroyPeripheralBlurTextures()
        {
            if (peripheralBlurTextures == null)
            {
                return;
            }

            for (int i = 0; i < peripheralBlurTextures.Length; i++)
            {
                if (peripheralBlurTextures[i] != null)
                {
                    UnityEngine.Object.Destroy(peripheralBlurTextures[i]);
                }
            }

            peripheralBlurTextures = null;
        }
    }
}
