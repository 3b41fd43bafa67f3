/*
 * Adds armor to the False Son third-phase boss body for each stack of a hidden, stackable Guard
 * buff. RegisterSummon lets one LunarAurelioniteArmorLink on the Meridian arena track masters
 * summoned during that phase. Uninstall clears and removes every link before it removes the stat
 * hook.
 */
using R2API;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Pantheon {
    internal static class LunarAurelioniteArmor
    {
        internal static BuffDef Guard { get; private set; }

        internal static void Install()
        {
            Guard = ScriptableObject.CreateInstance<BuffDef>();
            Guard.name = "ResonatorsNewSonLunarGuard";
            Guard.isHidden = true;
            Guard.canStack = true;
            if (!ContentAddition.AddBuffDef(Guard)) { throw new System.InvalidOperationException("New Son lunar guard registration failed."); }
            R2API.RecalculateStatsAPI.GetStatCoefficients += ApplyArmor;
        }

        internal static void Uninstall()
        {
            foreach (var link in Object.FindObjectsOfType<LunarAurelioniteArmorLink>())
            {
                link.Clear();
                Object.Destroy(link);
            }
            R2API.RecalculateStatsAPI.GetStatCoefficients -= ApplyArmor;
        }

        internal static void RegisterSummon(CharacterMaster master)
        {
            var arena = MeridianEventTriggerInteraction.instance;
            // Server only, and only with an arena present while the New Son's third phase is
            // active.
            if (!NetworkServer.active || !master || !arena || !LunarAurelioniteModule.IsNewSonPhaseThreeActive()) { return; }
            var link = arena.GetComponent<LunarAurelioniteArmorLink>()
                ?? arena.gameObject.AddComponent<LunarAurelioniteArmorLink>();
            link.Track(master);
        }

        private static void ApplyArmor(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (!body || body.isPlayerControlled || !PantheonModule.IsFalseSonBossThirdPhaseBody(body)) { return; }
            // 200 armor per stack, capped at two: one stack gives 200, and three or more give 400.
            args.armorAdd += 200f * Mathf.Clamp(body.GetBuffCount(Guard), 0, 2);
        }
    }
}
