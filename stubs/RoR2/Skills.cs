// Stand-in for the game (EntityStateMachine, GenericSkill, EquipmentSlot), written from this plugin's calls.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public struct CommonComponentCache
        {
            public CommonComponentCache(GameObject gameObject)
            {
                transform = gameObject ? gameObject.transform : null;
                characterBody = gameObject ? gameObject.GetComponent<CharacterBody>() : null;
                characterMotor = gameObject ? gameObject.GetComponent<CharacterMotor>() : null;
                characterDirection = gameObject ? gameObject.GetComponent<CharacterDirection>() : null;
                rigidbody = gameObject ? gameObject.GetComponent<Rigidbody>() : null;
                inputBank = gameObject ? gameObject.GetComponent<InputBankTest>() : null;
                healthComponent = gameObject ? gameObject.GetComponent<HealthComponent>() : null;
                skillLocator = gameObject ? gameObject.GetComponent<SkillLocator>() : null;
                modelLocator = gameObject ? gameObject.GetComponent<ModelLocator>() : null;
                teamComponent = gameObject ? gameObject.GetComponent<TeamComponent>() : null;
            }

            public readonly Transform transform;
            public readonly CharacterBody characterBody;
            public readonly CharacterMotor characterMotor;
            public readonly CharacterDirection characterDirection;
            public readonly Rigidbody rigidbody;
            public readonly InputBankTest inputBank;
            public readonly HealthComponent healthComponent;
            public readonly SkillLocator skillLocator;
            public readonly ModelLocator modelLocator;
            public readonly TeamComponent teamComponent;
        }

        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;
        public CommonComponentCache commonComponents;
        public EntityState state { get; private set; }
        private EntityState nextState;
        public bool destroying { get; private set; }

        public void Awake()
        {
            commonComponents = new CommonComponentCache(gameObject);
        }

        public void Start()
        {
            if (state == null)
            {
                EntityState initial = EntityStateCatalog.InstantiateState(ref initialStateType);
                if (initial != null) SetState(initial);
            }
        }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject) return null;
            foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
                if (machine.customName == customName) return machine;
            return null;
        }

        // Plain: leaves the current state and enters the new one at once.
        public void SetState(EntityState newState) => On.RoR2.EntityStateMachine.SetState_Hooks.Wrap((self, s) =>
        {
            self.nextState = null;
            if (s == null) return;
            s.outer = self;
            self.state?.OnExit();
            self.state = s;
            s.OnEnter();
        })(this, newState);

        public void SetNextState(EntityState newNextState)
        {
            if (newNextState != null) newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain() => SetNextState(EntityStateCatalog.InstantiateState(ref mainStateType));

        public void SetStateOnHurt(EntityState newState) => SetState(newState);

        public bool CanInterruptState(InterruptPriority interruptPriority) =>
            (nextState ?? state) == null || (nextState ?? state).GetMinimumInterruptPriority() <= interruptPriority;

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        public bool HasPendingState() => nextState != null;
        public bool IsInMainState() => state != null && state.GetType() == mainStateType.stateType;
        public bool IsInInitialState() => state != null && state.GetType() == initialStateType.stateType;

        public void ManagedUpdate() => On.RoR2.EntityStateMachine.ManagedUpdate_Hooks.Wrap(self => self.state?.Update())(this);

        public void ManagedFixedUpdate(float deltaTime) => On.RoR2.EntityStateMachine.ManagedFixedUpdate_Hooks.Wrap((self, dt) =>
        {
            if (self.nextState != null) self.SetState(self.nextState);
            self.state?.FixedUpdate();
        })(this, deltaTime);

        public void OnDestroy()
        {
            destroying = true;
            state?.OnExit();
            state = null;
        }
    }

    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority { Loadout, Contextual }

        private struct SkillOverride
        {
            public object source;
            public SkillDef skillDef;
            public SkillOverridePriority priority;
        }

        public string skillName;
        [SerializeField] private SkillFamily _skillFamily;
        public bool hideInCharacterSelect;
        public SkillFamily skillFamily { get => _skillFamily; set => _skillFamily = value; }
        public SkillDef defaultSkillDef => _skillFamily ? _skillFamily.defaultSkillDef : null;
        public SkillDef baseSkill { get; private set; }
        public SkillDef skillDef { get; private set; }
        public event Action<GenericSkill> onSkillChanged;
        public object skillInstanceData;
        private readonly List<SkillOverride> overrides = new List<SkillOverride>();

        public int stock { get; set; }
        public int maxStock { get; set; } = 1;
        public float rechargeStopwatch { get; set; }
        public float cooldownScale { get; set; } = 1f;
        public float flatCooldownReduction { get; set; }
        public float temporaryCooldownPenalty { get; set; }
        public bool isCooldownBlockedUntilManuallyReset { get; set; }
        public float baseRechargeInterval => skillDef ? skillDef.baseRechargeInterval : 0f;
        public float finalRechargeInterval => CalculateFinalRechargeInterval();
        public float cooldownRemaining => Math.Max(0f, finalRechargeInterval - rechargeStopwatch);
        public SerializableEntityStateType activationState => skillDef ? skillDef.activationState : default;
        public bool beginSkillCooldownOnSkillEnd => skillDef && skillDef.beginSkillCooldownOnSkillEnd;
        public string skillNameToken => skillDef ? skillDef.skillNameToken : null;
        public string skillDescriptionToken => skillDef ? skillDef.skillDescriptionToken : null;
        public Sprite icon => skillDef ? skillDef.icon : null;

        private CharacterBody _characterBody;
        public CharacterBody characterBody => _characterBody ? _characterBody : _characterBody = GetComponent<CharacterBody>();
        public EntityStateMachine stateMachine { get; private set; }

        public void Awake()
        {
            if (!baseSkill && defaultSkillDef) SetBaseSkill(defaultSkillDef);
        }

        public void SetBaseSkill(SkillDef newSkillDef)
        {
            baseSkill = newSkillDef;
            RecalculateSkillDef();
        }

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            overrides.Add(new SkillOverride { source = source, skillDef = skillDef, priority = priority });
            RecalculateSkillDef();
        }

        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            int i = overrides.FindIndex(o => o.source == source && o.skillDef == skillDef && o.priority == priority);
            if (i >= 0) overrides.RemoveAt(i);
            RecalculateSkillDef();
        }

        public bool HasSkillOverrideOfPriority(SkillOverridePriority priority) => overrides.Exists(o => o.priority == priority);

        private void RecalculateSkillDef()
        {
            SkillDef chosen = baseSkill;
            int best = -1;
            foreach (SkillOverride o in overrides)
                if ((int)o.priority >= best) { best = (int)o.priority; chosen = o.skillDef; }
            skillDef = chosen;
            stateMachine = skillDef && characterBody ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;
            RecalculateValues();
            onSkillChanged?.Invoke(this);
        }

        public void RecalculateValues()
        {
            maxStock = skillDef ? Math.Max(0, skillDef.baseMaxStock) : 1;
            if (skillDef && skillDef.fullRestockOnAssign) stock = maxStock;
            stock = Math.Min(stock, maxStock);
        }

        public void RecalculateMaxStock() => maxStock = skillDef ? Math.Max(0, skillDef.baseMaxStock) : 1;

        public void SetBlockedCooldownSkillState(bool blocked) => isCooldownBlockedUntilManuallyReset = blocked;

        public void Reset()
        {
            rechargeStopwatch = 0f;
            stock = maxStock;
        }

        public void DeductStock(int count) => stock = Math.Max(0, stock - count);
        public void AddOneStock() => stock = Math.Min(maxStock, stock + 1);
        public void RemoveAllStocks() => stock = 0;
        public void RunRecharge(float dt) => rechargeStopwatch += dt;

        /// <summary>
        /// The game floors this result at 0.5 seconds unless the base interval is already shorter,
        /// while this stub floors it at zero. For example, a base of 4 at a cooldownScale of 0.1
        /// gives 0.4 here, where the game gives 0.5.
        /// </summary>
        public float CalculateFinalRechargeInterval() => On.RoR2.GenericSkill.CalculateFinalRechargeInterval_Hooks.Wrap(self =>
            Math.Max(0f, self.baseRechargeInterval * self.cooldownScale - self.flatCooldownReduction) + self.temporaryCooldownPenalty)(this);

        public bool IsReady() => On.RoR2.GenericSkill.IsReady_Hooks.Wrap(self => self.skillDef && self.stock >= self.skillDef.requiredStock)(this);

        /// <summary>
        /// This stub checks only the stock. The game's CanExecute also needs the skill's state
        /// machine to exist, to have no pending state and to allow an interrupt at the skill's
        /// priority.
        /// </summary>
        public bool CanExecute() => On.RoR2.GenericSkill.CanExecute_Hooks.Wrap(self => self.IsReady())(this);

        // As the game's SkillDef.OnExecute: the activation state, told its activating slot, is
        // queued on the skill's machine at the skill's interrupt priority; then stock and body.
        public void OnExecute() => On.RoR2.GenericSkill.OnExecute_Hooks.Wrap(self =>
        {
            if (self.skillDef && self.stateMachine)
            {
                EntityState next = EntityStateCatalog.InstantiateState(self.skillDef.activationState.stateType);
                if (next is BaseSkillState skillState) skillState.activatorSkillSlot = self;
                if (next != null) self.stateMachine.SetInterruptState(next, self.skillDef.interruptPriority);
            }
            if (self.skillDef) self.DeductStock(self.skillDef.stockToConsume);
            if (self.characterBody) self.characterBody.OnSkillActivated(self);
        })(this);

        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            OnExecute();
            return true;
        }

        public void ManagedFixedUpdate(float deltaTime) => On.RoR2.GenericSkill.ManagedFixedUpdate_Hooks.Wrap((self, dt) =>
        {
            if (self.isCooldownBlockedUntilManuallyReset || self.stock >= self.maxStock) return;
            self.rechargeStopwatch += dt;
            float interval = self.CalculateFinalRechargeInterval();
            if (self.rechargeStopwatch >= interval)
            {
                self.rechargeStopwatch = 0f;
                self.AddOneStock();
            }
        })(this, deltaTime);
    }

    public class EquipmentSlot : NetworkBehaviour
    {
        private struct UserTargetInfo
        {
            public HurtBox hurtBox;
            public GameObject rootObject;
            public GenericPickupController pickupController;
            public Transform transformToIndicateAt;
        }

        public static event Action<EquipmentSlot, EquipmentIndex> onServerEquipmentActivated;

        private UserTargetInfo currentTarget;
        private Inventory inventory;
        public EquipmentIndex equipmentIndex { get; private set; } = EquipmentIndex.None;
        public int stock { get; private set; }
        public float cooldownTimer { get; private set; } = float.PositiveInfinity;
        public byte activeEquipmentSlot { get; private set; }

        private CharacterBody _characterBody;
        public CharacterBody characterBody => _characterBody ? _characterBody : _characterBody = GetComponent<CharacterBody>();

        public void Start() => On.RoR2.EquipmentSlot.Start_Hooks.Wrap(slot => slot.UpdateInventory())(this);

        private void UpdateInventory()
        {
            CharacterBody body = characterBody;
            inventory = body ? body.inventory : null;
            if (!inventory) return;
            activeEquipmentSlot = inventory.activeEquipmentSlot;
            EquipmentState state = inventory.currentEquipmentState;
            equipmentIndex = state.equipmentIndex;
            stock = state.charges;
        }

        private void UpdateAuthority()
        {
        }

        /// <summary>
        /// This stub only rereads the inventory on each tick. The game also ticks the equipment
        /// cooldown and updates targeting here.
        /// </summary>
        public void MyFixedUpdate(float deltaTime) => On.RoR2.EquipmentSlot.MyFixedUpdate_Hooks.Wrap((slot, dt) => slot.UpdateInventory())(this, deltaTime);

        /// <summary>
        /// This always returns false in this stub, so ExecuteIfReady fails for every equipment
        /// unless hooked. The game runs the equipment's effect here.
        /// </summary>
        private bool PerformEquipmentAction(EquipmentDef equipmentDef) =>
            On.RoR2.EquipmentSlot.PerformEquipmentAction_Hooks.Wrap((slot, def) => false)(this, equipmentDef);

        private bool FireScanner() => On.RoR2.EquipmentSlot.FireScanner_Hooks.Wrap(slot => false)(this);

        public void OnEquipmentExecuted(byte slot, byte set, EquipmentIndex index) => onServerEquipmentActivated?.Invoke(this, index);

        // Plain: runs the action of the current equipment and reports it when it succeeded.
        public bool ExecuteIfReady()
        {
            UpdateInventory();
            EquipmentDef def = EquipmentCatalog.GetEquipmentDef(equipmentIndex);
            if (!def || stock <= 0 || !PerformEquipmentAction(def)) return false;
            OnEquipmentExecuted(activeEquipmentSlot, 0, equipmentIndex);
            return true;
        }
    }
}
