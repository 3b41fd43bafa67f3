/*
 * Checks the PvP mode's combat behaviour against the game's own types: player-team checks widened
 * to PvP teams, repossess limits, minion team inheritance, same-team damage and control states,
 * damage multipliers, spawn placement and protection, and fog damage across teams. Several tests
 * take one of the plugin's IL manipulators from a generated hook event. They run it either on a
 * hand-built method shaped like the game's or on the game's real body read with Cecil, then call
 * the delegates it emitted directly. Each test owns a PvPWorld in a using block, and many end by
 * destroying the run object to check that the behaviour switches back off.
 */
using System;
using System.Linq;
using EntityStates;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using PvPMode.Config;
using PvPMode.Teams;
using RoR2;
using UnityEngine;
using Xunit;
using FieldAttributes = Mono.Cecil.FieldAttributes;
using MethodAttributes = Mono.Cecil.MethodAttributes;
using Object = UnityEngine.Object;
using TypeAttributes = Mono.Cecil.TypeAttributes;

namespace HurricaneDifficulty.Tests;

public class PvPCombatTests
{
    /// <summary>The plugin's manipulator of that name kept on a generated IL.* event.</summary>
    private static ILContext.Manipulator Manipulator(Type hooks, string hookEvent, string name) =>
        ((Delegate)hooks.GetField(hookEvent, PvPWorld.Any).GetValue(null))?.GetInvocationList()
            .Cast<ILContext.Manipulator>().FirstOrDefault(m => m.Method.Name == name);

    /// <summary>The delegates that EmitDelegate put into a method body, in order.</summary>
    private static Delegate[] Emitted(MethodDefinition method) => method.Body.Instructions
        .Where(i => i.Operand is MethodReference m && m.Name == "Get" && m.DeclaringType.Name == "DelegateCache")
        .Select(i => DelegateCache.Get((int)i.Previous.Operand)).ToArray();

    /// <summary>The stand-in game's own body of a method.</summary>
    private static MethodDefinition GameMethod(Type type, string name) =>
        ModuleDefinition.ReadModule(type.Assembly.Location).GetType(type.FullName.Replace('+', '/')).Methods.First(m => m.Name == name);

    /// <summary>
    /// Each call makes a new module holding public type Game.Shape with one public static
    /// float-returning method of the given name, taking one parameter of the given type. The caller
    /// emits the whole body through the returned ILProcessor, so the body must end in a float
    /// return.
    /// </summary>
    private static MethodDefinition NewMethod(string name, Type parameter, out ILProcessor il)
    {
        var module = ModuleDefinition.CreateModule("Game", ModuleKind.Dll);
        var type = new TypeDefinition("Game", "Shape", TypeAttributes.Public, module.TypeSystem.Object);
        module.Types.Add(type);
        var method = new MethodDefinition(name, MethodAttributes.Public | MethodAttributes.Static, module.TypeSystem.Single);
        method.Parameters.Add(new ParameterDefinition(module.ImportReference(parameter)));
        type.Methods.Add(method);
        il = method.Body.GetILProcessor();
        return method;
    }

    /// <summary>Team mode with two teams: the players alternate between team 0 and team 1.</summary>
    private static (CharacterMaster[] Masters, CharacterBody[] Bodies) Teams(PvPWorld world, params string[] names)
    {
        // Two teams alternate by index, so with three names A and C share a team and B is on the
        // other, which later tests use for same-team cases.
        world.Set(PvPConfig.AssignmentMode, "Team");
        world.Set(PvPConfig.TeamCount, 2);
        var masters = names.Select(name => world.Player(world.User(name))).ToArray();
        // Masters exist before the run starts, and bodies are spawned only after it.
        world.StartRun();
        return (masters, masters.Select(world.Spawn).ToArray());
    }

