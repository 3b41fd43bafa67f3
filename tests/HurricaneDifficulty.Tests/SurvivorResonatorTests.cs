/*
 * Tests the Resonator survivor and its Resonance meter: registration and skill variants, Resonance
 * gains from primary hits and kills, the secondary's Soulbind strike and Empathic Lock mark, Soul
 * Roam flight and Soul Possession, Soul Domain, and Soul Beam. Ghosts are masters carrying a
 * ResonatorEchoGhostController; their HealthDecay item count is the lifetime the tests check.
 * SurvivorScene, declared at the end, gives each test a running server and the game's event
 * manager. It spawns characters the way the game does and drives them by explicit fixed steps,
 * then destroys everything the test made and restores the clock and server flag. Tests read
 * Resonance only through ResonatorSkillModule's getters, and change it through its add, spend and
 * consume calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace HurricaneDifficulty.Tests;

public class SurvivorResonatorTests
{
    [Fact]
    public void ResonatorIsRegisteredWithItsSkillsAndItsPrimaryHitBuildsResonance()
    {
        // The plugin is loaded before any catalog lookup, since this test reads catalogs before
        // building a scene.
        PluginHost.Load();
        GameObject prefab = BodyCatalog.FindBodyPrefab("ResonatorBody");
        Assert.Same(ResonatorPrototypeModule.BodyPrefab, prefab);
        Assert.Same(prefab, ResonatorPrototypeModule.MasterPrefab.GetComponent<CharacterMaster>().bodyPrefab);
        Assert.Contains(ResonatorPrototypeModule.MasterPrefab, ContentAddition.MasterPrefabs);
        Assert.Contains(ResonatorPrototypeModule.SurvivorDef, SurvivorCatalog.allSurvivorDefs);
        SkillLocator skills = prefab.GetComponent<SkillLocator>();
        GenericSkill passive = prefab.GetComponents<GenericSkill>().Single(s => s.skillFamily.name == "ResonatorBodyPassiveFamily");
        // Variant names are compared with the body prefix stripped and joined by "|": one primary,
        // two variants in each other slot, including the passive.
        Assert.Equal(new[] { "ResonantImpact", "EchoSoulbind|EmpathicLock", "SoulRoam|SoulPossession", "SoulDomain|SoulBeam", "Resonance|Manifestation" },
            new[] { skills.primary, skills.secondary, skills.utility, skills.special, passive }.Select(Variants));
        // Every skill family on the body must also be registered as content.
        Assert.All(prefab.GetComponents<GenericSkill>(), slot => Assert.Contains(slot.skillFamily, ContentAddition.SkillFamilies));

        using var scene = new SurvivorScene();
        CharacterBody resonator = scene.Resonator(Vector3.zero);
        CharacterBody beetle = scene.Beetle(new Vector3(0f, 0f, 10f));
        var punch = (EntityStates.Seeker.SpiritPunch)scene.Use(resonator.skillLocator.primary);
        Assert.Same(ResonatorSkillModule.ProjectilePrefab, punch.projectilePrefab);
        // The primary is the game's spirit punch state pointed at the Resonator's projectile, with
        // both coefficients at 2.
        Assert.Equal(2f, punch.damageCoefficient);
        Assert.Equal(2f, punch.comboDamageCoefficient);

        // A real instance of the projectile is used as the inflictor, because the Resonance gain
        // is keyed on the bolt having caused the damage.
        GameObject bolt = scene.Add(UnityEngine.Object.Instantiate(ResonatorSkillModule.ProjectilePrefab));
        beetle.healthComponent.TakeDamage(new DamageInfo { attacker = resonator.gameObject, inflictor = bolt, damage = 10f });
        Assert.Equal(0.8f, Resonance(resonator), 3);
    }

    [Fact]
    public void EchoSoulbindSpendsAllResonanceOnTheTrackedEnemyAndRaisesItsGhost()
    {
        using var scene = new SurvivorScene();
        CharacterBody resonator = scene.Resonator(Vector3.zero);
        CharacterBody beetle = scene.Beetle(new Vector3(0f, 0f, 10f), health: 1000f);
        resonator.inputBank.aimDirection = Vector3.forward;
        // Fifty Resonance is exactly what Soulbind should spend in full.
        ResonatorSkillModule.AddResonance(resonator, 50f);

        scene.LockOn(resonator, resonator.skillLocator.secondary);

        Assert.Equal(0f, Resonance(resonator));
        // 15% of the Resonator's damage (10) per point spent: 50 points strike for 75.
        Assert.Equal(1000f - 75f, beetle.healthComponent.health, 3);
        CharacterMaster ghost = OnlyGhost();
        var controller = ghost.GetComponent<ResonatorEchoGhostController>();
        Assert.Same(resonator.master, controller.OwnerMaster);
        Assert.True(controller.IsEchoSoulbindGhost);
        // Lifetime Lerp(1, 60, 50/100) = 30.5 rounds to 30 seconds of decay; 2.4x base damage.
        Assert.Equal(30, ghost.inventory.GetItemCountEffective(Decay));
        Assert.Equal(1, ghost.inventory.GetItemCountEffective(RoR2Content.Items.Ghost));
        ghost.GetBody().baseDamage = 10f;
        // Stats are recalculated so the 2.4× damage boost applies to the new base of 10, giving
        // 24.
        ghost.GetBody().RecalculateStats();
        Assert.Equal(24f, ghost.GetBody().damage, 3);
    }

    [Fact]
    public void EmpathicLockMarksTheEnemySoItsDeathRaisesAGhostAndGhostsHitTheMarkDouble()
    {
        using var scene = new SurvivorScene();
        CharacterBody resonator = scene.Resonator(Vector3.zero);
        CharacterBody first = scene.Beetle(new Vector3(0f, 0f, 10f), health: 1000f);
        CharacterBody second = scene.Beetle(new Vector3(0f, 0f, -10f), health: 1000f);
        GenericSkill secondary = resonator.skillLocator.secondary;
        // Variant index 1 of the secondary family is Empathic Lock.
        secondary.SetBaseSkill(secondary.skillFamily.variants[1].skillDef);
        var marks = resonator.GetComponent<ResonatorMarkedTargetController>();

        resonator.inputBank.aimDirection = Vector3.forward;
        scene.LockOn(resonator, secondary);
        Assert.Same(first, marks.MarkedTarget);
        Hit(first, resonator, 5000f);
        // The mark clears once its target dies.
        Assert.Null(marks.MarkedTarget);
        CharacterMaster ghost = OnlyGhost();
        Assert.Same(resonator.master, ghost.GetComponent<ResonatorEchoGhostController>().OwnerMaster);
        // A mark ghost gets the full 60 s lifetime, and the kill pays 3 Resonance.
        Assert.Equal(60, ghost.inventory.GetItemCountEffective(Decay));
        Assert.Equal(3f, Resonance(resonator), 3);

        // Reset restores the skill's stock and cooldown so it can lock again at once.
        secondary.Reset();
        resonator.inputBank.aimDirection = Vector3.back;
        scene.LockOn(resonator, secondary);
        Assert.Same(second, marks.MarkedTarget);
        Hit(second, ghost.GetBody(), 10f);
        // The ghost's 10 damage lands doubled on the marked beetle: 1000 − 20 = 980.
        Assert.Equal(980f, second.healthComponent.health, 3);
        Hit(second, resonator, 10f);
        // The Resonator's own hit is not doubled: 980 − 10 = 970.
        Assert.Equal(970f, second.healthComponent.health, 3);
        // The ghost's hit feeds its owner 0.2 Resonance.
        Assert.Equal(3.2f, Resonance(resonator), 3);
    }

    [Fact]
    public void ResonanceGainsRoundToTenthsStopAtTheCapAndSpendsAreAllOrNothing()
    {
        using var scene = new SurvivorScene();
        CharacterBody resonator = scene.Resonator(Vector3.zero);
        // 0.04 rounds to zero, and a negative gain never pushes the meter below zero.
        foreach (float gain in new[] { 0.04f, -5f }) ResonatorSkillModule.AddResonance(resonator, gain);
        Assert.Equal(0f, Resonance(resonator));
        // 99.5 + 3 stops at the 100 cap.
        foreach (float gain in new[] { 99.5f, 3f }) ResonatorSkillModule.AddResonance(resonator, gain);
        Assert.Equal(100f, Resonance(resonator));
        // Neither spend changes the meter: 0.04 rounds to nothing, and 100.1 is more than is held.
        Assert.False(ResonatorSkillModule.TrySpendResonance(resonator, 0.04f) || ResonatorSkillModule.TrySpendResonance(resonator, 100.1f));
        Assert.Equal(100f, Resonance(resonator));
        Assert.True(ResonatorSkillModule.TrySpendResonance(resonator, 25f));
        // Consume returns what was held, 100 − 25 = 75, and empties the meter.
        Assert.Equal(75f, ResonatorSkillModule.ConsumeAllResonance(resonator));
        Assert.Equal(0f, Resonance(resonator));
    }

    [Fact]
    public void SoulRoamFlightDrainsTwoResonancePerSecondPausesGhostDecayOnItsPathAndEndsWhenEmpty()
    {
        using var scene = new SurvivorScene();
        CharacterBody resonator = scene.Resonator(Vector3.zero);
        CharacterBody onPath = scene.Ghost(resonator, new Vector3(0f, 0f, 5f));
        CharacterBody aside = scene.Ghost(resonator, new Vector3(20f, 0f, 5f));
        // 0.3 Resonance is enough for 7 steps but not 8 at the drain rate below.
        ResonatorSkillModule.AddResonance(resonator, 0.3f);

        scene.Use(resonator.skillLocator.utility);
        VehicleSeat seat = resonator.currentVehicle;
        Assert.True(seat.GetComponent<ResonatorSoulRoamVehicleController>());
        Assert.False(seat.GetComponent<ResonatorPossessionController>());
        // The seat is moved from the origin to z = 10, so its path crosses the ghost at z = 5 but
        // not the one 20 m to the side.
        seat.transform.position = new Vector3(0f, 0f, 10f);
        // 0.04 Resonance accrues per 0.02 s step and is paid a tenth at a time.
        for (int i = 0; i < 7; i++) scene.Step(seat.GetComponent<ResonatorSoulRoamVehicleController>());
        // After 7 steps, 0.28 has accrued, paid as 0.2 in whole tenths, leaving 0.3 − 0.2 = 0.1.
        Assert.Equal(0.1f, Resonance(resonator), 3);
        Assert.Same(seat, resonator.currentVehicle);
        Assert.Equal(0, onPath.inventory.GetItemCountEffective(Decay));
        Assert.Equal(60, aside.inventory.GetItemCountEffective(Decay));
        // The eighth step brings the accrual to 0.32, so the last tenth is paid; the meter empties
        // and the flight ends.
        scene.Step(seat.GetComponent<ResonatorSoulRoamVehicleController>());
        Assert.Equal(0f, Resonance(resonator));
        Assert.Null(resonator.currentVehicle);
    }

    [Fact]
    public void SoulPossessionHandsControlToTheTouchedEnemysEchoAndBackWhenItDies()
    {
        using var scene = new SurvivorScene();
        CharacterBody resonator = scene.Resonator(Vector3.zero);
        // A player controller is added so the test can check which body the player is routed to
        // while possessing.
        var player = resonator.master.gameObject.AddComponent<PlayerCharacterMasterController>();
        CharacterBody beetle = scene.Beetle(new Vector3(0f, 0f, 10f));
        ResonatorSkillModule.AddResonance(resonator, 10f);
        GenericSkill utility = resonator.skillLocator.utility;
        // Variant index 1 of the utility family is Soul Possession.
        utility.SetBaseSkill(utility.skillFamily.variants[1].skillDef);

        scene.Use(utility);
        VehicleSeat seat = resonator.currentVehicle;
        var possession = seat.GetComponent<ResonatorPossessionController>();
        seat.transform.position = beetle.corePosition;
        // One possession step with the seat on the beetle's core touches the beetle and summons
        // its possessed echo.
        scene.Step(possession);
        // The summon is made live (health and Start) before it can be hit later in the test.
        CharacterBody summon = SurvivorScene.Live(CharacterMaster.readOnlyInstancesList.Single(m => m && m.GetComponent<ResonatorPossessedMinion>()).GetBody());
        Assert.Same(summon, possession.ControlledBody);
        Assert.Same(resonator.master, ResonatorSkillModule.GetResonatorGhostOwner(summon.master));
        Assert.True(resonator.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
        // While possession lasts, setting the player's body to the Resonator redirects it to the
        // summon.
        player.SetBody(resonator.gameObject);
        Assert.Same(summon, player.body);
        var camera = scene.Add(new GameObject("Camera")).AddComponent<CameraRigController>();
        camera.nextTarget = resonator.gameObject;
        camera.EarlyUpdate();
        Assert.Same(summon.gameObject, camera.target);
        // The camera follows the summon, but its requested next target stays the Resonator so it
        // can switch back.
        Assert.Same(resonator.gameObject, camera.nextTarget);

        // The summon is moved first so the test can check that the Resonator returns to the spot
        // where its echo died.
        summon.transform.position = new Vector3(3f, 0f, 12f);
        Hit(summon, beetle, 5000f);
        // The step after the summon's death ends possession: the seat is gone, the Resonator is
        // placed there and its invincibility is dropped.
        scene.Step(possession);
        Assert.Null(resonator.currentVehicle);
        Assert.Equal(new Vector3(3f, 0f, 12f), resonator.transform.position);
        Assert.False(resonator.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
        player.SetBody(resonator.gameObject);
        Assert.Same(resonator, player.body);
        camera.EarlyUpdate();
        Assert.Same(resonator.gameObject, camera.target);
    }

    [Fact]
    public void SoulDomainRaisesAGhostFromEachEnemyDyingWithinTwentyMetresForTenResonance()
    {
        using var scene = new SurvivorScene();
        CharacterBody resonator = scene.Resonator(Vector3.zero);
        CharacterBody poor = scene.Beetle(new Vector3(0f, 0f, 10f));
        CharacterBody near = scene.Beetle(new Vector3(0f, 0f, -15f));
        CharacterBody far = scene.Beetle(new Vector3(0f, 0f, 25f));
        // Starting Resonance is 4, below one ghost's cost of 10.
        ResonatorSkillModule.AddResonance(resonator, 4f);
        Assert.IsType<ResonatorSoulDomainState>(scene.Use(resonator.skillLocator.special));

        // Each kill pays the Resonator 3; a domain ghost costs 10.
        Hit(poor, resonator, 5000f);
        // The kill within 20 m pays 3 (4 + 3 = 7), which is still short of 10, so no ghost rises.
        Assert.Equal(7f, Resonance(resonator), 3);
        Hit(near, resonator, 5000f);
        // The pay comes before the cost here: 7 + 3 = 10 raises a ghost at the beetle's spot for
        // 10, leaving 0.
        Assert.Equal(0f, Resonance(resonator), 3);
        Hit(far, resonator, 5000f);
        // The beetle 25 m away is outside the domain and only pays 3, so exactly one ghost exists.
        Assert.Equal(3f, Resonance(resonator), 3);
        CharacterMaster ghost = OnlyGhost();
        Assert.Equal(new Vector3(0f, 0f, -15f), ghost.GetBody().transform.position);
        // Domain ghosts get a 30 s lifetime.
        Assert.Equal(30, ghost.inventory.GetItemCountEffective(Decay));
    }

    [Fact]
    public void SoulBeamStopsAtTheOwnedGhostInItsAimAndEndsThatGhostsDecay()
    {
        using var scene = new SurvivorScene();
        CharacterBody resonator = scene.Resonator(Vector3.zero);
        CharacterBody behind = scene.Ghost(resonator, new Vector3(0f, 0f, 20f));
        // The ghost in aim sits 0.5 m off the aim line, in front of the ghost behind it; the third
        // ghost is 5 m to the side.
        CharacterBody inAim = scene.Ghost(resonator, new Vector3(0f, 0.5f, 10f));
        CharacterBody aside = scene.Ghost(resonator, new Vector3(5f, 0f, 10f));
        resonator.inputBank.aimDirection = Vector3.forward;
        GenericSkill special = resonator.skillLocator.special;
        // Variant index 1 of the special family is Soul Beam.
        special.SetBaseSkill(special.skillFamily.variants[1].skillDef);

        Assert.IsType<ResonatorSoulBeamState>(scene.Use(special));
        // The beam runs for eight steps so it has time to find and affect its target.
        for (int i = 0; i < 8; i++) scene.Step(special.stateMachine);
        Assert.Equal(0, inAim.inventory.GetItemCountEffective(Decay));
        // The beam stops at the nearer ghost, so the ghost behind it keeps its full decay.
        Assert.Equal(60, behind.inventory.GetItemCountEffective(Decay));
        Assert.Equal(60, aside.inventory.GetItemCountEffective(Decay));
    }

    // ---- local helpers ----

    private static readonly ItemDef Decay = RoR2Content.Items.HealthDecay;

    /// <summary>
    /// Strips the body prefix from each variant's skill name and joins the names with "|" for
    /// one-line comparison.
    /// </summary>
    private static string Variants(GenericSkill slot) =>
        string.Join("|", slot.skillFamily.variants.Select(v => v.skillDef.name.Replace("ResonatorBody", "")));

    private static float Resonance(CharacterBody body) => ResonatorSkillModule.GetResonance(body);

    /// <summary>
    /// Fails unless exactly one live ghost master exists.
    /// </summary>
    private static CharacterMaster OnlyGhost() => CharacterMaster.readOnlyInstancesList.Single(m => m && m.GetComponent<ResonatorEchoGhostController>());

    /// <summary>
    /// Applies a raw hit carrying only an attacker and an amount, with no inflictor or proc.
    /// </summary>
    private static void Hit(CharacterBody victim, CharacterBody attacker, float damage) =>
        victim.healthComponent.TakeDamage(new DamageInfo { attacker = attacker.gameObject, damage = damage });
}

// One test's world: the server running and the game's GlobalEventManager present; on dispose
// every master, body and object made while it ran is destroyed and the clock and server restored.
internal sealed class SurvivorScene : IDisposable
{
    /// <summary>
    /// Masters that existed before the scene are snapshotted so Dispose destroys only the ones this
    /// test made.
    /// </summary>
    private readonly HashSet<CharacterMaster> masters = new(CharacterMaster.readOnlyInstancesList);
    private readonly List<UnityEngine.Object> made = new();
    /// <summary>
    /// The clock and the server flag are saved here and restored on Dispose, because Step moves the
    /// clock and the constructor forces the server on.
    /// </summary>
    private readonly float fixedTime = Time.fixedTime;
    private readonly bool server = NetworkServer.active;

    internal SurvivorScene()
    {
        PluginHost.Load();
        NetworkServer.active = true;
        // An event manager is created only when none exists, and it is tracked so Dispose removes
        // it.
        if (!GlobalEventManager.instance) Add(new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>().gameObject);
    }

    // The run that the game has going while characters play (not started: no run-start events).
    internal Run Run() => Add(new GameObject("SurvivorRun").AddComponent<Run>());

    /// <summary>
    /// Records an object for destruction on Dispose and returns it, so creation and tracking fit in
    /// one expression.
    /// </summary>
    internal T Add<T>(T made) where T : UnityEngine.Object
    {
        this.made.Add(made);
        return made;
    }

    // A character as the game spawns one: its master summoned for a team, then the engine starts
    // the body's components.
    internal CharacterBody Spawn(GameObject masterPrefab, TeamIndex team, Vector3 position, float health = 100f)
    {
        // The summon spawns both master and body; health and a base damage of 10 are then set, and
        // the damage figures in the tests are built on that 10.
        CharacterMaster master = new MasterSummon { masterPrefab = masterPrefab, position = position, teamIndexOverride = team }.Perform();
        CharacterBody body = master.GetBody();
        body.baseMaxHealth = health;
        body.baseDamage = 10f;
        return Start(body);
    }

    internal CharacterBody Resonator(Vector3 position) => Spawn(ResonatorPrototypeModule.MasterPrefab, TeamIndex.Player, position);

    internal CharacterBody Beetle(Vector3 position, float health = 100f) =>
        Spawn(EchoSurvivorModule.Load<GameObject>("RoR2/Base/Beetle/BeetleMaster.prefab"), TeamIndex.Monster, position, health);

    // A live ghost of a beetle, raised for the Resonator as a marked target's death raises one.
    internal CharacterBody Ghost(CharacterBody owner, Vector3 position)
    {
        CharacterBody beetle = Beetle(position);
        ResonatorSkillModule.TryCreateMarkedTargetGhost(owner, beetle);
        // The newest ghost master is the one just raised; the beetle itself is destroyed so only
        // its ghost remains.
        CharacterBody ghost = CharacterMaster.readOnlyInstancesList.Last(m => m && m.GetComponent<ResonatorEchoGhostController>()).GetBody();
        UnityEngine.Object.Destroy(beetle.master.gameObject);
        UnityEngine.Object.Destroy(beetle.gameObject);
        return Live(ghost);
    }

    // The engine starts a spawned body's components before its next step.
    internal static CharacterBody Start(CharacterBody body)
    {
        // Start is sent by reflection to each component, as the engine would before the body's
        // first step.
        foreach (Component component in body.GetComponents<Component>()) Send(component, "Start");
        return body;
    }

    // A beetle as the game spawns it has health.
    internal static CharacterBody Live(CharacterBody body)
    {
        // Health is set before Start so the body begins with a full 100.
        body.baseMaxHealth = 100f;
        return Start(body);
    }

    // Presses the slot's skill and runs its machine one step: the activation state it entered.
    internal EntityStates.EntityState Use(GenericSkill slot)
    {
        // The skill must be ready; otherwise the test fails here instead of stepping a machine
        // that never changed state.
        Assert.True(slot.ExecuteIfReady());
        Step(slot.stateMachine);
        return slot.stateMachine.state;
    }

    // Holds a lock skill's key once its tracker (searching every 0.05 s) has picked the enemy in
    // the aim, then releases it: the lock hands over to its fire state, which returns to main.
    internal void LockOn(CharacterBody body, GenericSkill slot)
    {
        var tracker = body.GetComponent<ResonatorTargetTracker>();
        // Three steps at 0.02 s (0.06 s) pass the tracker's 0.05 s search interval, so it has
        // picked a target.
        Step(tracker, tracker, tracker);
        // The key is always the secondary key, which matches the lock skills the tests pass in.
        body.inputBank.skill2.down = true;
        Use(slot);
        body.inputBank.skill2.down = false;
        // At most ten steps are allowed for the fire state to finish and return to main.
        for (int i = 0; i < 10 && !slot.stateMachine.IsInMainState(); i++) Step(slot.stateMachine);
        Assert.True(slot.stateMachine.IsInMainState());
    }

    // One fixed step of the engine for these state machines and components.
    internal void Step(params Component[] components)
    {
        // The clock advances once per call, not per component, so a component listed twice is
        // updated twice within the same tick.
        Time.fixedTime += Time.fixedDeltaTime;
        foreach (Component component in components)
            if (component is EntityStateMachine machine) machine.ManagedFixedUpdate(Time.fixedDeltaTime);
            else Send(component, "FixedUpdate");
    }

    // What the engine does: calls the component's message method by name.
    internal static void Send(Component component, string message)
    {
        // The type chain is searched from the most derived type upward, so only the nearest
        // declared parameterless method runs, and a base version it hides is skipped.
        for (Type type = component.GetType(); type != null; type = type.BaseType)
        {
            MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                null, Type.EmptyTypes, null);
            if (method == null) continue;
            try { method.Invoke(component, null); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            return;
        }
    }

    public void Dispose()
    {
        // The list is copied before destroying, so the live instance list is not iterated while it
        // changes.
        foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList.ToArray())
        {
            if (masters.Contains(master)) continue;
            // Each new master's body is destroyed along with it; pre-existing masters are left
            // alone.
            if (master && master.GetBodyObject()) UnityEngine.Object.Destroy(master.GetBodyObject());
            if (master) UnityEngine.Object.Destroy(master.gameObject);
        }
        foreach (UnityEngine.Object o in made)
            if (o) UnityEngine.Object.Destroy(o);
        Time.fixedTime = fixedTime;
        NetworkServer.active = server;
    }
}
