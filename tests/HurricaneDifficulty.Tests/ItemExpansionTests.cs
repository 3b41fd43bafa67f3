/*
 * Checks that the add-on's content is wired into the game. The expansion must be registered, named
 * after the plugin and required by each of the fifteen listed items, and the expansion catalog
 * must order it after other expansions. A Halcyon Seed held with two beads when a Meridian stage
 * begins must fuse into a Concord Seed for both players. Global catalog and scene state changed by
 * a test is restored in a finally block, so later tests see the game's own values.
 */
using System;
using System.Linq;
using R2API;
using RoR2;
using RoR2.ExpansionManagement;
using UnityEngine;
using Xunit;
using static HurricaneDifficulty.Tests.ItemEffectTests;

namespace HurricaneDifficulty.Tests;

public class ItemExpansionTests
{
    [Fact]
    public void ExpansionIsRegisteredRequiredByEveryAddOnItemAndListedLast()
    {
        PluginHost.Load();
        ExpansionDef expansion = ConcordSeedModule.ExpansionDef;
        Assert.Contains(expansion, ContentAddition.ExpansionDefs);
        Assert.Equal(Plugin.PluginName, Language.GetString(expansion.nameToken));
        // Unity objects convert to bool, so this fails on a missing or destroyed sprite as well as
        // on null.
        Assert.True(expansion.iconSprite);
        ItemDef[] items =
        {
            ConcordSeedModule.ItemDef, CryogenicCondenserModule.Item, StatusCollapseModule.Item, PalladiumModule.Item,
            PalladiumModule.Consumed, BloodGodCrownModule.Item, BloodGodCrownModule.Consumed, OrphanObliteratorModule.Item,
            SongOfTheStarsModule.Item, MillionthPotatoModule.Item, AnnotatedArtOfWarModule.Item, RhythmicRemnantModule.Item,
            UnboundedCovenantModule.Item, UnboundedCovenantModule.NoticedItem, SovereignCerebellumContent.Item,
        };
        Assert.All(items, item =>
        {
            Assert.Contains(item, ContentAddition.ItemDefs);
            Assert.Same(expansion, item.requiredExpansion);
            // Looking the item up by its own index must give back the same instance, which shows
            // the item received a valid catalog index.
            Assert.Same(item, ItemCatalog.GetItemDef(item.itemIndex));
        });
        // Item names must be unique: any duplicate would make the distinct count smaller than the
        // array length.
        Assert.Equal(items.Length, items.Select(item => item.name).Distinct().Count());

        // The game's expansion catalog gets the add-on's expansion last.
        var other = ScriptableObject.CreateInstance<ExpansionDef>();
        ExpansionDef[] before = ExpansionCatalog.expansionDefs;
        try
        {
            // The add-on's expansion is passed first, so the assertion below only holds if the
            // catalog moves it behind the other expansion.
            ExpansionCatalog.SetExpansions(new[] { expansion, other });
            Assert.Equal(new[] { other, expansion }, ExpansionCatalog.expansionDefs);
        }
        finally
        {
            // Restores the game's own expansion list and destroys the temporary definition, so no
            // other test sees either.
            ExpansionCatalog.SetExpansions(before);
            UnityEngine.Object.Destroy(other);
        }
    }

    [Fact]
    public void HalcyonSeedAndBeadsHeldAtMeridianFuseIntoAConcordSeedForEveryParticipant()
    {
        using var world = new World();
        CharacterBody first = world.Body(TeamIndex.Player, 100f, Far);
        CharacterBody second = world.Body(TeamIndex.Player, 100f, Far + Vector3.right);
        // Each body gets a NetworkUser with its own id that is linked to its master, so both count
        // as participants when the stage begins.
        ulong id = 7001;
        foreach (CharacterBody body in new[] { first, second })
        {
            var user = world.Make("User").AddComponent<NetworkUser>();
            user.id = new NetworkUserId(id++, 0);
            user.masterObject = body.master.gameObject;
        }
        // Only the first body holds the seed and beads; the assertions below still expect the
        // second body to receive a Concord Seed.
        first.inventory.GiveItemPermanent(RoR2Content.Items.TitanGoldDuringTP);
        first.inventory.GiveItemPermanent(RoR2Content.Items.LunarTrinket, 2);
        // Away from Meridian the pair is only announced.
        Assert.Equal(1, first.inventory.GetItemCountPermanent(RoR2Content.Items.TitanGoldDuringTP));

        var meridian = ScriptableObject.CreateInstance<SceneDef>();
        meridian.name = "meridian";
        SceneDef previous = SceneCatalog.mostRecentSceneDef;
        // The catalog's most recent scene and the stage passed to BeginStage both name Meridian;
        // the previous value is put back in the finally block.
        SceneCatalog.mostRecentSceneDef = meridian;
        try
        {
            world.BeginStage(meridian);
            // Fusion removes the seed and both beads from the holder's permanent inventory.
            Assert.Equal(0, first.inventory.GetItemCountPermanent(RoR2Content.Items.TitanGoldDuringTP));
            Assert.Equal(0, first.inventory.GetItemCountPermanent(RoR2Content.Items.LunarTrinket));
            Assert.Equal(1, first.inventory.GetItemCountPermanent(ConcordSeedModule.ItemDef));
            Assert.Equal(1, second.inventory.GetItemCountPermanent(ConcordSeedModule.ItemDef));
            Assert.True(world.Run.GetEventFlag("RESONATORS_CONCORD_FUSED"));
            Assert.True(ConcordSeedModule.IsNewSonRoutePrimed);
        }
        finally
        {
            SceneCatalog.mostRecentSceneDef = previous;
            UnityEngine.Object.Destroy(meridian);
        }
    }
}
