/*
 * Makes the SolusHeartBody boss harder whenever the Absolute Super Ego encounter is running or the
 * body has been marked by the route. Every skill's recharge interval on the boss is scaled to 75%,
 * except the two giant combo skills. Each boss body recalculates its skills when it starts, so the
 * scaled interval applies from spawn. On the server, entering the giant state refreshes stats and
 * restores full health and shield. Install and Uninstall attach and detach the same three hooks
 * and the route together.
 */
using EntityStates.SolusHeart.Giant;
using HurricaneDifficulty.Routes;
using RoR2;
using UnityEngine;

using UnityEngine.Networking;
namespace HurricaneDifficulty.Pantheon;

internal static class AbsoluteSuperEgoModule
{
    internal static void Install()
    {
        AbsoluteSuperEgoRoute.Install();
        On.RoR2.GenericSkill.CalculateFinalRechargeInterval += RechargeInterval;
        CharacterBody.onBodyStartGlobal += BodyStarted;
        On.EntityStates.SolusHeart.Giant.SolusHeartGiant.OnEnter += EnterGiant;
    }
    internal static void Uninstall()
    {
        AbsoluteSuperEgoRoute.Uninstall();
        On.RoR2.GenericSkill.CalculateFinalRechargeInterval -= RechargeInterval;
        CharacterBody.onBodyStartGlobal -= BodyStarted;
        On.EntityStates.SolusHeart.Giant.SolusHeartGiant.OnEnter -= EnterGiant;
    }
    /// <summary>
    /// A body counts only if the encounter flag is set or the route marked it, and it is also a
    /// living-team Monster, is not player-controlled, and resolves to SolusHeartBody. The
    /// BodyIndex.None check keeps a failed catalog lookup from matching unindexed bodies.
    /// </summary>
    private static bool IsBoss(CharacterBody body)
        => ((PantheonRunController.Instance && PantheonRunController.Instance.IsAbsoluteSuperEgoEncounter) ||
            AbsoluteSuperEgoRoute.IsMarkedBody(body)) &&
           body && !body.isPlayerControlled && body.teamComponent && body.teamComponent.teamIndex == TeamIndex.Monster &&
           body.bodyIndex != BodyIndex.None && body.bodyIndex == BodyCatalog.FindBodyIndex("SolusHeartBody");
    private static float RechargeInterval(On.RoR2.GenericSkill.orig_CalculateFinalRechargeInterval orig, GenericSkill self)
    {
        // The native interval is computed first, so the 0.75 factor stacks on top of every other
        // modifier. For example, a 20 s result becomes 15 s.
        var interval = orig(self);
        var skillName = self.skillDef ? self.skillDef.name : string.Empty;
        if (skillName == "GIANT_COMBO" || skillName == "GIANT_COMBO2") return interval;
        return IsBoss(self.GetComponent<CharacterBody>()) ? interval * 0.75f : interval;
    }
    private static void BodyStarted(CharacterBody body)
    {
        if (!IsBoss(body)) return;
        // Forces each skill to recompute right away, which runs the recharge hook above so the
        // reduced cooldowns take effect at spawn.
        foreach (var skill in body.GetComponents<GenericSkill>()) skill.RecalculateValues();
        PantheonModule.Log.LogInfo("Absolute Super Ego: skill cooldowns set to 75%; both giant transition combos retain native cooldowns.");
    }
    private static void EnterGiant(On.EntityStates.SolusHeart.Giant.SolusHeartGiant.orig_OnEnter orig, SolusHeartGiant self)
    {
        orig(self);
        var body = self.outer ? self.outer.GetComponent<CharacterBody>() : null;
        if (!NetworkServer.active || !IsBoss(body) || !body.healthComponent || !body.healthComponent.alive) return;
        // Stats are recalculated before reading fullHealth and fullShield, so the restored values
        // match the giant state's current maximums.
        body.RecalculateStats();
        body.healthComponent.Networkhealth = body.healthComponent.fullHealth;
        body.healthComponent.Networkshield = body.healthComponent.fullShield;
        PantheonModule.Log.LogInfo($"Absolute Super Ego restored full health on {self.GetType().Name}.");
    }
}
