/*
 * On the server while Cannot is enabled, destroys each money-to-experience converter at its first
 * fixed update without calling orig, so players keep their gold. Otherwise the native conversion
 * runs.
 */
using RoR2;
using UnityEngine;using UnityEngine.Networking;

namespace HurricaneDifficulty;

internal static class CannotArtifactModule
{
    internal static void Install() => On.RoR2.ConvertPlayerMoneyToExperience.FixedUpdate += ConvertMoney;
    internal static void Uninstall() => On.RoR2.ConvertPlayerMoneyToExperience.FixedUpdate -= ConvertMoney;
    private static void ConvertMoney(On.RoR2.ConvertPlayerMoneyToExperience.orig_FixedUpdate orig, ConvertPlayerMoneyToExperience self)
    {
        if (NetworkServer.active && ArtifactRegistry.IsEnabled(ArtifactRegistry.Cannot))
        {
            Object.Destroy(self);
            return;
        }
        orig(self);
    }
}
