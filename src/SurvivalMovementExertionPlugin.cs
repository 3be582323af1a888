/*
 * A BepInEx plugin, limited to the valheim.exe process, that reshapes the local player's running,
 * stamina and exertion and drives matching camera, overlay and audio feedback. Awake binds
 * configuration, migrates defaults, installs Harmony patches and loads the audio sources. Each
 * Update then runs one pipeline over shared fields: pause handling, optional debug keys, an
 * eligibility gate, the push state machine (tap input, stamina refund, state update, movement
 * recovery, periodic save), a throttled world-factor refresh, and finally exertion, sensory,
 * visual and audio updates. OnGUI draws the screen overlays from the same state, and OnDestroy
 * restores camera and HUD ownership, removes the patches and frees every owned Unity object.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SurvivalMovementExertion
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("valheim.exe")]
    public sealed partial class SurvivalMovementExertionPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony id passed to UnpatchAll in OnDestroy, so teardown removes only the
        /// patches registered under this string.
        /// </summary>
        public const string PluginGuid = "com.jalneto.survivalmovementexertion";
        public const string PluginName = "Realistic Running";
        public const string PluginVersion = "1.6.11";

        private const float MinimumInputMagnitude = 0.001f;
        private const float MinimumDuration = 0.01f;
        private const int TunnelTextureCount = 18;
        private const int TunnelTextureSize = 160;
        private const int DefaultWindStreakCount = 28;

        private const string ZdoPushState = "RealisticRunning_PushState";
        private const string ZdoPushStateRemaining = "RealisticRunning_PushStateRemaining";
        private const string ZdoPushMovementRecovery = "RealisticRunning_PushMovementRecovery";
        private const string ZdoPushMinimumRecoveryRemaining = "RealisticRunning_PushMinimumRecoveryRemaining";
        private const float ZdoMissingPushState = -1f;

        /// <summary>
        /// Set first thing in Awake. OnDestroy clears it only while it still points at this object.
        /// </summary>
        internal static SurvivalMovementExertionPlugin Instance;

        /// <summary>
        /// Filled by BindConfig in Awake. Update reads entries such as enableDebugControls and
        /// factorRefreshSeconds without null checks, so they must be bound before the first frame.
        /// </summary>
        private ConfigEntry<bool> modEnabled;
        private ConfigEntry<KeyCode> diagnosticKey;
        private ConfigEntry<bool> showDiagnosticHud;
        private ConfigEntry<bool> enableDebugControls;
        private ConfigEntry<bool> enableVerboseLogging;

        private ConfigEntry<bool> enableInputSmoothing;
        private ConfigEntry<float> accelerationSeconds;
        private ConfigEntry<float> decelerationSeconds;

        private ConfigEntry<float> backwardSpeedMultiplier;
        private ConfigEntry<float> sidewaysSpeedMultiplier;

        private ConfigEntry<float> sprintBuildUpSeconds;
        private ConfigEntry<float> sprintStartSpeedFraction;
        private ConfigEntry<float> topSprintSpeedMultiplier;
        private ConfigEntry<float> sprintBuildRecoverySeconds;

        private ConfigEntry<float> baseRunStaminaDrainMultiplier;
        private ConfigEntry<float> maximumCombinedRunDrainMultiplier;
        private ConfigEntry<float> emergencySprintReleaseStaminaPercentage;

        private ConfigEntry<bool> enablePushStateMachine;
        private ConfigEntry<float> pushTapRatePerSecond;
        private ConfigEntry<float> pushTapSustainSeconds;
        private ConfigEntry<float> pushTapGraceSeconds;
        private ConfigEntry<float> adrenalineContinuousTapSeconds;
        private ConfigEntry<float> pushSpeedMultiplier;
        private ConfigEntry<float> adrenalineSpeedMultiplier;
        private ConfigEntry<float> adrenalineStaminaDrainMultiplier;
        private ConfigEntry<float> adrenalineOnsetSeconds;
        private ConfigEntry<float> adrenalineOnsetFov;
        private ConfigEntry<float> adrenalineCombatRange;
        private ConfigEntry<float> adrenalineFacingDotThreshold;
        private ConfigEntry<float> adrenalineHeartbeatBaselineBpm;
        private ConfigEntry<float> adrenalineCombatHeartbeatMultiplier;
        private ConfigEntry<float> adrenalineCombatDecayNearSeconds;
        private ConfigEntry<float> adrenalineCombatDecayFarSeconds;
        private ConfigEntry<float> pushStaminaDrainMultiplier;
        private ConfigEntry<float> eTapNativeStaminaCost;

        private ConfigEntry<float> recoveryOneJogCapSeconds;
        private ConfigEntry<float> recoveryOneBreathingTaperSeconds;
        private ConfigEntry<float> recoveryTwoWalkOnlySeconds;

        private ConfigEntry<float> flatSlopeDrainBonus;
        private ConfigEntry<float> exertionGainPerSecond;
        private ConfigEntry<float> exertionRecoveryPerSecond;
        private ConfigEntry<float> stationaryRecoveryMultiplier;
        private ConfigEntry<float> highExertionStart;
        private ConfigEntry<float> highExertionRunSpeedMultiplier;
        private ConfigEntry<float> highExertionDrainMultiplier;
        private ConfigEntry<float> exhaustionTriggerStaminaPercentage;
        private ConfigEntry<float> exhaustedJogSeconds;
        private ConfigEntry<float> exhaustedJogSpeedMultiplier;
        private ConfigEntry<float> recoveryStaminaPercentage;
        private ConfigEntry<float> recoveryExertionPercentage;

        private ConfigEntry<bool> enableHillEffects;
        private ConfigEntry<float> hillGraceAngle;
        private ConfigEntry<float> hillFullPenaltyAngle;
        private ConfigEntry<float> uphillSpeedPenalty;
        private ConfigEntry<float> uphillDrainMultiplier;
        private ConfigEntry<float> uphillExertionMultiplier;
        private ConfigEntry<float> downhillSpeedBonus;
        private ConfigEntry<float> downhillDrainReduction;

        private ConfigEntry<bool> enableWeatherEffects;
        private ConfigEntry<float> wetSpeedMultiplier;
        private ConfigEntry<float> wetDrainMultiplier;
        private ConfigEntry<float> wetExertionMultiplier;
        private ConfigEntry<float> coldDrainMultiplier;
        private ConfigEntry<float> coldExertionMultiplier;
        private ConfigEntry<float> freezingSpeedMultiplier;
        private ConfigEntry<float> freezingDrainMultiplier;
        private ConfigEntry<float> freezingExertionMultiplier;

        private ConfigEntry<bool> enableInjuryCompatibility;
        private ConfigEntry<float> injuryExertionPenaltyStrength;
        private ConfigEntry<bool> applyInjurySpeedCompatibilityPenalty;

        private ConfigEntry<float> factorRefreshSeconds;

        private ConfigEntry<bool> enableTunnelVision;
        private ConfigEntry<float> tunnelVisionStartExertion;
        private ConfigEntry<float> tunnelVisionFullExertion;
        private ConfigEntry<float> maximumTunnelVisionAlpha;
        private ConfigEntry<float> tunnelVisionPulseStrength;
        private ConfigEntry<float> tunnelVisionClearRadiusAtExhaustion;

        private ConfigEntry<bool> enableWindRushStreaks;
        private ConfigEntry<int> windRushStreakCount;
        private ConfigEntry<float> windRushStartSprintBuild;
        private ConfigEntry<float> windRushMaximumAlpha;
        private ConfigEntry<float> windRushTravelSpeed;

        private ConfigEntry<bool> enableCameraSway;
        private ConfigEntry<bool> cameraSwayClosestZoomOnly;
        private ConfigEntry<float> closestZoomTolerance;
        private ConfigEntry<float> sprintBobVerticalMeters;
        private ConfigEntry<float> sprintBobSideMeters;
        private ConfigEntry<float> fatigueBreathSwayMeters;
        private ConfigEntry<float> sprintSwayFrequencyLow;
        private ConfigEntry<float> sprintSwayFrequencyHigh;
        private ConfigEntry<float> breathSwayFrequencyLow;
        private ConfigEntry<float> breathSwayFrequencyHigh;
        private ConfigEntry<float> cameraSwaySmoothingSeconds;
        private ConfigEntry<float> coolEdgeTintStrength;

        private ConfigEntry<bool> enableNativeDepthOfField;
        private ConfigEntry<bool> depthOfFieldClosestZoomOnly;
        private ConfigEntry<float> depthOfFieldStartVisualIntensity;
        private ConfigEntry<float> depthOfFieldMaximumBlurSize;
        private ConfigEntry<float> depthOfFieldFocalSizeAtExhaustion;
        private ConfigEntry<float> depthOfFieldFallbackFocusDistance;
        private ConfigEntry<float> depthOfFieldMaximumFocusDistance;


        private ConfigEntry<float> flowStateBaseFov;
        private ConfigEntry<float> flowStateMaximumFov;
        private ConfigEntry<float> pushStateFov;
        private ConfigEntry<float> adrenalineStateFov;
        private ConfigEntry<float> visualTierTransitionSeconds;
        private ConfigEntry<float> adrenalineAudioFadeSeconds;
        private ConfigEntry<float> exertionVisualTimeConstantSeconds;
        private ConfigEntry<bool> enableControlledMotionBlur;
        private ConfigEntry<bool> enableFlowColorSaturation;
        private ConfigEntry<float> flowSaturationMultiplier;
        private ConfigEntry<bool> enableFlowClarity;
        private ConfigEntry<float> flowClarityStrength;
        private ConfigEntry<float> peripheralMotionBlurStrength;

        private ConfigEntry<bool> enablePeripheralMotionAwareness;
        private ConfigEntry<float> peripheralMotionAwarenessStrength;

        private ConfigEntry<bool> enablePeripheralBlurOverlay;
        private ConfigEntry<float> peripheralBlurStartIntensity;
        private ConfigEntry<float> peripheralBlurMaximumAlpha;
        private ConfigEntry<float> peripheralBlurClearRadiusAtExhaustion;

        private ConfigEntry<bool> enableExhaustionHeartbeat;
        private ConfigEntry<float> heartbeatStartPressure;
        private ConfigEntry<float> heartbeatRecoveryBpm;
        private ConfigEntry<float> heartbeatMaximumBpm;
        private ConfigEntry<float> heartbeatMaximumVolume;
        private ConfigEntry<float> heartbeatIntensitySmoothingSeconds;

        private ConfigEntry<bool> enableMovementAudio;
        private ConfigEntry<float> shallowBreathVolume;
        private ConfigEntry<float> flowBreathVolume;
        private ConfigEntry<float> heavyBreathVolume;
        private ConfigEntry<float> stompFootstepVolume;
        private ConfigEntry<float> runStartAudioSeconds;
        private ConfigEntry<float> movementAudioCrossfadeSeconds;

        private ConfigEntry<bool> enableBaselineExhaustionBreathing;
        private ConfigEntry<float> exhaustionBreathRestRecoverySeconds;
        private ConfigEntry<float> exhaustionBreathJogRecoverySeconds;
        private ConfigEntry<float> exhaustionBreathInitialVolume;
        private ConfigEntry<float> exhaustionBreathInitialPitch;

        private ConfigEntry<bool> showRecoverySeconds;

        /// <summary>
        /// One installed flag and one hook-call counter per Harmony hook, kept separately for each
        /// patched method.
        /// </summary>
        private Harmony harmony;
        private bool setControlsPatchInstalled;
        private bool jogSpeedPatchInstalled;
        private bool runSpeedPatchInstalled;
        private bool checkRunPatchInstalled;
        private bool recoveryWalkingPatchInstalled;
        /// <summary>
        /// Copied into baselineSprintAttemptWasHeld on the first frame after a pause, so the sprint
        /// input that was held going into the menu carries over.
        /// </summary>
        private bool lastSprintInputRequested;

        private Player visualInputPlayer;
        private bool visualRawMovementRequested;
        private bool visualSprintRequested;

        private bool cameraPositionPatchInstalled;
        private bool cameraFovPatchInstalled;
        private bool cameraFovSourcePatchInstalled;
        private bool cameraFovLatePatchInstalled;
        /// <summary>
        /// The FOV fields are handed back through RestoreNativeFovOwnership, which OnDestroy calls
        /// before anything else.
        /// </summary>
        private GameCamera ownedFovManager;
        private bool nativeFovClaimed;
        private float nativeFovBeforeClaim;
        private float nativeFovTargetBeforeClaim;
        private Camera gameplayCamera;
        private int cameraFovHookCalls;
        private bool depthOfFieldPatchInstalled;
        private int setControlsHookCalls;
        private int jogSpeedHookCalls;
        private int runSpeedHookCalls;
        private int checkRunHookCalls;
        private int cameraHookCalls;
        private int depthOfFieldHookCalls;

        /// <summary>
        /// Per-frame movement state. ResetTransientMovementState runs on every frame the player is
        /// not eligible, and the pause branch in Update leaves these values untouched.
        /// </summary>
        private float smoothedInputMagnitude;
        private float sprintBuild;
        private float exertion;
        private float exhaustedJogRemaining;
        private bool fatigueRecoveryActive;
        private bool baselineMovementRecoveryActive;
        private bool wasSprinting;
        private bool baselineExhaustionBreathingActive;
        private bool baselineExhaustionBreathingCompleted;
        private float baselineExhaustionBreathingProgress;
        private bool baselineSprintAttemptWasHeld;
        private float baselineExhaustionNextGaspTime;
        /// <summary>
        /// Starts at Normal. The F7 debug key jumps straight to Adrenaline with 210 seconds
        /// remaining.
        /// </summary>
        private PushState pushState = PushState.Normal;
        private float pushStateRemaining;
        private bool pushMovementRecoveryActive;
        private float pushMinimumRecoveryRemaining;
        private float adrenalineRefundTotalDrop;
        private float adrenalineRefundTotalRefunded;
        private float adrenalineRefundNextLogTime;

        private bool cachedClimbingSlope;
        /// <summary>
        /// EnsurePushStateLoaded runs on every eligible frame, ahead of the push-state steps that
        /// read these fields.
        /// </summary>
        private bool pushStateLoaded;
        private float pushStateSaveTimer;
        private float adrenalineCombatSpike;
        private bool adrenalineOnsetAudioMuted;
        private float adrenalineAudioDuckBlend;

        private MethodInfo getAllCharactersMethod;
        private MethodInfo isMonsterFactionMethod;
        private float cachedSlopeAngle;

        private bool cachedWet;
        private bool cachedCold;
        private bool cachedFreezing;

        private float smoothedCameraSwayVertical;
        private float smoothedCameraSwaySide;
        private float cameraSwayVerticalVelocity;
        private float cameraSwaySideVelocity;
        private float smoothedExertionVisual;
        private float targetExertionVisual;
        private float visualTransitionFromTier;
        private float visualTransitionElapsed;
        private ExertionVisualRenderer exertionVisualRenderer;

        private const float WindRushClearRadius = 0.42f;

        /// <summary>
        /// The heartbeat source and clip are held as plain Component and Object, with the play and
        /// stop calls kept as MethodInfo. Volume is written by name through SetNumericProperty
        /// instead of a typed call.
        /// </summary>
        private Component heartbeatAudioSource;
        private UnityEngine.Object heartbeatClip;
        private MethodInfo heartbeatPlayOneShotMethod;
        private MethodInfo heartbeatStopMethod;
        /// <summary>
        /// Set while the game is paused. The first unpaused frame clears it and reschedules the
        /// heartbeat and gasp timers.
        /// </summary>
        private bool audioPausedByMenu;
        private float heartbeatNextBeatTime;
        private float heartbeatCurrentPressure;
        private float heartbeatPressureVelocity;
        private float heartbeatCurrentBpm;

        private LoopingAudioLayer shallowBreathLayer;
        private LoopingAudioLayer flowBreathLayer;
        private LoopingAudioLayer heavyBreathLayer;
        private LoopingAudioLayer stompFootstepLayer;
        private bool audioDebugMuted;
        /// <summary>
        /// Cycles through 0 to 4 with F10, and 0 means no preview. From 4 the next press gives (4 +
        /// 1) % 5 = 0, which ends previewing.
        /// </summary>
        private int audioSoloPreview;

        private FieldInfo cameraEffectsDofField;
        private FieldInfo cameraEffectsDofRayMaskField;
        private FieldInfo cameraEffectsMotionBlurField;
        private MemberInfo postProcessingProfileMember;
        private MemberInfo postProcessingMotionBlurMember;
        private MemberInfo dofFocusDistanceMember;
        private MemberInfo dofFocalSizeMember;
        private MemberInfo dofMaxBlurSizeMember;
        private MemberInfo dofApertureMember;
        private bool depthOfFieldReflectionReady;
        private bool depthOfFieldAvailable;
        private MemberInfo motionBlurEnabledMember;
        private bool motionBlurReflectionReady;
        private bool motionBlurAvailable;

        private Type injuryPluginType;
        private FieldInfo injuryInstanceField;
        private MethodInfo injuryIsActiveForMethod;
        private MethodInfo injuryRunSpeedMultiplierMethod;
        private bool injuryReflectionUsable;

        private FieldInfo survivalViewExternalFovAuthorityField;
        private FieldInfo survivalViewExternalMovementAuthorityField;
        private System.Delegate survivalViewAuthorityDelegate;
        private bool survivalViewAuthorityClaimed;
        private Texture2D[] tunnelTextures;
        private Texture2D[] peripheralBlurTextures;
        private WindStreak[] windStreaks;
        private GUIStyle diagnosticStyle;

        private FieldInfo hudInstanceField;
        private FieldInfo hudStaminaBarRootField;
        private MethodInfo hudIsVisibleMethod;
        private bool nativeStaminaBarHiddenByUs;


        /// <summary>
        /// The blood pulse keeps its own audio source, clip and vignette texture. The pause branch
        /// forces the vignette alpha to 0.
        /// </summary>
        private ConfigEntry<bool> enableBloodPulse;
        private ConfigEntry<float> bloodPulseMinVolume;
        private ConfigEntry<float> bloodPulseMaxVolume;
        private ConfigEntry<float> bloodPulseVignetteMaxAlpha;
        private Component bloodPulseAudioSource;
        private UnityEngine.Object bloodPulseClip;
        private float bloodPulseVignetteAlpha;
        private Texture2D bloodPulseVignetteTexture;

        /// <summary>
        /// The order matters. Instance and the config come first, the defaults are migrated before
        /// any patch can read them, and the audio loaders run last.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            BindConfig();
            // Claiming may fail here. Update retries it each time the world factors are refreshed.
            TryClaimSurvivalViewAuthority();
            MigratePerceptibilityDefaults();
            MigrateEscapeSafetyDefaults();
            MigratePushStateDefaults();
            MigrateFlowFovDefaults();
            MigrateMovementAudioDefaults();
            InstallPatches();
            TryLoadHeartbeatAudio();
            // Movement audio first: its stale-source cleanup would destroy the new blood-pulse source.
            TryLoadMovementAudio();
            TryLoadBloodPulseAudio();
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        /// <summary>
        /// The null check lets this be called before BindConfig has created the entry; such
        /// messages are dropped.
        /// </summary>
        private void LogVerbose(string message)
        {
            if (enableVerboseLogging != null && enableVerboseLogging.Value)
            {
                Logger.LogInfo(message);
            }
        }

        /// <summary>
        /// Teardown order: the native FOV is handed back and the push state saved while the patches
        /// are still in place, then the Harmony hooks are removed. After that, view authority, the
        /// onset audio mute and the native stamina bar are restored before the audio and textures
        /// are freed.
        /// </summary>
        private void OnDestroy()
        {
            RestoreNativeFovOwnership();
            if (exertionVisualRenderer != null) UnityEngine.Object.Destroy(exertionVisualRenderer);
            TrySavePushState();

            if (harmony != null)
            {
                // UnpatchAll with this id removes only the patches registered under PluginGuid.
                harmony.UnpatchAll(PluginGuid);
            }

            ReleaseSurvivalViewAuthority();
            EndAdrenalineOnsetAudioMute(true);
            ApplyNativeStaminaBarVisibility(true);
            StopHeartbeatAudio();
            StopBloodPulseAudio();
            DestroyMovementAudio();

            // Each owned object is destroyed and its field set to null, so a second pass skips it.
            if (heartbeatAudioSource != null) { UnityEngine.Object.Destroy(heartbeatAudioSource); heartbeatAudioSource = null; }
            if (heartbeatClip != null) { UnityEngine.Object.Destroy(heartbeatClip); heartbeatClip = null; }
            if (bloodPulseAudioSource != null) { UnityEngine.Object.Destroy(bloodPulseAudioSource); bloodPulseAudioSource = null; }
            if (bloodPulseClip != null) { UnityEngine.Object.Destroy(bloodPulseClip); bloodPulseClip = null; }
            if (bloodPulseVignetteTexture != null) { UnityEngine.Object.Destroy(bloodPulseVignetteTexture); bloodPulseVignetteTexture = null; }
            DestroyTunnelTextures();
            DestroyPeripheralBlurTextures();
            windStreaks = null;

            // Clearing only a matching Instance keeps a newer plugin object registered if one has
            // already replaced this one.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Update()
        {
            // While paused, every audio layer is stopped, the onset mute is ended without the hard
            // flag, and the vignette is zeroed. The early return freezes all exertion and push
            // timers until play resumes.
            if (IsGamePaused())
            {
                StopMovementAudio();
                StopHeartbeatAudio();
                StopBloodPulseAudio();
                StopAllRecognizedRunningAudio();
                EndAdrenalineOnsetAudioMute(false);
                bloodPulseVignetteAlpha = 0f;
                audioPausedByMenu = true;
                return;
            }

            // This runs once, on the first frame after the pause ends.
            if (audioPausedByMenu)
            {
                audioPausedByMenu = false;
                // Release the cardiac ECG to its current target rate rather than bursting
                // missed beats; the source resumes naturally with the game.
                heartbeatNextBeatTime = Time.unscaledTime + 0.10f;
                // The gasp schedule uses scaled Time.time, while the heartbeat above uses
                // unscaledTime. Each is reset against its own clock.
                baselineExhaustionNextGaspTime = Time.time;
                baselineSprintAttemptWasHeld = lastSprintInputRequested;
            }

            // The debug keys, including the diagnostic key, only respond when enableDebugControls
            // is on.
            if (enableDebugControls.Value)
            {
                // F7 force-enters Adrenaline.
                if (Input.GetKeyDown(KeyCode.F7))
                {
                    Player playerForDebug = Player.m_localPlayer;
                    // The forced entry needs an eligible player and the push state machine
                    // enabled; otherwise the key press does nothing.
                    if (IsMovementEligible(playerForDebug) && enablePushStateMachine.Value)
                    {
                        pushState = PushState.Adrenaline;
                        pushStateRemaining = 210f;
                        Logger.LogInfo("Realistic Running: F7 debug-forced entry into Adrenaline. stamina=" + playerForDebug.GetStamina().ToString("0.00") + "/" + playerForDebug.GetMaxStamina().ToString("0.00"));
                    }
                }

                // Switching preview first silences every layer and resets the movement-audio
                // sequence and its last selection. It also clears the F9 mute and sets heartbeat
                // volume back to 1, so the chosen preview starts from a clean state.
                if (Input.GetKeyDown(KeyCode.F10))
                {
                    audioSoloPreview = (audioSoloPreview + 1) % 5;
                    StopMovementAudio();
                    StopHeartbeatAudio();
                    StopBloodPulseAudio();
                    StopAllRecognizedRunningAudio();
                    movementAudioSequence.Reset();
                    lastMovementAudioSelection = string.Empty;
                    audioDebugMuted = false;
                    if (heartbeatAudioSource != null)
                    {
                        SetNumericProperty(heartbeatAudioSource.GetType(), heartbeatAudioSource, "volume", 1f);
                    }
                    Logger.LogInfo("Realistic Running: F10 solo preview=" + GetAudioSoloPreviewName() + ". Previews play without running; all other RR audio is stopped.");
                }

                if (Input.GetKeyDown(KeyCode.F9))
                {
                    // Turning the mute on stops all layers at once. Turning it off only sets the
                    // heartbeat volume back to 1, and the other layers come back through their
                    // normal per-frame updates. The audio audit is written in both cases.
                    audioDebugMuted = !audioDebugMuted;
                    if (audioDebugMuted)
                    {
                        StopMovementAudio();
                        StopHeartbeatAudio();
                        StopBloodPulseAudio();
                        StopAllRecognizedRunningAudio();
                    }
                    else if (heartbeatAudioSource != null)
                    {
                        SetNumericProperty(heartbeatAudioSource.GetType(), heartbeatAudioSource, "volume", 1f);
                    }
                    Logger.LogInfo("Realistic Running: F9 audio mute=" + audioDebugMuted + ". F8 prints all audible Unity sources.");
                    WriteLiveAudioAudit();
                }

                if (Input.GetKeyDown(diagnosticKey.Value))
                {
                    WriteDiagnostic();
                }
            }

            // This sits before the eligibility gate, so a preview keeps playing even when no
            // eligible player exists.
            if (audioSoloPreview != 0)
            {
                UpdateAudioSoloPreview();
            }

            Player player = Player.m_localPlayer;
            if (!IsMovementEligible(player))
            {
                // Setting the refund baseline to -1 makes the refund tracking start again from the
                // next observed stamina. The onset mute is ended with the hard flag only when the
                // player is missing or dead.
                lastObservedStaminaForAdrenalineRefund = -1f;
                EndAdrenalineOnsetAudioMute(player == null || player.IsDead());
                ResetTransientMovementState();
                // The visual update still runs here, with a player that may be null, before the
                // early return.
                UpdateExertionVisual(player);
                return;
            }

            // Loading comes first so the tap, refund and state steps below work on restored values
            // on the first eligible frame.
            EnsurePushStateLoaded(player);

            // Order of the push steps: the tap is recorded, the stamina refund applied, the state
            // advanced, movement recovery ticked with this frame's delta, and then the result
            // saved if the save is due.
            RecordTapInput(player);
            ApplyPushTierStaminaRefund(player);
            UpdatePushState(player);
            UpdatePushMovementRecovery(player, Time.deltaTime);
            SavePushStateIfDue(player);

            // The refresh interval has a floor of 0.05 seconds. A setting of 0 therefore still
            // waits at least 0.05 s, and since the timer resets to 0 any overshoot past the
            // interval is discarded.
            factorRefreshTimer += Time.deltaTime;
            if (factorRefreshTimer >= Mathf.Max(0.05f, factorRefreshSeconds.Value))
            {
                factorRefreshTimer = 0f;
                RefreshWorldFactors(player);
                TryClaimSurvivalViewAuthority();
            }
            // Exertion is updated before the sensory, visual and audio steps, so each of them
            // reads this frame's value.
            UpdateExertion(player);
            UpdateAdrenalineSensory(player);
            UpdateExertionVisual(player);
            UpdateVisualMotion(player);
            UpdateHeartbeatAudio(player);
            UpdateMovementAudio(player);
            UpdateBaselineExhaustionBreathing(player);
        }

        /// <summary>
        /// Overlays are drawn only for an existing local player with the mod enabled. With IMGUI,
        /// later calls paint over earlier ones, so the diagnostic HUD ends up on top and the wind
        /// streaks at the bottom.
        /// </summary>
        private void OnGUI()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !modEnabled.Value)
            {
                return;
            }

            DrawWindRush(player);
            DrawPeripheralBlur(player);
            DrawTunnelVision(player);
            DrawBloodPulseVignette();
            DrawRecoveryStatus(player);
            DrawDiagnosticHud(player);
        }
    }
}
