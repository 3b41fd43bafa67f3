/*
 * Creates a craft-only item and a hidden encounter buff, registers their text, and supplies a
 * content pack holding the item's crafting recipe. Install must run first: it fills the static
 * Item and EncounterBuff and subscribes Collect. ContentManager then adds a new provider instance
 * through Collect. That instance's LoadStaticContentAsync builds a recipe referencing Item into
 * its own pack, and GenerateContentPackAsync copies the pack to the output. Once the game has
 * loaded, Audit checks the catalogued recipe against sample ingredient pairs and logs reward
 * values read from native Solus Heart entity states.
 */
using BepInEx;
using EntityStates.SolusHeart.Death.SolusHeartFinaleSequence;
using R2API;
using R2API.ContentManagement;
using HurricaneDifficulty.Pantheon;
using RoR2;
using RoR2.ContentManagement;
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    internal sealed class SovereignCerebellumContent : IContentPackProvider
    {
        /// <summary>
        /// The same identifier is stamped onto the content pack by reflection in
        /// LoadStaticContentAsync.
        /// </summary>
        public string identifier => "ResonatorsOfTheSoul.SovereignCerebellum";
        /// <summary>
        /// These are static so the provider instances that ContentManager creates can reach the
        /// objects Install built.
        /// </summary>
        internal static ItemDef Item;
        internal static BuffDef EncounterBuff;

        /// <summary>
        /// Creates the route item and its encounter buff, then joins the recipe provider.
        /// </summary>
        internal static void Install()
        {
            // This is the same item asset that LoadStaticContentAsync loads again as the recipe's
            // fixed ingredient. Here it only supplies the icon.
            ItemDef template = Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC3/Items/MasterBattery/MasterBattery.asset").WaitForCompletion();
            Item = ScriptableObject.CreateInstance<ItemDef>();
            Item.name = "ResonatorsSovereignCerebellum";
            Item.nameToken = "RESONATORS_SOVEREIGN_CEREBELLUM_NAME";
            Item.pickupToken = "RESONATORS_SOVEREIGN_CEREBELLUM_PICKUP";
            Item.descriptionToken = "RESONATORS_SOVEREIGN_CEREBELLUM_DESCRIPTION";
            Item.loreToken = "RESONATORS_SOVEREIGN_CEREBELLUM_LORE";
            // NoTier: it is only crafted, never dropped.
            typeof(ItemDef).GetField("deprecatedTier", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(Item, ItemTier.NoTier);
            Item.pickupIconSprite = NativeAssets.Icon(template);
            Item.canRemove = true;
            // A failed item registration throws before the buff is created or anything else is
            // subscribed.
            if (!ResonatorsItemContent.Register(Item)) throw new InvalidOperationException("Sovereign Cerebellum registration failed.");
            EncounterBuff = ScriptableObject.CreateInstance<BuffDef>();
            EncounterBuff.name = "ResonatorsAbsoluteSuperEgo";
            // The buff is non-stacking and hidden, so it is never shown in the buff bar and
            // carries at most one stack.
            EncounterBuff.canStack = false;
            EncounterBuff.isHidden = true;
            if (!ContentAddition.AddBuffDef(EncounterBuff)) throw new InvalidOperationException("Absolute Super Ego buff registration failed.");
            Add("RESONATORS_SOVEREIGN_CEREBELLUM_NAME", "Sovereign Cerebellum", "至高小脑");
            Add("RESONATORS_SOVEREIGN_CEREBELLUM_PICKUP", "Trade it to a Solus vendor to open the way to the Absolute Super Ego.", "将其交给索卢斯商人，开启通往绝对超我的道路。");
            Add("RESONATORS_SOVEREIGN_CEREBELLUM_DESCRIPTION", "Trade it at a <style=cIsUtility>Solus vendor</style> to open a portal to the <style=cIsUtility>Solus Web</style>, where a harder <style=cIsHealth>Solus Heart</style> waits and drops are doubled.", "在<style=cIsUtility>索卢斯商人</style>处交易，开启通往<style=cIsUtility>索卢斯之网</style>的传送门。那里有更强的<style=cIsHealth>索卢斯之心</style>，掉落翻倍。");
            Add("RESONATORS_SOVEREIGN_CEREBELLUM_LORE", "It still thinks it is in charge.", "它仍以为自己说了算。");
            // Collect must be subscribed before ContentManager gathers providers, or the recipe
            // never reaches the catalog.
            ContentManager.collectContentPackProviders += Collect;
            RoR2Application.onLoad += Audit;
        }

        internal static void Uninstall()
        {
            ContentManager.collectContentPackProviders -= Collect;
            RoR2Application.onLoad -= Audit;
        }

        private static void Add(string token, string en, string zh)
        {
            LanguageAPI.Add(token, en);
            LanguageAPI.Add(token, zh, "zh-CN");
        }

        /// <summary>
        /// Each call hands over a new provider whose pack field starts empty.
        /// </summary>
        private static void Collect(ContentManager.AddContentPackProviderDelegate add) =>
            add(new SovereignCerebellumContent());

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            CraftableDef craftableDef = ScriptableObject.CreateInstance<CraftableDef>();
            craftableDef.name = "ResonatorsSovereignCerebellumRecipe";
            craftableDef.pickup = Item;

            // The single recipe yields one item from two ingredients: one specific item asset, and
            // any Lunar-tier item with no required or forbidden tags.
            craftableDef.recipes = new[]
            {
                new Recipe
                {
                    amountToDrop = 1,
                    ingredients = new RecipeIngredient[]
                    {
                        new RecipeIngredient
                        {
                            type = IngredientTypeIndex.AssetReference,
                            pickup = Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC3/Items/MasterBattery/MasterBattery.asset").WaitForCompletion()
                        },
                        new RecipeIngredient
                        {
                            type = IngredientTypeIndex.Itemtier,
                            itemTier = ItemTier.Lunar,
                            requiredTags = Array.Empty<ItemTag>(),
                            forbiddenTags = Array.Empty<ItemTag>()
                        }
                    }
                }
            };

            // The pack is given the provider's identifier before the recipe is added.
            typeof(ContentPack).GetProperty("identifier").SetValue(pack, identifier);
            pack.craftableDefs.Add(new[] { craftableDef });
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            // GenerateContentPackAsync relies on LoadStaticContentAsync having already filled the
            // pack on this same instance.
            ContentPack.Copy(pack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }

        private static void Audit()
        {
            // Only recipes whose result pickup resolves to this item's index are kept.
            CraftableCatalog.RecipeEntry[] recipes = CraftableCatalog.GetAllRecipes()
                .Where(r => PickupCatalog.GetPickupDef(r.result)?.itemIndex == Item.itemIndex).ToArray();
            PickupIndex master = PickupCatalog.FindPickupIndex(DLC3Content.Items.MasterBattery.itemIndex);
            PickupIndex lunarSun = PickupCatalog.FindPickupIndex(DLC1Content.Items.LunarSun.itemIndex);
            // The check passes only if the item is NoTier and exactly one recipe exists. That
            // recipe must accept the battery with either of two Lunar items. It must reject a
            // white item, a Lunar equipment, two batteries, and two Lunar items without the
            // battery.
            bool singleRecipe = Item.tier == ItemTier.NoTier && recipes.Length == 1 &&
                CraftableCatalog.ValidateRecipe(recipes[0], new[] { master, lunarSun }) &&
                CraftableCatalog.ValidateRecipe(recipes[0], new[] { master, PickupCatalog.FindPickupIndex(RoR2Content.Items.LunarTrinket.itemIndex) }) &&
                !CraftableCatalog.ValidateRecipe(recipes[0], new[] { master, PickupCatalog.FindPickupIndex(RoR2Content.Items.Syringe.itemIndex) }) &&
                !CraftableCatalog.ValidateRecipe(recipes[0], new[] { master, PickupCatalog.FindPickupIndex(RoR2Content.Equipment.AffixLunar.equipmentIndex) }) &&
                !CraftableCatalog.ValidateRecipe(recipes[0], new[] { master, master }) &&
                !CraftableCatalog.ValidateRecipe(recipes[0], new[] { lunarSun, lunarSun });
            PantheonModule.Log.LogInfo($"Sovereign Cerebellum audit: item={Item.itemIndex}, noTier={Item.tier == ItemTier.NoTier}, " +
                $"recipe={singleRecipe}, count={recipes.Length}, buff={EncounterBuff.buffIndex}.");
            // A failed check is only logged. Loading goes on with whatever recipe exists.
            if (!singleRecipe) PantheonModule.Log.LogError("Sovereign Cerebellum recipe registration failed validation.");
            // The states are created only to read their configured drop table and coin reward. The
            // customJoinCoins and killDropsPerParticipant values in the log are fixed text, not
            // read from anything.
            Death solusReward = (Death)EntityStateCatalog.InstantiateState(typeof(Death));
            OfferingAccepted solusCoin = (OfferingAccepted)EntityStateCatalog.InstantiateState(typeof(OfferingAccepted));
            PantheonModule.Log.LogInfo($"Absolute Super Ego native reward audit: redTable={solusReward.dropTable && solusReward.dropTable.tier3Weight > 0f && solusReward.dropTable.tier1Weight == 0f && solusReward.dropTable.tier2Weight == 0f}, " +
                $"joinCoins={solusCoin.GameEnding?.lunarCoinReward}, customJoinCoins=10, killDropsPerParticipant=2.");
        }

        /// <summary>
        /// Each provider instance owns its pack, which is filled during static loading and copied
        /// out during generation.
        /// </summary>
        private readonly ContentPack pack = new ContentPack();
    }
}
