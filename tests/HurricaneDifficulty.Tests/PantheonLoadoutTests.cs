/*
 * Drives the loadout panel that the HUD carries on the first Gold trial. Once updated, the panel
 * shows an 18-point budget. A left click through the MPButton adds a copy of an item and a right
 * click through OnPointerClick takes one back. Readying up then moves the run to Fighting and
 * grants what is still picked.
 */
using System.Linq;
using HurricaneDifficulty.Pantheon;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace HurricaneDifficulty.Tests;

public class PantheonLoadoutTests
{
    [Fact]
    public void LoadoutPanelSpendsPointsOnLeftClickRefundsOnRightClickAndArmsThePicks()
    {
        using var host = new PantheonHost();
        PantheonModule.ConfigureLaunchSelection(PantheonChallenge.Gold, PantheonGameVariant.Attunement, SoulSuppression.None, true, 0);
        host.StartRun(PantheonModule.TrialArchivePrefabName);
        // The panel belongs to a trial stage, so the player enters the first Gold encounter's
        // scene before the HUD is built.
        host.EnterStage(PantheonModule.GetPantheon(PantheonChallenge.Gold).Encounters[0].Scene);
        var hud = new GameObject("HUD").AddComponent<HUD>();
        var panel = hud.GetComponent<PantheonLoadoutPanel>();
        // Update is sent once before the checks, because IsVisible and the budget are read after
        // it.
        PantheonHost.Send(panel, "Update");
        Assert.True(panel.IsVisible);
        Assert.Equal(18, PantheonLoadoutManager.ClientBudget);

        // The first white item is one of Gold's free white shares; the next costs a point.
        PantheonLoadoutRightClick option = hud.GetComponentsInChildren<PantheonLoadoutRightClick>(true).First();
        TMP_Text label = option.GetComponentInChildren<TMP_Text>(true);
        option.GetComponent<MPButton>().onClick.Invoke();
        option.GetComponent<MPButton>().onClick.Invoke();
        // Two left clicks cost only 1 point: the first copy is free and the second costs 1.
        Assert.Equal(1, PantheonLoadoutManager.GetClientUsedPoints());
        Assert.Contains(" ×2", label.text);
        // A right click arrives as a pointer event rather than through onClick.
        option.OnPointerClick(new PointerEventData { button = PointerEventData.InputButton.Right });
        // The refund takes back the paid copy: 1 point becomes 0, and the label falls from ×2 to
        // ×1 while the free copy stays picked.
        Assert.Equal(0, PantheonLoadoutManager.GetClientUsedPoints());
        Assert.Contains(" ×1", label.text);

        PantheonLoadoutManager.RequestReady(true);
        Assert.Equal(PantheonPhase.Fighting, host.Controller.Phase);
        // Exactly one white item ends with one permanent copy, which is the pick left after the
        // refund, granted when the run enters Fighting.
        Assert.Single(ItemCatalog.allItemDefs, item => item.tier == ItemTier.Tier1 &&
            host.Player.inventory.GetItemCountPermanent(item.itemIndex) == 1);
    }
}
