/*
 * Builds a sword-shaped pickup model at runtime and registers an uncommon-tier item whose effect
 * raises damage against isolated victims. OrphanObliteratorModel.Create makes box parts under a
 * temporary root, and ItemPickupModelSizing.CreatePrefab turns that root into the pickup prefab.
 * OrphanObliteratorModule.Register creates the ItemDef, adds its English and Chinese strings, and
 * attaches an IL patch to HealthComponent.TakeDamageProcess. The patch passes the incoming damage
 * through IncreaseDamage, which uses OrphanObliteratorRules for the radius test and the
 * multiplier. The damageHook flag, set only when the patch is emitted, is reported by the
 * load-time audit.
 */
using R2API;
using RoR2;
using System;
using System.Reflection;
using MonoMod.Cil;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using static HurricaneDifficulty.ItemPickupModelSizing;

namespace HurricaneDifficulty
{
    /// <summary>Procedural blade with a purple enchantment facet on one face.</summary>
    internal static class OrphanObliteratorModel
    {
        internal static GameObject Create()
        {
            // The base material comes from the first renderer in the SlowOnHit item's model, so
            // every part shares that item's shader and only the tint differs.
            var template = Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/SlowOnHit/SlowOnHit.asset").WaitForCompletion().Model().GetComponentInChildren<Renderer>().sharedMaterial;
            var root = new GameObject("OrphanObliteratorModelSource");
            var iron = Material("Netherite", new Color(0.22f, 0.19f, 0.28f));
            var edge = Material("Edge", new Color(0.57f, 0.5f, 0.68f));
            var grip = Material("Grip", new Color(0.12f, 0.085f, 0.13f));
            var gem = Material("Enchantment", new Color(0.59f, 0.28f, 0.8f));
            var ruby = Material("Ruby", new Color(0.65f, 0.035f, 0.1f));
            // Local positions are in root space with Y along the blade. The blade spans about
            // -0.205 to 0.665 on Y, and the rotated tip square covers roughly 0.615 to 0.805, so
            // the tip overlaps the blade end.
            Part("Blade", new Vector3(0, .23f, 0), new Vector3(.18f, .87f, .065f), iron);
            Part("EdgeLeft", new Vector3(-.1f, .23f, 0), new Vector3(.022f, .87f, .065f), edge);
            Part("EdgeRight", new Vector3(.1f, .23f, 0), new Vector3(.022f, .87f, .065f), edge);
            // A 45 degree turn about Z makes the square tip read as a diamond point.
            Part("Tip", new Vector3(0, .71f, 0), new Vector3(.135f, .135f, .06f), edge, 45);
            // The facet is centred at Z -0.036. It spans about -0.0405 to -0.0315, just past the
            // blade's front face at -0.0325, so it shows on one side only.
            Part("EnchantedFacet", new Vector3(.033f, .28f, -.036f), new Vector3(.025f, .64f, .009f), gem);
            Part("Guard", new Vector3(0, -.24f, 0), new Vector3(.47f, .09f, .13f), iron);
            Part("GuardLeft", new Vector3(-.23f, -.2f, 0), new Vector3(.08f, .13f, .13f), edge);
            Part("GuardRight", new Vector3(.23f, -.2f, 0), new Vector3(.08f, .13f, .13f), edge);
            Part("Handle", new Vector3(0, -.43f, 0), new Vector3(.105f, .31f, .1f), grip);
            // Four bands sit at Y -0.33, -0.39, -0.45 and -0.51. All of them lie inside the
            // handle, which spans -0.585 to -0.275.
            for (int i = 0; i < 4; i++) Part("Wrap" + i, new Vector3(0, -.33f - i * .06f, 0), new Vector3(.115f, .014f, .11f), iron);
            Part("Pommel", new Vector3(0, -.61f, 0), new Vector3(.15f, .1f, .13f), iron);
            // The gem's depth range of about -0.0885 to -0.0635 puts it on the front face of the
            // guard, whose half depth is 0.065.
            Part("Gem", new Vector3(0, -.24f, -.076f), new Vector3(.06f, .06f, .025f), ruby, 45);
            var prefab = ItemPickupModelSizing.CreatePrefab(root, "PickupOrphanObliterator");
            // The root is only a source for CreatePrefab and is destroyed after the prefab has
            // been returned.
            UnityEngine.Object.Destroy(root);
            return prefab;
            // Local function that captures template. A white main texture lets the _Color tint
            // alone decide the part's colour.
            Material Material(string name, Color color)
            {
                var material = new Material(template) { name = "OrphanObliterator" + name };
                material.SetTexture("_MainTex", Texture2D.whiteTexture);
                material.SetColor("_Color", color);
                return material;
            }
            // Local function that captures root. The angle turns the part about Z only, and false
            // in SetParent keeps the given values as local rather than world values.
            void Part(string name, Vector3 position, Vector3 scale, Material material, float angle = 0)
            {
                var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
                part.name = name;
                part.transform.SetParent(root.transform, false);
                part.transform.localPosition = position;
                part.transform.localScale = scale;
                part.transform.localRotation = Quaternion.Euler(0, 0, angle);
                // DestroyImmediate removes the collider now instead of at frame end, so it is
                // already gone when CreatePrefab runs.
                UnityEngine.Object.DestroyImmediate(part.GetComponent<Collider>());
                part.GetComponent<Renderer>().sharedMaterial = material;
            }
        }
    }

