/*
 * Simulates the game around the plug-in. The constructor wipes any earlier scene, releases keys
 * and resets shared static flags, builds the player, cameras, effects and stamina bar, and only
 * then loads the plug-in DLL. Run parses one text command, changes input or world state, may step
 * frames, and answers with Describe's status line. Hold and the key command advance time through
 * Frame.Step in fixed 0.02-second frames, setting keys through Input between steps. State lives in
 * Unity statics and scene objects, so a new Host replaces the previous one rather than running
 * beside it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using SurvivalView;
using UnityEngine;
using YoureInjured;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// Does the game's part for the plug-in: loads it through the Chainloader, builds the scene it reads, turns
    /// commands into held keys and game state, steps frames and describes what a player would see and hear.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Every simulated frame advances game time by this step, so one game second is 50 frames.
        /// Hold turns 3 seconds into Mathf.RoundToInt(3 / 0.02) = 150 calls to Frame.Step, and the
        /// key command steps exactly one frame.
        /// </summary>
        public const float FrameSeconds = 0.02f;
        /// <summary>
        /// Returned instead of a status line for an empty command, an unknown verb, or a known verb
        /// whose argument does not fit, such as "run fast" or "weather rainy".
        /// </summary>
        public const string Usage = "commands: run|jog|walk|back|side|stand|tap SECONDS, key E|F7|F8|F9|F10, slope DEGREES, weather clear|wet|cold|freezing, injury MULTIPLIER|off, monster DISTANCE|off, menu on|off, zoom close|far, reload, quit";

        public readonly Player Player;
        public readonly GameCamera GameCamera;
        public readonly Camera WorldCamera;
        public readonly CameraEffects Effects;
        public readonly RectTransform StaminaBar;
        /// <summary>
        /// One instance lives for the whole Host and is published as YoureInjuredPlugin.Instance in
        /// the constructor. The injury command only changes its LegRunSpeedMultiplier, and "off"
        /// writes 1.
        /// </summary>
        public readonly YoureInjuredPlugin Injury = new YoureInjuredPlugin();
        public BaseUnityPlugin Plugin { get; private set; }
        /// <summary>
        /// Null until a monster command spawns one. Each later monster command destroys the
        /// previous object first, so at most one spawned monster exists at a time.
        /// </summary>
        private Character monster;

        /// <summary>Clears any earlier scene, then loads the plug-in with rootPath as the loader's root.</summary>
        public Host(string rootPath)
        {
            // Destroys every GameObject left by an earlier Host, including the earlier plug-in, so
            // Describe's scene-wide audio query only finds objects from this run.
            foreach (GameObject old in Resources.FindObjectsOfTypeAll<GameObject>()) Object.Destroy(old);
            // Every key is released and the static weather, menu and listener values below are
            // reset, because they are shared across Host instances and a previous run may have
            // left them set.
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode))) Input.SetKey(key, false);
            // All three weather flags false is the same state the "weather clear" command
            // produces.
            EnvMan.s_wet = EnvMan.s_cold = EnvMan.s_freezing = Menu.s_visible = false;
            AudioListener.volume = 1f;
            // The loader is initialised with the root path first, while the plug-in itself is only
            // loaded by Load at the very end of the constructor.
            Chainloader.Initialize(rootPath);

            // The optional add-ons are loaded before the plug-in, as the loader would.
            SurvivalViewBridge.ExternalFovAuthority = SurvivalViewBridge.ExternalMovementAuthority = null;
            // The injury instance is published before Load runs, so it is already in place when
            // the plug-in starts.
            YoureInjuredPlugin.Instance = Injury;

            GameObject playerObject = new GameObject("Player");
            playerObject.AddComponent<ZNetView>();
            Player = playerObject.AddComponent<Player>();
            // Registering this Player as m_localPlayer lets code that looks up the local player
            // find this one.
            Player.m_localPlayer = Player;

            GameObject cameraObject = new GameObject("Main Camera");
            WorldCamera = cameraObject.AddComponent<Camera>();
            // GameCamera drives WorldCamera, whose fieldOfView and position Describe reports. The
            // separate sky camera is attached but never reported.
            GameCamera = new GameObject("GameCamera").AddComponent<GameCamera>();
            GameCamera.m_camera = WorldCamera;
            GameCamera.m_skyCamera = new GameObject("Sky Camera").AddComponent<Camera>();
            // CameraEffects shares the world camera's object. It starts with depth of field
            // present but disabled and a fresh PostProcessing, so any blur seen later comes from
            // the plug-in.
            Effects = cameraObject.AddComponent<CameraEffects>();
            Effects.m_dof = cameraObject.AddComponent<DepthOfField>();
            Effects.m_dof.enabled = false;
            Effects.m_postProcessing = new PostProcessing();

            // One statement creates the Hud, stores the new bar in StaminaBar and hands the same
            // RectTransform to the Hud. Describe's shown/hidden readout therefore reflects what
            // the plug-in does to the Hud's bar.
            new GameObject("Hud").AddComponent<Hud>().m_staminaBar2Root = StaminaBar = new GameObject("StaminaBar").AddComponent<RectTransform>();
            // The bar is centred horizontally, 60 units up, and 300 by 20 in size. On a 1920-wide
            // screen its position is (960, 60, 0).
            StaminaBar.position = new Vector3(Screen.width * 0.5f, 60f, 0f);
            StaminaBar.sizeDelta = new Vector2(300f, 20f);

            // Loading last means the plug-in starts with the player, cameras, effects and HUD
            // already in the scene.
            Load();
        }

        /// <summary>
        /// The path is resolved against the host's base directory on every read, so the DLL must
        /// sit next to the host executable.
        /// </summary>
        public static string PluginPath { get { return Path.Combine(AppContext.BaseDirectory, "SurvivalMovementExertion.dll"); } }

        /// <summary>
        /// Replaces Plugin with the newly loaded instance. When reloading, Unload must come first
        /// or the earlier instance's object is never destroyed.
        /// </summary>
        public void Load() { Plugin = Chainloader.LoadPlugin(PluginPath); }

        /// <summary>
        /// Destroys the plug-in's GameObject but leaves Plugin pointing at it until the next Load.
        /// </summary>
        public void Unload() { Object.Destroy(Plugin.gameObject); }

        /// <summary>Runs one command and returns the status line, or the usage line for a command it does not know.</summary>
        public string Run(string command)
        {
            // Splitting on spaces and dropping empty entries turns "  run   3 " into the words run
            // and 3. Any words after the second are ignored.
            string[] words = command.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return Usage;
            // Only the second word is an argument, and it is lowercased. TryParse uses the
            // invariant culture, so "2.5" gives 2.5 while "2,5" is not a number.
            string argument = words.Length > 1 ? words[1].ToLowerInvariant() : string.Empty;
            float number;
            bool isNumber = float.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
            // Each case has a when guard. A known verb whose argument fails its guard falls
            // through to default, so it returns Usage without changing anything or running a
            // frame.
            switch (words[0].ToLowerInvariant())
            {
                // The movement verbs differ only in the keys held. W alone jogs, W with LeftShift
                // runs, W with LeftControl walks, S or D with LeftShift run backward or sideways,
                // and stand holds nothing while frames pass.
                case "run" when isNumber: Hold(number, false, KeyCode.W, KeyCode.LeftShift); break;
                case "jog" when isNumber: Hold(number, false, KeyCode.W); break;
                case "walk" when isNumber: Hold(number, false, KeyCode.W, KeyCode.LeftControl); break;
                case "back" when isNumber: Hold(number, false, KeyCode.S, KeyCode.LeftShift); break;
                case "side" when isNumber: Hold(number, false, KeyCode.D, KeyCode.LeftShift); break;
                case "stand" when isNumber: Hold(number, false); break;
                // tap holds the run keys and adds E presses through Hold's tap mode.
                case "tap" when isNumber: Hold(number, true, KeyCode.W, KeyCode.LeftShift); break;
                // The key name keeps its original case but is parsed ignoring case, so "f8" and
                // "F8" both work. A name that is not a KeyCode, or one whose enum value is below
                // KeyCode.E, returns Usage.
                case "key" when Enum.TryParse(words.Length > 1 ? words[1] : "", true, out KeyCode key) && key >= KeyCode.E:
                    // The key is down for exactly one frame and then released, giving the plug-in
                    // a single press.
                    Input.SetKey(key, true);
                    Frame.Step(FrameSeconds);
                    Input.SetKey(key, false);
                    break;
                case "slope" when isNumber:
                    // The ground ahead of the player rises by the given angle.
                    float radians = number * Mathf.Deg2Rad;
                    // The normal is built in the player's local frame and rotated into world
                    // space. At 0 degrees it is (0, 1, 0); at 30 degrees it is (0, 0.866, -0.5),
                    // tilted toward the player's back.
                    Player.m_groundNormal = Player.transform.rotation * new Vector3(0f, Mathf.Cos(radians), -Mathf.Sin(radians));
                    break;
                case "weather" when argument == "clear" || argument == "wet" || argument == "cold" || argument == "freezing":
                    // wet, cold and freezing each set exactly one flag true, and clear sets all
                    // three false.
                    EnvMan.s_wet = argument == "wet";
                    EnvMan.s_cold = argument == "cold";
                    EnvMan.s_freezing = argument == "freezing";
                    break;
                // A number sets the leg multiplier directly, for example 0.6, while "off" writes
                // 1.
                case "injury" when isNumber || argument == "off": Injury.LegRunSpeedMultiplier = isNumber ? number : 1f; break;
                case "monster" when isNumber || argument == "off":
                    // Any existing monster is destroyed first, so "monster off" only removes it
                    // and "monster 10" replaces it.
                    if (monster != null) Object.Destroy(monster.gameObject);
                    if (!isNumber) break;
                    monster = new GameObject("Monster").AddComponent<Character>();
                    monster.m_monster = true;
                    // The monster is placed the given distance along the player's current forward
                    // direction, so "monster 10" puts it 10 units straight ahead.
                    monster.transform.position = Player.transform.position + Player.transform.forward * number;
                    break;
                case "menu" when argument == "on" || argument == "off": Menu.s_visible = argument == "on"; break;
                // close snaps to the camera's own minimum distance; far sets a fixed 4.
                case "zoom" when argument == "close" || argument == "far": GameCamera.m_distance = argument == "close" ? GameCamera.m_minDistance : 4f; break;
                // Reload destroys the current plug-in object and loads a new instance from the
                // same path, without rebuilding the scene.
                case "reload": Unload(); Load(); break;
                default: return Usage;
            }
            // Every accepted command ends with a status line, including commands that run no
            // frames.
            return Describe();
        }

        /// <summary>Holds the keys for the given game seconds; with tap, E is pressed four times a second.</summary>
        public void Hold(float seconds, bool tap, params KeyCode[] keys)
        {
            foreach (KeyCode key in keys) Input.SetKey(key, true);
            // Runs Mathf.RoundToInt(seconds / FrameSeconds) frames, so 1 second is 50 frames. Zero
            // or negative seconds run no frames, so the keys are pressed and released with no
            // frame between.
            int frames = Mathf.RoundToInt(seconds / FrameSeconds);
            for (int frame = 0; frame < frames; frame++)
            {
                // E is down on frame 0 and on each frame where the quarter-second count frame ×
                // 0.02 × 4 reaches a new whole number, about every 12 or 13 frames. On all other
                // frames E is up, so each tap lasts one frame.
                if (tap) Input.SetKey(KeyCode.E, frame == 0 || (int)(frame * FrameSeconds * 4f) != (int)((frame - 1) * FrameSeconds * 4f));
                Frame.Step(FrameSeconds);
            }
            // E is released along with the held keys even when tap is false, so no press outlives
            // the call.
            foreach (KeyCode key in keys.Concat(new[] { KeyCode.E })) Input.SetKey(key, false);
        }

        /// <summary>One line of what the host sees after the last frame.</summary>
        public string Describe()
        {
            Vector3 velocity = Player.GetVelocity();
            // The checks run in order: the player's running flag wins, then walking. Otherwise any
            // speed above 0.01 (squared magnitude above 0.0001) counts as jogging.
            string movement = Player.IsRunning() ? "running" : Player.IsWalking() ? "walking" : velocity.sqrMagnitude > 0.0001f ? "jogging" : "standing";
            // Lists only playing, unmuted sources louder than 0.001, each as its clip name (or
            // one-shot when it has no clip) followed by its volume.
            string sounds = string.Join(", ", Resources.FindObjectsOfTypeAll<AudioSource>().Where(s => s.isPlaying && !s.mute && s.volume > 0.001f)
                .Select(s => (s.clip == null ? "one-shot" : s.clip.name) + " " + F(s.volume)));
            // maxAlpha is the strongest alpha among textured draws, or 0 when none were drawn.
            // Texts from all draws are joined with bars.
            GUIDraw[] textures = GUI.Draws.Where(d => d.texture != null).ToArray();
            string text = string.Join(" | ", GUI.Draws.Where(d => d.text != null).Select(d => d.text));
            return "t=" + F(Time.time, "0.00") + "s stamina=" + F(Player.GetStamina(), "0.0") + "/" + F(Player.GetMaxStamina(), "0")
                + " speed=" + F(velocity.magnitude) + " " + movement
                + " fov=" + F(WorldCamera.fieldOfView, "0.0") + " camera=" + WorldCamera.transform.position.ToString("0.000")
                + " listener=" + F(AudioListener.volume) + " sounds=[" + sounds + "]"
                + " staminaBar=" + (StaminaBar.gameObject.activeSelf ? "shown" : "hidden")
                + " textures=" + textures.Length + " maxAlpha=" + F(textures.Length == 0 ? 0f : textures.Max(d => d.color.a), "0.000")
                + " text=\"" + text + "\"";
        }

        /// <summary>
        /// Every number uses the invariant culture so the line reads the same on any locale. The
        /// default format gives two decimals.
        /// </summary>
        private static string F(float value, string format = "0.00") { return value.ToString(format, CultureInfo.InvariantCulture); }
    }
}
