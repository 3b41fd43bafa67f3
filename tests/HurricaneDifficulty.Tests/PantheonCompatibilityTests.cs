/*
 * Checks two Pantheon behaviours. The first is the hook on PhysicsMover.Awake: it lets the
 * original method run for a disabled mover in another scene, but once a Trial Archive run has
 * started it removes an idle mover in the "voidraid" scene instead. The second is the tooltip
 * anchor: a PantheonCarouselRowMarker on a target's parent moves the anchor from the target's
 * pivot to its centre. The helpers build the mover on an inactive object and call the single
 * active hook directly with a delegate that only records whether it ran.
 */
using System;
using System.Linq;
using System.Reflection;
using HurricaneDifficulty.Pantheon;
using KinematicCharacterController;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace HurricaneDifficulty.Tests;

public class PantheonCompatibilityTests
{
    // The runtime detour on PhysicsMover.Awake: the kept hook runs in place of the method.
    private static void AwakeThroughDetour(PhysicsMover mover, Action<PhysicsMover> orig)
    {
        // Awake is a non-public instance method, so the lookup needs the NonPublic flag; the
        // result is compared with each hook's Source below.
        MethodInfo awake = typeof(PhysicsMover).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic);
        // Single throws unless exactly one active hook targets Awake. The arguments follow the
        // hook's (orig, self) order.
        Hook.Active.Single(hook => hook.Source == awake).Delegate.DynamicInvoke(orig, mover);
    }

    /// <summary>
    /// The object is deactivated before the PhysicsMover is added, so Unity does not run Awake on
    /// its own; the only Awake call is the one made through the hook.
    /// </summary>
    private static PhysicsMover DisabledMover(Scene scene)
    {
        var bob = new GameObject("VoidRaidBob");
        SceneManager.MoveGameObjectToScene(bob, scene);
        bob.SetActive(false);
        bob.AddComponent<BobObject>();
        bob.AddComponent<Rigidbody>();
        var mover = bob.AddComponent<PhysicsMover>();
        mover.enabled = false;
        return mover;
    }

    [Fact]
    public void PantheonRemovesTheVoidRaidsIdlePhysicsMoversAndPlacesCarouselTooltipsAtTheRowCentre()
    {
        using var host = new PantheonHost();
        PhysicsMover elsewhere = DisabledMover(SceneManager.CreateScene("moon2"));
        bool origRan = false;
        // No run has started and the scene is "moon2", so the hook hands the call to the original
        // Awake.
        AwakeThroughDetour(elsewhere, _ => origRan = true);
        Assert.True(origRan);

        // Starting a Trial Archive run is what lets the hook act on the void raid scene's movers.
        host.StartRun(PantheonModule.TrialArchivePrefabName);
        PhysicsMover idle = DisabledMover(SceneManager.CreateScene("voidraid"));
        GameObject bob = idle.gameObject;
        origRan = false;
        AwakeThroughDetour(idle, _ => origRan = true);
        // In "voidraid" the original Awake is not called at all.
        Assert.False(origRan);
        // The mover component compares as destroyed, while the GameObject and its BobObject
        // remain, so only the mover is removed.
        Assert.False(idle);
        Assert.True(bob.GetComponent<BobObject>());
        Object.Destroy(elsewhere.gameObject);
        Object.Destroy(bob);

        var canvas = new GameObject("Canvas", typeof(RectTransform)).AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        var row = new GameObject("Row", typeof(RectTransform));
        row.transform.SetParent(canvas.transform, false);
        var target = (RectTransform)new GameObject("Arrow", typeof(RectTransform)).transform;
        target.SetParent(row.transform, false);
        target.pivot = Vector2.zero;
        target.sizeDelta = new Vector2(40f, 20f);
        // With a zero pivot, the position (100, 50) is the target's bottom-left corner.
        target.position = new Vector3(100f, 50f, 0f);
        var tooltip = new GameObject("Tooltip").AddComponent<TooltipController>();
        // Without a row marker the tooltip sits at the pivot: (100, 50).
        Assert.Equal(new Vector2(100f, 50f), tooltip.GetScreenspaceTooltipPositionFromTransform(target));
        row.AddComponent<PantheonCarouselRowMarker>();
        // With the marker on the parent row, the anchor is the centre: (100 + 40/2, 50 + 20/2) =
        // (120, 60).
        Assert.Equal(new Vector2(120f, 60f), tooltip.GetScreenspaceTooltipPositionFromTransform(target));
    }
}