    internal static class OrphanObliteratorModule
    {
        /// <summary>
        /// Assigned by Register. IncreaseDamage reads it to count stacks, and Audit reads it to
        /// check registration.
        /// </summary>
        internal static ItemDef Item { get; private set; }
        static BepInEx.Logging.ManualLogSource log;
        /// <summary>
        /// Set only after PatchDamage has emitted its code, so Audit can tell whether the damage
        /// hook took effect.
        /// </summary>
        static bool damageHook;

        internal static void Register(BepInEx.Logging.ManualLogSource logger)
        {
            log = logger;
            Item = ScriptableObject.CreateInstance<ItemDef>();
            Item.name = "ResonatorsOrphanObliterator"; Item.nameToken = "RESONATORS_ORPHAN_OBLITERATOR_NAME"; Item.pickupToken = "RESONATORS_ORPHAN_OBLITERATOR_PICKUP";
            Item.descriptionToken = "RESONATORS_ORPHAN_OBLITERATOR_DESCRIPTION"; Item.loreToken = "RESONATORS_ORPHAN_OBLITERATOR_LORE";
            // The tier is written to the non-public deprecatedTier field through reflection. Audit
            // later checks that Item.tier reads Tier1.
            typeof(ItemDef).GetField("deprecatedTier", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Item, ItemTier.Tier1);
            Item.pickupIconSprite = Plugin.LoadEmbeddedSprite("HurricaneDifficulty.Assets.Items.orphan_obliterator.png", "texOrphanObliterator");
            Item.pickupIconSprite.texture.filterMode = FilterMode.Bilinear;
            Item.pickupModelPrefab = OrphanObliteratorModel.Create();
            Item.canRemove = true; Item.tags = new ItemTag[] { ItemTag.Damage, (ItemTag)31 };
            // Registration failure throws, so the language strings and hooks below are never added
            // for an item that did not register.
            if (!ResonatorsItemContent.Register(Item)) throw new InvalidOperationException("Orphan Obliterator registration failed.");
            Add("NAME", "Orphan Obliterator", "孤儿湮灭者");
            Add("PICKUP", "Deal more damage to isolated enemies.", "对孤立的敌人造成更多伤害。");
            Add("DESCRIPTION", "Deal <style=cIsDamage>20%</style> <style=cStack>(+20% per stack)</style> more damage to enemies with no other enemies within <style=cIsUtility>15m</style>.\n<color=#FF4040>Technoblade Never Dies!</color>", "若目标周围 <style=cIsUtility>15 米</style>内没有其他敌人，对其造成的伤害提高 <style=cIsDamage>20%</style><style=cStack>（每层 +20%）</style>。\n<color=#FF4040>Technoblade Never Dies!</color>");
            Add("LORE", "A sword in memory of Technoblade.\n\n<color=#FF4040>Technoblade Never Dies!</color>", "纪念 Technoblade 的剑。\n\n<color=#FF4040>Technoblade Never Dies!</color>");
            // Register and Uninstall attach and detach the same two handlers, so Uninstall leaves
            // nothing attached.
            IL.RoR2.HealthComponent.TakeDamageProcess += PatchDamage;
            RoR2Application.onLoad += Audit;
        }

