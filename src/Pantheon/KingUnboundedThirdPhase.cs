/*
 * Alternates King Unbounded's third-phase special between a FistSlam barrage and a shard volley,
 * with the pizza ultimate in between. Install builds both skill definitions from BrotherHurtBody
 * and hooks FistSlam.OnExit. The component on the body sets the chosen skill as the special and
 * points the master's Sky Leap AI drivers at it. When an attack finishes, CompleteAttack flips the
 * choice and overrides the special with the pizza skill; KingUnboundedPizzaState later removes
 * that override and calls PrepareNextAttack, closing the cycle.
 */
using System.Linq;
using System.Reflection;
using EntityStates;
using EntityStates.BrotherMonster;
using EntityStates.BrotherMonster.Weapon;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Pantheon {
    internal sealed class KingUnboundedThirdPhase : MonoBehaviour
    {
        /// <summary>
        /// Read by reflection; only a slam where this flag is true counts as a finished barrage.
        /// </summary>
        private static readonly FieldInfo FistHasAttacked = typeof(FistSlam).GetField("hasAttacked", BindingFlags.Instance | BindingFlags.NonPublic);
        private static SkillDef fistSkill;
        private static SkillDef shardSkill;
        private CharacterBody body;
        private bool nextIsShards;
        /// <summary>
        /// Stays empty on clients or without a master, in which case PrepareNextAttack only changes
        /// the skill.
        /// </summary>
        private AISkillDriver[] borrowedDrivers = System.Array.Empty<AISkillDriver>();

        internal bool NextIsShards => nextIsShards;

        internal static void Install()
        {
            var native = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/BrotherHurtBody")
                .GetComponents<GenericSkill>()
                .Select(skill => skill.skillFamily.defaultSkillDef)
                .ToArray();
            // First throws if BrotherHurtBody has no matching skill, which fails installation.
            fistSkill = native.First(skill => skill.activationState.stateType == typeof(FistSlam));
            // Cloned so the shard changes leave the native skill definition as it was.
            shardSkill = Object.Instantiate(native.First(skill => skill.activationState.stateType == typeof(FireLunarShardsHurt)));
            shardSkill.name = "ResonatorsKingUnboundedShardVolley";
            shardSkill.skillName = "ResonatorsKingUnboundedShardVolley";
            shardSkill.activationState = new SerializableEntityStateType(typeof(KingUnboundedShardVolley));
            // The cooldown starts when the last volley state leaves, not when the first one
            // enters.
            shardSkill.beginSkillCooldownOnSkillEnd = true;
            // The body machine owns the barrage. Lower priority would let Blink/Dash overwrite the authored attack.
            shardSkill.interruptPriority = InterruptPriority.Skill;
            ContentAddition.AddSkillDef(shardSkill);
            ContentAddition.AddEntityState<KingUnboundedShardVolley>(out var registered);
            if (!registered) { throw new System.InvalidOperationException("Could not register King Unbounded's shard volley state."); }
            On.EntityStates.BrotherMonster.FistSlam.OnExit += FinishBarrage;
        }

        internal static void Uninstall() { On.EntityStates.BrotherMonster.FistSlam.OnExit -= FinishBarrage; }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            var locator = body.GetComponent<SkillLocator>();
            if (NetworkServer.active && body.master)
            {
                // Borrows only server-side AI drivers for the special that require the Sky Leap
                // skill; their requiredSkill is rewritten on each attack choice.
                borrowedDrivers = body.master.GetComponents<AISkillDriver>()
                    .Where(driver => driver.skillSlot == SkillSlot.Special && driver.requiredSkill
                        && driver.requiredSkill.activationState.stateType == typeof(EnterSkyLeap))
                    .ToArray();
            }
            PrepareNextAttack();
            // Resets the special after the skill swap, then recalculates stats before the
            // effective cooldown is logged.
            locator.special.Reset();
            body.RecalculateStats();
            PantheonModule.Log.LogInfo($"King Unbounded P3 replaced Sky Leap with FistSlam: "
                + $"baseCooldown={fistSkill.baseRechargeInterval}, "
                + $"effectiveCooldown={locator.special.CalculateFinalRechargeInterval()}, "
                + $"alternatingDrivers={borrowedDrivers.Length}.");
        }

        internal void PrepareNextAttack(bool? forceShards = null)
        {
            // Without an argument the stored choice is reused; the pizza state passes the
            // authority's choice so all copies agree.
            if (forceShards.HasValue) { nextIsShards = forceShards.Value; }
            var attack = nextIsShards ? shardSkill : fistSkill;
            var locator = body.GetComponent<SkillLocator>();
            locator.special.SetBaseSkill(attack);
            // Keeps the borrowed AI drivers aimed at whichever skill is now the special.
            foreach (var driver in borrowedDrivers) { driver.requiredSkill = attack; }
        }

        internal void CompleteAttack(bool wasShards)
        {
            // Does nothing outside phase three, or once the body is dead or has no health
            // component.
            if (!KingUnboundedModule.IsThirdPhase(body) || !body.healthComponent || !body.healthComponent.alive) { return; }
            // The next attack is the other kind: the fist follows shards, and shards follow the
            // fist.
            nextIsShards = !wasShards;
            var locator = body.GetComponent<SkillLocator>();
            var machine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            // Putting the pizza skill over the special makes it the next special;
            // KingUnboundedPizzaState removes this same override.
            locator.special.SetSkillOverride(machine, UltChannelState.replacementSkillDef, GenericSkill.SkillOverridePriority.Contextual);
        }

        private static void FinishBarrage(On.EntityStates.BrotherMonster.FistSlam.orig_OnExit orig, FistSlam self)
        {
            // Read before the original OnExit runs, so the value is taken from the slam as it
            // ended.
            var completed = (bool)FistHasAttacked.GetValue(self);
            orig.Invoke(self);
            var body = self.outer.GetComponent<CharacterBody>();
            // Only a slam that attacked, on a live phase-three body whose special is still the
            // fist skill, completes the barrage; any other use of FistSlam is ignored.
            if (!completed || !KingUnboundedModule.IsThirdPhase(body) || !body.healthComponent || !body.healthComponent.alive
                || !body.skillLocator || !IsBarrage(body.skillLocator.special)) { return; }
            body.GetComponent<KingUnboundedThirdPhase>()?.CompleteAttack(false);
        }

        internal static bool IsBarrage(GenericSkill skill)
        {
            return skill && skill.skillDef && skill.skillDef.activationState.stateType == typeof(FistSlam);
        }

        internal static void Audit()
        {
            PantheonModule.Log.LogInfo($"King Unbounded barrage audit: state={fistSkill.activationState.stateType}, "
                + $"baseCooldown={fistSkill.baseRechargeInterval}, machine={fistSkill.activationStateMachineName}, "
                + $"shardsBaseCooldown={shardSkill.baseRechargeInterval}, volleyRegistered={EntityStateCatalog.GetStateIndex(typeof(KingUnboundedShardVolley)) >= 0}, "
                + $"shardsMachine={EntityStateMachine.FindByCustomName(BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndex("BrotherBody")), shardSkill.activationStateMachineName) != null}, "
                + $"pizzaBaseCooldown={UltChannelState.replacementSkillDef.baseRechargeInterval}, "
                + $"completionField={FistHasAttacked != null}.");
        }
    }
}
