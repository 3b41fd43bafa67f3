/*
 * Builds Echo's secondary from Railgunner assets: a copied scope skill with its wind-up, active
 * and wind-down states, a copied heavy-shot skill that the active scope puts on the primary slot,
 * and a piercing projectile cloned from Commando's FMJRamping. Register should run once per body
 * prefab, because it appends three state machines that HasNetworkedMachines expects to find
 * exactly once. It also hooks Railgunner's reload states so that only bodies with
 * EchoPresenceController get doubled reload timings, and Uninstall removes those hooks.
 */
using System;
using System.Linq;
using System.Reflection;
using EntityStates;
using EntityStates.Railgunner.Reload;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    internal static class EchoRoundSkill
    {
        /// <summary>
        /// Reflection handle on NetworkStateMachine's private machine array; if the field is
        /// absent, the static initializer throws, so the class fails on first use rather than later
        /// inside AddStateMachine.
        /// </summary>
        private static readonly FieldInfo MachinesField =
            typeof(NetworkStateMachine).GetField("stateMachines", BindingFlags.Instance | BindingFlags.NonPublic) ??
            throw new MissingFieldException(typeof(NetworkStateMachine).FullName, "stateMachines");

        internal static SkillDef Secondary { get; private set; } = null!;
        internal static SkillDef ScopedPrimary { get; private set; } = null!;
        internal static GameObject Projectile { get; private set; } = null!;

        internal static void Register(SkillLocator locator)
        {
            var railgunner = EchoSurvivorModule.Load<GameObject>("RoR2/DLC1/Railgunner/RailgunnerBody.prefab");
            // Instantiate makes a copy, so the renaming and retargeting below leave Railgunner's
            // own default secondary untouched.
            Secondary = UnityEngine.Object.Instantiate(railgunner.GetComponent<SkillLocator>().secondary.skillFamily.defaultSkillDef);
            Secondary.name = "ResonatorsEchoUncertainRound";
            Secondary.skillName = "UncertainRound";
            Secondary.skillNameToken = "RESONATORS_ECHO_SECONDARY_NAME";
            Secondary.skillDescriptionToken = "RESONATORS_ECHO_SECONDARY_DESCRIPTION";
            Secondary.icon = EchoSkillIcons.Secondary;
            Secondary.keywordTokens = new[] { "RESONATORS_ECHO_KEYWORD_ACTIVERELOAD" };
            Secondary.activationState = ContentAddition.AddEntityState<EchoScopeWindUp>(out var addedWind);
            // The active and wind-down states are reached only through SetNextState, never through
            // a skill def, but they still need registering; their success flags are checked below.
            ContentAddition.AddEntityState<EchoScopeActive>(out var addedActive);
            ContentAddition.AddEntityState<EchoScopeWindDown>(out var addedDown);

            var heavyPrimary = EchoSurvivorModule.Load<SkillDef>("RoR2/DLC1/Railgunner/RailgunnerBodyFireSnipeHeavy.asset");
            ScopedPrimary = UnityEngine.Object.Instantiate(heavyPrimary);
            ScopedPrimary.name = "ResonatorsEchoFireUncertainRound";
            ScopedPrimary.skillName = "FireUncertainRound";
            ScopedPrimary.skillNameToken = Secondary.skillNameToken;
            ScopedPrimary.skillDescriptionToken = Secondary.skillDescriptionToken;
            ScopedPrimary.icon = Secondary.icon;
            ScopedPrimary.keywordTokens = new[] { "RESONATORS_ECHO_KEYWORD_ACTIVERELOAD" };
            ScopedPrimary.activationState = ContentAddition.AddEntityState<EchoRoundFireState>(out var addedFire);
            // The checks short-circuit, so if any state failed to register, neither skill def is
            // added; the exception reaches the catch-and-log in EchoSurvivorModule.Register.
            if (!addedWind || !addedActive || !addedDown || !addedFire ||
                !ContentAddition.AddSkillDef(Secondary) || !ContentAddition.AddSkillDef(ScopedPrimary))
            {
                throw new InvalidOperationException("Could not register Uncertain Round's scope/fire states.");
            }
            EchoSurvivorModule.AssignFamily(locator.secondary, "Secondary", Secondary);
            // The cloned Commando body gets three new machines, and a second call would give each
            // name a count of 2, which HasNetworkedMachines rejects.
            AddStateMachine(locator.gameObject, "Scope", typeof(Idle));
            AddStateMachine(locator.gameObject, "Backpack", typeof(Idle));
            AddStateMachine(locator.gameObject, "Reload", typeof(Waiting));

            Projectile = PrefabAPI.InstantiateClone(EchoSurvivorModule.Load<GameObject>("RoR2/Base/Commando/FMJRamping.prefab"),
                "ResonatorsEchoUncertainRoundProjectile", true);
            var controller = Projectile.GetComponent<RoR2.Projectile.ProjectileController>();
            controller.procCoefficient = EchoRoundFireState.ProcCoefficient;
            // The ghost clone is not networked (false) and carries EchoRoundGhostVisual; it is
            // then set back onto the projectile's controller.
            var ghost = PrefabAPI.InstantiateClone(NativeProjectileGhost.Load(controller), "ResonatorsEchoUncertainRoundGhost", false);
            ghost.AddComponent<EchoRoundGhostVisual>();
            NativeProjectileGhost.Set(controller, ghost);

            var damage = Projectile.GetComponent<RoR2.Projectile.ProjectileOverlapAttack>();
            damage.damageCoefficient = 1f;
            damage.overlapProcCoefficient = 1f;
            // A new empty event replaces whatever hit listeners the clone inherited from the
            // source prefab.
            damage.onServerHit = new UnityEngine.Events.UnityEvent();

            Projectile.AddComponent<EchoRoundPiercing>();
            if (!ContentAddition.AddProjectile(Projectile))
            {
                throw new InvalidOperationException("Could not register Uncertain Round's projectile.");
            }

            On.EntityStates.Railgunner.Reload.Reloading.OnEnter += EnterReload;
            On.EntityStates.Railgunner.Reload.BoostConfirm.OnEnter += EnterBoostConfirm;
        }

        private static void AddStateMachine(GameObject body, string name, Type main)
        {
            // Initial and main state are the same type, so SetNextStateToMain returns the machine
            // to where it began.
            var machine = body.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.initialStateType = new SerializableEntityStateType(main);
            machine.mainStateType = new SerializableEntityStateType(main);
            var sync = body.GetComponent<NetworkStateMachine>();
            var old = (EntityStateMachine[])MachinesField.GetValue(sync);
            // Concat builds a new array with the machine last, and that array replaces the sync
            // component's old one.
            MachinesField.SetValue(sync, old.Concat(new[] { machine }).ToArray());
            var death = body.GetComponent<CharacterDeathBehavior>();
            // Unity's bool conversion skips bodies without a death behaviour; when one is present,
            // the machine also joins its idle list.
            if (death)
            {
                death.idleStateMachine = death.idleStateMachine.Concat(new[] { machine }).ToArray();
            }
        }

        internal static bool HasNetworkedMachines(GameObject body)
        {
            var sync = body.GetComponent<NetworkStateMachine>();
            var machines = (EntityStateMachine[])MachinesField.GetValue(sync);
            // True only when each of the three names appears exactly once; a missing machine
            // counts 0 and a duplicate counts 2, and both give false.
            return new[] { "Scope", "Backpack", "Reload" }.All(name => machines.Count(machine => machine.customName == name) == 1);
        }

        internal static void CopySettings<T>(T source, T destination) where T : EntityState
        {
            // Copies every public instance field of T, inherited ones included, that carries
            // SerializeField; non-public and unmarked fields keep the destination's values.
            foreach (var field in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (field.IsDefined(typeof(SerializeField), true))
                {
                    field.SetValue(destination, field.GetValue(source));
                }
            }
        }

        /// <summary>
        /// True only when the state's machine exists and its object has EchoPresenceController, the
        /// component EchoSurvivorModule adds to Echo's body.
        /// </summary>
        private static bool IsEcho(EntityState state) => state.outer && state.outer.GetComponent<EchoPresenceController>();

        private static void EnterReload(On.EntityStates.Railgunner.Reload.Reloading.orig_OnEnter orig, Reloading self)
        {
            if (IsEcho(self))
            {
                // Timings come from a fresh instance rather than from self, and dividing by 0.5
                // doubles each, e.g. a 0.4 s window becomes 0.8 s; they must be set before orig,
                // whose OnEnter reads them.
                var baseline = new Reloading();
                self.baseDuration = baseline.baseDuration / 0.5f;
                self.boostWindowDelay = baseline.boostWindowDelay / 0.5f;
                self.boostWindowDuration = baseline.boostWindowDuration / 0.5f;
                self.boostGracePeriod = baseline.boostGracePeriod / 0.5f;
            }
            orig(self);
        }

        private static void EnterBoostConfirm(On.EntityStates.Railgunner.Reload.BoostConfirm.orig_OnEnter orig, BoostConfirm self)
        {
            if (IsEcho(self))
            {
                // The boost confirmation is doubled the same way, from a fresh instance and before
                // orig runs.
                self.duration = new BoostConfirm().duration / 0.5f;
            }
            orig(self);
        }

        internal static void Uninstall()
        {
            On.EntityStates.Railgunner.Reload.Reloading.OnEnter -= EnterReload;
            On.EntityStates.Railgunner.Reload.BoostConfirm.OnEnter -= EnterBoostConfirm;
        }
    }
}
