/*
 * Tests exercise the add-on's items on a hand-built server-side run. World makes bodies with
 * masters and inventories, sends hits through GlobalEventManager.OnHitEnemy and starts stages
 * through Stage's private Start. Damage changes are tested by running a module's TakeDamageProcess
 * manipulator on a small Cecil method built in the shape it searches for, then taking the delegate
 * it emitted from DelegateCache and calling it with chosen numbers. Timers are advanced by calling
 * FixedUpdate through reflection while Time.fixedDeltaTime holds the wanted step. Each test
 * disposes its World, which destroys what it made and puts back the run, the event manager and the
 * server flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Xunit;

namespace HurricaneDifficulty.Tests;

public class ItemEffectTests
{
    // Far from where other tests put their bodies, so team scans see only this test's.
    internal static readonly Vector3 Far = new Vector3(9000f, 0f, -9000f);

    // The server side of a run with the add-on's expansion on; Dispose destroys what it made and
    // puts back the run, the server flag and the event manager.
    internal sealed class World : IDisposable
    {
        private readonly bool server = NetworkServer.active;
        private readonly Run previousRun = Run.instance;
        private readonly GlobalEventManager previousEvents = GlobalEventManager.instance;
        /// <summary>
        /// Every object made through Make, destroyed in reverse order on Dispose.
        /// </summary>
        private readonly List<GameObject> objects = new List<GameObject>();
        internal readonly Run Run;

        internal World()
        {
            PluginHost.Load();
            NetworkServer.active = true;
            Run = Make("Run").AddComponent<Run>();
            // Adds ConcordSeedModule.ExpansionDef to the run's enabled expansions.
            Run.expansionsEnabled.Add(ConcordSeedModule.ExpansionDef);
        }

        /// <summary>
        /// Every object goes through Make so that Dispose can find and destroy it.
        /// </summary>
        internal GameObject Make(string name)
        {
            var made = new GameObject(name);
            objects.Add(made);
            return made;
        }

        // A body with its master and inventory, at full health. Each object gets its components
        // while inactive and wakes up whole, as a spawned prefab does.
        internal CharacterBody Body(TeamIndex team, float maxHealth, Vector3 at)
        {
            GameObject masterObject = Make("Master");
            // Components are added while inactive so that their Awake and OnEnable run only once
            // everything is in place.
            masterObject.SetActive(false);
            masterObject.AddComponent<NetworkIdentity>();
            var inventory = masterObject.AddComponent<Inventory>();
            var master = masterObject.AddComponent<CharacterMaster>();
            master.teamIndex = team;
            masterObject.SetActive(true);
            NetworkServer.Spawn(masterObject);
            GameObject bodyObject = Make("Body");
            bodyObject.SetActive(false);
            bodyObject.transform.position = at;
            bodyObject.AddComponent<HealthComponent>();
            bodyObject.AddComponent<TeamComponent>().teamIndex = team;
            var body = bodyObject.AddComponent<CharacterBody>();
            body.baseMaxHealth = maxHealth;
            body.baseDamage = 10f;
            body.baseMoveSpeed = 7f;
            // Master and inventory are linked before activation, so the body's components see them
            // when they wake.
            body.master = master;
            body.inventory = inventory;
            bodyObject.SetActive(true);
            master.OnBodyStart(body);
            // RecalculateStats derives maxHealth from baseMaxHealth, and health is set to it so
            // the body starts full, for example at 1000 for the victims below.
            body.RecalculateStats();
            body.healthComponent.health = body.maxHealth;
            return body;
        }

        /// <summary>
        /// Each call adds a new GlobalEventManager object; it is destroyed with the others, and
        /// Dispose restores the instance from before.
        /// </summary>
        internal void OnHitEnemy(DamageInfo info, CharacterBody victim) =>
            Make("Events").AddComponent<GlobalEventManager>().OnHitEnemy(info, victim.gameObject);

        // The engine starting a stage of the given scene (by default an unnamed one).
        internal void BeginStage(SceneDef scene = null)
        {
            // A SceneDef is made only when none is given; the finally destroys it even if Start
            // throws.
            SceneDef made = scene ? null : ScriptableObject.CreateInstance<SceneDef>();
            var stage = Make("Stage").AddComponent<Stage>();
            stage.sceneDef = scene ? scene : made;
            // Start is private and returns an IEnumerator, so it is called by reflection and run
            // through StartCoroutine.
            try { stage.StartCoroutine((IEnumerator)typeof(Stage).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(stage, null)); }
            finally { if (made) UnityEngine.Object.Destroy(made); }
        }

        public void Dispose()
        {
            // Destroys from the last made to the first and skips objects that were already
            // destroyed.
            for (int i = objects.Count - 1; i >= 0; i--)
                if (objects[i]) UnityEngine.Object.Destroy(objects[i]);
            Run.instance = previousRun;
            GlobalEventManager.instance = previousEvents;
            NetworkServer.active = server;
        }
    }

    // One physics step of the given length on each component.
    internal static void Tick(float seconds, params Component[] components)
    {
        // The old step is restored in finally, so a FixedUpdate that throws still leaves the
        // global step unchanged.
        float step = Time.fixedDeltaTime;
        Time.fixedDeltaTime = seconds;
        try
        {
            // FixedUpdate is found whether it is public or not.
            foreach (Component component in components)
                component.GetType().GetMethod("FixedUpdate", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(component, null);
        }
        finally { Time.fixedDeltaTime = step; }
    }

    // The TakeDamageProcess manipulator that `owner` subscribed (kept, not run, by the stand-in).
    internal static ILContext.Manipulator Manipulator(Type owner) =>
        ((ILContext.Manipulator)typeof(IL.RoR2.HealthComponent)
            .GetField("TakeDamageProcess", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null))
        .GetInvocationList().Cast<ILContext.Manipulator>().Single(m => m.Method.DeclaringType == owner);

    // Runs the TakeDamageProcess manipulator that `owner` keeps on a body shaped like the game's
    // (damage local, SureProc read, final damage copy, shield-regen commit, two health writes;
    // argument 0 the HealthComponent, 1 the DamageInfo) and hands back the first delegate it emitted.
    internal static Delegate Splice(Type owner, out MethodDefinition method)
    {
        var module = ModuleDefinition.CreateModule("Game", ModuleKind.Dll);
        var type = new TypeDefinition("Game", "Damage", Mono.Cecil.TypeAttributes.Public, module.TypeSystem.Object);
        module.Types.Add(type);
        method = new MethodDefinition("TakeDamageProcess", Mono.Cecil.MethodAttributes.Public | Mono.Cecil.MethodAttributes.Static, module.TypeSystem.Void);
        method.Parameters.Add(new ParameterDefinition(module.ImportReference(typeof(HealthComponent))));
        method.Parameters.Add(new ParameterDefinition(module.ImportReference(typeof(DamageInfo))));
        // Local 0 holds the damage, and local 1 holds the final copy that the health write reads.
        method.Body.Variables.Add(new VariableDefinition(module.TypeSystem.Single));
        method.Body.Variables.Add(new VariableDefinition(module.TypeSystem.Single));
        type.Methods.Add(method);
        MethodReference setHealth = module.ImportReference(typeof(HealthComponent).GetProperty("Networkhealth").SetMethod);
        ILProcessor il = method.Body.GetILProcessor();
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Ldfld, module.ImportReference(typeof(DamageInfo).GetField("damage")));
        il.Emit(OpCodes.Stloc_0);
        // SureProc is loaded and then popped, so it does nothing at run time; it is only there as
        // the read the manipulators search for.
        il.Emit(OpCodes.Ldsfld, module.ImportReference(typeof(DLC3Content.Buffs).GetField("SureProc")));
        il.Emit(OpCodes.Pop);
        il.Emit(OpCodes.Ldloc_0);
        il.Emit(OpCodes.Stloc_1);
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldc_I4_1);
        // The write to isShieldRegenForced plays the part of the shield-regen commit.
        il.Emit(OpCodes.Stfld, new FieldReference("isShieldRegenForced", module.TypeSystem.Boolean, module.ImportReference(typeof(HealthComponent))));
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldloc_1);
        // The first health write uses the final copy; the second, with 0, is the other health
        // write in the shape.
        il.Emit(OpCodes.Call, setHealth);
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldc_R4, 0f);
        il.Emit(OpCodes.Call, setHealth);
        il.Emit(OpCodes.Ret);
        // Runs only the manipulator that owner subscribed, on this method.
        new ILContext(method).Invoke(Manipulator(owner));
        // The instruction before the first DelegateCache.Get call loads the int key, and that same
        // key fetches the delegate the manipulator emitted.
        Instruction fetch = method.Body.Instructions.First(i => i.MatchCall(typeof(DelegateCache), "Get"));
        return DelegateCache.Get((int)fetch.Previous.Operand);
    }

    // The instruction that stores what the emitted delegate returned.
    private static Instruction AfterDelegate(MethodDefinition method) =>
        method.Body.Instructions.First(i => i.MatchCallvirt(out MethodReference m) && m.Name == "Invoke").Next;

    [Fact]
    public void CryogenicCondenserFrostsOnHitAndHitsFrozenTargetsHarder()
    {
        using var world = new World();
        CharacterBody attacker = world.Body(TeamIndex.Player, 100f, Far);
        CharacterBody victim = world.Body(TeamIndex.Monster, 1000f, Far + Vector3.right * 3f);
        attacker.inventory.GiveItemPermanent(CryogenicCondenserModule.Item);
        // Proc coefficient 4 makes the 25% chance certain.
        world.OnHitEnemy(new DamageInfo { attacker = attacker.gameObject, damage = 10f, procCoefficient = 4f }, victim);
        Assert.Equal(1, victim.GetBuffCount(DLC2Content.Buffs.Frost));

        // The delegate takes the current damage, the hit and the victim and returns the new
        // damage, which is stored back into local 0.
        var boost = (Func<float, DamageInfo, HealthComponent, float>)Splice(typeof(CryogenicCondenserModule), out MethodDefinition method);
        Assert.True(AfterDelegate(method).MatchStloc(0));
        var hit = new DamageInfo { attacker = attacker.gameObject, damage = 100f };
        // The victim is not frozen, so 100 stays 100.
        Assert.Equal(100f, boost(100f, hit, victim.healthComponent));
        victim.healthComponent.isInFrozenState = true;
        // The victim is frozen, so 100 becomes 130, a 30% increase.
        Assert.Equal(130f, boost(100f, hit, victim.healthComponent), 3);
    }

    [Fact]
    public void StatusCollapseHeavyHitDetonatesAndConsumesTheTargetsDebuffs()
    {
        using var world = new World();
        CharacterBody attacker = world.Body(TeamIndex.Player, 100f, Far);
        CharacterBody victim = world.Body(TeamIndex.Monster, 1000f, Far + Vector3.right * 3f);
        attacker.inventory.GiveItemPermanent(StatusCollapseModule.Item);
        victim.AddTimedBuff(RoR2Content.Buffs.Cripple, 5f);
        world.OnHitEnemy(new DamageInfo { attacker = attacker.gameObject, damage = attacker.damage * 4f, procCoefficient = 1f }, victim);
        // The heavy hit consumes the Cripple debuff.
        Assert.Equal(0, victim.GetBuffCount(RoR2Content.Buffs.Cripple));
        // One consumed stack: 250% of the attacker's base damage.
        Assert.Equal(1000f - attacker.damage * 2.5f, victim.healthComponent.health, 3);
    }

    [Fact]
    public void PalladiumGuardsItemsFromConsumptionDepletesAndRechargesNextStage()
    {
        using var world = new World();
        CharacterBody holder = world.Body(TeamIndex.Player, 100f, Far);
        Inventory inventory = holder.inventory;
        inventory.GiveItemPermanent(PalladiumModule.Item);
        inventory.GiveItemPermanent(RoR2Content.Items.TreasureCache, 7);
        // With one Palladium the holder has five guard stacks.
        Assert.Equal(5, holder.GetBuffCount(PalladiumModule.GuardBuff));

        var spend = new Inventory.ItemTransformation
        {
            originalItemIndex = RoR2Content.Items.TreasureCache.itemIndex,
            newItemIndex = ItemIndex.None,
            maxToTransform = 6,
            transformationType = ItemTransformationTypeIndex.Default,
        };
        // Spending 6 keys succeeds, while the guards keep five of them.
        Assert.True(spend.TryTransform(inventory, out _));
        // Five keys guarded, the sixth taken; with no guard left the item turns depleted.
        Assert.Equal(6, inventory.GetItemCountPermanent(RoR2Content.Items.TreasureCache));
        Assert.Equal(0, inventory.GetItemCountPermanent(PalladiumModule.Item));
        Assert.Equal(1, inventory.GetItemCountPermanent(PalladiumModule.Consumed));
        Assert.Equal(0, holder.GetBuffCount(PalladiumModule.GuardBuff));

        // The next stage swaps the depleted item back and restores five guards.
        world.BeginStage();
        Assert.Equal(1, inventory.GetItemCountPermanent(PalladiumModule.Item));
        Assert.Equal(0, inventory.GetItemCountPermanent(PalladiumModule.Consumed));
        Assert.Equal(5, holder.GetBuffCount(PalladiumModule.GuardBuff));
    }

    [Fact]
    public void BloodGodCrownDefiesDeathWithBloodSacrificeAndSpeedThenRechargesNextStage()
    {
        using var world = new World();
        CharacterBody holder = world.Body(TeamIndex.Player, 100f, Far);
        holder.inventory.GiveItemPermanent(BloodGodCrownModule.Item);
        // Speeds are read before the crown triggers, for the doubling check below.
        float attackSpeed = holder.attackSpeed, moveSpeed = holder.moveSpeed;

        holder.healthComponent.Suicide();
        Assert.True(holder.HasBuff(BloodGodCrownModule.Sacrifice));
        // The master keeps its body instead of losing it to death.
        Assert.False(holder.master.lostBodyToDeath);
        Assert.Equal(1, holder.inventory.GetItemCountPermanent(BloodGodCrownModule.Consumed));
        holder.RecalculateStats();
        // With Sacrifice on, attack and move speed are twice what they were before.
        Assert.Equal(attackSpeed * 2f, holder.attackSpeed, 3);
        Assert.Equal(moveSpeed * 2f, holder.moveSpeed, 3);

        // Healed above zero before the stage ends, the bearer lives and the crown comes back.
        holder.healthComponent.health = 50f;
        world.BeginStage();
        Assert.False(holder.HasBuff(BloodGodCrownModule.Sacrifice));
        Assert.Equal(50f, holder.healthComponent.health);
        Assert.Equal(1, holder.inventory.GetItemCountPermanent(BloodGodCrownModule.Item));
        Assert.Equal(0, holder.inventory.GetItemCountPermanent(BloodGodCrownModule.Consumed));
    }

    [Fact]
    public void OrphanObliteratorHitsOnlyIsolatedEnemiesHarder()
    {
        using var world = new World();
        CharacterBody attacker = world.Body(TeamIndex.Player, 100f, Far);
        // The victim is 40 m from the attacker, with no ally near it.
        CharacterBody victim = world.Body(TeamIndex.Monster, 1000f, Far + Vector3.right * 40f);
        attacker.inventory.GiveItemPermanent(OrphanObliteratorModule.Item, 2);
        var strike = (Func<float, DamageInfo, HealthComponent, float>)Splice(typeof(OrphanObliteratorModule), out MethodDefinition method);
        Assert.True(AfterDelegate(method).MatchStloc(0));
        var hit = new DamageInfo { attacker = attacker.gameObject, damage = 100f };
        // With two stacks on an isolated target, 100 becomes 140.
        Assert.Equal(140f, strike(100f, hit, victim.healthComponent), 3);
        // A second monster 10 m from the victim means it is no longer isolated, so the damage
        // stays at 100.
        world.Body(TeamIndex.Monster, 1000f, Far + Vector3.right * 50f);
        Assert.Equal(100f, strike(100f, hit, victim.healthComponent));
    }

    [Fact]
    public void SongOfTheStarsEvensOutAlliesHealthFractionsOnItsTimer()
    {
        using var world = new World();
        CharacterBody holder = world.Body(TeamIndex.Player, 100f, Far);
        CharacterBody minion = world.Body(TeamIndex.Player, 200f, Far + Vector3.right);
        // The minion's master is owned by the holder's master, which makes it an ally the song
        // evens out.
        minion.master.gameObject.AddComponent<MinionOwnership>().SetOwner(holder.master);
        holder.healthComponent.health = 20f;
        minion.healthComponent.health = 180f;
        holder.inventory.GiveItemPermanent(SongOfTheStarsModule.Item);
        var song = holder.GetComponent<SongOfTheStarsBehavior>();
        // After the first 7.5 s nothing has changed yet.
        Tick(7.5f, song);
        Assert.Equal(20f, holder.healthComponent.health);
        // The second 7.5 s reaches the timer, and both health values are set to the shared
        // fraction.
        Tick(7.5f, song);
        // 200 of 300 health: two thirds each.
        Assert.Equal(200f / 3f, holder.healthComponent.health, 3);
        Assert.Equal(400f / 3f, minion.healthComponent.health, 3);
    }

    [Fact]
    public void MillionthPotatoGrowsOneBuffStackPerMinuteHeld()
    {
        using var world = new World();
        CharacterBody holder = world.Body(TeamIndex.Player, 100f, Far);
        holder.inventory.GiveItemPermanent(MillionthPotatoModule.Item);
        var state = holder.inventory.GetComponent<MillionthPotatoState>();
        // Advances the run by 150 s, two and a half minutes, which gives two whole stacks.
        Tick(150f, world.Run);
        Tick(0.02f, state);
        Assert.Equal(2, holder.GetBuffCount(MillionthPotatoModule.Growth));
        // Two stacks count as 0.5 of the pearl equivalent.
        Assert.Equal(0.5f, MillionthPotatoModule.PearlEquivalent(holder));
        holder.inventory.RemoveItemPermanent(MillionthPotatoModule.Item);
        // Removing the item clears every stack of the buff.
        Assert.Equal(0, holder.GetBuffCount(MillionthPotatoModule.Growth));
    }

    [Fact]
    public void AnnotatedArtOfWarGivesSureProcToTheFirstHitAfterFifteenQuietSeconds()
    {
        using var world = new World();
        CharacterBody holder = world.Body(TeamIndex.Player, 100f, Far);
        CharacterBody target = world.Body(TeamIndex.Monster, 1000f, Far + Vector3.right * 3f);
        holder.inventory.GiveItemPermanent(AnnotatedArtOfWarModule.Item);
        var book = holder.GetComponent<AnnotatedArtOfWarBehavior>();
        Tick(10f, book);
        // Dealing damage starts the quiet time again.
        target.healthComponent.TakeDamage(new DamageInfo { attacker = holder.gameObject, damage = 5f, procCoefficient = 1f });
        Tick(10f, book);
        // Only 10 quiet seconds have passed since the hit, so the buff has not arrived.
        Assert.Equal(0, holder.GetBuffCount(AnnotatedArtOfWarModule.ReadyBuff));
        Tick(5f, book);
        // Five more seconds make 15 quiet seconds, and one ReadyBuff is given.
        Assert.Equal(1, holder.GetBuffCount(AnnotatedArtOfWarModule.ReadyBuff));

        var readyHit = (Action<DamageInfo>)Splice(typeof(AnnotatedArtOfWarModule), out MethodDefinition method);
        // The delegate is spliced in just before the SureProc read.
        Assert.True(AfterDelegate(method).MatchLdsfld(typeof(DLC3Content.Buffs), "SureProc"));
        var hit = new DamageInfo { attacker = holder.gameObject, damage = 10f, procCoefficient = 1f };
        readyHit(hit);
        // The ready hit gets ProcType 26 in its proc chain mask, and the buff is spent.
        Assert.True(hit.procChainMask.HasProc((ProcType)26));
        Assert.Equal(0, holder.GetBuffCount(AnnotatedArtOfWarModule.ReadyBuff));
    }

    [Fact]
    public void RhythmicRemnantCapsOneHitAtHalfOfMaximumHealth()
    {
        using var world = new World();
        CharacterBody holder = world.Body(TeamIndex.Player, 1000f, Far);
        holder.inventory.GiveItemPermanent(RhythmicRemnantModule.Item);
        var finalDamage = (Func<float, DamageInfo, HealthComponent, float>)Splice(typeof(FinalRouteDamage), out MethodDefinition method);
        // The capped value goes back into the local that the final copy reads.
        Assert.True(AfterDelegate(method).MatchStloc(0));
        // The instruction after that store reads local 0 back, so the cap reaches the final copy.
        Assert.True(AfterDelegate(method).Next.MatchLdloc(0));
        // One stack with 1000 maximum health caps 800 at 500.
        Assert.Equal(500f, finalDamage(800f, new DamageInfo { damage = 800f }, holder.healthComponent));
        holder.inventory.GiveItemPermanent(RhythmicRemnantModule.Item);
        // A second stack lowers the cap to 450.
        Assert.Equal(450f, finalDamage(800f, new DamageInfo { damage = 800f }, holder.healthComponent), 3);
    }

    [Fact]
    public void UnboundedCovenantCutsDamageAndTurnsNoticedOnTheMoon()
    {
        using var world = new World();
        CharacterBody holder = world.Body(TeamIndex.Player, 100f, Far);
        CharacterBody target = world.Body(TeamIndex.Monster, 100000f, Far + Vector3.right * 3f);
        holder.inventory.GiveItemPermanent(UnboundedCovenantModule.Item);
        var finalDamage = (Func<float, DamageInfo, HealthComponent, float>)Splice(typeof(FinalRouteDamage), out _);
        var hit = new DamageInfo { attacker = holder.gameObject, damage = 100f };
        // Away from the moon, 100 damage on the holder's hit becomes 60.
        Assert.Equal(60f, finalDamage(100f, hit, target.healthComponent), 3);

        SceneDef moon = SceneCatalog.GetSceneDefFromSceneName("moon2");
        // moon2 is added to the catalog only if it is not already there.
        if (!moon)
        {
            moon = ScriptableObject.CreateInstance<SceneDef>();
            moon.name = "moon2";
            SceneCatalog.AddSceneDef(moon);
        }
        Scene active = SceneManager.GetActiveScene();
        string previous = active.name;
        // The active scene is renamed to moon2 so the stage is seen as the moon; the finally
        // restores the name.
        active.name = "moon2";
        try
        {
            world.BeginStage(moon);
            // Starting the moon stage swaps the item for its noticed form, which cuts 100 to 25.
            Assert.Equal(0, holder.inventory.GetItemCountPermanent(UnboundedCovenantModule.Item));
            Assert.Equal(1, holder.inventory.GetItemCountPermanent(UnboundedCovenantModule.NoticedItem));
            Assert.Equal(25f, finalDamage(100f, hit, target.healthComponent), 3);
        }
        finally { active.name = previous; }
        // The noticed form keeps the heavier cut off the moon as well; the King can steal either form.
        Assert.Equal(25f, finalDamage(100f, hit, target.healthComponent), 3);
        Assert.True(ItemStealController.BrotherItemFilter(UnboundedCovenantModule.Item.itemIndex));
        Assert.True(ItemStealController.BrotherItemFilter(UnboundedCovenantModule.NoticedItem.itemIndex));
    }

    [Fact]
    public void SovereignCerebellumIsCraftedFromTheContentPackRecipe()
    {
        PluginHost.Load();
        PickupIndex result = PickupCatalog.FindPickupIndex(SovereignCerebellumContent.Item.itemIndex);
        // Exactly one recipe in the catalog produces the item.
        CraftableCatalog.RecipeEntry recipe = Assert.Single(CraftableCatalog.GetAllRecipes(), r => r.result == result);
        PickupIndex battery = PickupCatalog.FindPickupIndex(DLC3Content.Items.MasterBattery.itemIndex);
        Assert.True(CraftableCatalog.ValidateRecipe(recipe, new[] { PickupCatalog.FindPickupIndex(DLC1Content.Items.LunarSun.itemIndex), battery }));
        // The recipe refuses a pair that has the battery but not LunarSun.
        Assert.False(CraftableCatalog.ValidateRecipe(recipe, new[] { battery, PickupCatalog.FindPickupIndex(RoR2Content.Items.Syringe.itemIndex) }));
        Assert.Equal(1, recipe.amountToDrop);
    }
}