    [Fact]
    public void VanillaPlayerQueriesCountEveryPvPTeamAsPlayers()
    {
        using var world = new PvPWorld();
        var (masters, bodies) = Teams(world, "A", "B");
        var crowbar = RoR2Content.Items.Crowbar.itemIndex;
        masters[0].inventory.GiveItemPermanent(crowbar, 2);
        masters[1].inventory.GiveItemPermanent(crowbar, 3);
        Time.frameCount++;
        // Each PvP player's team component must appear among the members returned for the Player
        // team.
        Assert.Subset(TeamComponent.GetTeamMembers(TeamIndex.Player).ToHashSet(), bodies.Select(b => b.teamComponent).ToHashSet());
        var mask = new TeamMask();
        mask.AddTeam(TeamIndex.Player);
        Assert.True(mask.HasTeam(TeamIndex.Player) && mask.HasTeam(masters[0].teamIndex) && mask.HasTeam(masters[1].teamIndex));
        // Two crowbars on A plus three on B give 5, so the count for Player sums both PvP teams.
        Assert.Equal(5, Util.GetItemCountForTeam(TeamIndex.Player, crowbar, false));
        // The blast is fired as Player from B's body, and after Fire its teamIndex is B's own PvP
        // team.
        var blast = new BlastAttack { attacker = bodies[1].gameObject, teamIndex = TeamIndex.Player };
        blast.Fire();
        Assert.Equal(masters[1].teamIndex, blast.teamIndex);

        // Destroying the run turns the widening off: A's component drops out of the Player members
        // and the crowbar count falls to 0.
        Object.Destroy(world.Run.gameObject);
        Time.frameCount++;
        Assert.DoesNotContain(bodies[0].teamComponent, TeamComponent.GetTeamMembers(TeamIndex.Player));
        Assert.Equal(0, Util.GetItemCountForTeam(TeamIndex.Player, crowbar, false));
    }

    [Fact]
    public void PlayerTeamChecksInGameCodeAreWidenedOnlyDuringAPvPRun()
    {
        using var world = new PvPWorld();
        // No manipulator is subscribed before a run starts.
        Assert.Null(Manipulator(typeof(IL.RoR2.MapZone), "TryZoneStart", "PatchMapZone"));
        world.StartRun();
        // Two team reads compared with Player, one compared with Monster.
        var method = NewMethod("TryZoneStart", typeof(TeamComponent), out var il);
        // Each pass emits a team read, a compare against the constant and a pop, giving three
        // comparisons in a row for the manipulator to find.
        foreach (int team in new[] { 1, 2, 1 })
        {
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Callvirt, method.Module.ImportReference(typeof(TeamComponent).GetProperty("teamIndex").GetGetMethod()));
            il.Emit(OpCodes.Ldc_I4, team);
            il.Emit(OpCodes.Ceq);
            il.Emit(OpCodes.Pop);
        }
        il.Emit(OpCodes.Ldc_R4, 0f);
        il.Emit(OpCodes.Ret);
        Manipulator(typeof(IL.RoR2.MapZone), "TryZoneStart", "PatchMapZone")(new ILContext(method));
        var normalize = Emitted(method).Cast<Func<TeamIndex, TeamIndex>>().ToArray();
        // Only the two Player comparisons get a normalising delegate; the Monster comparison is
        // left as it was.
        Assert.Equal(2, normalize.Length);
        // A registry team index maps to Player, while Monster passes through unchanged.
        Assert.Equal(TeamIndex.Player, normalize[0](PvPTeamRegistry.GetTeamIndex(3)));
        Assert.Equal(TeamIndex.Monster, normalize[1](TeamIndex.Monster));

