/*
 * Drives running-exertion effects: a smoothstep fade for audio levels, a mapping from activity
 * percentage to a 0..1 visual strength with exponential smoothing, a camera post-process through a
 * shader from an embedded asset bundle, a sequencer that turns run, climb and burst inputs into an
 * audio phase, and a one-frame-delayed motion-contrast pass. ExertionVisualRenderer only copies
 * the image until Configure has built its material. Its OnRenderImage runs that material and can
 * then hand the result to PeripheralMotionAwareness.Apply. Apply keeps the previous frame's scene,
 * depth and camera pose as history.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SurvivalMovementExertion
{
    /// <summary>Smooth fade envelope for movement-audio state changes.</summary>
    internal sealed class AudioFadeEnvelope
    {
        /// <summary>
        /// Value at the moment the target last changed; each fade interpolates from here toward
        /// target.
        /// </summary>
        private float start;
        private float target;
        private float elapsed;

        public float Value { get; private set; }

        /// <summary>Advances toward a new target over a smooth duration.</summary>
        public float Step(float requestedTarget, float dt, float duration)
        {
            requestedTarget = Math.Max(0.0f, Math.Min(1.0f, requestedTarget));
            // A new target restarts the curve from the current Value, so a fade reversed midway
            // continues from where it is instead of jumping.
            if (requestedTarget != target)
            {
                start = Value;
                target = requestedTarget;
                elapsed = 0.0f;
            }

            elapsed += Math.Max(0.0f, dt);
            // A zero or negative duration makes x equal 1 at once, so the step snaps straight to
            // the target.
            float x = duration <= 0.0f ? 1.0f : Math.Min(1.0f, elapsed / duration);
            // Smoothstep easing: x = 0.25 gives 0.0625 * 2.5 = 0.15625, and x = 0.5 gives exactly
            // 0.5.
            float eased = x * x * (3.0f - 2.0f * x);
            Value = start + (target - start) * eased;
            // Sets the exact target once the fade completes so no float residue remains.
            if (x >= 1.0f) Value = target;
            return Value;
        }

        public void Reset()
        {
            start = target = elapsed = Value = 0.0f;
        }
    }

    /// <summary>
    /// Maps activity percentage to one shared 0..1 visual strength. The 20% and
    /// 40% controls therefore select exactly 33% and 66% intensity.
    /// </summary>
    internal static class ExertionVisualDriver
    {
        /// <summary>
        /// Three linear segments: 10% gives 0.165, 30% gives 0.33 + 0.165 = 0.495, 70% gives 0.66 +
        /// 30 * 0.34 / 60 = 0.83, and 100% gives 1.0.
        /// </summary>
        internal static float MapExertion(float percentage)
        {
            percentage = Math.Max(0.0f, Math.Min(100.0f, percentage));
            if (percentage <= 20.0f) return percentage * 0.0165f;
            if (percentage <= 40.0f) return 0.33f + (percentage - 20.0f) * 0.0165f;
            return 0.66f + (percentage - 40.0f) * (0.34f / 60.0f);
        }

        internal static float Step(float current, float target, float deltaTime, float timeConstant)
        {
            // Frame-rate-independent exponential approach: when deltaTime equals timeConstant the
            // factor is 1 - e^-1 ≈ 0.632. The time constant is floored at 0.1, and a negative
            // deltaTime gives a factor of 0, so nothing moves.
            float factor = (float)(1.0 - Math.Exp(-Math.Max(0.0f, deltaTime) /
                                                  Math.Max(0.1f, timeConstant)));
            return current + (target - current) * factor;
        }
    }

    [RequireComponent(typeof(Camera))]
    public sealed class ExertionVisualRenderer : MonoBehaviour
    {
        /// <summary>
        /// Static, so the shader is read from the bundle once and shared by every renderer
        /// instance.
        /// </summary>
        private static Shader peripheralShader;
        private Material material;
        /// <summary>
        /// Loading is tried once per instance. After a failure material stays null, and later
        /// Configure calls only store values.
        /// </summary>
        private bool initializationAttempted;
        public string Status { get; private set; } = "not initialized";
        public int RenderedFrames { get; private set; }
        public float SaturationMultiplier { get; private set; } = 1.0f;
        private readonly PeripheralMotionAwareness motionAwareness = new PeripheralMotionAwareness();
        private float intensity;
        private bool enableMotionAwareness;
        private float motionAwarenessStrength;
        private float motionClearRadius;

        public string MotionAwarenessStatus { get { return motionAwareness.Status; } }

        public void Configure(float sharedIntensity, float blurStrength, float clarityStrength,
                              float clearRadius, float visualSaturation,
                              bool enablePeripheralMotionAwareness = false,
                              float peripheralMotionAwarenessStrength = 0.65f)
        {
            intensity = sharedIntensity;
            enableMotionAwareness = enablePeripheralMotionAwareness;
            motionAwarenessStrength = peripheralMotionAwarenessStrength;
            motionClearRadius = clearRadius;
            // Turning motion awareness off drops its history, so turning it back on starts with
            // fresh frames.
            if (!enableMotionAwareness) motionAwareness.Reset();
            SaturationMultiplier = visualSaturation;
            if (!initializationAttempted)
            {
                initializationAttempted = true;
                try
                {
                    if (peripheralShader == null)
                    {
                        using (Stream stream = typeof(ExertionVisualRenderer).Assembly.GetManifestResourceStream("RealisticRunning.exertionvisuals"))
                        {
                            if (stream == null) throw new InvalidOperationException("Embedded visual shader bundle is missing.");
                            using (BinaryReader reader = new BinaryReader(stream))
                            {
                                // Reads the whole resource into memory. The bundle is unloaded
                                // with false, which keeps the loaded shader object usable.
                                AssetBundle bundle = AssetBundle.LoadFromMemory(reader.ReadBytes((int)stream.Length));
                                if (bundle == null) throw new InvalidOperationException("Could not load visual shader bundle.");
                                try { peripheralShader = bundle.LoadAsset<Shader>("Assets/ExertionPeripheral.shader"); }
                                finally { bundle.Unload(false); }
                            }
                        }
                    }
                    if (peripheralShader == null || !peripheralShader.isSupported)
                        throw new InvalidOperationException("Peripheral visual shader is unavailable or unsupported.");
                    material = new Material(peripheralShader) { hideFlags = HideFlags.HideAndDontSave };
                    Status = "ready: masked radial blur + clarity";
                }
                catch (Exception ex)
                {
                    Status = "FAILED: " + ex.Message;
                    Debug.LogError("Realistic Running visuals: " + Status);
                }
            }
            // With no material the values are still kept, but OnRenderImage just copies source to
            // destination.
            if (material == null) return;
            material.SetFloat("_Intensity", sharedIntensity);
            material.SetFloat("_BlurStrength", blurStrength);
            material.SetFloat("_SharpenStrength", clarityStrength);
            material.SetFloat("_ClearRadius", clearRadius);
            material.SetFloat("_SaturationMultiplier", SaturationMultiplier);
        }

        /// <summary>
        /// Adds the depth texture request before culling so depth is rendered for the motion pass.
        /// This only happens while that pass is enabled.
        /// </summary>
        private void OnPreCull() { if (enableMotionAwareness) motionAwareness.Prepare(GetComponent<Camera>()); }

        private void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            // Intensity at or near zero skips the shader entirely.
            if (material == null || intensity <= 0.00001f) Graphics.Blit(source, destination);
            else
            {
                if (!enableMotionAwareness) Graphics.Blit(source, destination, material);
                else
                {
                    // The temporary texture matches the source descriptor and is released in
                    // finally, even if a blit throws.
                    RenderTexture processed = RenderTexture.GetTemporary(source.descriptor);
                    try
                    {
                        Graphics.Blit(source, processed, material);
                        // Apply returns false when it has not written destination, so the
                        // peripheral result is copied through instead.
                        if (!motionAwareness.Apply(GetComponent<Camera>(), source, processed, destination,
                            motionAwarenessStrength, motionClearRadius))
                            Graphics.Blit(processed, destination);
                    }
                    finally { RenderTexture.ReleaseTemporary(processed); }
                }
                // Counts only frames that went through the peripheral material.
                RenderedFrames++;
            }
        }

        private void OnDestroy()
        {
            motionAwareness.Dispose();
            if (material != null) Destroy(material);
        }

        /// <summary>
        /// Disabling the camera component discards motion history, since the next frame cannot be
        /// compared with a stale one.
        /// </summary>
        private void OnDisable() { motionAwareness.Reset(); }
    }

    /// <summary>Finite, testable mapping from movement activity to the audio lifecycle.</summary>
    internal sealed class MovementAudioSequencer
    {
        /// <summary>
        /// Time spent not running, used as a grace period before the sequence resets.
        /// </summary>
        private float stoppedSeconds;
        private float climbingSeconds;
        private float hillReleaseSeconds;
        private bool hillActive;

        public float RunSeconds { get; private set; }
        public MovementAudioPhase Phase { get; private set; }

        public void Reset()
        {
            RunSeconds = hillReleaseSeconds = climbingSeconds = stoppedSeconds = 0.0f;
            hillActive = false;
            Phase = MovementAudioPhase.Silent;
        }

        public MovementAudioPhase Step(bool running, bool climbing, MovementAudioPhase burst,
                                        float deltaSeconds, float startSeconds)
        {
            float dt = Math.Max(0.0f, deltaSeconds);
            // Stops shorter than 0.25 s return Silent but keep RunSeconds and hill state, so a
            // brief stutter does not restart the Start phase. Longer stops reset everything.
            if (!running)
            {
                stoppedSeconds += dt;
                if (stoppedSeconds >= 0.25f) Reset();
                return MovementAudioPhase.Silent;
            }

            stoppedSeconds = 0.0f;
            RunSeconds += dt;
            // Example: with startSeconds 2 and steps of 0.5 s, the fourth running step reaches 2.0
            // and switches from Start to the heavy phases.
            bool heavy = RunSeconds >= Math.Max(0.1f, startSeconds);
            if (!heavy)
            {
                // Hill tracking only runs during the heavy phase, so it is cleared while still in
                // Start.
                climbingSeconds = hillReleaseSeconds = 0.0f;
                hillActive = false;
            }
            else if (climbing)
            {
                climbingSeconds += dt;
                hillReleaseSeconds = 0.0f;
                // Hysteresis: 0.75 s of continuous climbing turns Hill on, and 1.5 s without
                // climbing turns it off again.
                if (climbingSeconds >= 0.75f) hillActive = true;
            }
            else
            {
                climbingSeconds = 0.0f;
                hillReleaseSeconds += dt;
                if (hillReleaseSeconds >= 1.5f) hillActive = false;
            }

            // Push and Adrenaline override the computed phase. Any other burst value is ignored.
            if (burst == MovementAudioPhase.Push || burst == MovementAudioPhase.Adrenaline)
                Phase = burst;
            else
                Phase = heavy ? (hillActive ? MovementAudioPhase.Hill : MovementAudioPhase.Flow)
                              : MovementAudioPhase.Start;
            return Phase;
        }
    }

    /// <summary>Bounded one-frame-delayed peripheral motion contrast.</summary>
    internal sealed class PeripheralMotionAwareness : IDisposable
    {
        private Material material;
        /// <summary>
        /// Last frame's colour and depth, read by pass 0 of the current frame.
        /// </summary>
        private RenderTexture previousScene, previousDepth;
        private Matrix4x4 previousViewProjection;
        private Vector3 previousPosition;
        private Quaternion previousRotation;
        private float previousFar, previousFov, previousTime;
        /// <summary>
        /// failed latches after any exception; it stops Prepare and Apply for the rest of this
        /// object's life.
        /// </summary>
        private bool historyValid, failed;
        public string Status { get; private set; } = "disabled";

        public void Reset()
        {
            historyValid = false;
            Release(ref previousScene);
            Release(ref previousDepth);
            // Releasing history keeps the failure status visible, so a failed pass does not appear
            // merely disabled.
            Status = failed ? "unavailable; original rendering retained" : "disabled";
        }

        public void Prepare(Camera camera)
        {
            // OR-ing keeps any depth texture modes already requested by other code.
            if (camera != null && !failed) camera.depthTextureMode |= DepthTextureMode.Depth;
        }

        public bool Apply(Camera camera, RenderTexture source, RenderTexture processed,
                          RenderTexture destination, float strength, float clearRadius)
        {
            // Orthographic cameras and earlier failures return false so the caller copies the
            // processed image unchanged.
            if (failed || camera == null || camera.orthographic) return false;
            try
            {
                // The motion shader is loaded lazily on the first Apply, from the same embedded
                // bundle as the peripheral shader.
                if (material == null)
                {
                    using (Stream stream = typeof(PeripheralMotionAwareness).Assembly.GetManifestResourceStream("RealisticRunning.exertionvisuals"))
                    using (BinaryReader reader = new BinaryReader(stream))
                    {
                        AssetBundle bundle = AssetBundle.LoadFromMemory(reader.ReadBytes((int)stream.Length));
                        if (bundle == null) throw new InvalidOperationException("Motion-awareness bundle unavailable.");
                        Shader shader;
                        try { shader = bundle.LoadAsset<Shader>("Assets/PeripheralMotionAwareness.shader"); }
                        finally { bundle.Unload(false); }
                        if (shader == null || !shader.isSupported)
                            throw new InvalidOperationException("Motion-awareness shader unsupported.");
                        material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                    }
                }
                // History is reallocated whenever the source size or format changes. Reset also
                // clears historyValid, so that frame runs with strength 0.
                if (previousScene == null || previousScene.width != source.width || previousScene.height != source.height || previousScene.format != source.format)
                {
                    Reset();
                    previousScene = Create(source.width, source.height, source.format);
                    // Depth history prefers a single-channel float format and falls back to
                    // half-precision ARGB.
                    RenderTextureFormat depthFormat = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RFloat) ? RenderTextureFormat.RFloat : RenderTextureFormat.ARGBHalf;
                    previousDepth = Create(source.width, source.height, depthFormat);
                }
                float now = Time.unscaledTime;
                float dt = now - previousTime;
                // History counts only if the last frame was under 0.2 s ago and the camera moved
                // under 2 units, turned under 20 degrees and changed field of view by under 2
                // degrees. At 5 fps, dt is 0.2, so enhancement stays off.
                bool valid = historyValid && dt > 0.0f && dt < 0.2f &&
                    Vector3.Distance(camera.transform.position, previousPosition) < 2.0f &&
                    Quaternion.Angle(camera.transform.rotation, previousRotation) < 20.0f &&
                    Mathf.Abs(camera.fieldOfView - previousFov) < 2.0f;
                // The GPU-adjusted projection follows the platform's clip-space conventions. Its
                // inverse goes to the shader together with last frame's matrix.
                Matrix4x4 viewProjection = GL.GetGPUProjectionMatrix(camera.projectionMatrix, false) * camera.worldToCameraMatrix;
                material.SetTexture("_SceneTex", source);
                material.SetVector("_SceneTex_TexelSize", new Vector4(1.0f / source.width, 1.0f / source.height, source.width, source.height));
                material.SetTexture("_PreviousScene", previousScene);
                material.SetTexture("_PreviousDepth", previousDepth);
                material.SetMatrix("_InverseViewProjection", viewProjection.inverse);
                material.SetMatrix("_PreviousViewProjection", previousViewProjection);
                material.SetFloat("_PreviousFar", Mathf.Max(1.0f, previousFar));
                material.SetFloat("_FrameSeconds", dt);
                material.SetFloat("_ClearRadius", clearRadius);
                // With invalid history the pass still runs but at zero strength, so output stays
                // continuous while history rebuilds.
                material.SetFloat("_Strength", valid ? Mathf.Clamp01(strength) : 0.0f);
                // Order matters: pass 0 composes destination using history from before this frame.
                // Only then are source and the pass 1 depth written into history for the next
                // frame.
                Graphics.Blit(processed, destination, material, 0);
                Graphics.Blit(source, previousScene);
                Graphics.Blit(source, previousDepth, material, 1);
                previousViewProjection = viewProjection;
                previousFar = camera.farClipPlane;
                previousPosition = camera.transform.position;
                previousRotation = camera.transform.rotation;
                previousFov = camera.fieldOfView;
                previousTime = now;
                // From here on every frame counts as history, even one that ran at zero strength.
                historyValid = true;
                Status = valid ? "camera-compensated motion contrast active" : "history reset (no enhancement)";
                return true;
            }
            catch (Exception)
            {
                // Any exception disables the effect for good and frees its textures and material,
                // so the caller falls back to the plain image.
                failed = true;
                Dispose();
                Status = "unavailable; original rendering retained";
                return false;
            }
        }

        private static RenderTexture Create(int width, int height, RenderTextureFormat format)
        {
            RenderTexture texture = new RenderTexture(width, height, 0, format, RenderTextureReadWrite.Linear)
            { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            // If GPU allocation fails, the unused object is destroyed before throwing, so the
            // catch in Apply handles the failure.
            if (!texture.Create()) { UnityEngine.Object.Destroy(texture); throw new InvalidOperationException("Motion history allocation failed."); }
            return texture;
        }
        private static void Release(ref RenderTexture texture)
        {
            if (texture != null) { texture.Release(); UnityEngine.Object.Destroy(texture); }
            texture = null;
        }
        /// <summary>
        /// Reset releases both history textures. With material cleared, a later Apply that has not
        /// failed reloads the shader.
        /// </summary>
        public void Dispose() { Reset(); if (material != null) UnityEngine.Object.Destroy(material); material = null; }
    }
}
