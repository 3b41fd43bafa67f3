/*
 * Builds the Echo special skills and the replay phantom, and hooks game systems so the recorder
 * captures actions and the phantom repeats them. Register clones the default special into two
 * skill definitions that differ in name, text, icon, cooldown and recording window.
 * RegisterPhantom clones the survivor's body and master, strips recording, AI and interaction from
 * them, and installs the hooks once. While a recorder is active, state changes, Echo round
 * projectiles and equipment uses become actions stored on its tapes. On a phantom, the same hooks
 * block those actions unless playback is running a recorded one.
 */
using System;
using System.Reflection;
using EntityStates;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    internal static class EchoResonanceSkill
    {
        /// <summary>
        /// Reflection handles to non-public EquipmentSlot members. Each may be null, and the replay
        /// code checks for that before use.
        /// </summary>
        private static readonly FieldInfo EquipmentTarget = typeof(EquipmentSlot).GetField("currentTarget", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo EquipmentAction = typeof(EquipmentSlot).GetMethod("PerformEquipmentAction", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo EquipmentRefresh = typeof(EquipmentSlot).GetMethod("UpdateInventory", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Guards the hook subscriptions, so repeated RegisterPhantom calls add them only once and
        /// Uninstall removes them only once.
        /// </summary>
        private static bool installed;
        internal static SkillDef Special { get; private set; } = null;
        internal static SkillDef Conjunction { get; private set; } = null;
        internal static GameObject PhantomBody { get; private set; } = null;
        internal static GameObject PhantomMaster { get; private set; } = null;

        internal static void Register(SkillLocator locator)
        {
            // The definition is cloned so the family's default stays unchanged; every setting
            // below changes only the copy.
            Special = UnityEngine.Object.Instantiate(locator.special.skillFamily.defaultSkillDef);
            Special.name = "ResonatorsEchoUncertainResonance";
            Special.skillName = "UncertainResonance";
            Special.skillNameToken = "RESONATORS_ECHO_SPECIAL_NAME";
            Special.skillDescriptionToken = "RESONATORS_ECHO_SPECIAL_DESCRIPTION";
            Special.icon = EchoSkillIcons.Special;
            Special.keywordTokens = new[] { "RESONATORS_ECHO_KEYWORD_PHANTOM" };
            bool stateAdded;
            // AddEntityState reports success through stateAdded. A failed state or skill
            // registration throws instead of leaving a half-built skill.
            Special.activationState = ContentAddition.AddEntityState<EchoUncertainResonanceState>(out stateAdded);
            Special.activationStateMachineName = "Body";
            Special.baseRechargeInterval = 12f;
            Special.baseMaxStock = 1;
            // One charge, which is spent and restored one at a time.
            Special.rechargeStock = Special.requiredStock = Special.stockToConsume = 1;
            Special.beginSkillCooldownOnSkillEnd = false;
            Special.fullRestockOnAssign = true;
            Special.mustKeyPress = true;
            Special.cancelSprintingOnActivation = false;
            Special.canceledFromSprinting = false;
            Special.forceSprintDuringState = false;
            Special.isCombatSkill = false;
            Special.suppressSkillActivation = false;
            Special.interruptPriority = InterruptPriority.Any;
            if (!stateAdded || !ContentAddition.AddSkillDef(Special))
                throw new InvalidOperationException("Could not register Uncertain Resonance.");
            EchoSurvivorModule.AssignFamily(locator.special, "Special", Special);

            // Conjunction is cloned after Special is fully configured. It keeps every setting
            // above and changes only its name, text, icon, cooldown (14s instead of 12s) and
            // state.
            Conjunction = UnityEngine.Object.Instantiate(Special);
            Conjunction.name = "ResonatorsEchoUncertainConjunction";
            Conjunction.skillName = "UncertainConjunction";
            Conjunction.skillNameToken = "RESONATORS_ECHO_CONJUNCTION_NAME";
            Conjunction.skillDescriptionToken = "RESONATORS_ECHO_CONJUNCTION_DESCRIPTION";
            Conjunction.icon = EchoSkillIcons.Conjunction;
            Conjunction.baseRechargeInterval = 14f;
            bool conjunctionStateAdded;
            Conjunction.activationState = ContentAddition.AddEntityState<EchoUncertainConjunctionState>(out conjunctionStateAdded);
            if (!conjunctionStateAdded || !ContentAddition.AddSkillDef(Conjunction))
                throw new InvalidOperationException("Could not register Uncertain Conjunction.");
            // After this, the family offers exactly these two variants.
            locator.special.skillFamily.variants = new[]
            {
                new SkillFamily.Variant { skillDef = Special },
                new SkillFamily.Variant { skillDef = Conjunction }
            };
        }

        internal static void RegisterPhantom()
        {
            // Networked clones of the survivor prefabs, so the server can spawn the phantom on
            // clients.
            PhantomBody = PrefabAPI.InstantiateClone(EchoSurvivorModule.BodyPrefab, "ResonatorsEchoPhantomBody", true);
            PhantomMaster = PrefabAPI.InstantiateClone(EchoSurvivorModule.MasterPrefab, "ResonatorsEchoPhantomMaster", true);
            // The phantom must not record; otherwise, actions replayed on it would feed new tapes.
            UnityEngine.Object.DestroyImmediate(PhantomBody.GetComponent<EchoResonanceRecorder>());
            UnityEngine.Object.DestroyImmediate(PhantomBody.GetComponent<EchoPresenceController>());
            // With AI and skill drivers removed and the master's state machines disabled, only
            // playback directs the phantom.
            foreach (BaseAI ai in PhantomMaster.GetComponents<BaseAI>()) UnityEngine.Object.DestroyImmediate(ai);
            foreach (AISkillDriver driver in PhantomMaster.GetComponents<AISkillDriver>()) UnityEngine.Object.DestroyImmediate(driver);
            foreach (EntityStateMachine machine in PhantomMaster.GetComponents<EntityStateMachine>()) machine.enabled = false;
            UnityEngine.Object.DestroyImmediate(PhantomBody.GetComponent<InteractionDriver>());
            CharacterMaster master = PhantomMaster.GetComponent<CharacterMaster>();
            master.bodyPrefab = PhantomBody;
            master.preventGameOver = false;
            PhantomBody.AddComponent<EchoResonancePlayback>();
            PhantomBody.AddComponent<EchoFistsReplay>();
            PhantomBody.GetComponent<CharacterBody>().baseNameToken = "RESONATORS_ECHO_PHANTOM_NAME";
            SerializableEntityStateType state = ContentAddition.AddEntityState<EchoReplayMainState>(out bool stateAdded);
            // The Body machine's main state becomes the empty replay state, and every machine
            // starts in its main state rather than any spawn state.
            foreach (EntityStateMachine machine in PhantomBody.GetComponents<EntityStateMachine>())
            {
                if (machine.customName == "Body") machine.mainStateType = state;
                machine.initialStateType = machine.mainStateType;
            }
            if (!stateAdded || !ContentAddition.AddBody(PhantomBody) || !ContentAddition.AddMaster(PhantomMaster))
                throw new InvalidOperationException("Could not register Echo's replay phantom.");
            // Bodies are registered on every call, but hooks only on the first.
            if (installed) return;
            installed = true;
            On.RoR2.EntityStateMachine.SetState += StateChanged;
            On.RoR2.EntityStateMachine.ManagedFixedUpdate += UpdateState;
            On.RoR2.Projectile.ProjectileManager.FireProjectileServer += FireProjectile;
            On.RoR2.EquipmentSlot.PerformEquipmentAction += UseEquipment;
            EquipmentSlot.onServerEquipmentActivated += EquipmentActivated;
            EchoResonanceNetwork.Install();
        }

        internal static void Uninstall()
        {
            if (!installed) return;
            installed = false;
            On.RoR2.EntityStateMachine.SetState -= StateChanged;
            On.RoR2.EntityStateMachine.ManagedFixedUpdate -= UpdateState;
            On.RoR2.Projectile.ProjectileManager.FireProjectileServer -= FireProjectile;
            On.RoR2.EquipmentSlot.PerformEquipmentAction -= UseEquipment;
            EquipmentSlot.onServerEquipmentActivated -= EquipmentActivated;
            EchoResonanceNetwork.Uninstall();
        }

        /// <summary>
        /// Spawns the phantom at the tape's first pose with the source's inventory, ignoring the
        /// team member limit. It is made invulnerable with HiddenInvincibility before playback
        /// starts.
        /// </summary>
        internal static void Spawn(CharacterBody source, EchoResonanceTape tape)
        {
            EchoResonancePose initial = tape.Poses[0];
            MasterSummon summon = new MasterSummon
            {
                masterPrefab = PhantomMaster,
                position = initial.Position,
                rotation = initial.Rotation,
                summonerBodyObject = source.gameObject,
                inventoryToCopy = source.inventory,
                ignoreTeamMemberLimit = true,
                useAmbientLevel = false,
                preSpawnSetupCallback = delegate(CharacterMaster master) { master.preventGameOver = false; }
            };
            CharacterMaster spawnedMaster = summon.Perform();
            // A missing master logs a warning and gives up. A master without a body is destroyed
            // so that no empty master remains.
            if (!spawnedMaster) { EchoSurvivorModule.Log.LogWarning("Uncertain Resonance could not spawn its phantom."); return; }
            CharacterBody spawned = spawnedMaster.GetBody();
            if (!spawned) { NetworkServer.Destroy(spawnedMaster.gameObject); return; }
            spawned.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
            spawned.GetComponent<EchoResonancePlayback>().Begin(tape, source);
        }

        /// <summary>
        /// Runs after the original SetState, so machine.state is already the new state when it is
        /// serialized.
        /// </summary>
        private static void StateChanged(On.RoR2.EntityStateMachine.orig_SetState orig, EntityStateMachine machine, EntityState state)
        {
            orig(machine, state);
            if (!NetworkServer.active) return;
            EchoResonanceRecorder recorder = machine.GetComponent<EchoResonanceRecorder>();
            if (recorder && recorder.RecordingServer) RecordState(machine, null, recorder);
        }

        internal static void RecordState(EntityStateMachine machine, EchoResonanceTape tape, EchoResonanceRecorder recorder = null)
        {
            // States of the Body machine and recording states are never recorded. States missing
            // from the catalog are skipped because InstantiateState needs them there.
            if (machine.customName == "Body" || machine.state == null || machine.state is EchoRecordingState) return;
            Type type = machine.state.GetType();
            if (EntityStateCatalog.GetStateIndex(type) < 0) return;
            // The state's network data is captured at the moment of the change, so later changes
            // to the live state do not alter the replay.
            NetworkWriter writer = new NetworkWriter();
            machine.state.OnSerialize(writer);
            byte[] data = writer.ToArray();
            string machineName = machine.customName;
            // On the phantom, the machine is found by the same custom name. Because the phantom
            // has no recorder, the SetState hook does not record this copy again.
            System.Action<CharacterBody> action = delegate(CharacterBody body)
            {
                EntityStateMachine local = EntityStateMachine.FindByCustomName(body.gameObject, machineName);
                if (!local) return;
                EntityState copy = EntityStateCatalog.InstantiateState(type);
                copy.outer = local;
                copy.OnDeserialize(new NetworkReader(data));
                local.SetState(copy);
            };
            // A tape passed from Begin gets the action alone; otherwise, every active tape on the
            // recorder gets it.
            if (tape != null) tape.Record(action); else recorder?.Record(action);
        }

        /// <summary>
        /// Phantom machines skip their usual update; only an EchoReplayMainState in them gets
        /// FixedUpdate.
        /// </summary>
        private static void UpdateState(On.RoR2.EntityStateMachine.orig_ManagedFixedUpdate orig, EntityStateMachine machine, float delta)
        {
            if (machine.GetComponent<EchoResonancePlayback>())
            {
                if (machine.state is EchoReplayMainState) machine.state.FixedUpdate();
                return;
            }
            orig(machine, delta);
        }

        private static void FireProjectile(On.RoR2.Projectile.ProjectileManager.orig_FireProjectileServer orig, RoR2.Projectile.ProjectileManager manager, RoR2.Projectile.FireProjectileInfo info, UnityEngine.Networking.NetworkConnection connection, ushort prediction, double fastForward)
        {
            // Echo round projectiles from a phantom are dropped unless playback is running a
            // recorded attack, so replayed states cannot fire on their own.
            EchoResonancePlayback playback = info.owner ? info.owner.GetComponent<EchoResonancePlayback>() : null;
            if (playback && info.projectilePrefab == EchoRoundSkill.Projectile && !playback.ExecutingAttack) return;
            // For a recording body, the action re-fires the same shot through the phantom's
            // playback with the phantom as owner; that re-fire passes back through this hook. The
            // body's own shot still goes ahead through orig.
            if (info.owner && info.projectilePrefab == EchoRoundSkill.Projectile)
            {
                EchoResonanceRecorder recorder = info.owner.GetComponent<EchoResonanceRecorder>();
                if (recorder && recorder.RecordingServer) recorder.Record(delegate(CharacterBody body)
                {
                    body.GetComponent<EchoResonancePlayback>().Attack(delegate
                    {
                        RoR2.Projectile.FireProjectileInfo local = info;
                        local.owner = body.gameObject;
                        RoR2.Projectile.ProjectileManager.instance.FireProjectile(local);
                    });
                });
            }
            orig(manager, info, connection, prediction, fastForward);
        }

        private static bool UseEquipment(On.RoR2.EquipmentSlot.orig_PerformEquipmentAction orig, EquipmentSlot slot, EquipmentDef definition)
        {
            // For a phantom that is not running a recorded equipment action, the use is reported
            // as failed.
            EchoResonancePlayback playback = slot.GetComponent<EchoResonancePlayback>();
            if (playback && !playback.ExecutingEquipment) return false;
            EchoResonanceRecorder recorder = slot.GetComponent<EchoResonanceRecorder>();
            // The current target is saved before orig runs, so the recorded action can aim at that
            // same target.
            if (recorder && recorder.RecordingServer) recorder.LastEquipmentTarget = EquipmentTarget?.GetValue(slot);
            return orig(slot, definition);
        }

        /// <summary>
        /// Server-side equipment event. It records the use together with the target most recently
        /// stored by UseEquipment.
        /// </summary>
        private static void EquipmentActivated(EquipmentSlot slot, EquipmentIndex index)
        {
            EchoResonanceRecorder recorder = slot.GetComponent<EchoResonanceRecorder>();
            if (!recorder || !recorder.RecordingServer) return;
            object target = recorder.LastEquipmentTarget;
            recorder.Record(delegate(CharacterBody body)
            {
                body.GetComponent<EchoResonancePlayback>().Equipment(delegate
                {
                    // On replay, the phantom's active slot gets the recorded equipment, the slot
                    // is refreshed so it sees it, the saved target is restored, and the non-public
                    // action runs. If any piece is missing, the action ends without effect.
                    EquipmentSlot actual = body.GetComponent<EquipmentSlot>();
                    EquipmentDef definition = EquipmentCatalog.GetEquipmentDef(index);
                    if (!actual || !definition || EquipmentAction == null || EquipmentRefresh == null) return;
                    byte slotIndex = body.inventory.activeEquipmentSlot;
                    byte set = body.inventory.activeEquipmentSet[slotIndex];
                    // A single charge is enough for the one recorded use.
                    body.inventory.SetEquipment(new EquipmentState(index, Run.FixedTimeStamp.negativeInfinity, 1, false), slotIndex, set);
                    EquipmentRefresh.Invoke(actual, null);
                    EquipmentTarget?.SetValue(actual, target);
                    object result = EquipmentAction.Invoke(actual, new object[] { definition });
                    // Only a true result is reported through OnEquipmentExecuted, so a failed
                    // replay does not count as a use.
                    if (result is bool && (bool)result) actual.OnEquipmentExecuted(slotIndex, set, index);
                });
            });
        }
    }
}
