/*
 * Adds a Tier 3 item that turns heavy hits into detonations of the victim's whitelisted debuffs.
 * Register builds the item, its icon, model and text, and hooks OnHitEnemy. Prepare runs at load
 * to resolve the debuff whitelist and log an audit. On the server, a hit from an item holder
 * against another team passes through CanTrigger. StatusCollapseDebuffs.Consume then removes the
 * stacks, and the victim takes extra damage scaled by item count and stacks consumed. The
 * detonating set keeps a victim from being detonated again while its own detonation is still
 * running.
 */
using BepInEx.Logging;
using R2API;
using RoR2;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    internal static class StatusCollapseModule
    {
        internal static ItemDef Item { get; private set; } = null;
        private static ManualLogSource log = null;
        /// <summary>
        /// This holds the victims whose detonation is in progress. Uninstall clears it.
        /// </summary>
        private static readonly HashSet<HealthComponent> detonating = new HashSet<HealthComponent>();
        private static GameObject impact = null;

        internal static void Register(ManualLogSource logger)
        {
            log = logger;
            Item = ScriptableObject.CreateInstance<ItemDef>();
            Item.name = "ResonatorsStatusCollapse"; Item.nameToken = "RESONATORS_COLLAPSE_NAME";
            Item.pickupToken = "RESONATORS_COLLAPSE_PICKUP"; Item.descriptionToken = "RESONATORS_COLLAPSE_DESCRIPTION";
            Item.loreToken = "RESONATORS_COLLAPSE_LORE";
            typeof(ItemDef).GetField("deprecatedTier", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(Item, ItemTier.Tier3);
            Item.pickupIconSprite = Plugin.LoadEmbeddedSprite("HurricaneDifficulty.Assets.Items.status_collapse.png", "texStatusCollapse");
            // The embedded icon texture is set to bilinear filtering.
            Item.pickupIconSprite.texture.filterMode = FilterMode.Bilinear;
            Item.pickupModelPrefab = StatusCollapseModel.Create();
            Item.canRemove = true; Item.tags = new[] { ItemTag.Damage, ItemTag.CanBeTemporary };
            if (!ResonatorsItemContent.Register(Item)) throw new System.InvalidOperationException("Status Collapse registration failed.");
            Add("NAME", "Status Collapse", "状态坍缩");
            Add("PICKUP", "Heavy hits detonate and consume eligible debuffs on the target.", "高伤害攻击引爆并消耗目标身上符合条件的负面状态。");
            Add("DESCRIPTION", "Hits dealing <style=cIsDamage>400% damage or more</style> detonate and remove <style=cIsUtility>whitelisted debuffs</style> on the target, dealing <style=cIsDamage>250%</style> <style=cStack>(+150% per stack)</style> base damage per debuff stack consumed. The detonation has <style=cIsUtility>0 proc coefficient</style>. Curses and environmental effects are excluded.", "伤害<style=cIsDamage>达到或超过 400%</style>的攻击会引爆并移除目标身上<style=cIsUtility>白名单内的负面状态</style>。每消耗一层负面效果，对该目标造成 <style=cIsDamage>250%</style><style=cStack>（每层 +150%）</style>基础伤害。引爆的 <style=cIsUtility>proc 系数为 0</style>，不包含诅咒和场地效果。");
            Add("LORE", "Cold, heat, venom. At the center, all distinctions fail.", "寒冷、灼热、毒蚀。行至中心，一切界限都将失效。");
            // The effect may fail to load, so it is checked before use.
            impact = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/ImpactEffects/IceRingExplosion");
            On.RoR2.GlobalEventManager.OnHitEnemy += OnHit;
            RoR2Application.onLoad += Prepare;
        }

        internal static void Uninstall()
        {
            On.RoR2.GlobalEventManager.OnHitEnemy -= OnHit;
            RoR2Application.onLoad -= Prepare;
            detonating.Clear();
        }

        private static void Add(string suffix, string en, string zh)
        {
            LanguageAPI.Add("RESONATORS_COLLAPSE_" + suffix, en, "en");
            LanguageAPI.Add("RESONATORS_COLLAPSE_" + suffix, zh, "zh-CN");
        }

        private static void Prepare()
        {
            StatusCollapseDebuffs.Prepare();
            var rule = RoR2.RuleCatalog.FindRuleDef("Items." + Item.name);
            // This is true only if the item's rule has a choice for this item that requires the
            // module's ExpansionDef.
            bool nativeGated = rule != null && rule.choices.Any(c => c.itemIndex == Item.itemIndex && c.requiredExpansionDef == ConcordSeedModule.ExpansionDef);
            log.LogInfo($"Status Collapse audit: tier={Item.tier}, nativeExpansionGate={nativeGated}, whitelist={StatusCollapseRules.BuffFields.Length}, encounterMechanicsProtected={StatusCollapseDebuffs.ProtectsEncounterMechanics}.");
        }

        private static void OnHit(On.RoR2.GlobalEventManager.orig_OnHitEnemy orig, GlobalEventManager self, DamageInfo info, UnityEngine.GameObject victim)
        {
            // The native on-hit logic runs first, so anything it applies for this hit is already
            // on the victim when the debuffs are consumed.
            orig(self, info, victim);
            if (!NetworkServer.active || info.rejected || !info.attacker || !victim || !ConcordSeedModule.IsEnabledForCurrentRun()) return;
            CharacterBody attacker = info.attacker.GetComponent<CharacterBody>(), body = victim.GetComponent<CharacterBody>();
            // Same-team hits are ignored, as are dead victims and any attacker or victim missing a
            // body, inventory or team component.
            if (!attacker || !attacker.inventory || !body || !body.healthComponent || !body.healthComponent.alive || !attacker.teamComponent || !body.teamComponent || attacker.teamComponent.teamIndex == body.teamComponent.teamIndex) return;
            int items = attacker.inventory.GetItemCountEffective(Item);
            // The enabled flag is passed as true because the run check has already passed above.
            if (!StatusCollapseRules.CanTrigger(items, true, info.damage, attacker.damage, info.procCoefficient)) return;
            HealthComponent health = body.healthComponent;
            // Add returns false when this victim's detonation is already in progress, which blocks
            // a nested detonation of the same victim.
            if (!detonating.Add(health)) return;
            try
            {
                int stacks = StatusCollapseDebuffs.Consume(body);
                if (stacks <= 0) return;
                if (impact) EffectManager.SimpleImpactEffect(impact, body.corePosition, Vector3.up, true);
                // For example, 12 base damage with 2 items and 3 stacks deals 12 × (2.5 + 1.5) × 3
                // = 144. A proc coefficient of 0 also keeps this damage from passing CanTrigger.
                health.TakeDamage(new DamageInfo {
                    attacker = info.attacker, damage = StatusCollapseRules.Damage(attacker.damage, items, stacks), crit = info.crit,
                    damageType = DamageType.Generic, damageColorIndex = DamageColorIndex.Bleed, position = body.corePosition,
                    procCoefficient = 0f, procChainMask = info.procChainMask, inflictedHurtbox = info.inflictedHurtbox
                });
            }
            finally { detonating.Remove(health); }
        }
    }
}
