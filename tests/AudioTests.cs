using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Jobs 22 to 28: heartbeat, movement sounds, gasps, Adrenaline onset, pause, debug keys and unload.</summary>
    public class AudioTests
    {
        private static AudioSource Heartbeat(Example.Host host)
        {
            return Resources.FindObjectsOfTypeAll<AudioSource>().Single(s => s.gameObject == host.Plugin.gameObject && s.clip == null);
        }

        private static AudioSource Layer(string clipName)
        {
            return Resources.FindObjectsOfTypeAll<AudioSource>().Single(s => s.clip != null && s.clip.name == "RealisticRunning_" + clipName);
        }

        private static float Playing(string clipName)
        {
            AudioSource source = Layer(clipName);
            return source.isPlaying ? source.volume : 0f;
        }

        /// <summary>Steps the command a frame at a time and returns the times at which the source started playing.</summary>
        private static List<float> Starts(Example.Host host, AudioSource source, string command, float seconds)
        {
            var starts = new List<float>();
            bool was = source.isPlaying;
            for (int frame = 0; frame < seconds / Example.Host.FrameSeconds; frame++)
            {
                host.Run(command + " 0.02");
                if (source.isPlaying && !was) starts.Add(Time.time);
                was = source.isPlaying;
            }
            return starts;
        }

        private static float BeatsPerMinute(List<float> starts)
        {
            return 60f * (starts.Count - 1) / (starts.Last() - starts.First());
        }

        [Fact]
        public void HeartbeatAndBloodPulseFollowExhaustionAndFallSilentAtRest()
        {
            var host = Scene.Start();
            AudioSource heartbeat = Heartbeat(host);
            host.Run("run 10");
            Assert.Empty(Starts(host, heartbeat, "run", 1f));
            host.Run("run 18");
            List<float> beats = Starts(host, heartbeat, "run", 4f);
            Assert.InRange(BeatsPerMinute(beats), 88f, 150f);
            Assert.InRange(heartbeat.volume, 0.3f * 0.26f, 0.3f);
            float pulseAtBeat = 0f, pulseBetween = 1f;
            for (int frame = 0; frame < 40; frame++)
            {
                bool beat = !heartbeat.isPlaying;
                host.Run("stand 0.02");
                if (beat && heartbeat.isPlaying) pulseAtBeat = Mathf.Max(pulseAtBeat, Playing("BloodPulse"));
                else pulseBetween = Mathf.Min(pulseBetween, Playing("BloodPulse"));
            }
            Assert.True(pulseAtBeat > pulseBetween * 1.5f, "pulse " + pulseAtBeat + " vs " + pulseBetween);

            host.Run("stand 60");
            Assert.Empty(Starts(host, heartbeat, "stand", 2f));
            Assert.Equal(0f, Playing("BloodPulse"), 3);
        }

        [Fact]
        public void RunStartsWithStompsAndShallowBreathThenMovesToFlowAndHeavyAndFadesOutStanding()
        {
            var host = Scene.Start();
            host.Run("run 0.4");
            Assert.InRange(Playing("ShallowBreath"), 0.01f, 0.17f);
            host.Run("run 1");
            Assert.Equal(0.18f, Playing("ShallowBreath"), 3);
            Assert.Equal(0.16f, Playing("StompFootsteps"), 3);
            host.Run("run 13");
            Assert.Equal(0.16f, Playing("FlowBreath"), 3);
            Assert.Equal(0f, Playing("ShallowBreath"));
            host.Run("run 2");
            Assert.Equal(0f, Playing("StompFootsteps"));
            host.Run("run 12");
            Assert.Equal(0.28f, Playing("HeavyBreath"), 3);
            Assert.Equal(0f, Playing("FlowBreath"));
            host.Run("stand 1");
            Assert.Equal(0f, Playing("HeavyBreath"));
        }

        [Fact]
        public void RecoveryGaspsStartLoudAndSpaceOutAndAFreshSprintStartsThemOver()
        {
            var host = Scene.Start("Debug/EnableVerboseLogging=true");
            host.Player.m_stamina = 1f;
            host.Run("run 1");
            AudioSource heavy = Layer("HeavyBreath");
            List<float> gasps = Starts(host, heavy, "stand", 3f);
            Assert.False(heavy.loop);
            Assert.InRange(gasps[1] - gasps[0], 0.66f, 0.8f);
            Assert.InRange(heavy.volume, 0.38f, 0.42f);
            host.Run("stand 35");
            gasps = Starts(host, heavy, "stand", 8f);
            Assert.InRange(gasps[1] - gasps[0], 1.9f, 2.6f);
            Assert.InRange(heavy.volume, 0.1f, 0.2f);

            host.Run("run 0.1");
            Assert.Contains("baseline exhaustion breathing reset (renewed sprint attempt)", Scene.Log);
            Starts(host, heavy, "stand", 0.1f);
            Assert.InRange(heavy.volume, 0.4f, 0.42f);
        }

        [Fact]
        public void AdrenalineOnsetDucksTheGameAudioAndFacedMonstersRaiseTheHeartbeat()
        {
            var host = Scene.Start("Debug/EnableDebugControls=true");
            host.Run("jog 0.1");
            host.Run("key F7");
            host.Run("run 2");
            Assert.Equal(0.3f, AudioListener.volume, 2);
            Assert.True(Heartbeat(host).ignoreListenerVolume);
            host.Run("run 4");
            Assert.Equal(1f, AudioListener.volume, 2);
            Assert.False(Heartbeat(host).ignoreListenerVolume);

            Assert.InRange(BeatsPerMinute(Starts(host, Heartbeat(host), "jog", 4f)), 118f, 130f);
            host.Run("monster 10");
            Assert.InRange(BeatsPerMinute(Starts(host, Heartbeat(host), "jog", 4f)), 148f, 160f);
            host.Run("monster off");
            host.Run("jog 3");
            Assert.InRange(BeatsPerMinute(Starts(host, Heartbeat(host), "jog", 4f)), 118f, 130f);
        }

        [Fact]
        public void MenuStopsEverySoundAndPulseAndResumeRestartsTheHeartbeatShortlyAfter()
        {
            var host = Scene.Start();
            host.Run("run 30");
            host.Run("menu on");
            host.Run("run 1");
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<AudioSource>(), s => s.isPlaying && s.volume > 0.001f);
            Assert.DoesNotContain(GUI.Draws, d => d.texture != null && d.texture.width == 128);
            host.Run("menu off");
            float resumed = Time.time;
            List<float> beats = Starts(host, Heartbeat(host), "stand", 1f);
            Assert.InRange(beats[0] - resumed, 0.1f, 0.16f);
        }

        [Fact]
        public void DebugKeysForceAdrenalineDiagnoseMuteAndPreviewOnlyWhenEnabled()
        {
            var host = Scene.Start("Debug/EnableDebugControls=true");
            host.Run("key F7");
            Assert.Contains("F7 debug-forced entry into Adrenaline", Scene.Log);
            host.Run("key F8");
            Assert.Contains("Realistic Running diagnostic: build=1.6.11", Scene.Log);
            Assert.Contains("state=Adrenaline, adrenalineActive=True, stateRemaining=210.0", Scene.Log);
            host.Run("run 2");
            host.Run("key F9");
            Assert.Contains("F9 audio mute=True", Scene.Log);
            Assert.Contains("Realistic Running audio audit: build=1.6.11, RRMuted=True", Scene.Log);
            host.Run("run 1");
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<AudioSource>(), s => s.isPlaying && s.volume > 0.001f);
            host.Run("key F9");
            foreach (string clip in new[] { "ShallowBreath", "StompFootsteps", "HeavyBreath", "FlowBreath" })
            {
                host.Run("key F10");
                host.Run("stand 1");
                Assert.Equal(0.45f, Playing(clip), 3);
            }
            host.Run("key F10");
            Assert.Contains("F10 solo preview=normal", Scene.Log);

            host = Scene.Start();
            foreach (string key in new[] { "F7", "F8", "F9", "F10" }) host.Run("key " + key);
            host.Run("run 2");
            Assert.Equal(1.45f, Scene.RunFactor(host), 2);
            foreach (string line in new[] { "F7 debug-forced", "diagnostic:", "F9 audio mute", "F10 solo preview" }) Assert.DoesNotContain(line, Scene.Log);
        }

        [Fact]
        public void UnloadGivesBackTheGameAndDestroysWhatThePluginMade()
        {
            var host = Scene.Start("Debug/EnableDebugControls=true");
            host.Run("jog 0.1");
            host.Run("key F7");
            host.Run("run 2");
            host.Unload();
            Assert.Equal(1f, AudioListener.volume);
            Assert.Empty(Resources.FindObjectsOfTypeAll<AudioClip>());
            Assert.Empty(Resources.FindObjectsOfTypeAll<AudioSource>());
            Assert.Empty(Resources.FindObjectsOfTypeAll<Material>());
            Assert.All(Resources.FindObjectsOfTypeAll<Texture2D>(), t => Assert.Same(Texture2D.whiteTexture, t));

            float before = host.Player.GetStamina();
            host.Run("run 1");
            Assert.Equal(1f, Scene.RunFactor(host), 3);
            Assert.Equal(10f, before - host.Player.GetStamina(), 1);
        }
    }
}
