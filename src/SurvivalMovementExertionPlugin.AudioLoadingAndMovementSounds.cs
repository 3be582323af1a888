/*
 * Loads WAV files from the plugin folder into Unity AudioClips and drives the plugin's movement
 * sounds each frame. The heartbeat and blood-pulse loaders find AudioClip and AudioSource by
 * reflection and add their sources to the plugin's own GameObject, while the four breath and
 * footstep layers are built directly on child GameObjects. UpdateMovementAudio picks at most one
 * breath layer and the stomp layer from push state, exertion and run time, and
 * SetExclusiveLoopingAudio fades every other layer toward silence. While recovery breathing is
 * active, UpdateBaselineExhaustionBreathing takes over the heavy breath layer and plays it as
 * separate gasps. Name prefixes on clips and objects let cleanup and the emergency stop find this
 * plugin's sources.
 */
using System;
using System.IO;
using System.Linq;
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
        /// Reports every outcome through heartbeatStatus. The source, clip, method and path fields
        /// are assigned only after all steps succeed, so a failed load leaves them as they were.
        /// </summary>
        private void TryLoadHeartbeatAudio()
        {
            if (!enableExhaustionHeartbeat.Value) { heartbeatStatus = "disabled in config"; return; }
            try
            {
                // Info.Location is the plugin assembly's path, so every asset is looked up
                // relative to that assembly's folder.
                string pluginDirectory = Path.GetDirectoryName(Info.Location);
                if (string.IsNullOrEmpty(pluginDirectory)) { heartbeatStatus = "plugin folder could not be resolved"; return; }
                // Candidates are tried in order and the first existing file wins. The assets
                // subfolder is checked before the plugin folder, and the untitled.wav names are
                // checked only if neither heartbeat_double.wav exists.
                string[] candidates = new string[]
                {
                    Path.Combine(pluginDirectory, "assets", "heartbeat_double.wav"),
                    Path.Combine(pluginDirectory, "heartbeat_double.wav"),
                    Path.Combine(pluginDirectory, "assets", "untitled.wav"),
                    Path.Combine(pluginDirectory, "untitled.wav")
                };
                string heartbeatPath = null;
                for (int candidateIndex = 0; candidateIndex < candidates.Length; candidateIndex++)
                {
                    if (File.Exists(candidates[candidateIndex])) { heartbeatPath = candidates[candidateIndex]; break; }
                }
                if (string.IsNullOrEmpty(heartbeatPath)) { heartbeatStatus = "missing assets/heartbeat_double.wav"; return; }

                float[] samples; int channels; int sampleRate; string reason;
                if (!TryReadWaveFile(heartbeatPath, out samples, out channels, out sampleRate, out reason))
                { heartbeatStatus = "could not decode WAV: " + reason; return; }

                // The audio types are resolved at runtime. If either is missing, the load stops
                // with a status message instead of throwing.
                Type clipType = FindLoadedType("UnityEngine.AudioClip");
                Type sourceType = FindLoadedType("UnityEngine.AudioSource");
                if (clipType == null || sourceType == null) { heartbeatStatus = "Unity audio types were unavailable"; return; }
                // Asks for the exact five-argument overload: name, length in frames, channels,
                // frequency and stream flag. A null result means that overload was not found.
                MethodInfo createMethod = clipType.GetMethod("Create", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(bool) }, null);
                MethodInfo setDataMethod = clipType.GetMethod("SetData", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(float[]), typeof(int) }, null);
                if (createMethod == null || setDataMethod == null) { heartbeatStatus = "Unity AudioClip methods were unavailable"; return; }

                // Create expects frames, not samples. Interleaved stereo with 88200 samples gives
                // 44100 frames. Max(1, channels) prevents a division by zero when the channel
                // count is 0.
                int frameCount = samples.Length / Mathf.Max(1, channels);
                object clip = createMethod.Invoke(null, new object[] { "SurvivalMovementExertion_Heartbeat", frameCount, channels, sampleRate, false });
                if (clip == null) { heartbeatStatus = "Unity could not create the heartbeat clip"; return; }
                // SetData writes the samples starting at offset 0. If it returns false, the new
                // clip is destroyed so it is not left behind.
                bool dataAccepted = (bool)setDataMethod.Invoke(clip, new object[] { samples, 0 });
                if (!dataAccepted) { UnityEngine.Object.Destroy(clip as UnityEngine.Object); heartbeatStatus = "Unity rejected the heartbeat sample data"; return; }

                // The source is added to the plugin's own GameObject, not to a child object.
                Component source = gameObject.AddComponent(sourceType);
                if (source == null) { UnityEngine.Object.Destroy(clip as UnityEngine.Object); heartbeatStatus = "Unity could not create the heartbeat audio source"; return; }
                // A spatialBlend of 0 plays the sound as 2D. Loop and playOnAwake are turned off
                // because each beat is fired on its own with PlayOneShot.
                SetNumericProperty(sourceType, source, "spatialBlend", 0f);
                SetBooleanProperty(sourceType, source, "loop", false);
                SetBooleanProperty(sourceType, source, "playOnAwake", false);
                SetNumericProperty(sourceType, source, "volume", 1f);
                MethodInfo playOneShotMethod = sourceType.GetMethod("PlayOneShot", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { clipType, typeof(float) }, null);
                // Stop is optional and may be stored as null. A missing PlayOneShot aborts the
                // load and destroys both the new source and the clip.
                MethodInfo stopMethod = sourceType.GetMethod("Stop", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (playOneShotMethod == null) { UnityEngine.Object.Destroy(source); UnityEngine.Object.Destroy(clip as UnityEngine.Object); heartbeatStatus = "Unity AudioSource.PlayOneShot was unavailable"; return; }

                heartbeatAudioSource = source;
                heartbeatClip = clip as UnityEngine.Object;
                heartbeatPlayOneShotMethod = playOneShotMethod;
                heartbeatStopMethod = stopMethod;
                heartbeatAssetPath = heartbeatPath;
                // The first beat is scheduled 0.2 s after the load in unscaled time, so the game's
                // time scale does not delay it.
                heartbeatNextBeatTime = Time.unscaledTime + 0.2f;
                heartbeatStatus = "ready " + sampleRate + " Hz, " + channels + " channel(s), " + frameCount + " frames";
            }
            catch (Exception exception) { heartbeatStatus = "load exception: " + exception.GetType().Name; }
        }
        /// <summary>
        /// Follows the same lookup and reflection steps as the heartbeat loader. The difference is
        /// that the clip is assigned to the source and started at once as a loop at volume 0, so it
        /// plays silently until something raises its volume.
        /// </summary>
        private void TryLoadBloodPulseAudio()
        {
            if (!enableBloodPulse.Value) { bloodPulseStatus = "disabled in config"; return; }
            try
            {
                string pluginDirectory = Path.GetDirectoryName(Info.Location);
                if (string.IsNullOrEmpty(pluginDirectory)) { bloodPulseStatus = "plugin folder could not be resolved"; return; }
                // Candidates are the assets subfolder, the plugin folder, then the NEW SFX
                // subfolder. The first file that exists is used.
                string[] candidates = new string[]
                {
                    Path.Combine(pluginDirectory, "assets", "Whoosh_Effect.wav"),
                    Path.Combine(pluginDirectory, "Whoosh_Effect.wav"),
                    Path.Combine(pluginDirectory, "NEW SFX", "Whoosh_Effect.wav")
                };
                string whooshPath = null;
                for (int candidateIndex = 0; candidateIndex < candidates.Length; candidateIndex++)
                {
                    if (File.Exists(candidates[candidateIndex])) { whooshPath = candidates[candidateIndex]; break; }
                }
                if (string.IsNullOrEmpty(whooshPath)) { bloodPulseStatus = "missing assets/Whoosh_Effect.wav"; return; }

                float[] samples; int channels; int sampleRate; string reason;
                if (!TryReadWaveFile(whooshPath, out samples, out channels, out sampleRate, out reason))
                { bloodPulseStatus = "could not decode WAV: " + reason; return; }

                Type clipType = FindLoadedType("UnityEngine.AudioClip");
                Type sourceType = FindLoadedType("UnityEngine.AudioSource");
                if (clipType == null || sourceType == null) { bloodPulseStatus = "Unity audio types were unavailable"; return; }
                MethodInfo createMethod = clipType.GetMethod("Create", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(bool) }, null);
                MethodInfo setDataMethod = clipType.GetMethod("SetData", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(float[]), typeof(int) }, null);
                if (createMethod == null || setDataMethod == null) { bloodPulseStatus = "Unity AudioClip methods were unavailable"; return; }

                int frameCount = samples.Length / Mathf.Max(1, channels);
                // This name carries the "RealisticRunning_" prefix that
                // RemoveStaleMovementAudioSources and StopAllRecognizedRunningAudio match, so both
                // also stop this source, and a later load's cleanup destroys it with its clip.
                object clip = createMethod.Invoke(null, new object[] { "RealisticRunning_BloodPulse", frameCount, channels, sampleRate, false });
                if (clip == null) { bloodPulseStatus = "Unity could not create the blood pulse clip"; return; }
                bool dataAccepted = (bool)setDataMethod.Invoke(clip, new object[] { samples, 0 });
                if (!dataAccepted) { UnityEngine.Object.Destroy(clip as UnityEngine.Object); bloodPulseStatus = "Unity rejected the blood pulse sample data"; return; }

                Component source = gameObject.AddComponent(sourceType);
                if (source == null) { UnityEngine.Object.Destroy(clip as UnityEngine.Object); bloodPulseStatus = "Unity could not create the blood pulse audio source"; return; }
                SetNumericProperty(sourceType, source, "spatialBlend", 0f);
                // Looping is on and volume starts at 0, the reverse of the heartbeat source, which
                // is silent between one-shot beats.
                SetBooleanProperty(sourceType, source, "loop", true);
                SetBooleanProperty(sourceType, source, "playOnAwake", false);
                SetNumericProperty(sourceType, source, "volume", 0f);
                PropertyInfo clipProperty = sourceType.GetProperty("clip", BindingFlags.Public | BindingFlags.Instance);
                MethodInfo sourcePlayMethod = sourceType.GetMethod("Play", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (clipProperty == null || sourcePlayMethod == null) { UnityEngine.Object.Destroy(source); UnityEngine.Object.Destroy(clip as UnityEngine.Object); bloodPulseStatus = "Unity AudioSource.clip/Play was unavailable"; return; }

                // The clip must be assigned before Play, because Play only plays the source's
                // current clip.
                clipProperty.SetValue(source, clip, null);
                sourcePlayMethod.Invoke(source, null);
                bloodPulseAudioSource = source;
                bloodPulseClip = clip as UnityEngine.Object;
                bloodPulseAssetPath = whooshPath;
                bloodPulseStatus = "ready " + sampleRate + " Hz, " + channels + " channel(s), " + frameCount + " frames";
            }
            catch (Exception exception) { bloodPulseStatus = "load exception: " + exception.GetType().Name; }
        }
        /// <summary>
        /// Cleanup runs first, so prefixed sources left from an earlier load are destroyed before
        /// four new layers are built. CreateLoopingAudioLayer returns a layer object even when
        /// loading fails. If the plugin folder cannot be resolved, the four layer fields keep their
        /// previous values.
        /// </summary>
        private void TryLoadMovementAudio()
        {
            RemoveStaleMovementAudioSources();
            string pluginDirectory = Path.GetDirectoryName(Info.Location);
            if (string.IsNullOrEmpty(pluginDirectory)) return;
            shallowBreathLayer = CreateLoopingAudioLayer(pluginDirectory, "Shallow_Breath.wav", "ShallowBreath");
            flowBreathLayer = CreateLoopingAudioLayer(pluginDirectory, "Medium_Flow_Breathing.wav", "FlowBreath");
            heavyBreathLayer = CreateLoopingAudioLayer(pluginDirectory, "Breathing_Heavy.wav", "HeavyBreath");
            stompFootstepLayer = CreateLoopingAudioLayer(pluginDirectory, "Stomps_Footsteps.wav", "StompFootsteps");
        }

        // A Reload updates this plugin without recreating Player.Update state.
        // Remove only our prefixed AudioClips from prior code versions; never
        // touch original Valheim SFX or a foreign mod's clips.
        private void RemoveStaleMovementAudioSources()
        {
            try
            {
                Type sourceType = FindLoadedType("UnityEngine.AudioSource");
                if (sourceType == null) return;
                // Resources.FindObjectsOfTypeAll also returns inactive objects. Here it is called
                // through reflection with the AudioSource type.
                MethodInfo findObjectsMethod = typeof(Resources).GetMethod("FindObjectsOfTypeAll", BindingFlags.Static | BindingFlags.Public, null, new Type[] { typeof(Type) }, null);
                MethodInfo stopMethod = sourceType.GetMethod("Stop", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                PropertyInfo clipProperty = sourceType.GetProperty("clip", BindingFlags.Public | BindingFlags.Instance);
                // If the method is missing, or the result is not an array, or there is no clip
                // property, the cleanup returns without removing anything.
                Array objects = findObjectsMethod == null ? null : findObjectsMethod.Invoke(null, new object[] { sourceType }) as Array;
                if (objects == null || clipProperty == null) return;
                int removedCount = 0;
                for (int index = 0; index < objects.Length; index++)
                {
                    Component source = objects.GetValue(index) as Component;
                    if (source == null) continue;
                    UnityEngine.Object clip = clipProperty.GetValue(source, null) as UnityEngine.Object;
                    // Only sources whose clip name starts with "RealisticRunning_" are removed.
                    // That covers the four layer clips and the blood-pulse clip, but not the
                    // heartbeat clip, whose name uses a different prefix.
                    if (clip == null || string.IsNullOrEmpty(clip.name) || !clip.name.StartsWith("RealisticRunning_", StringComparison.Ordinal)) continue;
                    if (stopMethod != null) stopMethod.Invoke(source, null);
                    // Only the AudioSource component and its clip are destroyed. The GameObject
                    // that holds the component stays.
                    UnityEngine.Object.Destroy(source);
                    UnityEngine.Object.Destroy(clip);
                    removedCount++;
                }
                if (removedCount > 0) Logger.LogInfo("Realistic Running: removed " + removedCount + " stale movement-audio source(s).");
            }
            catch (Exception exception) { Logger.LogWarning("Realistic Running: could not clean stale movement audio: " + exception.GetType().Name); }
        }
        /// <summary>
        /// Always returns a layer object. On failure, Source and Clip stay unset and Status holds
        /// the reason; the methods below check both before using the source. The assets subfolder
        /// is searched first, then NEW SFX.
        /// </summary>
        private LoopingAudioLayer CreateLoopingAudioLayer(string pluginDirectory, string fileName, string layerName)
        {
            LoopingAudioLayer layer = new LoopingAudioLayer();
            string wavePath = Path.Combine(pluginDirectory, "assets", fileName);
            if (!File.Exists(wavePath)) wavePath = Path.Combine(pluginDirectory, "NEW SFX", fileName);
            // The status message names the assets folder even though both folders were searched.
            if (!File.Exists(wavePath)) { layer.Status = "missing assets/" + fileName; return layer; }
            try
            {
                float[] samples; int channels; int sampleRate; string reason;
                if (!TryReadWaveFile(wavePath, out samples, out channels, out sampleRate, out reason))
                { layer.Status = "could not decode WAV: " + reason; return layer; }
                int frameCount = samples.Length / Mathf.Max(1, channels);
                // The clip is named with the "RealisticRunning_" prefix, for example
                // "RealisticRunning_HeavyBreath". The stale-source cleanup and the emergency stop
                // both match on that prefix.
                AudioClip clip = AudioClip.Create("RealisticRunning_" + layerName, frameCount, channels, sampleRate, false);
                MethodInfo setData = typeof(AudioClip).GetMethod("SetData", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(float[]), typeof(int) }, null);
                // If the clip is null, SetData cannot be found, or SetData returns false, any
                // created clip is destroyed and only the status is kept.
                if (clip == null || setData == null || !(bool)setData.Invoke(clip, new object[] { samples, 0 }))
                {
                    if (clip != null) UnityEngine.Object.Destroy(clip);
                    layer.Status = "Unity rejected WAV sample data"; return layer;
                }
                // Each layer gets its own child object named "RR_Audio_" plus the layer name. It
                // is parented to the plugin's transform without keeping its world position. The
                // emergency stop matches this object-name prefix.
                GameObject audioObject = new GameObject("RR_Audio_" + layerName);
                audioObject.transform.SetParent(transform, false);
                AudioSource source = audioObject.AddComponent<AudioSource>();
                if (source == null) { UnityEngine.Object.Destroy(clip); layer.Status = "Unity could not create audio source"; return layer; }
                // The source starts stopped and silent, with looping on. SetLoopingAudioVolume
                // only starts playback once the layer's faded volume rises above its threshold.
                source.playOnAwake = false;
                source.Stop();
                source.clip = clip;
                source.spatialBlend = 0f;
                source.volume = 0f;
                source.loop = true;
                source.pitch = 1f;
                layer.Source = source;
                layer.Clip = clip;
                layer.AssetPath = wavePath;
                layer.Status = "ready " + sampleRate + " Hz, " + channels + " channel(s), " + frameCount + " frames";
            }
            catch (Exception exception) { layer.Status = "load exception: " + exception.GetType().Name; }
            return layer;
        }

        /// <summary>
        /// Runs once per frame. While a solo preview is selected it returns at once, leaving the
        /// layers to UpdateAudioSoloPreview. If movement audio is disabled or debug-muted, it
        /// resets the run sequence and stops every layer without fading.
        /// </summary>
        private void UpdateMovementAudio(Player player)
        {
            if (audioSoloPreview != 0) return;
            // Treats a squared move direction at or below 0.000001 as standing still, so tiny
            // input values do not count as movement.
            bool flatMoving = player.GetMoveDir().sqrMagnitude > 0.000001f;
            bool flatRunning = player.IsRunning() && flatMoving;
            // The grace angle is clamped to 0–60 degrees, so a configured value of 70 acts as 60.
            // Climbing counts only when the cached climbing flag is set and the slope reaches that
            // angle.
            bool climbingSlope = cachedClimbingSlope && cachedSlopeAngle >= Mathf.Clamp(hillGraceAngle.Value, 0f, 60f);
            if (!enableMovementAudio.Value || audioDebugMuted)
            {
                movementAudioSequence.Reset();
                StopMovementAudio(); return;
            }
            // Adrenaline maps to the Adrenaline phase, Pushing maps to Push, and any other push
            // state maps to Silent. The sequence's Step may return a different phase, such as
            // Hill.
            MovementAudioPhase desiredPhase = pushState == PushState.Adrenaline ? MovementAudioPhase.Adrenaline
                : (pushState == PushState.Pushing ? MovementAudioPhase.Push : MovementAudioPhase.Silent);
            MovementAudioPhase effectivePhase = movementAudioSequence.Step(
                flatRunning, climbingSlope, desiredPhase, Time.deltaTime, runStartAudioSeconds.Value);
            // stompActive becomes true once RunSeconds reaches the configured run-start time. That
            // time is floored at 0.1 s.
            bool stompActive = movementAudioSequence.RunSeconds >= Mathf.Max(0.1f, runStartAudioSeconds.Value);
            float exertionNow = Mathf.Clamp(exertion, 0f, 100f);
            // Exertion is clamped to 0–100. At 40 or more it counts as heavy, from 20 up to 40 as
            // medium, and below 20 as shallow. For example, 35 selects flow breathing unless an
            // overlay phase applies.
            bool heavyIntensity = exertionNow >= 40f;
            bool mediumIntensity = exertionNow >= 20f;
            // Any Hill, Push or Adrenaline phase forces the heavy breath layer, whatever the
            // exertion level.
            bool overlayActive = heavyIntensity || effectivePhase == MovementAudioPhase.Hill || effectivePhase == MovementAudioPhase.Push || effectivePhase == MovementAudioPhase.Adrenaline;
            bool anyBaselineBreath = IsAnyRecoveryBreathingActive();
            // The Silent phase selects no breath layer, so all three breath layers fade to zero.
            LoopingAudioLayer breathLayer = effectivePhase == MovementAudioPhase.Silent ? null
                : (overlayActive ? heavyBreathLayer : (mediumIntensity ? flowBreathLayer : shallowBreathLayer));
            // The stomp layer is chosen only in a non-Silent phase while stompActive is still
            // false. For example, with a run-start of 2 s, RunSeconds of 1.5 keeps stomps, and at
            // 2.0 they fade out.
            LoopingAudioLayer stompLayer = effectivePhase == MovementAudioPhase.Silent || stompActive ? null : stompFootstepLayer;
            string selectedPhaseName = effectivePhase.ToString();
            string selectedBreathName = anyBaselineBreath ? "baseline-exhaustion"
                : (breathLayer == null || breathLayer.Clip == null ? "none" : breathLayer.Clip.name);
            string selectedStompName = stompLayer == null || stompLayer.Clip == null ? "none" : stompLayer.Clip.name;
            // Builds a string such as "Push/RealisticRunning_HeavyBreath/none". It is logged only
            // when it differs from the last one, so each transition produces one log line.
            string selection = selectedPhaseName + "/" + selectedBreathName + "/" + selectedStompName;
            if (selection != lastMovementAudioSelection)
            {
                LogVerbose("Realistic Running audio transition: " + selection + ", runSeconds=" + movementAudioSequence.RunSeconds.ToString("0.00") + ", slope=" + cachedSlopeAngle.ToString("0.0") + ", climbing=" + climbingSlope.ToString() + ", pushState=" + pushState.ToString());
                lastMovementAudioSelection = selection;
            }
            // Baseline exhaustion breathing owns the breath layers while it is active.
            if (!anyBaselineBreath)
            {
                // The volume tier follows the same tests that chose the layer. When breathLayer is
                // null, all three breath layers fade to 0 and the target volume has no effect.
                SetExclusiveLoopingAudio(breathLayer, overlayActive ? Mathf.Clamp01(heavyBreathVolume.Value) : (mediumIntensity ? Mathf.Clamp01(flowBreathVolume.Value) : Mathf.Clamp01(shallowBreathVolume.Value)), shallowBreathLayer, flowBreathLayer, heavyBreathLayer);
            }
            // All requests go to the one stomp layer: it fades toward its configured volume when
            // selected and toward 0 otherwise.
            SetExclusiveLoopingAudio(stompLayer, stompLayer == null ? 0f : Mathf.Clamp01(stompFootstepVolume.Value), stompFootstepLayer);
        }

        /// <summary>
        /// Restarts recovery at zero progress and sets the next gasp time to now, so the first gasp
        /// can play on the next update. Stopping the heavy layer makes that gasp start from the
        /// beginning of the clip.
        /// </summary>
        private void BeginBaselineExhaustionBreathing(string reason)
        {
            baselineExhaustionBreathingActive = true;
            baselineExhaustionBreathingCompleted = false;
            baselineExhaustionBreathingProgress = 0f;
            baselineExhaustionNextGaspTime = Time.time;
            baselineExhaustionBreathingStatus = "gasping: " + reason;
            StopLoopingAudioImmediately(heavyBreathLayer);
            LogVerbose("Realistic Running: baseline exhaustion breathing reset (" + reason + ").");
        }

        /// <summary>
        /// Clears both the active and completed flags, so the next recovery period starts fresh.
        /// </summary>
        private void EndBaselineExhaustionBreathing()
        {
            baselineExhaustionBreathingActive = false;
            baselineExhaustionBreathingCompleted = false;
            baselineExhaustionBreathingProgress = 0f;
            baselineExhaustionNextGaspTime = 0f;
            baselineExhaustionBreathingStatus = "recovered";
            StopLoopingAudioImmediately(heavyBreathLayer);
        }

        /// <summary>
        /// Tracks three states with two flags: idle, active, and completed. The completed state
        /// holds until recovery breathing ends. Progress runs from 0 to 1 and sets both the spacing
        /// and the volume of the gasps.
        /// </summary>
        private void UpdateBaselineExhaustionBreathing(Player player)
        {
            if (!enableBaselineExhaustionBreathing.Value || player == null) return;

            // Fresh sprint/push attempt (button, not hold) rewinds the
            // baseline-exhaustion timer.
            bool sprintRequestedThisFrame = lastSprintInputRequested;
            // GetKeyDown is true only on the frame the E key is pressed, so holding the key does
            // not keep resetting the breathing.
            bool pushRequestedThisFrame = Input.GetKeyDown(KeyCode.E);
            // A sprint counts as a fresh attempt only when it changes from off to on compared with
            // the previous call. Either kind of fresh attempt restarts breathing only while
            // fatigue recovery is active.
            if (fatigueRecoveryActive && (pushRequestedThisFrame || (sprintRequestedThisFrame && !baselineSprintAttemptWasHeld)))
            {
                BeginBaselineExhaustionBreathing(pushRequestedThisFrame ? "renewed push attempt" : "renewed sprint attempt");
            }
            // This must be saved after the check above, so the next call compares against this
            // frame's input.
            baselineSprintAttemptWasHeld = sprintRequestedThisFrame;

            bool recoveryBreathingActive = IsAnyRecoveryBreathingActive();
            if (!recoveryBreathingActive)
            {
                // Leaving recovery breathing clears both flags, whether the breathing was still
                // active or already completed.
                if (baselineExhaustionBreathingActive || baselineExhaustionBreathingCompleted) EndBaselineExhaustionBreathing();
                return;
            }

            // Entering recovery while idle starts the gasps. A completed run does not restart
            // until recovery ends or a fresh attempt resets it.
            if (!baselineExhaustionBreathingActive && !baselineExhaustionBreathingCompleted)
            {
                BeginBaselineExhaustionBreathing(fatigueRecoveryActive ? "restored exhaustion state" : "push-tier recovery breathing");
            }

            if (baselineExhaustionBreathingCompleted) return;

            bool isMoving = player.GetMoveDir().sqrMagnitude > 0.000001f;
            // Jogging here means moving while not walking.
            bool isJogging = isMoving && !player.IsWalking(); // jogging has no walk modifier
            bool climbingSlope = isMoving && cachedClimbingSlope;

            if (fatigueRecoveryActive)
            {
                if (!climbingSlope)
                {
                    // Progress rises by 1/recoverySeconds per second, with recoverySeconds floored
                    // at 1. For example, a 20 s jog setting at 60 fps adds about 0.00083 per frame
                    // and reaches 1 after 20 s. Climbing freezes progress.
                    float recoverySeconds = isJogging
                        ? Mathf.Max(1f, exhaustionBreathJogRecoverySeconds.Value)
                        : Mathf.Max(1f, exhaustionBreathRestRecoverySeconds.Value);
                    baselineExhaustionBreathingProgress = Mathf.Clamp01(baselineExhaustionBreathingProgress + Time.deltaTime / recoverySeconds);
                }
            }
            else
            {
                // In push-tier breathing, progress is read directly from the push-recovery value
                // each frame instead of accumulating.
                baselineExhaustionBreathingProgress = Mathf.Clamp01(GetRecoveryBreathingProgress());
            }

            // Reaching 1 marks the breathing as completed and silences the heavy layer.
            if (baselineExhaustionBreathingProgress >= 1f)
            {
                baselineExhaustionBreathingActive = false;
                baselineExhaustionBreathingCompleted = true;
                baselineExhaustionBreathingStatus = "calm";
                StopLoopingAudioImmediately(heavyBreathLayer);
                return;
            }

            // While muted, progress still advances but no gasp is played.
            if (audioDebugMuted) return;
            // The shallow and flow layers are stopped every frame, so only the heavy gasps can be
            // heard.
            StopLoopingAudioImmediately(shallowBreathLayer);
            StopLoopingAudioImmediately(flowBreathLayer);
            if (heavyBreathLayer == null || heavyBreathLayer.Source == null || heavyBreathLayer.Clip == null)
            {
                baselineExhaustionBreathingStatus = "heavy clip unavailable";
                return;
            }

            float ramp = baselineExhaustionBreathingProgress;
            heavyBreathLayer.Source.clip = heavyBreathLayer.Clip;
            // Turning loop off makes each gasp play once. This undoes the loop setting that
            // SetLoopingAudioVolume applies.
            heavyBreathLayer.Source.loop = false;
            // The interval between gasp starts grows from 0.68 s at ramp 0 to 3.0 s at ramp 1; at
            // ramp 0.5 it is 1.84 s. Volume falls the same way, so an initial volume of 0.8 gives
            // 0.4 at ramp 0.5.
            float gaspInterval = Mathf.Lerp(0.68f, 3.0f, ramp);
            // A new gasp needs the interval to have passed and the previous gasp to have finished.
            // No gasp plays while climbing.
            if (!climbingSlope && Time.time >= baselineExhaustionNextGaspTime && !heavyBreathLayer.Source.isPlaying)
            {
                heavyBreathLayer.Source.pitch = 1f;
                heavyBreathLayer.Source.volume = Mathf.Lerp(Mathf.Clamp01(exhaustionBreathInitialVolume.Value), 0f, ramp);
                heavyBreathLayer.Source.time = 0f;
                heavyBreathLayer.Source.Play();
                baselineExhaustionNextGaspTime = Time.time + gaspInterval;
            }
            baselineExhaustionBreathingActive = true;
            baselineExhaustionBreathingStatus = !fatigueRecoveryActive
                ? ("push-tier " + pushState.ToString() + " breathing")
                : (climbingSlope ? "paused on uphill climb"
                    : (isJogging ? "jog recovery" : "rest/walk recovery"));
        }

        /// <summary>
        /// Every listed layer that is not the selected one gets a target of 0 and fades out; layers
        /// are compared by reference. If the selected layer is null, all of them fade out.
        /// </summary>
        private void SetExclusiveLoopingAudio(LoopingAudioLayer selectedLayer, float targetVolume, params LoopingAudioLayer[] allLayers)
        {
            for (int layerIndex = 0; layerIndex < allLayers.Length; layerIndex++)
            {
                if (!ReferenceEquals(allLayers[layerIndex], selectedLayer)) SetLoopingAudioVolume(allLayers[layerIndex], 0f);
            }
            if (selectedLayer != null && selectedLayer.Source != null && selectedLayer.Clip != null)
            {
                // Revalidate the assignment before playback.
                AudioClip assignedClip = selectedLayer.Source.clip;
                // If other code changed the source's clip, the layer is stopped and its fade reset
                // before the clip is restored, so it fades in again from the start.
                if (assignedClip != selectedLayer.Clip) { StopLoopingAudioImmediately(selectedLayer); selectedLayer.Source.clip = selectedLayer.Clip; }
            }
            SetLoopingAudioVolume(selectedLayer, targetVolume);
        }
        /// <summary>
        /// Preview values 1 to 4 map to a label; any other value reads as "normal".
        /// </summary>
        private string GetAudioSoloPreviewName()
        {
            return audioSoloPreview == 1 ? "Shallow_Breath.wav ONLY" : audioSoloPreview == 2 ? "Stomps_Footsteps.wav ONLY" : audioSoloPreview == 3 ? "Breathing_Heavy.wav ONLY" : audioSoloPreview == 4 ? "Medium_Flow_Breathing.wav ONLY" : "normal";
        }
        /// <summary>
        /// Values other than 1, 2 or 3 select the flow layer, including 4. The chosen layer plays
        /// at a fixed 0.45 while the other three fade out.
        /// </summary>
        private void UpdateAudioSoloPreview()
        {
            if (audioDebugMuted)
            {
                StopMovementAudio();
                return;
            }
            LoopingAudioLayer selectedLayer = audioSoloPreview == 1 ? shallowBreathLayer
                : audioSoloPreview == 2 ? stompFootstepLayer
                : audioSoloPreview == 3 ? heavyBreathLayer : flowBreathLayer;
            SetExclusiveLoopingAudio(selectedLayer, 0.45f, shallowBreathLayer, flowBreathLayer, heavyBreathLayer, stompFootstepLayer);
        }
        /// <summary>
        /// The crossfade time is clamped to 0–3 s. The source plays only while the faded volume is
        /// above 0.002, so a layer fading out stops once it is nearly silent and restarts when it
        /// rises again.
        /// </summary>
        private void SetLoopingAudioVolume(LoopingAudioLayer layer, float targetVolume)
        {
            if (layer == null || layer.Source == null || layer.Clip == null) return;
            layer.Fade.Step(targetVolume, Time.deltaTime, Mathf.Clamp(movementAudioCrossfadeSeconds.Value, 0f, 3f));
            layer.Source.volume = layer.CurrentVolume;
            layer.Source.loop = true;
            layer.Source.pitch = 1f;
            if (layer.CurrentVolume > 0.002f && !layer.Source.isPlaying) layer.Source.Play();
            else if (layer.CurrentVolume <= 0.002f && layer.Source.isPlaying) layer.Source.Stop();
        }
        private void StopMovementAudio()
        {
            StopLoopingAudioImmediately(shallowBreathLayer);
            StopLoopingAudioImmediately(flowBreathLayer);
            StopLoopingAudioImmediately(heavyBreathLayer);
            StopLoopingAudioImmediately(stompFootstepLayer);
        }
        /// <summary>
        /// Stops at once without fading, and resets the fade so a later fade-in starts from its
        /// reset state. A layer without a clip is still stopped.
        /// </summary>
        private void StopLoopingAudioImmediately(LoopingAudioLayer layer)
        {
            if (layer == null || layer.Source == null) return;
            layer.Fade.Reset();
            layer.Source.volume = 0f;
            layer.Source.pitch = 1f;
            layer.Source.Stop();
        }
        /// <summary>
        /// Removes all four layers with their objects and clips, and sets the fields to null.
        /// </summary>
        private void DestroyMovementAudio()
        {
            DestroyLoopingAudioLayer(ref shallowBreathLayer);
            DestroyLoopingAudioLayer(ref flowBreathLayer);
            DestroyLoopingAudioLayer(ref heavyBreathLayer);
            DestroyLoopingAudioLayer(ref stompFootstepLayer);
        }
        private void DestroyLoopingAudioLayer(ref LoopingAudioLayer layer)
        {
            if (layer == null) return;
            // Destroying the GameObject also removes the layer's RR_Audio_ child object, not just
            // the component.
            if (layer.Source != null) UnityEngine.Object.Destroy(layer.Source.gameObject);
            if (layer.Clip != null) UnityEngine.Object.Destroy(layer.Clip);
            // The parameter is passed by ref, so the caller's field itself is set to null.
            layer = null;
        }
        private static string GetLoopingAudioStatus(LoopingAudioLayer layer)
        {
            // Returns "not initialized" for a null layer. A layer whose load failed returns only
            // its Status text.
            if (layer == null || layer.Source == null) return layer == null ? "not initialized" : layer.Status;
            // Treat only the expected clip as active in diagnostics and UI text.
            bool activeWithExpectedClip = layer.Source.isPlaying && layer.Source.clip == layer.Clip;
            float reportedVolume = activeWithExpectedClip ? layer.Source.volume : 0f;
            return layer.Status + ", active=" + activeWithExpectedClip.ToString() + ", source=" + layer.Source.GetInstanceID().ToString() + ", volume=" + reportedVolume.ToString("0.00") + ", asset=" + layer.AssetPath;
        }
        private void StopAllRecognizedRunningAudio()
        {
            // A one-shot heartbeat which was mid-play when push/death happened is
            // not tracked by our normal layer registry. Silencing foreign audio
            // sources would affect Valheim, so only our own source, named
            // heartbeat clip, and managed Realistic Running layers participate
            // in this emergency stop.
            AudioSource[] sources = Resources.FindObjectsOfTypeAll<AudioSource>();
            for (int index = 0; index < sources.Length; index++)
            {
                AudioSource source = sources[index];
                if (source == null) continue;
                string clipName = source.clip == null ? string.Empty : source.clip.name;
                // A source qualifies if it is the heartbeat source, sits on an RR_Audio_ object,
                // or its clip name starts with either plugin prefix. Qualifying sources are
                // silenced and stopped, but their layer fades are not reset here.
                if (source != heartbeatAudioSource && !source.gameObject.name.StartsWith("RR_Audio_", StringComparison.Ordinal) && !clipName.StartsWith("RealisticRunning_", StringComparison.Ordinal) && !clipName.StartsWith("SurvivalMovementExertion_Heartbeat", StringComparison.Ordinal)) continue;
                source.volume = 0f;
                source.Stop();
            }
        }
    }
}
