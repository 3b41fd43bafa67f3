// Stand-in for the game's RoR2 assembly (combat components, minions, vehicles, utilities), written from this plugin's calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using EntityStates;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum ProcType
    {
        Missile,
        LightningStrikeOnHit,
        BleedOnHitAndExplode,
        LoaderLightning,
        BorboMajorProc
    }

    public struct ProcChainMask : IEquatable<ProcChainMask>
    {
        public ulong mask;

        public void AddProc(ProcType procType) { if ((int)procType >= 0 && (int)procType < 64) mask |= 1UL << (int)procType; }
        public bool HasProc(ProcType procType) => (int)procType >= 0 && (int)procType < 64 && (mask & (1UL << (int)procType)) != 0;

        public bool Equals(ProcChainMask other) => mask == other.mask;
        public override bool Equals(object obj) => obj is ProcChainMask other && Equals(other);
        public override int GetHashCode() => mask.GetHashCode();
        public static bool operator ==(ProcChainMask a, ProcChainMask b) => a.mask == b.mask;
        public static bool operator !=(ProcChainMask a, ProcChainMask b) => a.mask != b.mask;
    }

    public class OverlapAttack
    {
        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public Vector3 forceVector;
        public float pushAwayForce;
        public float damage = 1f;
        public bool isCrit;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public HitBoxGroup hitBoxGroup;
        public GameObject hitEffectPrefab;
        public RoR2.Audio.NetworkSoundEventIndex impactSound = RoR2.Audio.NetworkSoundEventIndex.Invalid;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;

        /// <summary>
        /// Always returns false and hits nothing: no hitboxes are checked and no damage is dealt.
        /// The game's Fire searches the hitBoxGroup, damages what it overlaps and returns true when
        /// something was hit.
        /// </summary>
        public bool Fire(List<HurtBox> hitResults = null) => false;
    }

    public class SetStateOnHurt : NetworkBehaviour
    {
        public struct CustomStateInfo
        {
            public float duration;
            public GameObject attacker;
            public GameObject inflictor;
        }

        public EntityStateMachine targetStateMachine;
        public bool canBeHitStunned = true;
        public bool canBeStunned = true;
        public bool canBeFrozen = true;

        /// <summary>
        /// SetStun, OverrideStun, SetFrozen, SetShock and SetImmobilize only run their hooks here.
        /// In the game they switch the target's state machine into a stunned, frozen, shocked or
        /// immobilized state.
        /// </summary>
        public void SetStun(float duration) =>
            global::On.RoR2.SetStateOnHurt.SetStun_Hooks.Wrap((self, d) => { })(this, duration);

        public void OverrideStun(float duration) =>
            global::On.RoR2.SetStateOnHurt.OverrideStun_Hooks.Wrap((self, d) => { })(this, duration);

        public void SetFrozen(float duration) =>
            global::On.RoR2.SetStateOnHurt.SetFrozen_Hooks.Wrap((self, d) => { })(this, duration);

        public void SetShock(float duration) =>
            global::On.RoR2.SetStateOnHurt.SetShock_Hooks.Wrap((self, d) => { })(this, duration);

        public void SetImmobilize(GameObject attacker, GameObject inflictor) =>
            global::On.RoR2.SetStateOnHurt.SetImmobilize_Hooks.Wrap((self, a, i) => { })(this, attacker, inflictor);

        public void SetCustomState(EntityStateIndex stateIndex, InterruptPriority interruptPriority, CustomStateInfo info) =>
            global::On.RoR2.SetStateOnHurt.SetCustomState_Hooks.Wrap((self, index, priority, i) => self.SetCustomStateInternal(index, priority, i))(this, stateIndex, interruptPriority, info);

        private void SetCustomStateInternal(EntityStateIndex stateIndex, InterruptPriority interruptPriority, CustomStateInfo info)
        {
            if (!targetStateMachine) return;
            EntityState state = EntityStateCatalog.InstantiateState(stateIndex);
            if (state != null) targetStateMachine.SetInterruptState(state, interruptPriority);
        }
    }

    public class MinionOwnership : NetworkBehaviour
    {
        public static event Action<MinionOwnership> onMinionOwnerChangedGlobal;
        public CharacterMaster ownerMaster { get; private set; }

        public MinionGroup group { get; private set; }

        public void SetOwner(CharacterMaster newOwnerMaster)
        {
            if (ownerMaster == newOwnerMaster) return;
            group?.RemoveMember(this);
            group = null;
            ownerMaster = newOwnerMaster;
            if (newOwnerMaster)
            {
                group = MinionGroup.FindGroup(newOwnerMaster.netId) ?? new MinionGroup(newOwnerMaster.netId);
                group.AddMember(this);
            }
            onMinionOwnerChangedGlobal?.Invoke(this);
        }

        private void OnDestroy() => group?.RemoveMember(this);

        public class MinionGroup
        {
            private static readonly List<MinionGroup> instancesList = new List<MinionGroup>();

            public readonly NetworkInstanceId ownerId;
            private readonly List<MinionOwnership> _members = new List<MinionOwnership>();

            public MinionGroup(NetworkInstanceId ownerId)
            {
                this.ownerId = ownerId;
                instancesList.Add(this);
            }

            public MinionOwnership[] members => _members.ToArray();

            public int memberCount => _members.Count;

            public void AddMember(MinionOwnership minion) { if (minion && !_members.Contains(minion)) _members.Add(minion); }

            public void RemoveMember(MinionOwnership minion)
            {
                _members.Remove(minion);
                if (_members.Count == 0) instancesList.Remove(this);
            }

            public static MinionGroup FindGroup(NetworkInstanceId ownerId)
            {
                foreach (MinionGroup group in instancesList)
                    if (group.ownerId == ownerId) return group;
                return null;
            }
        }
    }

    public class ReturnStolenItemsOnGettingHit : NetworkBehaviour
    {
        public ItemStealController itemStealController;
        public HealthComponent healthComponent;

        /// <summary>
        /// Both damage callbacks and Update only run their hooks, so stolen items are never handed
        /// back here, unlike the game.
        /// </summary>
        public void OnTakeDamageServer(DamageReport damageReport) =>
            global::On.RoR2.ReturnStolenItemsOnGettingHit.OnTakeDamageServer_Hooks.Wrap((self, report) => { })(this, damageReport);

        public void OnKilledServer(DamageReport damageReport) =>
            global::On.RoR2.ReturnStolenItemsOnGettingHit.OnKilledServer_Hooks.Wrap((self, report) => { })(this, damageReport);

        private void Update() =>
            global::On.RoR2.ReturnStolenItemsOnGettingHit.Update_Hooks.Wrap(self => { })(this);
    }

    public class RepossessBullseyeSearch : BullseyeSearch
    {
        public bool HurtBoxPassesRequirements(HurtBox hurtBox) =>
            global::On.RoR2.RepossessBullseyeSearch.HurtBoxPassesRequirements_Hooks.Wrap((self, box) => box)(this, hurtBox);
    }

    public class SeekerController : NetworkBehaviour
    {
        private RoR2.HudOverlay.OverlayController overlayController;

        public CharacterBody characterBody;
        public bool doesExitVehicle;

        private void Start() =>
            global::On.RoR2.SeekerController.Start_Hooks.Wrap(self => { })(this);

        private void OnEnable() =>
            global::On.RoR2.SeekerController.OnEnable_Hooks.Wrap(self => { if (!self.characterBody) self.characterBody = self.GetComponent<CharacterBody>(); })(this);

        private void FixedUpdate() =>
            global::On.RoR2.SeekerController.FixedUpdate_Hooks.Wrap(self => { })(this);
    }

    public class VehicleSeat : NetworkBehaviour
    {
        public SerializableEntityStateType passengerState;
        public bool isEquipmentActivationAllowed;
        public bool handleExitTeleport = true;
        public bool disableAllCollidersAndHurtboxes;
        public bool disableColliders;

        public CharacterBody currentPassengerBody { get; private set; }
        public bool hasPassenger => currentPassengerBody;

        public event Action<GameObject> onPassengerEnter;
        public event Action<GameObject> onPassengerExit;

        /// <summary>
        /// Only records the body, points it at this seat and raises onPassengerEnter. The game's
        /// seat also puts the passenger into passengerState and applies the collider and hurtbox
        /// flags, none of which is read here.
        /// </summary>
        public void AssignPassenger(GameObject bodyObject)
        {
            if (!bodyObject) return;
            currentPassengerBody = bodyObject.GetComponent<CharacterBody>();
            if (currentPassengerBody) currentPassengerBody.currentVehicle = this;
            onPassengerEnter?.Invoke(bodyObject);
        }

        public void EjectPassenger(GameObject bodyObject)
        {
            if (!currentPassengerBody || currentPassengerBody.gameObject != bodyObject) return;
            if (currentPassengerBody.currentVehicle == this) currentPassengerBody.currentVehicle = null;
            currentPassengerBody = null;
            onPassengerExit?.Invoke(bodyObject);
        }

        public void EjectPassenger(Vector3 position, Quaternion rotation)
        {
            if (currentPassengerBody) currentPassengerBody.transform.SetPositionAndRotation(position, rotation);
            EjectPassenger();
        }

        public void EjectPassenger()
        {
            if (currentPassengerBody) EjectPassenger(currentPassengerBody.gameObject);
        }
    }

    public class SojournVehicleBase : NetworkBehaviour
    {
        public VehicleSeat vehicleSeat;
        public float duration;
        public float age;
        public float blastDamageCoefficient;
        public float blastProcCoefficient;
        public float overlapProcCoefficient;
        public GameObject explosionEffectPrefab;
        public string explosionSoundString = "";
        public GameObject sojournOverlayPrefab;
        public bool detonateOnCollision = true;

        protected virtual void FixedUpdate() =>
            global::On.RoR2.SojournVehicleBase.FixedUpdate_Hooks.Wrap(self => self.FixedUpdateBody())(this);

        private void FixedUpdateBody() { age += Time.fixedDeltaTime; }

        protected void FixedUpdateOverlapAttack() =>
            global::On.RoR2.SojournVehicleBase.FixedUpdateOverlapAttack_Hooks.Wrap(self => { })(this);

        protected void OnCollisionEnter(Collision collision) =>
            global::On.RoR2.SojournVehicleBase.OnCollisionEnter_Hooks.Wrap((self, c) => { })(this, collision);
    }

    public class SojournVehicle : SojournVehicleBase
    {
        public BlastAttack.FalloffModel blastFalloffModel;
        public float dmgAddedPerSecond;
        public float incrementalFlightDamage;
        public float delayedIncreasedFlightDamage;

        public void OnFixedUpdateForTenthSecond() =>
            global::On.RoR2.SojournVehicle.OnFixedUpdateForTenthSecond_Hooks.Wrap(self => { })(this);

        public void EndSojournVehicle() =>
            global::On.RoR2.SojournVehicle.EndSojournVehicle_Hooks.Wrap(self =>
            {
                if (self.vehicleSeat) self.vehicleSeat.EjectPassenger();
            })(this);
    }

    public class TitanRockController : NetworkBehaviour
    {
        public GameObject projectilePrefab;
        public GameObject owner;

        public GameObject Networkowner { get => owner; set => owner = value; }

        private void Start() =>
            global::On.RoR2.TitanRockController.Start_Hooks.Wrap(self => { })(this);

        public void SetOwner(GameObject newOwner) => owner = newOwner;
    }

    public class TemporaryOverlayInstance
    {
        public GameObject gameObject;
        public float duration = 1f;
        public bool animateShaderAlpha;
        public Material originalMaterial;

        public CharacterModel characterModel { get; private set; }

        public TemporaryOverlayInstance(GameObject gameObject) { this.gameObject = gameObject; }

        /// <summary>
        /// Only records the model; the game's version adds the overlay to the model so its material
        /// is drawn. Nothing here ticks overlays, so duration and animateShaderAlpha have no effect
        /// and an overlay stays listed until Destroy is called.
        /// </summary>
        public void AddToCharacterModel(CharacterModel model) => characterModel = model;

        public void Destroy() => TemporaryOverlayManager.RemoveOverlay(this);
    }

    public static class TemporaryOverlayManager
    {
        private static readonly List<TemporaryOverlayInstance> overlays = new List<TemporaryOverlayInstance>();

        public static TemporaryOverlayInstance AddOverlay(GameObject gameObject)
        {
            TemporaryOverlayInstance overlay = new TemporaryOverlayInstance(gameObject);
            overlays.Add(overlay);
            return overlay;
        }

        public static void RemoveOverlay(TemporaryOverlayInstance overlay) => overlays.Remove(overlay);
    }

    public class NanoBugDebuffController : MonoBehaviour
    {
        public class NanoBugOrb : Orb
        {
            public float procCoefficient;
        }
    }

    public class MeteorStormController : NetworkBehaviour
    {
        public float blastDamageCoefficient;
        public float blastProcCoefficient;
        public GameObject owner;
    }

    public class OrbitalLaserController : MonoBehaviour
    {
    }

    public class MeteorAttackOnHighDamageBodyBehavior : CharacterBody.ItemBehavior
    {
    }

    public class SummonMasterBehavior : NetworkBehaviour
    {
        public GameObject masterPrefab;
        public int droneUpgradeCount;
    }

    public class ScaleParticleSystemDuration : MonoBehaviour
    {
        private float _newDuration = 1f;

        public float newDuration
        {
            get => _newDuration;
            // The setter only stores the number; in the game, setting newDuration rescales the
            // attached particle systems.
            set => _newDuration = value;
        }
    }

    public enum VisibilityLevel
    {
        Invisible,
        Cloaked,
        Revealed,
        Visible
    }

    public class OnDisableEvent : MonoBehaviour
    {
        public UnityEngine.Events.UnityEvent action = new UnityEngine.Events.UnityEvent();

        private void OnDisable() => action?.Invoke();
    }

    public class PositionIndicator : MonoBehaviour
    {
        private static readonly List<PositionIndicator> instancesList = new List<PositionIndicator>();

        public Transform targetTransform;

        private void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        private void OnDisable() => instancesList.Remove(this);
    }

    public static class Util
    {
        /// <summary>
        /// Both overloads play nothing and return 0, whereas the game posts the named sound event
        /// on the object and returns its playing id.
        /// </summary>
        public static uint PlaySound(string soundString, GameObject gameObject) => 0;

        public static uint PlaySound(string soundString, GameObject gameObject, string RTPCstring, float RTPCvalue) => 0;

        public static bool CheckRoll(float percentChance, float luck = 0f, CharacterMaster effectiveMaster = null)
        {
            if (percentChance <= 0f) return false;
            int rolls = Mathf.CeilToInt(Mathf.Abs(luck));
            float roll = UnityEngine.Random.Range(0f, 100f);
            for (int i = 0; i < rolls; i++)
            {
                float next = UnityEngine.Random.Range(0f, 100f);
                roll = luck > 0f ? Mathf.Min(roll, next) : Mathf.Max(roll, next);
            }
            return roll <= percentChance;
        }

        public static bool CheckRoll(float percentChance, CharacterMaster master) => CheckRoll(percentChance, master ? master.luck : 0f, master);

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) =>
            forward == Vector3.zero ? Quaternion.identity : Quaternion.LookRotation(forward);

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward, Vector3 upwards) =>
            forward == Vector3.zero ? Quaternion.identity : Quaternion.LookRotation(forward, upwards);

        public static bool HasEffectiveAuthority(GameObject gameObject)
        {
            if (!gameObject) return false;
            NetworkIdentity identity = gameObject.GetComponent<NetworkIdentity>();
            return HasEffectiveAuthority(identity);
        }

        public static bool HasEffectiveAuthority(NetworkIdentity networkIdentity) =>
            networkIdentity ? networkIdentity.hasAuthority || (NetworkServer.active && networkIdentity.clientAuthorityOwner == null) : NetworkServer.active;

        public static NetworkUser LookUpBodyNetworkUser(GameObject bodyObject) =>
            bodyObject ? LookUpBodyNetworkUser(bodyObject.GetComponent<CharacterBody>()) : null;

        public static NetworkUser LookUpBodyNetworkUser(CharacterBody characterBody)
        {
            if (!characterBody) return null;
            CharacterMaster master = characterBody.master;
            PlayerCharacterMasterController player = master ? master.playerCharacterMasterController : null;
            return player ? player.networkUser : null;
        }

        public static int GetItemCountForTeam(TeamIndex teamIndex, ItemIndex itemIndex, bool requiresAlive, bool requiresConnected = true) =>
            global::On.RoR2.Util.GetItemCountForTeam_Hooks.Wrap((team, item, alive, connected) =>
            {
                int count = 0;
                foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
                {
                    if (!master || master.teamIndex != team || !master.inventory) continue;
                    if (alive && !master.hasBody) continue;
                    if (connected && master.playerCharacterMasterController && !master.playerCharacterMasterController.isConnected) continue;
                    count += master.inventory.GetItemCountEffective(item);
                }
                return count;
            })(teamIndex, itemIndex, requiresAlive, requiresConnected);

        public static int GetItemCountGlobal(ItemIndex itemIndex, bool requiresAlive, bool requiresConnected = true)
        {
            int count = 0;
            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
            {
                if (!master || !master.inventory) continue;
                if (requiresAlive && !master.hasBody) continue;
                count += master.inventory.GetItemCountEffective(itemIndex);
            }
            return count;
        }

        // Plain: on the server, an AI copy of the target's body (the master that spawns that body),
        // summoned by the owner (its team) at the target's feet, holding the Ghost item and one
        // HealthDecay stack per second of duration; null when there is no such master.
        public static CharacterBody TryToCreateGhost(CharacterBody targetBody, CharacterBody ownerBody, int duration)
        {
            if (!NetworkServer.active || !targetBody) return null;
            GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(targetBody);
            CharacterMaster ghost = new MasterSummon
            {
                masterPrefab = bodyPrefab ? StandIn.AssetTable.MasterFor(bodyPrefab) : null,
                position = targetBody.footPosition,
                rotation = targetBody.transform.rotation,
                summonerBodyObject = ownerBody ? ownerBody.gameObject : null,
            }.Perform();
            if (!ghost) return null;
            ghost.inventory.GiveItemPermanent(RoR2Content.Items.Ghost, 1);
            ghost.inventory.GiveItemPermanent(RoR2Content.Items.HealthDecay, duration);
            return ghost.GetBody();
        }

        public static float Remap(float value, float inMin, float inMax, float outMin, float outMax) =>
            outMin + (value - inMin) / (inMax - inMin) * (outMax - outMin);
    }
}
