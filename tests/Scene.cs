using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using UnityEngine;
using Xunit;

// The stand-in engine's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Starts the example host in a fresh loader root, with config entries written before the plug-in loads.</summary>
    internal static class Scene
    {
        public const string ConfigName = "com.jalneto.survivalmovementexertion.cfg";

        public static string Root { get; private set; }

        /// <summary>Each setting is "Section/Key=value", as a user would edit it in the .cfg file.</summary>
        public static Host Start(params string[] settings)
        {
            Root = Path.Combine(Path.GetTempPath(), "smetest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
            if (settings.Length > 0)
            {
                File.WriteAllLines(ConfigPath, settings.Select(s => s.Split('/', 2)).GroupBy(s => s[0])
                    .SelectMany(g => new[] { "[" + g.Key + "]" }.Concat(g.Select(s => s[1].Replace("=", " = ")))));
            }
            SurvivalMovementExertion.SurvivalMovementExertionBridge.ExternalMovementMultiplier = null;
            SurvivalMovementExertion.SurvivalMovementExertionBridge.ExternalRunDrainMultiplier = null;
            SurvivalMovementExertion.SurvivalMovementExertionBridge.ExternalExertionGainMultiplier = null;
            SurvivalMovementExertion.SurvivalMovementExertionBridge.ExternalRecoveryMultiplier = null;
            return new Host(Root);
        }

        public static string ConfigPath { get { return Path.Combine(Root, "BepInEx", "config", ConfigName); } }

        public static string Log { get { return File.ReadAllText(Path.Combine(Root, "BepInEx", "LogOutput.log")); } }

        /// <summary>The diagnostic HUD text drawn in the last frame (needs Debug/ShowDiagnosticHud=true).</summary>
        public static string Hud { get { return GUI.Draws.Select(d => d.text).FirstOrDefault(t => t != null && t.StartsWith("EXERTION")); } }

        /// <summary>A number that follows a label in the diagnostic HUD, such as "EXERTION " or "Run drain x".</summary>
        public static float HudValue(string label)
        {
            Match match = Regex.Match(Hud, Regex.Escape(label) + @"(-?[0-9.]+)");
            Assert.True(match.Success, label + " not in: " + Hud);
            return float.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static float Speed(Host host) { return host.Player.GetVelocity().magnitude; }

        /// <summary>The speed factor the game applied to its run speed in the last frame.</summary>
        public static float RunFactor(Host host)
        {
            return Speed(host) / (host.Player.GetMoveDir().magnitude * host.Player.m_runSpeed);
        }
    }
}