        // After the run is gone the hook is removed, and the already emitted delegate returns PvP
        // teams unchanged, so it checks the run each time it is called.
        Object.Destroy(world.Run.gameObject);
        Assert.Null(Manipulator(typeof(IL.RoR2.MapZone), "TryZoneStart", "PatchMapZone"));
        Assert.Equal(PvPTeamRegistry.GetTeamIndex(3), normalize[0](PvPTeamRegistry.GetTeamIndex(3)));
    }

    private static HurtBox HurtBoxOf(CharacterBody body)
    {
        // The hurt box is a child of the body and points at its health component, which gives the
        // checks a way back to the body.
        var hurtBox = new GameObject("HurtBox").AddComponent<HurtBox>();
        hurtBox.transform.SetParent(body.transform, false);
        hurtBox.healthComponent = body.healthComponent;
        return hurtBox;
    }

    [Fact]
    public void DrifterCannotRepossessAPlayerOfAnotherTeam()
    {
        using var world = new PvPWorld();
        var (_, bodies) = Teams(world, "A", "B", "C");
        var bag = bodies[0].gameObject.AddComponent<DrifterBagController>();
        // B is on the other team from A, so the bag refuses B and stays empty.
        bag.AssignPassenger(bodies[1].gameObject);
        Assert.Null(bag.passengerObject);
        // C shares A's team and is accepted as passenger.
        bag.AssignPassenger(bodies[2].gameObject);
        Assert.Same(bodies[2].gameObject, bag.passengerObject);
        var search = new RepossessBullseyeSearch { viewer = bodies[0] };
        Assert.False(search.HurtBoxPassesRequirements(HurtBoxOf(bodies[1])));
        Assert.True(search.HurtBoxPassesRequirements(HurtBoxOf(bodies[2])));
        // The exit state starts with B's hurt box as target, and BagObject clears it because B is
        // a rival.
        var exit = new EntityStates.Drifter.RepossessExit { outer = bodies[0].gameObject.AddComponent<EntityStateMachine>(), chosenTarget = HurtBoxOf(bodies[1]).gameObject };
        exit.BagObject();
        Assert.Null(exit.chosenTarget);

        Object.Destroy(world.Run.gameObject);
        // With the run destroyed, B is accepted again.
        bag.AssignPassenger(bodies[1].gameObject);
        Assert.Same(bodies[1].gameObject, bag.passengerObject);
    }

    [Fact]
    public void MinionsJoinTheirRootOwnersTeam()
    {
        using var world = new PvPWorld();
        var owner = world.Player(world.User("A"));
        world.StartRun();
        // A turret owned by a drone that gets its owner later takes the team when its body starts.
        var drone = world.Keep(new GameObject("Drone")).AddComponent<CharacterMaster>();
        var turret = world.Keep(new GameObject("Turret")).AddComponent<CharacterMaster>();
        turret.gameObject.AddComponent<MinionOwnership>().SetOwner(drone);
        // The drone has no owner yet, so the turret has no team to take and stays None.
        Assert.Equal(TeamIndex.None, turret.teamIndex);
        // Giving the drone its owner passes the owner's team to the drone at once.
        drone.gameObject.AddComponent<MinionOwnership>().SetOwner(owner);
        Assert.Equal(owner.teamIndex, drone.teamIndex);
        turret.bodyPrefab = world.BodyPrefab(false);
        // Spawning the turret's body resolves the chain turret, drone, owner, and both the master
        // and the body's team component take the owner's team.
        var body = world.Spawn(turret);
        Assert.Equal(owner.teamIndex, turret.teamIndex);
        Assert.Equal(owner.teamIndex, body.teamComponent.teamIndex);

        // A monster owner leaves the Neutral pet's team alone.
        var monster = world.Keep(new GameObject("Monster")).AddComponent<CharacterMaster>();
        monster.teamIndex = TeamIndex.Monster;
        var pet = world.Keep(new GameObject("Pet")).AddComponent<CharacterMaster>();
        pet.teamIndex = TeamIndex.Neutral;
        pet.gameObject.AddComponent<MinionOwnership>().SetOwner(monster);
        Assert.Equal(TeamIndex.Neutral, pet.teamIndex);
    }

    [Fact]
    public void SameTeamDamageIsRefusedUnlessFriendlyFireAndPlayersLoseOnlyHitStun()
    {
        using var world = new PvPWorld();
        var (_, bodies) = Teams(world, "A", "B", "C");
        float full = bodies[2].healthComponent.health;
        var hit = new DamageInfo { damage = 10f, attacker = bodies[0].gameObject };
        // A and C share a team, so A's 10 damage to C is refused and C keeps full health.
        bodies[2].healthComponent.TakeDamage(hit);
        Assert.Equal(full, bodies[2].healthComponent.health);
        // B is a rival, so the same hit lands.
        bodies[1].healthComponent.TakeDamage(hit);
        Assert.True(bodies[1].healthComponent.health < full);
        // With friendly fire on, the same-team hit on C now lands.
        world.Set(PvPConfig.FriendlyFire, true);
        bodies[2].healthComponent.TakeDamage(hit);
        Assert.True(bodies[2].healthComponent.health < full);

        var hurt = bodies[1].GetComponent<SetStateOnHurt>();
        // PvP players lose hit stun, but stun and freeze stay possible.
        Assert.False(hurt.canBeHitStunned);
        Assert.True(hurt.canBeStunned && hurt.canBeFrozen);
        // With control switched off a red shock never reaches a PvP player.
        hurt.targetStateMachine = bodies[1].gameObject.AddComponent<EntityStateMachine>();
        var redShock = EntityStateCatalog.GetStateIndex(typeof(ShockStateRed));
        world.Set(PvPConfig.PlayerControlDurationMultiplier, 0f);
        hurt.SetCustomState(redShock, InterruptPriority.Death, default);
        Assert.False(hurt.targetStateMachine.HasPendingState());
        // At multiplier 1 the same red shock is queued on the state machine.
        world.Set(PvPConfig.PlayerControlDurationMultiplier, 1f);
        hurt.SetCustomState(redShock, InterruptPriority.Death, default);
        Assert.True(hurt.targetStateMachine.HasPendingState());
    }

    [Fact]
    public void ControlDurationsOfPvPPlayersAreScaledWhereTheGameCreatesTheState()
    {
        using var world = new PvPWorld();
        var (_, bodies) = Teams(world, "A");
        // The real body of the game's method is patched here, not a hand-built copy.
        var method = GameMethod(typeof(SetStateOnHurt), "SetCustomStateInternal");
        Manipulator(typeof(IL.RoR2.SetStateOnHurt), "SetCustomStateInternal", "PatchCustomControlStateDuration")(new ILContext(method));
        // The single delegate takes the created state and its SetStateOnHurt and returns the state
        // to use.
        var scale = (Func<EntityState, SetStateOnHurt, EntityState>)Emitted(method).Single();
        world.Set(PvPConfig.PlayerControlDurationMultiplier, 0.5f);
        // A 4 s shock on a PvP player at multiplier 0.5 becomes 4 × 0.5 = 2 s.
        Assert.Equal(2f, ((ShockStateRed)scale(new ShockStateRed { shockDuration = 4f }, bodies[0].GetComponent<SetStateOnHurt>())).shockDuration);
        // A body instantiated straight from the prefab belongs to no player, so its shock stays 4
        // s.
        var monster = world.Keep(Object.Instantiate(world.BodyPrefab(false)));
        monster.SetActive(true);
        Assert.Equal(4f, ((ShockStateRed)scale(new ShockStateRed { shockDuration = 4f }, monster.GetComponent<SetStateOnHurt>())).shockDuration);
    }

    [Fact]
    public void PvPDamageIsMultipliedByItsSourceAndTargetJustBeforeOneShotProtection()
    {
        using var world = new PvPWorld();
        // Multipliers are set before the run starts, and each hit below is checked against one of
        // them.
        world.Set(PvPConfig.PlayerToPlayerDamage, 0.5f);
        world.Set(PvPConfig.MinionToPlayerDamage, 0.25f);
        world.Set(PvPConfig.PlayerToMinionDamage, 2f);
        var (masters, bodies) = Teams(world, "A", "B", "C");

        // Shaped like the game's method: the damage closure in local 0, the final damage capped
        // by Mathf.Min under the one-shot-protection gate.
        var method = NewMethod("TakeDamageProcess", typeof(HealthComponent), out var il);
        // The method's own type acts as the closure: it gets a damageInfo field, local 0 has its
        // type, and local 1 is the float final damage.
        var module = method.Module;
        var closure = method.DeclaringType;
        closure.Fields.Add(new FieldDefinition("damageInfo", FieldAttributes.Public, module.ImportReference(typeof(DamageInfo))));
        method.Body.Variables.Add(new VariableDefinition(closure));
        method.Body.Variables.Add(new VariableDefinition(module.TypeSystem.Single));
        // The jump target is created before the branch and appended later, so the
        // one-shot-protection check can skip forward to the end.
        var end = il.Create(OpCodes.Ldloc_1);
        il.Emit(OpCodes.Ldloc_0);
        il.Emit(OpCodes.Ldfld, closure.Fields[0]);
        il.Emit(OpCodes.Pop);
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Callvirt, module.ImportReference(typeof(HealthComponent).GetProperty("body").GetGetMethod()));
        // The getter is built by hand as an instance MethodReference, since only its name and
        // signature matter to the manipulator.
        il.Emit(OpCodes.Callvirt, new MethodReference("get_hasOneShotProtection", module.TypeSystem.Boolean, module.ImportReference(typeof(CharacterBody))) { HasThis = true });
        il.Emit(OpCodes.Brfalse, end);
        il.Emit(OpCodes.Ldloc_1);
        il.Emit(OpCodes.Ldc_R4, 90f);
        il.Emit(OpCodes.Call, module.ImportReference(typeof(Mathf).GetMethod("Min", new[] { typeof(float), typeof(float) })));
        il.Emit(OpCodes.Stloc_1);
        il.Append(end);
        il.Emit(OpCodes.Ret);
        Manipulator(typeof(IL.RoR2.HealthComponent), "TakeDamageProcess", "PatchFinalDamageBeforeOneShotProtection")(new ILContext(method));
        var multiply = (Func<DamageInfo, HealthComponent, float, float>)Emitted(method).Single();
        // The instruction after the delegate's Invoke stores into local 1, so the multiplied
        // damage replaces the final damage before the Mathf.Min cap.
        Assert.Same(method.Body.Variables[1], method.Body.Instructions.First(i => i.Operand is MethodReference m && m.Name == "Invoke").Next.Operand);

        // The drone is owned by A, so it is a minion of A's team.
        var minion = world.Keep(new GameObject("Drone")).AddComponent<CharacterMaster>();
        minion.gameObject.AddComponent<MinionOwnership>().SetOwner(masters[0]);
        minion.bodyPrefab = world.BodyPrefab(false);
        var drone = world.Spawn(minion);
        // Each hit starts from 100 damage, so a result shows its multiplier directly.
        float Hit(CharacterBody attacker, CharacterBody victim) =>
            multiply(new DamageInfo { attacker = attacker.gameObject }, victim.healthComponent, 100f);
        // A to B is player to player: 100 × 0.5 = 50.
        Assert.Equal(50f, Hit(bodies[0], bodies[1]));
        // A's drone to B is minion to player: 100 × 0.25 = 25.
        Assert.Equal(25f, Hit(drone, bodies[1]));
        // B to A's drone is player to minion: 100 × 2 = 200.
        Assert.Equal(200f, Hit(bodies[1], drone));
        // C and A share a team, so no multiplier applies and 100 stays 100.
        Assert.Equal(100f, Hit(bodies[2], bodies[0]));
        Object.Destroy(world.Run.gameObject);
        // Without a run the same A to B hit is no longer scaled.
        Assert.Equal(100f, Hit(bodies[0], bodies[1]));
    }

    /// <summary>
    /// Builds one scene object whose SceneInfo and Stage share a single SceneDef, with an empty
    /// NodeGraph as ground nodes. Callers reach the Stage and SceneInfo through the returned
    /// object.
    /// </summary>
    private static GameObject StageScene(PvPWorld world)
    {
        var scene = world.Keep(new GameObject("Scene"));
        var sceneDef = ScriptableObject.CreateInstance<SceneDef>();
        var info = scene.AddComponent<SceneInfo>();
        info.sceneDef = sceneDef;
        info.groundNodes = ScriptableObject.CreateInstance<RoR2.Navigation.NodeGraph>();
        scene.AddComponent<ClassicStageInfo>();
        scene.AddComponent<Stage>().sceneDef = sceneDef;
        return scene;
    }

    [Fact]
    public void RivalTeamsSpawnApartAndEveryPlayerGetsSpawnProtection()
    {
        using var world = new PvPWorld();
        StageScene(world);
        var a = world.Player(world.User("A"));
        var b = world.Player(world.User("B"));
        world.StartRun();
        var bodyA = world.Spawn(a);
        var bodyB = world.Spawn(b);
        float distance = PvPConfig.MinimumSpawnDistance.Value;
        // A lands at the configured minimum distance along x.
        Assert.Equal(new Vector3(distance, 0f, 0f), bodyA.footPosition);
        // B lands at 1.25 times that distance from the origin, checked to three decimals.
        Assert.Equal(1.25f * distance, bodyB.footPosition.magnitude, 3);
        Assert.True(Vector3.Distance(bodyA.footPosition, bodyB.footPosition) > distance * 0.75f);
        Assert.True(bodyA.HasBuff(RoR2Content.Buffs.Immune) && bodyB.HasBuff(RoR2Content.Buffs.Immune));
    }

    [Fact]
    public void StageSpawnsAndFinalStagesKeepTheirPlacesAndProtectionCanBeOff()
    {
        using var world = new PvPWorld();
        var scene = StageScene(world);
        // A placed spawn point at (5, 0, 5) is where the respawned body is expected.
        var point = world.Keep(new GameObject("SpawnPoint")).AddComponent<SpawnPoint>();
        point.transform.position = new Vector3(5f, 0f, 5f);
        var a = world.Player(world.User("A"));
        var b = world.Player(world.User("B"));
        world.StartRun();
        world.Set(PvPConfig.SpawnInvulnerabilitySeconds, 0f);
        scene.GetComponent<Stage>().RespawnCharacter(a);
        // The respawned body is kept by the world and started by hand, since nothing else runs its
        // Start here.
        var placed = world.Keep(a.GetBody().gameObject).GetComponent<CharacterBody>();
        placed.Start();
        // The body stays on the stage's spawn point rather than being moved apart.
        Assert.Equal(point.transform.position, placed.footPosition);
        // Zero seconds of invulnerability means no Immune buff.
        Assert.False(placed.HasBuff(RoR2Content.Buffs.Immune));

        // On a final stage the body is left at the origin, yet with 3 s configured it still gets
        // Immune.
        scene.GetComponent<SceneInfo>().sceneDef.isFinalStage = true;
        world.Set(PvPConfig.SpawnInvulnerabilitySeconds, 3f);
        var body = world.Spawn(b);
        Assert.Equal(Vector3.zero, body.footPosition);
        Assert.True(body.HasBuff(RoR2Content.Buffs.Immune));
    }

    [Fact]
    public void FogDamageIteratesEveryAddedTeam()
    {
        PluginHost.Load();
        // Exactly one active IL hook targets a method of a type nested in FogBuffController, and
        // that type's MoveNext body is read from disk.
        var hook = MonoMod.RuntimeDetour.ILHook.Active.Single(h => h.Method.DeclaringType.DeclaringType == typeof(FogBuffController));
        var method = GameMethod(hook.Method.DeclaringType, "MoveNext");
        hook.Manipulator(new ILContext(method));
        // Each of the two emitted bounds maps the loaded 6 to TeamsAPI.TeamCount.
        var bounds = Emitted(method).Cast<Func<int, int>>().ToArray();
        Assert.Equal(2, bounds.Length);
        Assert.All(bounds, bound => Assert.Equal(R2API.TeamsAPI.TeamCount, bound(6)));
        // TeamCount exceeds the highest PvP team index, so the widened loops reach every PvP team.
        Assert.True(R2API.TeamsAPI.TeamCount > (int)PvPTeamRegistry.GetTeamIndex(PvPTeamRegistry.Count - 1));

        // A body with one bound left is refused rather than half patched.
        var changed = GameMethod(hook.Method.DeclaringType, "MoveNext");
        // Turning the first 6 into a 7 leaves only one bound for the manipulator to find.
        changed.Body.Instructions.First(i => i.MatchLdcI4(6)).OpCode = OpCodes.Ldc_I4_7;
        // The refusal surfaces as an InvalidOperationException whose message reports the single
        // bound found.
        Assert.Contains("1 bounds", Assert.Throws<InvalidOperationException>(() => hook.Manipulator(new ILContext(changed))).Message);
    }
}
