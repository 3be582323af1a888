/*
 * Drives the exertion heartbeat, the blood-pulse screen vignette with its audio, and the
 * tap-driven push state machine, plus helpers for decoding WAV files and setting properties by
 * reflection. UpdatePushState turns E taps queued by RecordTapInput into moves among Normal,
 * Pushing, Adrenaline and the two recovery states. GetHeartbeatPressure reads that state together
 * with exertion and stamina, and UpdateHeartbeatAudio smooths the result into a beat rate and
 * volume and schedules one-shot beats. The time and volume of each beat feed
 * UpdateBloodPulseVignette, whose alpha DrawBloodPulseVignette paints during the GUI pass. Push
 * state is restored once from the owned player's ZDO and written back at most every half second,
 * and saving stays off until that load succeeds.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace SurvivalMovementExertion
{
    public sealed partial class SurvivalMovementExertionPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Logs a snapshot of loaded AudioSources that are playing, unmuted and louder than
        /// MinimumInputMagnitude, each with its hierarchy path, and stops after 64 reported
        /// entries. Any exception becomes a warning, so the audit cannot break its caller.
        /// </summary>
        private void WriteLiveAudioAudit()
        {
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects, so the isPlaying filter
                // below is what narrows the list to live sounds.
                AudioSource[] audioSources = Resources.FindObjectsOfTypeAll<AudioSource>();
                int playingSources = 0;
                Logger.LogInfo("Realistic Running audio audit: build=" + PluginVersion + ", RRMuted=" + audioDebugMuted + ", soloPreview=" + GetAudioSoloPreviewName() + ", totalSources=" + audioSources.Length);
                for (int i = 0; i < audioSources.Length; i++)
                {
                    AudioSource source = audioSources[i];
                    if (source == null || !source.isPlaying || source.mute || source.volume <= MinimumInputMagnitude) continue;
                    Transform ownerTransform = source.transform;
                    string owner = ownerTransform.name;
                    // Prepends at most eight ancestors, so a deeper hierarchy is cut off at the
                    // top. For example, a source on Voice under Body under Root gives
                    // Root/Body/Voice.
                    for (int depth = 0; ownerTransform.parent != null && depth < 8; depth++)
                    {
                        ownerTransform = ownerTransform.parent;
                        owner = ownerTransform.name + "/" + owner;
                    }
                    Logger.LogInfo("Realistic Running audio source: id=" + source.GetInstanceID() + ", clip=" + (source.clip == null ? "<one-shot/no assigned clip>" : source.clip.name) + ", volume=" + source.volume.ToString("0.000") + ", loop=" + source.loop + ", spatialBlend=" + source.spatialBlend.ToString("0.00") + ", owner=" + owner);
                    playingSources++;
                    // Only reported sources are counted, so the 64 cap limits log output, not the
                    // scan.
                    if (playingSources >= 64)
                    {
                        Logger.LogInfo("Realistic Running audio audit: remaining sources omitted after 64 entries.");
                        break;
                    }
                }
                Logger.LogInfo("Realistic Running audio audit: reported " + playingSources + " playing, non-muted source(s).");
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Realistic Running audio audit failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Turns heartbeat pressure into a smoothed intensity, a beats-per-minute rate and a
        /// volume, then fires one reflected PlayOneShot whenever the unscaled-time schedule comes
        /// due. The vignette is refreshed on every path except the pause path.
        /// </summary>
        private void UpdateHeartbeatAudio(Player player)
        {
            // While paused, audio is silenced and the next beat is held 0.1 s ahead of unscaled
            // time, which keeps running, so the first beat after resuming waits at least that
            // long.
            if (IsGamePaused())
            {
                StopHeartbeatAudio();
                StopBloodPulseAudio();
                bloodPulseVignetteAlpha = 0.0f;
                heartbeatNextBeatTime = Time.unscaledTime + 0.1f;
                return;
            }

            // If audio is muted, another sound is in solo preview, the feature is off, or a
            // reflected playback member is missing, no beat is scheduled, but the vignette still
            // decays from the last beat.
            if ((audioDebugMuted || audioSoloPreview != 0 || !enableExhaustionHeartbeat.Value || heartbeatAudioSource == null || heartbeatClip == null) || heartbeatPlayOneShotMethod == null)
            {
                UpdateBloodPulseVignette();
                return;
            }

            float pressure = GetHeartbeatPressure(player);
            // The smoothing time is floored at 0.05 s, so a zero or negative setting still gives a
            // finite ramp. SmoothDamp uses scaled deltaTime, while beat timing uses unscaledTime.
            float smoothing = Mathf.Max(0.05f, heartbeatIntensitySmoothingSeconds.Value);
            heartbeatCurrentPressure = Mathf.SmoothDamp(heartbeatCurrentPressure, pressure, ref heartbeatPressureVelocity, smoothing, float.PositiveInfinity, Time.deltaTime);
            // Below 0.002 the heart counts as silent: BPM is zeroed and the schedule is kept 0.1 s
            // ahead, so a beat is not already overdue when pressure rises again.
            if (heartbeatCurrentPressure <= 0.002f)
            {
                heartbeatCurrentBpm = 0.0f;
                heartbeatNextBeatTime = Time.unscaledTime + 0.1f;
                UpdateBloodPulseVignette();
                return;
            }

            // During Adrenaline the rate ignores pressure. A baseline clamped to 80–160 is scaled
            // toward the combat multiplier (1.0–1.5) by adrenalineCombatSpike. For example, 120
            // BPM with multiplier 1.3 and spike 0.5 gives 120 × 1.15 = 138 BPM, capped at 180.
            if (pushState == PushState.Adrenaline)
            {
                float baseline = Mathf.Clamp(adrenalineHeartbeatBaselineBpm.Value, 80.0f, 160.0f);
                float spikeMultiplier = Mathf.Clamp(adrenalineCombatHeartbeatMultiplier.Value, 1.0f, 1.5f);
                heartbeatCurrentBpm = Mathf.Clamp(baseline * Mathf.Lerp(1.0f, spikeMultiplier, adrenalineCombatSpike), 45.0f, 180.0f);
            }
            else
            {
                float recovery = Mathf.Clamp(heartbeatRecoveryBpm.Value, 45.0f, 120.0f);
                // The maximum is clamped to at least recovery + 1, so the range never inverts.
                // With recovery 70 and maximum 150, an eased pressure of 0.5 gives 110 BPM.
                float maximum = Mathf.Clamp(heartbeatMaximumBpm.Value, recovery + 1.0f, 180.0f);
                heartbeatCurrentBpm = Mathf.Lerp(recovery, maximum, SmoothStep01(heartbeatCurrentPressure));
            }
            // Max(1) prevents division by zero; 120 BPM gives 0.5 s per beat.
            float secondsPerBeat = 60.0f / Mathf.Max(1.0f, heartbeatCurrentBpm);
            // Volume runs from 26% of the configured maximum at zero pressure to 100% at full
            // pressure. For example, maximum 0.8 at pressure 0.5 gives 0.8 × 0.63 = 0.504.
            float targetVolume = Mathf.Clamp01(heartbeatMaximumVolume.Value) * Mathf.Lerp(0.26f, 1.0f, heartbeatCurrentPressure);
            // While adrenaline onset has muted other audio, the heartbeat first plays scaled by
            // the listener volume saved before the mute, then blends toward 1.0 as
            // adrenalineAudioDuckBlend advances.
            float effectiveVolume = adrenalineOnsetAudioMuted ? Mathf.Lerp(targetVolume * audioListenerVolumeBeforeAdrenalineMute, 1.0f, SmoothStep01(adrenalineAudioDuckBlend)) : targetVolume;
            SetNumericProperty(heartbeatAudioSource.GetType(), heartbeatAudioSource, "volume", effectiveVolume);

            // At most one beat fires per call. The next beat is timed from this one, so a late
            // frame pushes later beats back instead of catching up.
            if (Time.unscaledTime >= heartbeatNextBeatTime)
            {
                try
                {
                    // The volume scale is 1.0 because loudness already comes from the source's
                    // volume property set above.
                    heartbeatPlayOneShotMethod.Invoke(heartbeatAudioSource, new object[] { heartbeatClip, 1.0f });
                    // UpdateBloodPulseVignette reads this beat time and volume to shape the flash
                    // and to cap the pulse audio.
                    lastHeartbeatBeatTime = Time.unscaledTime;
                    lastHeartbeatBeatVolume = effectiveVolume;
                    heartbeatNextBeatTime = Time.unscaledTime + secondsPerBeat;
                }
                catch (Exception exception)
                {
                    // A failed invocation stores the exception type in the status and waits a full
                    // second before retrying, instead of retrying on every call.
                    heartbeatStatus = "playback exception: " + exception.GetType().Name;
                    heartbeatNextBeatTime = Time.unscaledTime + 1.0f;
                }
            }
            UpdateBloodPulseVignette();
        }

        private bool IsGamePaused()
        {
            // A visible menu counts as paused even with no network instance; Game.IsPaused is only
            // checked once ZNet.instance exists.
            return Menu.IsVisible() || (ZNet.instance != null && Game.IsPaused());
        }

        /// <summary>
        /// Derives both the vignette alpha and the blood-pulse audio volume from one exponential
        /// flash that decays after each beat, scaled by smoothed heartbeat pressure.
        /// </summary>
        private void UpdateBloodPulseVignette()
        {
            if (!enableBloodPulse.Value)
            {
                bloodPulseVignetteAlpha = 0.0f;
                SetBloodPulseAudioVolume(0.0f);
                return;
            }

            float age = Time.unscaledTime - lastHeartbeatBeatTime;
            // A negative last-beat time means no beat has played yet, so there is no flash.
            // Otherwise the flash falls as e^(-4.5·age): 1.0 at the beat and about 0.105 half a
            // second later.
            float flashTarget = lastHeartbeatBeatTime < 0.0f ? 0.0f : Mathf.Exp(-Mathf.Max(0.0f, age) * 4.5f);
            // The configured maximum alpha is capped at 0.35. For example, 0.3 × pressure 0.5 ×
            // flash 1 gives 0.15 right on a beat.
            bloodPulseVignetteAlpha = Mathf.Clamp(bloodPulseVignetteMaxAlpha.Value, 0.0f, 0.35f) * heartbeatCurrentPressure * flashTarget;

            float minimumVolume = Mathf.Max(0.0f, bloodPulseMinVolume.Value);
            // The maximum is raised to the minimum when set lower, so the Lerp range stays
            // ordered.
            float maximumVolume = Mathf.Max(minimumVolume, bloodPulseMaxVolume.Value);
            float pressureTarget = Mathf.Lerp(minimumVolume, maximumVolume, heartbeatCurrentPressure);
            // The pulse volume is capped at 45% of the last beat's volume so it stays under the
            // heartbeat. A last beat at 0.5 caps it at 0.225 before the flash scales it down.
            float driftCeiling = lastHeartbeatBeatVolume * 0.45f;
            SetBloodPulseAudioVolume(Mathf.Min(pressureTarget, driftCeiling) * flashTarget);
        }

        /// <summary>
        /// Sets the blood-pulse source volume by reflection. A missing source is ignored and
        /// reflection errors are swallowed, so audio problems never interrupt the update.
        /// </summary>
        private void SetBloodPulseAudioVolume(float volume)
        {
            if (bloodPulseAudioSource == null)
            {
                return;
            }

            try
            {
                SetNumericProperty(bloodPulseAudioSource.GetType(), bloodPulseAudioSource, "volume", volume);
            }
            catch
            {
            }
        }

        private void StopBloodPulseAudio()
        {
            SetBloodPulseAudioVolume(0.0f);
        }

        /// <summary>
        /// Builds, once and on demand, a 128×128 dark-red texture whose alpha is zero at the centre
        /// and rises toward the edges; later calls return at once while the texture exists.
        /// </summary>
        private void EnsureBloodPulseVignetteTexture()
        {
            if (bloodPulseVignetteTexture != null)
            {
                return;
            }

            Color[] pixels = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // Maps pixel indices to -1..1 with the centre at zero.
                    float nx = (x / 127.0f - 0.5f) * 2.0f;
                    float ny = (y / 127.0f - 0.5f) * 2.0f;
                    // Scaling y by 0.84 stretches the clear zone vertically into an oval. The
                    // top-centre pixel has distance 0.84 and the side-centre pixel 1.0.
                    float distance = Mathf.Sqrt((nx * nx) + (ny * 0.84f * (ny * 0.84f)));
                    // Alpha is zero within distance 0.55 and full at 1.15. A side-centre pixel
                    // sits at 0.75 before easing, and the corners (distance about 1.31) are fully
                    // opaque.
                    float edge = Mathf.Clamp01(Mathf.InverseLerp(0.55f, 1.15f, distance));
                    edge = SmoothStep01(edge);
                    pixels[(y * 128) + x] = new Color(0.35f, 0.02f, 0.02f, edge);
                }
            }

            // Clamp wrapping stops bilinear filtering from blending opposite edges when the
            // texture is stretched over the screen.
            bloodPulseVignetteTexture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            bloodPulseVignetteTexture.wrapMode = TextureWrapMode.Clamp;
            bloodPulseVignetteTexture.filterMode = FilterMode.Bilinear;
            bloodPulseVignetteTexture.SetPixels(pixels);
            bloodPulseVignetteTexture.Apply();
        }

        /// <summary>
        /// Paints the vignette over the whole screen with immediate-mode GUI, so it must run inside
        /// OnGUI. Near-zero alpha is skipped.
        /// </summary>
        private void DrawBloodPulseVignette()
        {
            if (!enableBloodPulse.Value || bloodPulseVignetteAlpha <= 0.002f)
            {
                return;
            }

            EnsureBloodPulseVignetteTexture();
            if (bloodPulseVignetteTexture == null)
            {
                return;
            }

            // GUI.color is global, so it is restored after drawing to leave later GUI calls
            // unaffected.
            Color previous = GUI.color;
            GUI.color = new Color(1.0f, 1.0f, 1.0f, Mathf.Clamp01(bloodPulseVignetteAlpha));
            GUI.DrawTexture(new Rect(0.0f, 0.0f, Screen.width, Screen.height), bloodPulseVignetteTexture);
            GUI.color = previous;
        }

        /// <summary>
        /// Returns heartbeat pressure in 0..1. In Adrenaline it is 1 during the onset and then a
        /// combat-dependent level. Otherwise it is the highest of exertion, weighted low stamina
        /// and recovery breathing, remapped above the configured start threshold.
        /// </summary>
        private float GetHeartbeatPressure(Player player)
        {
            if (!IsMovementEligible(player))
            {
                return 0.0f;
            }
            if (pushState == PushState.Adrenaline)
            {
                float onsetSeconds = Mathf.Clamp(adrenalineOnsetSeconds.Value, 0.1f, 20.0f);
                // UpdatePushState enters Adrenaline with 210 s remaining, so 210 minus remaining
                // is the time since entry. With a 3 s onset and 205 s remaining, elapsed is 5, so
                // pressure falls into 0.72–0.94.
                float elapsed = Mathf.Max(0.0f, 210.0f - pushStateRemaining);
                return elapsed < onsetSeconds ? 1.0f : Mathf.Lerp(0.72f, 0.94f, adrenalineCombatSpike);
            }

            float start = Mathf.Clamp(tunnelVisionStartExertion.Value, 0.0f, 95.0f);
            float full = Mathf.Clamp(tunnelVisionFullExertion.Value, start + 0.1f, 100.0f);
            // Exertion at or below start gives 0 and at or above full gives 1; full is kept at
            // least 0.1 above start.
            float exertionPressure = SmoothStep01(Mathf.InverseLerp(start, full, exertion));
            float staminaPressure = Mathf.Clamp01(player.GetStaminaPercentage());
            // Low-stamina pressure is 1 at or below 8% stamina and 0 at or above 52%. The 0.7
            // weight means stamina alone never reaches full pressure: 30% stamina gives 0.5 × 0.7
            // = 0.35.
            float lowStaminaPressure = 1.0f - Mathf.InverseLerp(0.08f, 0.52f, staminaPressure);
            float pressure = Mathf.Max(exertionPressure, lowStaminaPressure * 0.7f);
            if (IsAnyRecoveryBreathingActive())
            {
                float breathingProgress = Mathf.Clamp01(GetRecoveryBreathingProgress());
                // Progress is inverted so pressure starts at 1.0 when recovery breathing begins
                // and tapers to a floor of 0.34 as it completes.
                breathingProgress = 1.0f - breathingProgress;
                pressure = Mathf.Max(pressure, Mathf.Lerp(0.34f, 1.0f, breathingProgress));
            }
            float threshold = Mathf.Clamp01(heartbeatStartPressure.Value);
            // Pressure at or below the threshold maps to 0. Threshold 0.4 with pressure 0.7 gives
            // 0.5 before easing.
            return SmoothStep01(Mathf.InverseLerp(threshold, 1.0f, pressure));
        }

        /// <summary>
        /// Halts the heartbeat source through the reflected Stop method; missing members are
        /// ignored and exceptions swallowed.
        /// </summary>
        private void StopHeartbeatAudio()
        {
            if (heartbeatAudioSource == null || heartbeatStopMethod == null)
            {
                return;
            }

            try { heartbeatStopMethod.Invoke(heartbeatAudioSource, null); } catch { }
        }

        /// <summary>
        /// Searches loaded assemblies in order and returns the first type with this full name, or
        /// null. GetType with false returns null instead of throwing when the type is absent.
        /// </summary>
        private static Type FindLoadedType(string fullName)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                Type type = assemblies[i].GetType(fullName, false);
                if (type != null)
                {
                    return type;
                }
            }
            return null;
        }

        /// <summary>
        /// Assigns a public instance property only when it exists and is writable; a missing or
        /// read-only property is silently skipped.
        /// </summary>
        private static void SetNumericProperty(Type type, object instance, string name, float value)
        {
            PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (property != null && property.CanWrite)
            {
                property.SetValue(instance, value, null);
            }
        }

        /// <summary>
        /// Same lookup-and-assign rule as SetNumericProperty, with the value passed as an object.
        /// </summary>
        private static void SetObjectProperty(Type type, object instance, string name, object value)
        {
            PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (property != null && property.CanWrite)
            {
                property.SetValue(instance, value, null);
            }
        }

        private static void SetBooleanProperty(Type type, object instance, string name, bool value)
        {
            PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (property != null && property.CanWrite)
            {
                property.SetValue(instance, value, null);
            }
        }

        /// <summary>
        /// Decodes an integer-PCM or IEEE-float WAV file into float samples in file order, roughly
        /// -1..1, and reports channels and sample rate. Every failure, including exceptions,
        /// returns false with samples null and the reason in status.
        /// </summary>
        private static bool TryReadWaveFile(string path, out float[] samples, out int channels, out int sampleRate, out string status)
        {
            samples = null;
            channels = 0;
            sampleRate = 0;
            status = "unknown error";

            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                // 44 bytes is the minimal canonical header; the RIFF and WAVE tags sit at offsets
                // 0 and 8.
                if (bytes.Length < 44 || ReadAscii(bytes, 0, 4) != "RIFF" || ReadAscii(bytes, 8, 4) != "WAVE")
                {
                    status = "not a RIFF/WAVE file";
                    return false;
                }

                int audioFormat = 0;
                int bitsPerSample = 0;
                int dataOffset = -1;
                int dataLength = 0;
                // Chunks start after the 12-byte RIFF header. Each has a 4-byte id and a 4-byte
                // little-endian size.
                int offset = 12;
                while (offset + 8 <= bytes.Length)
                {
                    string chunkId = ReadAscii(bytes, offset, 4);
                    int chunkSize = ReadInt32LittleEndian(bytes, offset + 4);
                    int dataStart = offset + 8;
                    // A negative size (top bit set) or one running past the end of the file stops
                    // decoding.
                    if (chunkSize < 0 || dataStart + chunkSize > bytes.Length)
                    {
                        status = "invalid WAV chunk length";
                        return false;
                    }
                    // In the fmt chunk, the format tag is at offset 0, channels at 2, sample rate
                    // at 4 and bits per sample at 14. A later fmt or data chunk overwrites earlier
                    // values.
                    if (chunkId == "fmt " && chunkSize >= 16)
                    {
                        audioFormat = ReadUInt16LittleEndian(bytes, dataStart);
                        channels = ReadUInt16LittleEndian(bytes, dataStart + 2);
                        sampleRate = ReadInt32LittleEndian(bytes, dataStart + 4);
                        bitsPerSample = ReadUInt16LittleEndian(bytes, dataStart + 14);
                    }
                    else if (chunkId == "data")
                    {
                        dataOffset = dataStart;
                        dataLength = chunkSize;
                    }
                    // Odd-sized chunks are followed by a pad byte, so a 17-byte chunk advances 8 +
                    // 17 + 1 = 26 bytes.
                    offset = dataStart + chunkSize + (chunkSize % 2);
                }

                // Only mono or stereo at 8000 Hz or more with a non-empty data chunk is accepted.
                if (channels < 1 || channels > 2 || sampleRate < 8000 || dataOffset < 0 || dataLength <= 0)
                {
                    status = "missing supported WAV format or data chunk";
                    return false;
                }
                // Format 1 is integer PCM and 3 is IEEE float.
                if (audioFormat != 1 && audioFormat != 3)
                {
                    status = "unsupported WAV encoding " + audioFormat;
                    return false;
                }

                int bytesPerSample = bitsPerSample / 8;
                // Data must hold whole frames; stereo 16-bit needs a multiple of 4 bytes. Integer
                // division means a 12-bit depth passes here as 1 byte and is rejected in the loop.
                if (bytesPerSample < 1 || bytesPerSample > 4 || dataLength % (channels * bytesPerSample) != 0)
                {
                    status = "unsupported sample layout";
                    return false;
                }

                // The count covers all channels, so stereo yields two entries per frame.
                int sampleCount = dataLength / bytesPerSample;
                samples = new float[sampleCount];
                int sourceOffset = dataOffset;
                for (int i = 0; i < sampleCount; i++)
                {
                    // Float is checked first so that 32-bit float data is not read as 32-bit
                    // integers.
                    if (audioFormat == 3 && bitsPerSample == 32)
                    {
                        samples[i] = BitConverter.ToSingle(bytes, sourceOffset);
                    }
                    else if (bitsPerSample == 8)
                    {
                        // 8-bit WAV is unsigned, with 128 as silence.
                        samples[i] = (bytes[sourceOffset] - 128) / 128.0f;
                    }
                    else if (bitsPerSample == 16)
                    {
                        // The cast to short reads the 16-bit pattern as signed: 0xFFFF becomes -1,
                        // giving about -0.00003.
                        samples[i] = (short)ReadUInt16LittleEndian(bytes, sourceOffset) / 32768.0f;
                    }
                    else if (bitsPerSample == 24)
                    {
                        // Three little-endian bytes form a 24-bit value. When its sign bit is set,
                        // the top byte is filled with ones to sign-extend it, so 0xFFFFFF becomes
                        // -1.
                        int value = bytes[sourceOffset] | (bytes[sourceOffset + 1] << 8) | (bytes[sourceOffset + 2] << 16);
                        if ((value & 0x00800000) != 0)
                        {
                            value |= unchecked((int)0xff000000);
                        }
                        samples[i] = value / 8388608.0f;
                    }
                    else if (bitsPerSample == 32)
                    {
                        // Dividing by 2^31 maps the full signed range into -1..1.
                        samples[i] = ReadInt32LittleEndian(bytes, sourceOffset) / 2147483648.0f;
                    }
                    else
                    {
                        status = "unsupported bit depth " + bitsPerSample;
                        samples = null;
                        return false;
                    }
                    sourceOffset += bytesPerSample;
                }
                status = "decoded";
                return true;
            }
            catch (Exception exception)
            {
                status = exception.GetType().Name;
                samples = null;
                return false;
            }
        }

        private static string ReadAscii(byte[] bytes, int start, int length)
        {
            char[] characters = new char[length];
            for (int i = 0; i < length; i++) characters[i] = (char) bytes[start + i];
            return new string(characters);
        }

        /// <summary>
        /// Values above int.MaxValue come out negative, and the chunk-size check relies on that.
        /// </summary>
        private static int ReadInt32LittleEndian(byte[] bytes, int start)
        {
            return bytes[start] | (bytes[start + 1] << 8) | (bytes[start + 2] << 16) | (bytes[start + 3] << 24);
        }

        /// <summary>
        /// Returns 0..65535; callers cast to short when they need a signed value.
        /// </summary>
        private static int ReadUInt16LittleEndian(byte[] bytes, int start)
        {
            return bytes[start] | (bytes[start + 1] << 8);
        }

        /// <summary>
        /// Counts an E press as a push tap only while the player is running with movement input,
        /// outside Adrenaline and outside any movement limit. Each counted tap spends native
        /// stamina, and a tap during push recovery cancels it back to Normal.
        /// </summary>
        internal void RecordTapInput(Player player)
        {
            if (!IsMovementEligible(player) || !enablePushStateMachine.Value) return;
            // Adrenaline and movement limits clear tap history and streak timers, so old taps
            // cannot trigger Pushing once those states end.
            if (pushState == PushState.Adrenaline)
            {
                tapTimes.Clear();
                fastTapStartedAt = -1.0f;
                lastFastTapSatisfiedTime = -1.0f;
                return;
            }
            if (GetRecoveryMovementLimit() != RecoveryMovementLimit.None)
            {
                tapTimes.Clear();
                fastTapStartedAt = -1.0f;
                lastFastTapSatisfiedTime = -1.0f;
                return;
            }

            // GetKeyDown is true only on the frame the key goes down, so holding E counts as one
            // tap.
            if (Input.GetKeyDown(KeyCode.E))
            {
                if (!player.IsRunning() || player.GetMoveDir().sqrMagnitude <= MinimumInputMagnitude * MinimumInputMagnitude)
                {
                    return;
                }
                if (IsPushRecoveryState())
                {
                    pushState = PushState.Normal;
                    pushStateRemaining = 0.0f;
                }
                float previousNativeStamina = player.GetStamina();
                player.UseStamina(Mathf.Clamp(eTapNativeStaminaCost.Value, 0.0f, 10.0f));
                // The actual drop is measured as stamina before minus stamina after, floored at
                // zero; the requested cost is clamped to 0..10.
                float nativeDrop = Mathf.Max(0.0f, previousNativeStamina - player.GetStamina());
                // Lowering the refund baseline by this drop stops ApplyPushTierStaminaRefund from
                // treating the tap cost as drain and refunding part of it.
                if (lastObservedStaminaForAdrenalineRefund >= 0f)
                {
                    lastObservedStaminaForAdrenalineRefund = Mathf.Max(0f, lastObservedStaminaForAdrenalineRefund - nativeDrop);
                }
                // Timestamps use scaled Time.time, matching the one-second window that
                // UpdatePushState prunes.
                tapTimes.Enqueue(Time.time);
            }
        }

        /// <summary>
        /// Restores push state once from the owned player's ZDO. Until a ZDO is available it
        /// returns without setting pushStateLoaded, so it retries later and saving stays off.
        /// </summary>
        private void EnsurePushStateLoaded(Player player)
        {
            if (pushStateLoaded)
            {
                return;
            }

            ZDO state = GetOwnedPlayerZdo(player);
            if (state == null)
            {
                return;
            }

            float savedState = state.GetFloat(ZdoPushState, ZdoMissingPushState);
            float savedRemaining = state.GetFloat(ZdoPushStateRemaining, 0.0f);
            // Stored values outside 0..4, including any negative default, leave the in-memory
            // state unchanged.
            if (savedState >= 0.0f && savedState <= 4.0f)
            {
                pushState = (PushState)Mathf.RoundToInt(savedState);
                pushStateRemaining = Mathf.Max(0.0f, savedRemaining);
                // A timed state restored with no time left falls straight back to Normal.
                if ((pushState == PushState.Adrenaline || pushState == PushState.RecoveryOne || pushState == PushState.RecoveryTwo) && pushStateRemaining <= 0f)
                {
                    pushState = PushState.Normal;
                }
            }
            pushStateLoaded = true;

            if (IsPushRecoveryState())
            {
                float storedMovementRecovery = state.GetFloat(ZdoPushMovementRecovery, ZdoMissingPushState);
                // A negative stored flag means no movement-recovery value was saved. If the player
                // still has stamina, the recovery is dropped to Normal.
                if (storedMovementRecovery < 0f && player.GetStamina() > 0f)
                {
                    pushState = PushState.Normal;
                    pushStateRemaining = 0f;
                }
                // Without a saved flag, the lock is decided from current stamina as for a fresh
                // recovery; a saved value of 0.5 or more means the lock was active.
                pushMovementRecoveryActive = storedMovementRecovery < 0f
                    ? RecoveryMovementPolicy.ShouldBeginTierMovementRecovery(player.GetStamina())
                    : storedMovementRecovery >= 0.5f;
                pushMinimumRecoveryRemaining = pushMovementRecoveryActive
                    ? Mathf.Max(0.0f, state.GetFloat(ZdoPushMinimumRecoveryRemaining, Mathf.Max(0.0f, exhaustedJogSeconds.Value)))
                    : 0.0f;
                // A zero-length update runs the release check at once and clears the lock fields
                // if the state was reset to Normal above.
                UpdatePushMovementRecovery(player, 0.0f);
            }
            else
            {
                pushMovementRecoveryActive = false;
                pushMinimumRecoveryRemaining = 0.0f;
            }
            LogVerbose("Realistic Running: restored push state " + pushState + " with " + pushStateRemaining.ToString("0.0") + " seconds remaining.");
        }

        /// <summary>
        /// Saves at most once per half second of scaled time, and only after a load, so defaults
        /// never overwrite stored state.
        /// </summary>
        private void SavePushStateIfDue(Player player)
        {
            if (!pushStateLoaded)
            {
                return;
            }

            pushStateSaveTimer += Time.deltaTime;
            if (pushStateSaveTimer < 0.5f)
            {
                return;
            }
            pushStateSaveTimer = 0.0f;
            SavePushState(player);
        }

        private void SavePushState(Player player)
        {
            if (!pushStateLoaded || player == null)
            {
                return;
            }

            ZDO state = GetOwnedPlayerZdo(player);
            if (state == null)
            {
                return;
            }

            // The enum is stored as a float, which EnsurePushStateLoaded rounds back; the sprint
            // lock is stored as 1 or 0.
            state.Set(ZdoPushState, (float)pushState);
            state.Set(ZdoPushStateRemaining, Mathf.Max(0.0f, pushStateRemaining));
            state.Set(ZdoPushMovementRecovery, pushMovementRecoveryActive ? 1.0f : 0.0f);
            state.Set(ZdoPushMinimumRecoveryRemaining, Mathf.Max(0.0f, pushMinimumRecoveryRemaining));
        }

        private void TrySavePushState()
        {
            // Best-effort save of the local player that swallows any exception.
            try { SavePushState(Player.m_localPlayer); } catch { }
        }

        /// <summary>
        /// Returns the ZDO only for a valid view this client owns; otherwise it returns null, and
        /// load and save both skip.
        /// </summary>
        private static ZDO GetOwnedPlayerZdo(Player player)
        {
            if (player == null)
            {
                return null;
            }

            ZNetView view = player.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.IsOwner() ? view.GetZDO() : null;
        }

        /// <summary>
        /// During Pushing and Adrenaline, gives back part of each stamina drop seen since the
        /// previous call, so the net drain matches the configured multiplier. Outside those states
        /// it resets the baseline and logs the totals of the session that just ended.
        /// </summary>
        private void ApplyPushTierStaminaRefund(Player player)
        {
            bool pushTierActive = pushState == PushState.Pushing || pushState == PushState.Adrenaline;
            if (!pushTierActive)
            {
                lastObservedStaminaForAdrenalineRefund = -1f;
                if (adrenalineRefundTotalDrop != 0f || adrenalineRefundTotalRefunded != 0f)
                {
                    LogVerbose("Realistic Running: Push-tier stamina refund session ended. totalObservedDrop=" + adrenalineRefundTotalDrop.ToString("0.00") + ", totalRefunded=" + adrenalineRefundTotalRefunded.ToString("0.00") + ", netDrop=" + (adrenalineRefundTotalDrop - adrenalineRefundTotalRefunded).ToString("0.00"));
                    adrenalineRefundTotalDrop = 0f;
                    adrenalineRefundTotalRefunded = 0f;
                }
                return;
            }

            float currentStamina = player.GetStamina();
            // A negative baseline marks the first call of a session, which only records stamina.
            if (lastObservedStaminaForAdrenalineRefund >= 0f)
            {
                float observedDrop = lastObservedStaminaForAdrenalineRefund - currentStamina;
                if (observedDrop > 0f)
                {
                    adrenalineRefundTotalDrop += observedDrop;
                    float drainMultiplier = pushState == PushState.Adrenaline
                        ? Mathf.Clamp(adrenalineStaminaDrainMultiplier.Value, 0.1f, 1.0f)
                        : Mathf.Clamp(pushStaminaDrainMultiplier.Value, 0.1f, 1.0f);
                    // The multiplier is clamped to 0.1..1. A 10-point drop with multiplier 0.4
                    // refunds 6, leaving a net loss of 4.
                    float refund = observedDrop * (1.0f - drainMultiplier);
                    if (refund > 0.0001f)
                    {
                        player.AddStamina(refund);
                        // Stamina is read again after the refund, so the next drop is measured
                        // from the refunded value.
                        currentStamina = player.GetStamina();
                        adrenalineRefundTotalRefunded += refund;
                    }
                }
            }
            else
            {
                LogVerbose("Realistic Running: Push-tier stamina refund session started (" + pushState + "). stamina=" + currentStamina.ToString("0.00"));
                adrenalineRefundTotalDrop = 0f;
                adrenalineRefundTotalRefunded = 0f;
                adrenalineRefundNextLogTime = Time.time + 1f;
            }

            // While the session lasts, progress is logged at most once per second.
            if (Time.time >= adrenalineRefundNextLogTime)
            {
                LogVerbose("Realistic Running: " + pushState + " stamina [auto] stamina=" + currentStamina.ToString("0.00") + "/" + player.GetMaxStamina().ToString("0.00") + ", remaining=" + pushStateRemaining.ToString("0.0") + ", totalObservedDrop=" + adrenalineRefundTotalDrop.ToString("0.00") + ", totalRefunded=" + adrenalineRefundTotalRefunded.ToString("0.00") + ", netDrop=" + (adrenalineRefundTotalDrop - adrenalineRefundTotalRefunded).ToString("0.00"));
                adrenalineRefundNextLogTime = Time.time + 1f;
            }
            lastObservedStaminaForAdrenalineRefund = currentStamina;
        }

        /// <summary>
        /// Advances the push state machine. Normal enters Pushing after sustained fast tapping.
        /// Pushing becomes Adrenaline after longer tapping, or falls to RecoveryOne on empty
        /// stamina or to Normal when tapping stops. Adrenaline runs on a timer or drops into
        /// RecoveryTwo on empty stamina. Recovery states count down to Normal.
        /// </summary>
        private void UpdatePushState(Player player)
        {
            if (!enablePushStateMachine.Value)
            {
                pushState = PushState.Normal;
                pushStateRemaining = 0.0f;
                return;
            }

            float now = Time.time;
            // Keeps only taps from the last second, so the queue length is the current taps per
            // second.
            while (tapTimes.Count > 0 && now - tapTimes.Peek() > 1.0f)
            {
                tapTimes.Dequeue();
            }

            // The configured rate is rounded up to a whole count of at least 1; 2.5 taps/s needs 3
            // taps within one second.
            int requiredTapCount = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(0.1f, pushTapRatePerSecond.Value)));
            bool fastTapping = tapTimes.Count >= requiredTapCount;
            if (fastTapping)
            {
                lastFastTapSatisfiedTime = now;
            }

            float pushTapGrace = Mathf.Clamp(pushTapGraceSeconds.Value, 0.0f, 2.0f);
            // The grace window, clamped to 0..2 s, lets brief dips below the rate keep the streak
            // alive, and fastTapStartedAt keeps its original start through the dip.
            bool fastTapSatisfied = fastTapping || (lastFastTapSatisfiedTime >= 0f && now - lastFastTapSatisfiedTime <= pushTapGrace);
            if (fastTapSatisfied)
            {
                if (fastTapStartedAt < 0.0f)
                {
                    fastTapStartedAt = now;
                }
            }
            else
            {
                fastTapStartedAt = -1.0f;
            }

            if (pushState == PushState.Normal)
            {
                // A forced exhausted jog blocks entry and throws away taps, so they cannot carry
                // into Pushing afterwards.
                if (ShouldForceExhaustedJog(player))
                {
                    tapTimes.Clear();
                    fastTapStartedAt = -1.0f;
                    return;
                }
                // Pushing and Adrenaline both time from the same streak start, so Adrenaline needs
                // the continuous-tap time in total, not counted from entering Pushing.
                if (fastTapSatisfied && now - fastTapStartedAt >= Mathf.Max(0.0f, pushTapSustainSeconds.Value))
                {
                    pushState = PushState.Pushing;
                    LogVerbose("Realistic Running: entered Pushing.");
                }
                return;
            }

            if (pushState == PushState.Pushing)
            {
                if (!fastTapSatisfied || player.GetStamina() <= 0.0f)
                {
                    // Empty stamina takes priority over a lost tap rate and sends the player into
                    // recovery instead of straight back to Normal.
                    if (player.GetStamina() <= 0.0f)
                    {
                        LogVerbose("Realistic Running: Pushing ended because native stamina reached zero; entered Pushing recovery.");
                        BeginRecoveryOne(player);
                    }
                    else
                    {
                        pushState = PushState.Normal;
                        pushStateRemaining = 0.0f;
                        tapTimes.Clear();
                        fastTapStartedAt = -1.0f;
                        lastFastTapSatisfiedTime = -1.0f;
                        LogVerbose("Realistic Running: Pushing ended because E tap rate fell below " + requiredTapCount + " taps/second; returned to Normal movement (stamina available).");
                    }
                }
                else if (now - fastTapStartedAt >= Mathf.Max(0.1f, adrenalineContinuousTapSeconds.Value))
                {
                    pushState = PushState.Adrenaline;
                    // This fixed 210 s is the value GetHeartbeatPressure subtracts from to get the
                    // time since entry.
                    pushStateRemaining = 210.0f;
                    LogVerbose("Realistic Running: entered Adrenaline. stamina=" + player.GetStamina().ToString("0.00") + " (" + (player.GetStaminaPercentage() * 100f).ToString("0.0") + "%), maxStamina=" + player.GetMaxStamina().ToString("0.00"));
                }
                return;
            }

            if (pushState == PushState.Adrenaline)
            {
                // Running out of stamina in Adrenaline skips RecoveryOne and starts RecoveryTwo
                // for the walk-only time.
                if (player.GetStamina() <= 0.0f)
                {
                    pushState = PushState.RecoveryTwo;
                    pushStateRemaining = Mathf.Max(0.0f, recoveryTwoWalkOnlySeconds.Value);
                    BeginPushMovementRecovery(player);
                    LogVerbose("Realistic Running: native stamina exhausted during Adrenaline; entered recovery.");
                }
                else
                {
                    pushStateRemaining = Mathf.Max(0.0f, pushStateRemaining - Time.deltaTime);
                    if (pushStateRemaining <= 0.0f)
                    {
                        pushState = PushState.Normal;
                        pushStateRemaining = 0.0f;
                        LogVerbose("Realistic Running: Adrenaline ended with stamina available; normal running restored.");
                    }
                }
                return;
            }

            // Any other state, such as RecoveryOne or RecoveryTwo, counts down in scaled time
            // apart from the sprint lock, which UpdatePushMovementRecovery releases separately.
            pushStateRemaining = Mathf.Max(0.0f, pushStateRemaining - Time.deltaTime);
            if (pushStateRemaining <= 0.0f)
            {
                pushState = PushState.Normal;
                LogVerbose("Realistic Running: returned to Normal movement.");
            }
        }

        private void BeginRecoveryOne(Player player)
        {
            pushState = PushState.RecoveryOne;
            // RecoveryOne lasts the jog-cap time plus the breathing taper; 8 s + 12 s gives 20 s.
            pushStateRemaining = Mathf.Max(0.0f, recoveryOneJogCapSeconds.Value) + Mathf.Max(0.0f, recoveryOneBreathingTaperSeconds.Value);
            BeginPushMovementRecovery(player);
            LogVerbose("Realistic Running: entered Pushing recovery.");
        }

        private void BeginPushMovementRecovery(Player player)
        {
            // RecoveryMovementPolicy decides from current stamina whether the sprint lock starts.
            // If it does, its minimum length is the exhausted-jog setting.
            pushMovementRecoveryActive = RecoveryMovementPolicy.ShouldBeginTierMovementRecovery(player.GetStamina());
            pushMinimumRecoveryRemaining = pushMovementRecoveryActive ? Mathf.Max(0.0f, exhaustedJogSeconds.Value) : 0.0f;
        }

        /// <summary>
        /// Counts down the minimum lock and releases it once RecoveryMovementPolicy allows it,
        /// given the time left, the stamina fraction and a release threshold clamped to 0.05..1.
        /// Outside recovery states both lock fields are cleared.
        /// </summary>
        private void UpdatePushMovementRecovery(Player player, float deltaTime)
        {
            if (!IsPushRecoveryState())
            {
                pushMovementRecoveryActive = false;
                pushMinimumRecoveryRemaining = 0.0f;
                return;
            }

            if (!pushMovementRecoveryActive)
            {
                return;
            }

            pushMinimumRecoveryRemaining = Mathf.Max(0.0f, pushMinimumRecoveryRemaining - deltaTime);
            if (RecoveryMovementPolicy.CanReleaseMovement(pushMinimumRecoveryRemaining, Mathf.Clamp01(player.GetStaminaPercentage()), Mathf.Clamp(emergencySprintReleaseStaminaPercentage.Value, 0.05f, 1.0f)))
            {
                pushMovementRecoveryActive = false;
                LogVerbose("Realistic Running: push-tier sprint lock released; recovery taper continues independently.");
            }
        }

        private bool IsPushOrAdrenaline()
        {
            return pushState == PushState.Pushing || pushState == PushState.Adrenaline;
        }

        private bool IsPushSprintLocked()
        {
            if (!IsPushRecoveryState())
            {
                return false;
            }

            // The lock applies only in a recovery state, where BaselineActive decides from the
            // flag and the minimum time left.
            return RecoveryMovementPolicy.BaselineActive(pushMovementRecoveryActive, pushMinimumRecoveryRemaining);
        }

        private bool IsPushRecoveryState()
        {
            return pushState == PushState.RecoveryTwo || pushState == PushState.RecoveryOne;
        }

        private bool IsAnyRecoveryBreathingActive()
        {
            // GetHeartbeatPressure uses this to raise pressure during general fatigue recovery or
            // either push recovery state.
            return fatigueRecoveryActive || IsPushRecoveryState();
        }
    }
}