        internal static void Uninstall()
        {
            IL.RoR2.HealthComponent.TakeDamageProcess -= PatchDamage;
            RoR2Application.onLoad -= Audit;
        }

        static void Add(string suffix, string en, string zh)
        {
            LanguageAPI.Add("RESONATORS_ORPHAN_OBLITERATOR_" + suffix, en, "en");
            LanguageAPI.Add("RESONATORS_ORPHAN_OBLITERATOR_" + suffix, zh, "zh-CN");
        }

        static void PatchDamage(ILContext il)
        {
            var c = new ILCursor(il);
            // Finds the first read of DamageInfo.damage that is stored straight into a local. If
            // that pattern is absent, the patch throws and damageHook stays false.
            if (!c.TryGotoNext(MoveType.After,
                x => x.MatchLdfld<DamageInfo>("damage"),
                x => x.MatchStloc(out _))) throw new InvalidOperationException("Orphan Obliterator: missing incoming damage local.");
            // The cursor sits after the stloc, so Prev is that store and gives the local's index.
            c.Prev.MatchStloc(out int damageIndex);
            // Loads the damage local, the DamageInfo argument and the HealthComponent instance, in
            // the order IncreaseDamage expects. The result is then stored back into the same
            // local, so code after this point sees the changed damage.
            c.Emit(Mono.Cecil.Cil.OpCodes.Ldloc, il.Body.Variables[damageIndex]);
            c.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_1);
            c.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0);
            c.EmitDelegate<Func<float, DamageInfo, HealthComponent, float>>(IncreaseDamage);
            c.Emit(Mono.Cecil.Cil.OpCodes.Stloc, il.Body.Variables[damageIndex]);
            damageHook = true;
        }

        static float IncreaseDamage(float damage, DamageInfo info, HealthComponent victim)
        {
            // Any missing piece, a rejected hit, non-positive damage, a client call or a run where
            // ConcordSeedModule is off returns the damage unchanged.
            if (!NetworkServer.active || damage <= 0 || info.rejected || !info.attacker || !victim || !victim.body || !victim.body.teamComponent || !victim.alive || !ConcordSeedModule.IsEnabledForCurrentRun()) return damage;
            var attackerBody = info.attacker.GetComponent<CharacterBody>();
            if (!attackerBody || !attackerBody.inventory || !attackerBody.teamComponent) return damage;
            int count = attackerBody.inventory.GetItemCountEffective(Item);
            if (count <= 0) return damage;
            var attackerTeam = attackerBody.teamComponent.teamIndex;
            var victimTeam = victim.body.teamComponent.teamIndex;
            // Neutral victims and same-team victims are never boosted.
            if (victimTeam == TeamIndex.Neutral || victimTeam == attackerTeam) return damage;
            Vector3 origin = victim.body.corePosition;
            // The loop covers team indices from Player up to the numeric bound and skips only the
            // attacker's team. Members of the victim's own team therefore count as neighbours as
            // well.
            for (TeamIndex team = TeamIndex.Player; (int)team < 6; team++)
            {
                if (team == attackerTeam) continue;
                var members = TeamComponent.GetTeamMembers(team);
                for (int i = 0; i < members.Count; i++)
                {
                    var member = members[i] ? members[i].body : null;
                    // The victim, the attacker and dead or healthless bodies are ignored.
                    if (!member || member == victim.body || member == attackerBody || !member.healthComponent || !member.healthComponent.alive) continue;
                    // Distances are measured between core positions. One neighbour in range is
                    // enough to cancel the bonus.
                    if (OrphanObliteratorRules.InRange((member.corePosition - origin).sqrMagnitude)) return damage;
                }
            }
            // Example: with 3 stacks and no neighbour within 15 m, 100 damage becomes 100 × 1.6 =
            // 160.
            return damage * OrphanObliteratorRules.Multiplier(count);
        }

        static void Audit()
        {
            // Only logs the result. A false value does not stop loading.
            bool valid = Item.itemIndex != ItemIndex.None && Item.tier == ItemTier.Tier1 && Item.requiredExpansion == ConcordSeedModule.ExpansionDef && Item.pickupIconSprite && damageHook;
            log.LogInfo($"Orphan Obliterator audit: tier={Item.tier}, expansion={Item.requiredExpansion == ConcordSeedModule.ExpansionDef}, damageHook={damageHook}, valid={valid}.");
        }
    }
}
