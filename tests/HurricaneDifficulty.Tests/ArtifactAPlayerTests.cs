/*
 * Holds the ArtifactARun harness used by the artifact tests, and the tests for the artifacts that
 * act on players: Cannot, Nadir, New Moon, Destiny, Revival and Solitude. The harness turns the
 * server flag on, builds a run through PluginHost and enables artifacts. It tracks each object a
 * test gives it for destruction, and builds masters, stages, items and Cecil method bodies. For IL
 * hooks, a test builds a small method with Body and runs the plugin's manipulator on it with
 * Patch. It gets back the delegates the manipulator emitted and calls them directly with the
 * artifact on and off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

namespace HurricaneDifficulty.Tests;

// A stand-in server run with some artifacts enabled, and the objects a test puts in it; Dispose
// destroys them, newest first, and puts back the server flag.
internal sealed class ArtifactARun : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so this holds the caller's server flag
    /// from before the constructor sets it; Dispose restores it.
    /// </summary>
    private readonly bool wasServer = NetworkServer.active;
    private readonly List<Object> created = new();
    /// <summary>
    /// Set only by Teams. While it is null, Dispose leaves TeamManager.instance as it is.
    /// </summary>
    private TeamManager previousTeams;
    internal readonly Run Run;
    internal readonly RunArtifactManager Artifacts;

    // The artifacts exist once the plugin has loaded: a test calls PluginHost.Load() before it names them.
    internal ArtifactARun(params ArtifactDef[] enabled)
    {
        // The server flag is set first, so the server artifact calls below and in the tests run as
        // on a server.
        NetworkServer.active = true;
        // The run root is the first tracked object, so Dispose destroys it last.
        GameObject root = Add(PluginHost.ClassicRun());
        Artifacts = root.GetComponent<RunArtifactManager>();
        Run = root.GetComponent<Run>();
        foreach (ArtifactDef artifact in enabled) Artifacts.SetArtifactEnabledServer(artifact, true);
    }

    internal T Add<T>(T created) where T : Object
    {
        // Tracked objects are destroyed in reverse of the order they are added here.
        this.created.Add(created);
        return created;
    }

    internal TeamManager Teams()
    {
        previousTeams = TeamManager.instance;
        // Replaces the static TeamManager.instance, so team experience and levels in the test go
        // through this new manager.
        return TeamManager.instance = Add(new GameObject("ArtifactATeams")).AddComponent<TeamManager>();
    }

    // A spawned player master (or a monster one) with a living body of 100 health.
    internal CharacterMaster Master(string name, bool player = true)
    {
        GameObject masterObject = Add(new GameObject(name)), bodyObject = Add(new GameObject(name + "Body"));
        // NetworkIdentity lets NetworkServer.Spawn below give the master a netId, which the
        // Solitude network test compares.
        masterObject.AddComponent<NetworkIdentity>();
        masterObject.AddComponent<Inventory>();
        CharacterMaster master = masterObject.AddComponent<CharacterMaster>();
        master.teamIndex = player ? TeamIndex.Player : TeamIndex.Monster;
        // A player master gets a PlayerCharacterMasterController with its own NetworkUser; a
        // monster master gets neither.
        if (player) masterObject.AddComponent<PlayerCharacterMasterController>().networkUser = Add(new GameObject(name + "User")).AddComponent<NetworkUser>();
        NetworkServer.Spawn(masterObject);
        // The body stays inactive while its components are added and its health, master and
        // inventory are set; Awake runs only once it is activated below.
        bodyObject.SetActive(false);
        CharacterBody body = bodyObject.AddComponent<CharacterBody>();
        foreach (Type type in new[] { typeof(TeamComponent), typeof(HealthComponent), typeof(Interactor) }) bodyObject.AddComponent(type);
        (body.baseMaxHealth, body.master, body.inventory) = (100f, master, master.inventory);
        bodyObject.SetActive(true);
        // The body's team is copied from the master, so player and monster bodies sit on different
        // teams.
        body.teamComponent.teamIndex = master.teamIndex;
        // Links the body to its master; the tests reach the body through GetBody.
        master.OnBodyStart(body);
        body.Start();
        // Set after Start: the debug module's start hook would fit a player body with a camera.
        body.isPlayerControlled = player;
        // Health is set to the maximum computed in Start from baseMaxHealth 100, so the body is
        // alive.
        body.healthComponent.health = body.maxHealth;
        return master;
    }

    // A new stage: its Start raises the game's stage-begin events.
    internal Stage BeginStage()
    {
        Stage stage = Add(new GameObject("ArtifactAStage")).AddComponent<Stage>();
        stage.sceneDef = Add(ScriptableObject.CreateInstance<SceneDef>());
        Call(stage, "Start");
        return stage;
    }

    // Runs a game message method (Start, FixedUpdate...) as the engine would, to its end.
    internal static void Call(object target, string method)
    {
        // Finds the instance method by name, public or not, and invokes it with no arguments.
        object result = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Invoke(target, null);
        // A coroutine returns an IEnumerator; draining it runs every step at once, without waiting
        // for whatever each yield asks for.
        if (result is System.Collections.IEnumerator steps)
            while (steps.MoveNext()) { }
    }

    // An item of the given tier that only these tests use, added to the catalog once.
    internal static ItemDef Item(string name, ItemTier tier)
    {
        // Reuses an item already registered under this name, so repeated tests register it only
        // once.
        ItemDef item = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(name));
        if (item) return item;
        item = ScriptableObject.CreateInstance<ItemDef>();
        (item.name, item.tier) = (name, tier);
        ItemCatalog.Register(item);
        return item;
    }

    public void Dispose()
    {
        // Destroying in reverse removes later objects, such as bodies and pickups, before the run
        // root created first.
        for (int i = created.Count - 1; i >= 0; i--) Object.Destroy(created[i]);
        if (previousTeams) TeamManager.instance = previousTeams;
        NetworkServer.active = wasServer;
    }

    // Runs the manipulator that the plugin subscribed to an IL.* event on a body the test builds,
    // and hands back the delegates it emitted, in order.
    internal static Delegate[] Patch(Type hooks, string hook, string manipulator, MethodDefinition body)
    {
        // The hook's private static field holds the delegate of everything subscribed to that IL
        // event.
        var subscribed = (Delegate)hooks.GetField(hook, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        // Picks the single subscriber whose method has the given name and runs it on a new
        // ILContext over the test body. Single throws if no subscriber or more than one matches.
        subscribed.GetInvocationList().Cast<ILContext.Manipulator>().Single(m => m.Method.Name == manipulator)(new ILContext(body));
        return Emitted(body);
    }

    /// <summary>
    /// Every call to DelegateCache.Get in the body fetches an emitted delegate; the instruction
    /// before it loads the int key. Scanning in IL order returns the delegates in the order they
    /// run.
    /// </summary>
    internal static Delegate[] Emitted(MethodDefinition body) => body.Body.Instructions
        .Where(i => i.OpCode == OpCodes.Call && i.Operand is MethodReference m && m.Name == nameof(DelegateCache.Get))
        .Select(i => DelegateCache.Get((int)i.Previous.Operand)).ToArray();

    // A static method in a new module holding the IL a hook anchors on: opcodes, each followed by
    // its operand if it has one (a game method or field, a number, or a parameter's position).
    internal static MethodDefinition Body(string name, Type[] parameters, params object[] code)
    {
        // Each body gets its own new module and type, so bodies built by different tests do not
        // share a type.
        var module = ModuleDefinition.CreateModule("ArtifactA" + name, ModuleKind.Dll);
        var type = new TypeDefinition("Game", "Patched", Mono.Cecil.TypeAttributes.Public, module.TypeSystem.Object);
        module.Types.Add(type);
        var method = new MethodDefinition(name, Mono.Cecil.MethodAttributes.Public | Mono.Cecil.MethodAttributes.Static, module.TypeSystem.Void);
        // Parameters are added in order; an int operand later refers to one by this index.
        foreach (Type parameter in parameters) method.Parameters.Add(new ParameterDefinition(module.ImportReference(parameter)));
        type.Methods.Add(method);
        ILProcessor il = method.Body.GetILProcessor();
        for (int i = 0; i < code.Length; i++)
        {
            var op = (OpCode)code[i];
            // An element is an operand when it follows an opcode and is not itself an opcode, and
            // the index then skips past it. For example, Ldarg_S, 4 becomes ldarg.s of parameter
            // 4, while a trailing Ret gets no operand.
            object operand = i + 1 < code.Length && code[i + 1] is not OpCode ? code[++i] : null;
            // The operand's runtime type picks the Create overload. An int always means a
            // parameter index, so an integer constant must be passed as an sbyte, as in Ldc_I4_S,
            // (sbyte)10.
            il.Append(operand switch
            {
                null => il.Create(op),
                MethodBase m => il.Create(op, module.ImportReference(m)),
                FieldInfo f => il.Create(op, module.ImportReference(f)),
                float f => il.Create(op, f),
                sbyte b => il.Create(op, b),
                int p => il.Create(op, method.Parameters[p]),
                _ => throw new ArgumentException(operand.ToString()),
            });
        }
        return method;
    }

    /// <summary>
    /// Sets a private static field by reflection; the tests use it to set or clear the plugin's
    /// patch flags.
    /// </summary>
    internal static void SetStatic(Type type, string field, object value) =>
        type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
}

public class ArtifactAPlayerTests
{
    [Fact]
    public void CannotStopsTheGoldToExperienceConversionSoGoldIsKept()
    {
        PluginHost.Load();
        using var run = new ArtifactARun(ArtifactRegistry.Cannot);
        // FixedUpdate is called directly; with Cannot on, the converter is expected to be
        // destroyed.
        var converter = run.Add(new GameObject("Converter")).AddComponent<ConvertPlayerMoneyToExperience>();
        converter.FixedUpdate();
        // A destroyed Unity object compares false.
        Assert.False(converter);

        // Without the add-on's Artifacts module, or without the artifact, the conversion stays.
        var module = (BepInEx.Configuration.ConfigEntry<bool>)Config.ResonatorModules.Entries[1];
        var switchedOff = run.Add(new GameObject("Converter")).AddComponent<ConvertPlayerMoneyToExperience>();
        bool wasOn = module.Value;
        module.Value = false;
        // The switch is restored in finally, so a failing update does not leave the module off for
        // later tests.
        try { switchedOff.FixedUpdate(); }
        finally { module.Value = wasOn; }
        run.Artifacts.SetArtifactEnabledServer(ArtifactRegistry.Cannot, false);
        var disabled = run.Add(new GameObject("Converter")).AddComponent<ConvertPlayerMoneyToExperience>();
        disabled.FixedUpdate();
        // Both converters are checked after both updates: the one with the module off and the one
        // with the artifact off survive.
        Assert.True(switchedOff);
        Assert.True(disabled);
    }

    [Fact]
    public void NadirZeroesTheProcCoefficientOfItemOrbsAndProjectiles()
    {
        PluginHost.Load();
        using var run = new ArtifactARun(ArtifactRegistry.Nadir);
        var orbs = run.Add(new GameObject("Orbs")).AddComponent<OrbManager>();
        var tesla = new LightningOrb { lightningType = LightningOrb.LightningType.Tesla };
        var captain = new LightningOrb { lightningType = LightningOrb.LightningType.CaptainDefenseMatrix };
        var glaive = new LightningOrb { lightningType = LightningOrb.LightningType.HuntressGlaive };
        orbs.AddOrb(tesla);
        orbs.AddOrb(captain);
        orbs.AddOrb(glaive);
        // Only the Tesla orb drops to 0; the Captain defense matrix and Huntress glaive orbs keep
        // 1.
        Assert.Equal(new[] { 0f, 1f, 1f }, new[] { tesla.procCoefficient, captain.procCoefficient, glaive.procCoefficient });

        ProjectileController dagger = Projectile(run, "DaggerProjectile(Clone)", DamageColorIndex.Default);
        ProjectileController itemMissile = Projectile(run, "MissileProjectile", DamageColorIndex.Item);
        ProjectileController skillMissile = Projectile(run, "MissileProjectile", DamageColorIndex.Default);
        // The dagger projectile is zeroed. The two missile projectiles share a name and differ
        // only in damage colour: Item gives 0, Default keeps 1.
        Assert.Equal(new[] { 0f, 0f, 1f }, new[] { dagger.procCoefficient, itemMissile.procCoefficient, skillMissile.procCoefficient });

        run.Artifacts.SetArtifactEnabledServer(ArtifactRegistry.Nadir, false);
        // Turning Nadir off affects what comes after: a new Tesla orb and a new dagger projectile
        // keep 1.
        var later = new LightningOrb { lightningType = LightningOrb.LightningType.Tesla };
        orbs.AddOrb(later);
        Assert.Equal(1f, later.procCoefficient);
        Assert.Equal(1f, Projectile(run, "DaggerProjectile", DamageColorIndex.Default).procCoefficient);
    }

    private static ProjectileController Projectile(ArtifactARun run, string name, DamageColorIndex colour)
    {
        GameObject projectile = run.Add(new GameObject(name));
        projectile.AddComponent<ProjectileDamage>().damageColorIndex = colour;
        ProjectileController controller = projectile.AddComponent<ProjectileController>();
        // The coefficient is read only after Start has run.
        ArtifactARun.Call(controller, "Start");
        return controller;
    }

    [Fact]
    public void NadirPatchZeroesAttacksBuiltInItemCodeButNotDamageInfo()
    {
        PluginHost.Load();
        // The body creates a BlastAttack and stores 1 into its procCoefficient, then does the same
        // for a DamageInfo.
        MethodDefinition method = ArtifactARun.Body("FireItem", Type.EmptyTypes,
            OpCodes.Newobj, typeof(BlastAttack).GetConstructor(Type.EmptyTypes), OpCodes.Ldc_R4, 1f,
            OpCodes.Stfld, typeof(BlastAttack).GetField(nameof(BlastAttack.procCoefficient)),
            OpCodes.Newobj, typeof(DamageInfo).GetConstructor(Type.EmptyTypes), OpCodes.Ldc_R4, 1f,
            OpCodes.Stfld, typeof(DamageInfo).GetField(nameof(DamageInfo.procCoefficient)), OpCodes.Ret);
        Delegate[] emitted = ArtifactARun.Patch(typeof(IL.RoR2.GlobalEventManager), "OnHitEnemy", "ZeroGeneratedAttackCoefficients", method);
        // One rewrite after the new blast attack, one before its coefficient store; none for DamageInfo.
        Assert.Equal(2, emitted.Length);
        // The first delegate takes and returns object, so the manipulator follows its call with a
        // castclass that gives the stack a BlastAttack again; the next assertion finds it right
        // after the first callvirt.
        var fresh = (Func<object, object>)emitted[0];
        var store = (Func<float, float>)emitted[1];
        Assert.Equal(OpCodes.Castclass, method.Body.Instructions.First(i => i.OpCode == OpCodes.Callvirt).Next.OpCode);

        using (var run = new ArtifactARun(ArtifactRegistry.Nadir))
        {
            var attack = new BlastAttack { procCoefficient = 1f };
            // With Nadir on, the first delegate hands back the same attack with its coefficient
            // zeroed, and the store rewrite turns any stored value, 0.7 here, into 0.
            Assert.Same(attack, fresh(attack));
            Assert.Equal(0f, attack.procCoefficient);
            Assert.Equal(0f, store(0.7f));
        }
        // A run with no artifacts enabled leaves stored values unchanged.
        using (new ArtifactARun())
            Assert.Equal(0.7f, store(0.7f));
    }

    [Fact]
    public void NewMoonStopsPlayersPickingUpLunarsExceptBeadsOfFealty()
    {
        PluginHost.Load();
        using var run = new ArtifactARun(ArtifactRegistry.NewMoon);
        CharacterBody player = run.Master("NewMoonPlayer").GetBody();
        CharacterBody monster = run.Master("NewMoonMonster", player: false).GetBody();
        UniquePickup dagger = new(PickupCatalog.FindPickupIndex(RoR2Content.Items.LunarDagger.itemIndex));
        UniquePickup beads = new(PickupCatalog.FindPickupIndex(RoR2Content.Items.LunarTrinket.itemIndex));
        UniquePickup syringe = new(PickupCatalog.FindPickupIndex(RoR2Content.Items.Syringe.itemIndex));
        // Only players are barred, and only from lunar items other than Beads of Fealty; a monster
        // body may still take the lunar dagger.
        Assert.False(GenericPickupController.BodyHasPickupPermission(player, dagger));
        Assert.True(GenericPickupController.BodyHasPickupPermission(player, beads));
        Assert.True(GenericPickupController.BodyHasPickupPermission(player, syringe));
        Assert.True(GenericPickupController.BodyHasPickupPermission(monster, dagger));

        GenericPickupController pickup = GenericPickupController.CreatePickup(new GenericPickupController.CreatePickupInfo { pickup = dagger });
        run.Add(pickup.gameObject);
        // The refused grant leaves the player's inventory empty and the pickup in the world.
        pickup.AttemptGrant(player);
        Assert.Equal(0, player.inventory.GetItemCountPermanent(RoR2Content.Items.LunarDagger.itemIndex));
        Assert.True(pickup);

        run.Artifacts.SetArtifactEnabledServer(ArtifactRegistry.NewMoon, false);
        Assert.True(GenericPickupController.BodyHasPickupPermission(player, dagger));
        // With New Moon off, the same pickup is granted on the next attempt.
        pickup.AttemptGrant(player);
        Assert.Equal(1, player.inventory.GetItemCountPermanent(RoR2Content.Items.LunarDagger.itemIndex));
    }

    [Fact]
    public void DestinyHoldsThePlayerTeamAtLevelOne()
    {
        PluginHost.Load();
        using var run = new ArtifactARun(ArtifactRegistry.Destiny);
        TeamManager teams = run.Teams();
        CharacterBody player = run.Master("DestinyPlayer").GetBody();
        // Both teams get 1000 experience. The monster team reaches the earned level while the
        // player team stays at 1.
        teams.GiveTeamExperience(TeamIndex.Player, 1000);
        teams.GiveTeamExperience(TeamIndex.Monster, 1000);
        uint earned = TeamManager.FindLevelForExperience(1000);
        Assert.True(earned > 1);
        Assert.Equal(1u, teams.GetTeamLevel(TeamIndex.Player));
        Assert.Equal(earned, teams.GetTeamLevel(TeamIndex.Monster));
        // The body's level is refreshed only when OnTeamLevelChanged is called, so the test calls
        // it after each change.
        player.OnTeamLevelChanged();
        Assert.Equal(1f, player.level);

        run.Artifacts.SetArtifactEnabledServer(ArtifactRegistry.Destiny, false);
        // Turning Destiny off shows the full level from the same stored experience, so the
        // experience was kept and only the level was held.
        Assert.Equal(earned, teams.GetTeamLevel(TeamIndex.Player));
        player.OnTeamLevelChanged();
        Assert.Equal(earned, player.level);
    }

    [Fact]
    public void RevivalRevivesEachPlayerOncePerStage()
    {
        PluginHost.Load();
        // The body holds the call to CharacterMaster's private TryReviveOnBodyDeath that the
        // manipulator wraps; its bool result is popped.
        MethodDefinition method = ArtifactARun.Body("OnBodyDeath", new[] { typeof(CharacterMaster), typeof(CharacterBody) },
            OpCodes.Ldarg_0, OpCodes.Ldarg_1, OpCodes.Call, typeof(CharacterMaster).GetMethod("TryReviveOnBodyDeath", BindingFlags.Instance | BindingFlags.NonPublic),
            OpCodes.Pop, OpCodes.Ret);
        try
        {
            // The single emitted delegate takes the game's revive result with the master and body,
            // and returns the result the game will use.
            var revive = (Func<bool, CharacterMaster, CharacterBody, bool>)ArtifactARun.Patch(
                typeof(IL.RoR2.CharacterMaster), "OnBodyDeath", "CharacterMaster_OnBodyDeath_IL", method).Single();
            using var run = new ArtifactARun(ArtifactRegistry.Revival);
            CharacterMaster player = run.Master("RevivalPlayer"), monster = run.Master("RevivalMonster", player: false);
            // In a stage, a player's first death is revived and the second is not; a monster is
            // never revived.
            Assert.True(revive(false, player, player.GetBody()));
            Assert.False(revive(false, player, player.GetBody()));
            Assert.False(revive(false, monster, monster.GetBody()));
            // A revival the game already started keeps its result and spends nothing.
            Assert.True(revive(true, player, player.GetBody()));

            // A new stage gives the player their revival back.
            run.BeginStage();
            Assert.True(revive(false, player, player.GetBody()));
            // With Revival off, even a fresh stage gives no revival.
            run.Artifacts.SetArtifactEnabledServer(ArtifactRegistry.Revival, false);
            run.BeginStage();
            Assert.False(revive(false, player, player.GetBody()));
        }
        finally
        {
            // The flag is cleared whatever the test did, so later tests start without it.
            ArtifactARun.SetStatic(typeof(PlayerArtifactHooks), "revivalPatchSucceeded", false);
        }
    }

    [Fact]
    public void SolitudeKeepsGoldAndExperiencePersonalAndLevelsEachPlayerAlone()
    {
        PluginHost.Load();
        using var run = new ArtifactARun(ArtifactRegistry.Solitude);
        TeamManager teams = run.Teams();
        var experience = run.Add(new GameObject("ArtifactAExperience")).AddComponent<ExperienceManager>();
        CharacterMaster a = run.Master("SolitudeA"), b = run.Master("SolitudeB");
        CharacterMaster victim = run.Master("SolitudeVictim", player: false);
        var rewards = victim.GetBody().gameObject.AddComponent<DeathRewards>();
        rewards.goldReward = 50;
        // The kill names player a's body as the attacker, so the gold reward of 50 is credited
        // through a.
        var kill = new DamageReport(new DamageInfo { attacker = a.GetBody().gameObject }, victim.GetBody().healthComponent, 100f, 100f);

        experience.AwardExperience(Vector3.zero, a.GetBody(), 1000);
        rewards.OnKilledServer(kill);
        // RecalculateStats brings each body's level up to date with its experience.
        a.GetBody().RecalculateStats();
        b.GetBody().RecalculateStats();
        // With Solitude, team experience stays 0 and a alone reaches the level for 1000, while b
        // stays at 1. Only a gets the 50 gold, and the 1000 is recorded in a's beadExperience.
        Assert.Equal(0ul, teams.GetTeamExperience(TeamIndex.Player));
        Assert.Equal(TeamManager.FindLevelForExperience(1000), a.GetBody().level);
        Assert.Equal(1f, b.GetBody().level);
        Assert.Equal((50u, 0u), (a.money, b.money));
        Assert.Equal(1000ul, a.beadExperience);

        // With Solitude off, the same award goes to the team, so b also levels, and the gold is
        // shared: a goes from 50 to 100 and b gets 50.
        run.Artifacts.SetArtifactEnabledServer(ArtifactRegistry.Solitude, false);
        experience.AwardExperience(Vector3.zero, a.GetBody(), 1000);
        rewards.OnKilledServer(kill);
        b.GetBody().RecalculateStats();
        Assert.Equal(1000ul, teams.GetTeamExperience(TeamIndex.Player));
        Assert.Equal(TeamManager.FindLevelForExperience(1000), b.GetBody().level);
        Assert.Equal((100u, 50u), (a.money, b.money));
    }

    [Fact]
    public void SolitudeSendsPersonalExperienceToClientsAsMessage19745()
    {
        PluginHost.Load();
        const short message = 19745;
        using var run = new ArtifactARun(ArtifactRegistry.Solitude);
        run.Teams();
        CharacterMaster a = run.Master("SolitudeNetA"), b = run.Master("SolitudeNetB");
        var connection = new NetworkConnection { connectionId = 45 };
        var manager = run.Add(new GameObject("ArtifactANetwork")).AddComponent<RoR2.Networking.NetworkManagerSystem>();
        Type progress = typeof(SolitudeArtifactModule).GetNestedType("ProgressMessage", BindingFlags.NonPublic);
        // ProgressMessage's fields are private, so they are read and written by reflection.
        FieldInfo Field(string name) => progress.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        MessageBase sent = null;
        NetworkServer.connections.Add(connection);
        try
        {
            // The handler for this message id reads the payload into the plugin's ProgressMessage
            // type and keeps it in sent.
            NetworkClient.handlers[message] = m => sent = (MessageBase)typeof(NetworkMessage).GetMethod(nameof(NetworkMessage.ReadMessage))
                .MakeGenericMethod(progress).Invoke(m, null);
            // Giving a 700 experience sends one message carrying a's netId and 700.
            a.GiveExperience(700);
            Assert.Equal((a.netId, 700ul), ((NetworkInstanceId)Field("Master").GetValue(sent), (ulong)Field("Value").GetValue(sent)));

            // On a client, the host's message sets the master's personal experience and level.
            manager.OnStartClient(new NetworkClient { connection = new NetworkConnection { connectionId = 45 } });
            NetworkServer.active = false;
            // The captured message is reused, pointed at b with 5000 experience, and sent over the
            // connection.
            Field("Master").SetValue(sent, b.netId);
            Field("Value").SetValue(sent, 5000ul);
            connection.Send(message, sent);
            b.GetBody().RecalculateStats();
            // On arrival b's personal experience becomes 5000, so its body reaches the matching
            // level.
            Assert.Equal(TeamManager.FindLevelForExperience(5000), b.GetBody().level);
        }
        finally
        {
            // The server flag is restored before the client side stops, and the handler and
            // connection are removed from the static tables.
            NetworkServer.active = true;
            manager.OnStopClient();
            NetworkClient.handlers.Remove(message);
            NetworkServer.connections.Remove(connection);
        }
    }

    [Fact]
    public void SolitudeConvertsEachPlayersGoldUndividedAndPricesForOnePlayer()
    {
        PluginHost.Load();
        // Shaped like the game's conversion: gold over the player count, then the team award for a
        // player without a body.
        MethodDefinition method = ArtifactARun.Body("FixedUpdate", new[] { typeof(List<CharacterMaster>), typeof(float), typeof(TeamManager), typeof(CharacterMaster), typeof(ulong) },
            OpCodes.Ldarg_1, OpCodes.Ldarg_0, OpCodes.Callvirt, typeof(List<CharacterMaster>).GetProperty("Count").GetMethod,
            OpCodes.Conv_R4, OpCodes.Div, OpCodes.Pop, OpCodes.Ldarg_2, OpCodes.Ldarg_3,
            OpCodes.Callvirt, typeof(CharacterMaster).GetProperty(nameof(CharacterMaster.teamIndex)).GetMethod, OpCodes.Ldarg_S, 4,
            OpCodes.Callvirt, typeof(TeamManager).GetMethod(nameof(TeamManager.GiveTeamExperience)), OpCodes.Ret);
        // The manipulator emits two delegates: first the replacement for the player count, then
        // the replacement for the team award.
        Delegate[] emitted = ArtifactARun.Patch(typeof(IL.RoR2.ConvertPlayerMoneyToExperience), "FixedUpdate", "Conversion", method);
        var codes = method.Body.Instructions.ToList();
        int count = codes.FindIndex(i => i.Operand is MethodReference m && m.Name == "get_Count");
        // The player count is replaced right where it is read, before it becomes the divisor.
        int replaced = codes.FindIndex(i => i.Operand is MethodReference m && m.Name == nameof(DelegateCache.Get));
        // If the order is wrong, the message lists the body's opcodes.
        Assert.True(count < replaced && replaced < codes.FindIndex(i => i.OpCode == OpCodes.Conv_R4),
            string.Join(" ", codes.Select(i => i.OpCode.Name)));
        var players = (Func<int, int>)emitted[0];
        var award = (Action<TeamManager, CharacterMaster, ulong>)emitted[1];
        // The plugin's hook on the price method, found by the declaring type of its delegate.
        // Price calls it with the game's method as the one it wraps and no buyer body.
        MonoMod.RuntimeDetour.Hook price = MonoMod.RuntimeDetour.Hook.Active.Single(h => h.Delegate?.Method.DeclaringType == typeof(SolitudeArtifactModule));
        Func<CostTypeIndex, int, CharacterBody, int> vanilla = TeamManager.AdjustCostForLongstandingSolitude;
        int Price(CostTypeIndex type, int cost) => (int)price.Delegate.DynamicInvoke(vanilla, type, cost, null);

        using var run = new ArtifactARun(ArtifactRegistry.Solitude);
        TeamManager teams = run.Teams();
        CharacterMaster player = run.Master("SolitudeConvert");
        // Difficulty 3 and two participating players are the settings for the price checks below.
        run.Run.difficultyCoefficient = 3f;
        run.Run.participatingPlayerCount = 2;
        // With Solitude, a count of 4 becomes 1, so each player's gold converts undivided.
        Assert.Equal(1, players(4));
        // The award goes to the master alone: team experience stays 0 and the player's body
        // reaches the level for 1000.
        award(teams, player, 1000);
        player.GetBody().RecalculateStats();
        Assert.Equal((0ul, TeamManager.FindLevelForExperience(1000)), (teams.GetTeamExperience(TeamIndex.Player), (uint)player.GetBody().level));
        // Money costs are adjusted (100 becomes 88 under these settings); a cost of type None
        // stays 100.
        Assert.Equal(88, Price(CostTypeIndex.Money, 100));
        Assert.Equal(100, Price(CostTypeIndex.None, 100));

        run.Artifacts.SetArtifactEnabledServer(ArtifactRegistry.Solitude, false);
        // With Solitude off, the count of 4 passes through, the award goes to the team, and a
        // money cost of 100 stays 100.
        Assert.Equal(4, players(4));
        award(teams, player, 1000);
        Assert.Equal(1000ul, teams.GetTeamExperience(TeamIndex.Player));
        Assert.Equal(100, Price(CostTypeIndex.Money, 100));
    }
}
