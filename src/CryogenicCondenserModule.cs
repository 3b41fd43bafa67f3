/*
 * Adds the Cryogenic Condenser, a Tier 2 item whose pickup model is assembled from tinted
 * primitive shapes. On the server, a hit with a positive proc coefficient against an enemy that is
 * not frozen and not FreezeImmune can add timed Frost stacks. An IL patch on
 * HealthComponent.TakeDamageProcess scales incoming damage when the victim is frozen.
 * CryogenicCondenserRules holds the pure chance and multiplier formulas used by both hooks. Two
 * audits log whether the item got its expansion gate, tier, icon and damage hook, and where it
 * sits among a run's pickup options.
 */
using BepInEx.Logging;
using MonoMod.Cil;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace HurricaneDifficulty {
    internal static class CryogenicCondenserModel {
        internal static GameObject Create() {
            // Uses the SlowOnHit model's renderer material as the template, so every part shares
            // that shader and differs only in tint.
            Material template = NativeAssets.Model(
                Addressables.LoadAssetAsync<ItemDef>(
                    "RoR2/Base/SlowOnHit/SlowOnHit.asset").WaitForCompletion())
                .GetComponentInChildren<Renderer>().sharedMaterial;
            Material metal=MakeMaterial(template,"CondenserMetal",new Color(.17f,.21f,.26f));
            Material fins=MakeMaterial(template,"CondenserFins",new Color(.58f,.68f,.75f));
            Material coolant=MakeMaterial(template,"CondenserCoolant",new Color(.2f,.85f,1f));
            Material pipe=MakeMaterial(template,"CondenserPipe",new Color(.75f,.4f,.2f));
            GameObject sourceModel=new GameObject("CondenserModelSource");
            // Builds one primitive under the source object, removes its collider and gives it a
            // shared material.
            void Add(PrimitiveType shape,string name,Vector3 position,Vector3 scale,Material material) {
                GameObject part=GameObject.CreatePrimitive(shape);part.name=name;
                part.transform.SetParent(sourceModel.transform,false);part.transform.localPosition=position;
                part.transform.localScale=scale;Object.DestroyImmediate(part.GetComponent<Collider>());
                part.GetComponent<Renderer>().sharedMaterial=material;
            }
            Add(PrimitiveType.Cube,"Housing",new Vector3(.13f,0,0),new Vector3(.45f,.65f,.35f),metal);
            Add(PrimitiveType.Cylinder,"Coolant",new Vector3(-.23f,0,0),new Vector3(.23f,.28f,.23f),coolant);
            Add(PrimitiveType.Cylinder,"TopCap",new Vector3(-.23f,.3f,0),new Vector3(.28f,.045f,.28f),fins);
            Add(PrimitiveType.Cylinder,"BottomCap",new Vector3(-.23f,-.3f,0),new Vector3(.28f,.045f,.28f),metal);
            // Six fins spaced 0.09 apart, running from y = -0.23 up to y = 0.22 along the back
            // face.
            for(int i=0;i<6;i++)Add(PrimitiveType.Cube,"Fin"+i,new Vector3(.13f,-.23f+i*.09f,-.2f),new Vector3(.4f,.027f,.08f),fins);
            Add(PrimitiveType.Cube,"PipeTop",new Vector3(-.02f,.38f,0),new Vector3(.48f,.065f,.065f),pipe);
            Add(PrimitiveType.Cube,"PipeSide",new Vector3(.22f,.18f,0),new Vector3(.065f,.4f,.065f),pipe);
            // The primitives are handed to ItemPickupModelSizing.CreatePrefab, and the temporary
            // source object is destroyed afterwards.
            GameObject model=ItemPickupModelSizing.CreatePrefab(sourceModel,"PickupCryogenicCondenser");
            Object.Destroy(sourceModel);
            return model;
        }
        static Material MakeMaterial(Material template,string name,Color color) {
            Material material=new Material(template){name=name};
            // A white main texture leaves the _Color value alone to set each part's look.
            material.SetTexture("_MainTex",Texture2D.whiteTexture);material.SetColor("_Color",color);
            return material;
        }
    }

    internal static class CryogenicCondenserModule {
        static ManualLogSource log;
        static bool damageHook;
        internal static ItemDef Item { get; private set; }

        internal static void Register(ManualLogSource logger) {
            log=logger;
            ItemDef template=Addressables.LoadAssetAsync<ItemDef>(
                "RoR2/Base/SlowOnHit/SlowOnHit.asset").WaitForCompletion();
            Item=ScriptableObject.CreateInstance<ItemDef>();
            Item.name="ResonatorsCryogenicCondenser";Item.nameToken="RESONATORS_CONDENSER_NAME";
            Item.pickupToken="RESONATORS_CONDENSER_PICKUP";Item.descriptionToken="RESONATORS_CONDENSER_DESCRIPTION";
            Item.loreToken="RESONATORS_CONDENSER_LORE";
            // Sets the tier through the non-public deprecatedTier field; Audit later confirms that
            // the tier reads as Tier2.
            typeof(ItemDef).GetField("deprecatedTier",System.Reflection.BindingFlags.NonPublic|
                System.Reflection.BindingFlags.Instance).SetValue(Item,ItemTier.Tier2);
            // The pickup borrows the icon of the item whose material the model is built from.
            Item.pickupIconSprite=NativeAssets.Icon(template);
            Item.pickupModelPrefab=CryogenicCondenserModel.Create();
            Item.canRemove=true;Item.tags=new[]{ItemTag.Damage,ItemTag.Utility};
            if(!ResonatorsItemContent.Register(Item))
                throw new System.InvalidOperationException("Cryogenic Condenser registration failed.");
            // Each suffix gets an English and a zh-CN string under a RESONATORS_CONDENSER_ key.
            Add("NAME","Cryogenic Condenser","低温冷凝器");
            Add("PICKUP","Chance on hit to chill enemies with Frost. Deal more damage to frozen enemies.",
                "命中时有几率以霜冻冷却敌人。对冰冻的敌人造成更多伤害。");
            Add("DESCRIPTION","<style=cIsUtility>25%</style> chance on hit to apply <style=cIsUtility>Frost</style>. "+
                "Deal <style=cIsDamage>30%</style> <style=cStack>(+15% per stack)</style> more damage to <style=cIsUtility>frozen</style> enemies.",
                "命中时有 <style=cIsUtility>25%</style> 几率施加<style=cIsUtility>霜冻</style>。"+
                "对<style=cIsUtility>冰冻</style>的敌人造成 <style=cIsDamage>30%</style><style=cStack>（每层 +15%）</style>额外伤害。");
            Add("LORE","Keep it cold. Everything breaks cleaner that way.","保持低温。这样一切都碎得更干净。");
            // The hit hook applies Frost, and the IL patch applies the frozen damage bonus.
            // Uninstall removes both, along with the two audits.
            On.RoR2.GlobalEventManager.OnHitEnemy+=OnHit;
            IL.RoR2.HealthComponent.TakeDamageProcess+=PatchDamage;
            RoR2Application.onLoad+=Audit;
            Run.onRunStartGlobal+=AuditRun;
        }

        internal static void Uninstall() {
            On.RoR2.GlobalEventManager.OnHitEnemy-=OnHit;
            IL.RoR2.HealthComponent.TakeDamageProcess-=PatchDamage;
            RoR2Application.onLoad-=Audit;
            Run.onRunStartGlobal-=AuditRun;
        }

        static void Add(string suffix,string en,string zh) {
            LanguageAPI.Add("RESONATORS_CONDENSER_" + suffix, en, "en");
            LanguageAPI.Add("RESONATORS_CONDENSER_" + suffix, zh, "zh-CN");
        }

        static int Count(CharacterBody body) {
            // Returns 0 for a missing body or inventory; otherwise returns the effective stack
            // count.
            return body && body.inventory
                ? body.inventory.GetItemCountEffective(Item)
                : 0;
        }

        static void OnHit(On.RoR2.GlobalEventManager.orig_OnHitEnemy orig,
            GlobalEventManager self, DamageInfo info, GameObject victim) {
            // The original hit logic runs first, and the condenser adds its Frost roll on top of
            // it.
            orig(self, info, victim);
            if(!NetworkServer.active || info.rejected || info.procCoefficient <= 0f ||
                !info.attacker || !victim || !ConcordSeedModule.IsEnabledForCurrentRun())return;
            CharacterBody attacker = info.attacker.GetComponent<CharacterBody>();
            CharacterBody defender = victim.GetComponent<CharacterBody>();
            // Only enemy victims that are alive, have team components, are not frozen and are not
            // FreezeImmune can be chilled.
            if(!attacker || !defender || !defender.healthComponent ||
                !defender.healthComponent.alive || !attacker.teamComponent ||
                !defender.teamComponent ||
                attacker.teamComponent.teamIndex == defender.teamComponent.teamIndex ||
                defender.healthComponent.isInFrozenState ||
                defender.HasBuff(DLC2Content.Buffs.FreezeImmune))return;
            float chance = CryogenicCondenserRules.Chance(
                Count(attacker), info.procCoefficient, true);
            // A successful roll adds a 6-second Frost buff, capped by this call at 6 stacks.
            if(chance > 0f && Util.CheckRoll(chance, attacker.master))
                defender.AddTimedBuff(DLC2Content.Buffs.Frost, 6f, 6);
        }

        static void PatchDamage(ILContext il) {
            ILCursor c = new ILCursor(il);
            // Finds the first read of DamageInfo.damage that is stored straight into a local, and
            // places the cursor after that store. If the pattern is missing, it throws instead of
            // leaving the method unpatched without notice.
            if(!c.TryGotoNext(MoveType.After,
                i => i.MatchLdfld<DamageInfo>("damage"),
                i => i.MatchStloc(out _)))throw new System.InvalidOperationException(
                    "Condenser: missing incoming damage local.");
            c.Prev.MatchStloc(out int local);
            // Passes the damage local, the DamageInfo argument and the HealthComponent instance to
            // IncreaseDamage, then writes the result back into the same local.
            c.Emit(Mono.Cecil.Cil.OpCodes.Ldloc, il.Body.Variables[local]);
            c.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_1);
            c.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0);
            c.EmitDelegate<System.Func<float,DamageInfo,HealthComponent,float>>(
                IncreaseDamage);
            c.Emit(Mono.Cecil.Cil.OpCodes.Stloc, il.Body.Variables[local]);
            // This flag only records that the patch was applied; Audit reads it.
            damageHook = true;
        }

        static float IncreaseDamage(float damage, DamageInfo info, HealthComponent victim) {
            // Leaves damage unchanged off the server, for rejected hits, for victims that are not
            // frozen, and when there is no attacker or the expansion is off.
            if(!NetworkServer.active || info.rejected || !victim.isInFrozenState ||
                !info.attacker || !ConcordSeedModule.IsEnabledForCurrentRun())return damage;
            CharacterBody attacker = info.attacker.GetComponent<CharacterBody>();
            if(!attacker || !victim.body || !attacker.teamComponent || !victim.body.teamComponent ||
                attacker.teamComponent.teamIndex == victim.body.teamComponent.teamIndex)
                return damage;
            // Against a frozen enemy, 100 damage from an attacker with two stacks becomes 100 ×
            // 1.45 = 145.
            return damage*CryogenicCondenserRules.Multiplier(Count(attacker), true, true);
        }

        static void Audit() {
            RuleDef def=RuleCatalog.FindRuleDef("Items."+Item.name);
            // The rule counts as gated only if one of its choices is this item and requires the
            // Resonators expansion.
            bool gated=def != null && def.choices
                .Any(c => c.itemIndex==Item.itemIndex &&
                    c.requiredExpansionDef==ConcordSeedModule.ExpansionDef);
            // valid needs a catalog index, the Tier2 tier, the expansion gate, an applied damage
            // hook and an icon, all at once.
            bool valid=Item.itemIndex != ItemIndex.None && Item.tier==ItemTier.Tier2 &&
                gated && damageHook && Item.pickupIconSprite;
            log.LogInfo($"Cryogenic Condenser audit: tier={Item.tier}, " +
                $"nativeExpansionGate={gated}, damageHook={damageHook}, valid={valid}.");
        }

        static void AuditRun(Run run) {
            // Calls the non-public static GetOptionsFromPickupState through reflection to get the
            // option list a pickup picker would offer for this item.
            PickupPickerController.Option[] options=typeof(PickupPickerController)
                .GetMethod("GetOptionsFromPickupState",
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Static)
                .Invoke(null, new object[]{new UniquePickup {
                    pickupIndex=PickupCatalog.FindPickupIndex(Item.itemIndex)
                }}) as PickupPickerController.Option[];
            int position=System.Array.FindIndex(options,
                o => o.pickup.pickupIndex==PickupCatalog.FindPickupIndex(Item.itemIndex));
            bool expansion=run.IsExpansionEnabled(ConcordSeedModule.ExpansionDef);
            bool locked=position >= 0 && !options[position].available;
            // Passes when the item is the last option and either the expansion is on, or the
            // option is locked and the run does not have the item available.
            bool visible=position==options.Length-1 &&
                (expansion ||
                (locked && !run.IsItemAvailable(Item.itemIndex)));
            log.LogInfo($"Cryogenic Condenser run audit: expansion={expansion}, " +
                $"available={run.IsItemAvailable(Item.itemIndex)}, " +
                $"commandPosition={position+1}/{options.Length}, " +
                $"locked={locked}, valid={visible}.");
        }
    }

    internal static class CryogenicCondenserRules {
        /// <summary>
        /// The stack count only gates the chance; the chance itself is 25% times the proc
        /// coefficient, capped at 100. A proc coefficient of 0.5 gives 12.5.
        /// </summary>
        internal static float Chance(int count, float proc, bool enabled)
            => enabled && count > 0 && proc > 0f ? System.Math.Min(100f, 25f*proc) : 0f;
        /// <summary>
        /// One stack gives 1.3. Each further stack adds 0.15, so three stacks give 1.3 + 0.15 × 2 =
        /// 1.6. Returns 1 when the victim is not frozen or there are no stacks.
        /// </summary>
        internal static float Multiplier(int count, bool frozen, bool enabled)
            => enabled && frozen && count > 0 ? 1.3f + .15f*(count-1) : 1f;
    }
}
