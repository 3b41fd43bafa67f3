/*
 * Implements a rare item that rewards holding fire. Each body carrying it keeps an
 * AnnotatedArtOfWarCharge, which builds up idle time while the body deals no damage and becomes
 * ready once enough time has passed. Every relevant hit the body lands resets that idle time.
 * Register creates the item, its ready buff, its localized text and the hooks. An IL patch on
 * HealthComponent.TakeDamageProcess runs just before the game's native SureProc buff check; a
 * ready charge is spent on that hit, the hit's proc chain mask is changed, and an impact effect is
 * spawned. All of this runs on the server only.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    /// <summary>
    /// Holds one body's charge state. Tick accumulates idle time, DamageDealt resets it, and
    /// Consume spends a ready charge. Once Ready is set it stays set until Consume or Clear runs,
    /// because Tick returns early while ready.
    /// </summary>
    internal sealed class AnnotatedArtOfWarCharge
    {
        internal double IdleSeconds { get; private set; }
        internal bool Ready { get; private set; }
        /// <summary>
        /// Each extra stack shortens the wait by 10%, compounding: 1 stack needs 15s, 2 need 13.5s
        /// and 3 need 12.15s. Zero or negative stacks give infinity, so the charge can never become
        /// ready.
        /// </summary>
        internal static double RequiredSeconds(int count) => count <= 0 ? double.PositiveInfinity : 15.0 * Math.Pow(0.9, count - 1);
        /// <summary>
        /// A hit counts only if both damage and proc coefficient are positive and finite. Zero-proc
        /// and zero-damage hits neither reset nor spend the charge.
        /// </summary>
        internal static bool RelevantDamage(float damage, float proc) => damage > 0f && proc > 0f && !float.IsInfinity(damage) && !float.IsInfinity(proc);
        internal void Tick(double seconds, int count)
        {
            // Losing every stack drops both the idle time and any readiness already stored.
            if (count <= 0)
            {
                Clear();
                return;
            }
            // Negative, NaN or infinite deltas are ignored so they cannot corrupt the running
            // total.
            if (Ready || seconds < 0.0 || double.IsNaN(seconds) || double.IsInfinity(seconds))
            {
                return;
            }
            IdleSeconds += seconds;
            // The threshold is recomputed from the current stack count each tick. Gaining stacks
            // midway can therefore make an already-accumulated total suffice at once.
            Ready = IdleSeconds >= RequiredSeconds(count);
        }
        internal void DamageDealt(float damage, float proc)
        {
            if (RelevantDamage(damage, proc))
            {
                // Only the idle timer is reset; a charge that is already ready stays ready until
                // consumed.
                IdleSeconds = 0.0;
            }
        }
        internal bool Consume(float damage, float proc, bool alreadyGuaranteed)
        {
            // Hits already guaranteed by another source do not spend the charge, so it is saved
            // for a later hit.
            if (!Ready || alreadyGuaranteed || !RelevantDamage(damage, proc))
            {
                return false;
            }
            Clear();
            return true;
        }
        internal void Clear()
        {
            Ready = false;
            IdleSeconds = 0.0;
        }
    }

    /// <summary>
    /// Owns the registered definitions and wires the charge into the damage pipeline through the
    /// game's global events.
    /// </summary>
    internal static class AnnotatedArtOfWarModule
    {
        private static ManualLogSource log;
        private static GameObject impact;
        private static bool damageHook;
        internal static ItemDef Item { get; private set; }
        internal static BuffDef ReadyBuff { get; private set; }
        internal static void Register(ManualLogSource logger)
        {
            log = logger;
            Item = ScriptableObject.CreateInstance<ItemDef>();
            Item.name = "ResonatorsAnnotatedArtOfWar";
            Item.nameToken = "RESONATORS_ART_OF_WAR_NAME";
            Item.pickupToken = "RESONATORS_ART_OF_WAR_PICKUP";
            Item.descriptionToken = "RESONATORS_ART_OF_WAR_DESCRIPTION";
            Item.loreToken = "RESONATORS_ART_OF_WAR_LORE";
            // The tier is written to a non-public field by reflection rather than through a public
            // member.
            typeof(ItemDef).GetField("deprecatedTier", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Item, ItemTier.Tier3);
            Item.pickupIconSprite = Plugin.LoadEmbeddedSprite("HurricaneDifficulty.Assets.Items.annotated_art_of_war.png", "texAnnotatedArtOfWar");
            Item.pickupIconSprite.texture.filterMode = FilterMode.Bilinear;
            Item.pickupModelPrefab = AnnotatedArtOfWarModel.Create();
            Item.canRemove = true;
            Item.tags = new[] { ItemTag.Damage, (ItemTag)31 };
            // Registration failure throws, so the plugin never runs with a half-registered item.
            if (!ResonatorsItemContent.Register(Item)) throw new InvalidOperationException("Annotated Art of War registration failed.");
            ReadyBuff = ScriptableObject.CreateInstance<BuffDef>();
            ReadyBuff.name = "ResonatorsArtOfWarReady";
            ReadyBuff.iconSprite = Item.pickupIconSprite;
            ReadyBuff.buffColor = new Color(0.95f, 0.65f, 0.25f);
            if (!ContentAddition.AddBuffDef(ReadyBuff)) throw new InvalidOperationException("Art of War ready buff registration failed.");
            Add("NAME", "The Art of War (Annotated)", "《孙子兵法》批注版");
            Add("PICKUP", "Stop dealing damage to prepare a guaranteed-proc hit.", "停止造成伤害后，准备一次必定触发的攻击。");
            Add("DESCRIPTION", "After <style=cIsUtility>15s</style> <style=cStack>(-10% per stack)</style> without dealing damage yourself with a non-zero proc coefficient, your next such hit gains <style=cIsDamage>Sure Proc</style>, identical to Deus Ex Machina. Includes your item and equipment damage.\n<color=#FF4040>Technoblade Never Dies!</color>", "连续 <style=cIsUtility>15 秒</style><style=cStack>（每层 -10%）</style>未造成来源为自己且 proc 非 0 的伤害后，下一次此类伤害获得<style=cIsDamage>必定触发</style>，效果与机械降神相同。包括自己的物品和装备伤害。\n<color=#FF4040>Technoblade Never Dies!</color>");
            Add("LORE", "The margins were filled long before the last page.\n\n<color=#FF4040>Technoblade Never Dies!</color>", "最后一页尚未读完，页边早已写满。\n\n<color=#FF4040>Technoblade Never Dies!</color>");
            // The effect prefab is loaded synchronously at registration; ApplyReadyHit skips the
            // effect if the load returned nothing.
            impact = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC3/Buffs/SureProcDetonateEffect.prefab").WaitForCompletion();
            IL.RoR2.HealthComponent.TakeDamageProcess += PatchDamage;
            GlobalEventManager.onServerDamageDealt += DamageDealt;
            CharacterBody.onBodyInventoryChangedGlobal += UpdateBody;
            CharacterBody.onBodyStartGlobal += UpdateBody;
            RoR2Application.onLoad += Audit;
        }
        /// <summary>
        /// This returns 0 when the body, its inventory or the item is missing, or when
        /// ConcordSeedModule reports the content disabled for this run. In those cases the body
        /// behaves as if it held no stacks.
        /// </summary>
        internal static int Count(CharacterBody body) => body && body.inventory && Item && ConcordSeedModule.IsEnabledForCurrentRun() ? body.inventory.GetItemCountEffective(Item) : 0;
        private static void UpdateBody(CharacterBody body)
        {
            if (!NetworkServer.active || !body) return;
            var count = Count(body);
            // When a body drops to zero stacks, any existing behavior is zeroed and cleared before
            // AddItemBehavior runs. This keeps a stored charge from carrying over.
            if (count == 0)
            {
                var old = body.GetComponent<AnnotatedArtOfWarBehavior>();
                if (old)
                {
                    old.stack = 0;
                    old.Clear();
                }
            }
            body.AddItemBehavior<AnnotatedArtOfWarBehavior>(count);
        }
        private static void DamageDealt(DamageReport report)
        {
            // Only hits that pass the same relevance test used for consuming a charge reset the
            // attacker's idle timer.
            if (!NetworkServer.active || !report.attackerBody || !AnnotatedArtOfWarCharge.RelevantDamage(report.damageDealt, report.damageInfo.procCoefficient)) return;
            var behavior = report.attackerBody.GetComponent<AnnotatedArtOfWarBehavior>();
            if (behavior) behavior.DamageDealt(report);
        }
        private static void PatchDamage(ILContext il)
        {
            var c = new ILCursor(il);
            // The injection point is the first load of the SureProc buff field. If it is missing,
            // this throws instead of silently leaving the item without effect.
            if (!c.TryGotoNext(MoveType.Before, i => i.MatchLdsfld(typeof(RoR2.DLC3Content.Buffs), "SureProc"))) throw new InvalidOperationException("Art of War: missing native SureProc gate.");
            // Moving after labels places the injected call inside any branch that targets this
            // instruction, so every path reaching the native check runs it first.
            c.MoveAfterLabels();
            // Argument 1 of TakeDamageProcess is the DamageInfo, which is handed to ApplyReadyHit.
            c.Emit(OpCodes.Ldarg_1);
            c.EmitDelegate<Action<DamageInfo>>(ApplyReadyHit);
            // This records that the patch applied, so Audit can report it.
            damageHook = true;
        }
        private static void ApplyReadyHit(DamageInfo info)
        {
            if (!NetworkServer.active || !info.attacker || info.rejected || !AnnotatedArtOfWarCharge.RelevantDamage(info.damage, info.procCoefficient)) return;
            var behavior = info.attacker.GetComponent<AnnotatedArtOfWarBehavior>();
            // A missing behavior, or a charge that is not ready, leaves the hit untouched.
            if (!behavior || !behavior.TryConsume(info)) return;
            info.procChainMask.AddProc((ProcType)26);
            // The effect is spawned at the hit position and transmitted to clients.
            if (impact) EffectManager.SpawnEffect(impact, new EffectData { origin = info.position, start = info.position, rotation = Quaternion.identity }, true);
        }
        /// <summary>
        /// This logs once at game load whether the tier, expansion link, IL patch and buff index
        /// ended up as expected.
        /// </summary>
        private static void Audit() => log.LogInfo(string.Format("Annotated Art of War audit: tier={0}, expansion={1}, damageHook={2}, readyBuff={3}.", Item.tier, Item.requiredExpansion == ConcordSeedModule.ExpansionDef, damageHook, ReadyBuff.buffIndex));
        private static void Add(string suffix, string en, string zh)
        {
            LanguageAPI.Add("RESONATORS_ART_OF_WAR_" + suffix, en, "en");
            LanguageAPI.Add("RESONATORS_ART_OF_WAR_" + suffix, zh, "zh-CN");
        }
        internal static void Uninstall()
        {
            IL.RoR2.HealthComponent.TakeDamageProcess -= PatchDamage;
            GlobalEventManager.onServerDamageDealt -= DamageDealt;
            CharacterBody.onBodyInventoryChangedGlobal -= UpdateBody;
            CharacterBody.onBodyStartGlobal -= UpdateBody;
            RoR2Application.onLoad -= Audit;
            // Detaching the events stops new behaviors from appearing, but existing ones are
            // removed by hand. Each is disabled first because Destroy takes effect only at the end
            // of the frame.
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                var behavior = body.GetComponent<AnnotatedArtOfWarBehavior>();
                if (behavior)
                {
                    behavior.enabled = false;
                    UnityEngine.Object.Destroy(behavior);
                }
            }
        }
    }
}
