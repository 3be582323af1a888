/*
 * Declares a three-level movement limit and two small structs, each pairing a restore flag with a
 * saved original walk or drain value.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace SurvivalMovementExertion
{
    internal enum RecoveryMovementLimit
    {
        None,
        JogOnly,
        WalkOnly
    }

    internal struct RecoveryWalkPatchState
    {
        internal bool RestoreWalk;
        internal bool OriginalWalk;
    }

    internal struct RunDrainPatchState
    {
        public bool RestoreDrain;
        public float OriginalDrain;
    }
}
