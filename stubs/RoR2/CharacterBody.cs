// Stand-in for the game (CharacterBody and the body's parts), written from this plugin's calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using R2API;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace RoR2
{
    public class CharacterBody : NetworkBehaviour
    {
        [Flags]
        public enum BodyFlags : uint
        {
            Mechanical = 2,
            IgnoreAmbientLevel = 4096
        }

        public class ItemBehavior : MonoBehaviour
        {
            public CharacterBody body;
            public int stack;
        }

        private static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();

        public static event Action<CharacterBody> onBodyStartGlobal;
        public static event Action<CharacterBody> onBodyAwakeGlobal;
        public static event Action<CharacterBody> onBodyDestroyGlobal;
        public static event Action<CharacterBody> onBodyInventoryChangedGlobal;

        public event Action<GenericSkill> onSkillActivatedServer;
        public event Action<GenericSkill> onSkillActivatedAuthority;
        public event Action onInventoryChanged;

        // Identity and presentation.
        public string baseNameToken;
        public string subtitleNameToken;
        public Texture portraitIcon;
        public Color bodyColor = Color.clear;
        public BodyFlags bodyFlags;
        private BodyIndex _bodyIndex = BodyIndex.None;
        public BodyIndex bodyIndex { get { if (_bodyIndex == BodyIndex.None) BodyCatalog.Sync(); return _bodyIndex; } set => _bodyIndex = value; }
        public uint skinIndex { get; set; }
        public HullClassification hullClassification;
        public bool isChampion;
        public bool autoCalculateLevelStats = true;
        [SerializeField] private GameObject _defaultCrosshairPrefab;
        public GameObject defaultCrosshairPrefab { get => _defaultCrosshairPrefab; set => _defaultCrosshairPrefab = value; }
        public GameObject preferredPodPrefab;
        public Transform aimOriginTransform;
        public Transform coreTransform;
        public HurtBoxGroup hurtBoxGroup;
        public HurtBox mainHurtBox;

        // Base stats and their growth per level.
        public float baseMaxHealth;
        public float baseRegen;
        public float baseMaxShield;
        public float baseMoveSpeed;
        public float baseAcceleration;
        public float baseJumpPower;
        public float baseDamage;
        public float baseAttackSpeed = 1f;
        public float baseCrit = 1f;
        public float baseArmor;
        public int baseJumpCount = 1;
        public float sprintingSpeedMultiplier = 1.45f;
        public float levelMaxHealth;
        public float levelRegen;
        public float levelMaxShield;
        public float levelMoveSpeed;
        public float levelJumpPower;
        public float levelDamage;
        public float levelAttackSpeed;
        public float levelCrit;
        public float levelArmor;

        // Computed stats (RecalculateStats).
        public float level { get; set; } = 1f;
        public float maxHealth { get; set; }
        public float maxShield { get; set; }
        public float regen { get; set; }
        public float moveSpeed { get; set; }
        public float acceleration { get; set; }
        public float jumpPower { get; set; }
        public int maxJumpCount { get; set; }
        public float damage { get; set; }
        public float attackSpeed { get; set; }
        public float crit { get; set; }
        public float critMultiplier { get; set; } = 2f;
        public float armor { get; set; }
        public float cursePenalty { get; set; } = 1f;
        public float maxBarrier => maxHealth + maxShield;
        public bool statsDirty { get; set; }

        public bool canAddIncrasePrimaryDamage { get; set; }
        public float spreadBloomAngle { get; private set; }
        public float aimTimer { get; private set; }
        public NetworkIdentity networkIdentity => Find(ref _networkIdentity);
        private NetworkIdentity _networkIdentity;

        public void SetSpreadBloom(float value, bool canOnlyIncreaseBloom = true)
        {
            if (!canOnlyIncreaseBloom || value > spreadBloomAngle) spreadBloomAngle = Math.Max(0f, value);
        }

        public void AddSpreadBloom(float value) => spreadBloomAngle = Math.Max(0f, spreadBloomAngle + value);
        public void SetAimTimer(float duration) => aimTimer = duration;

        public bool isPlayerControlled { get; set; }
        public bool isRemoteOp { get; set; }
        public bool isSprinting { get; set; }
        public bool isElite { get; set; }
        public bool isBoss { get; set; }
        public bool hasOneShotProtection { get; set; }
        public bool isFlying => characterMotor && characterMotor.isFlying;
        public bool isEquipmentActivationAllowed { get; set; } = true;
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);
        public float radius { get; set; } = 1f;
        public float bestFitRadius => radius;
        public float bestFitActualRadius => radius;
        public float outOfCombatStopwatch { get; set; }
        public bool outOfCombat { get; set; } = true;
        public bool outOfDanger { get; set; } = true;

        // The body's master and components.
        public GameObject masterObject { get; set; }
        private CharacterMaster _master;
        public CharacterMaster master
        {
            get => _master ? _master : (masterObject ? _master = masterObject.GetComponent<CharacterMaster>() : null);
            set { _master = value; masterObject = value ? value.gameObject : null; }
        }
        public Inventory inventory { get; set; }
        public HealthComponent healthComponent => Find(ref _healthComponent);
        public TeamComponent teamComponent => Find(ref _teamComponent);
        public InputBankTest inputBank => Find(ref _inputBank);
        public CharacterMotor characterMotor => Find(ref _characterMotor);
        public CharacterDirection characterDirection => Find(ref _characterDirection);
        public ModelLocator modelLocator => Find(ref _modelLocator);
        public SkillLocator skillLocator => Find(ref _skillLocator);
        public EquipmentSlot equipmentSlot => Find(ref _equipmentSlot);
        public Rigidbody rigidbody => Find(ref _rigidbody);
        public GameObject currentVehicleObject => currentVehicle ? currentVehicle.gameObject : null;
        public VehicleSeat currentVehicle { get; set; }
        private HealthComponent _healthComponent;
        private TeamComponent _teamComponent;
        private InputBankTest _inputBank;
        private CharacterMotor _characterMotor;
        private CharacterDirection _characterDirection;
        private ModelLocator _modelLocator;
        private SkillLocator _skillLocator;
        private EquipmentSlot _equipmentSlot;
        private Rigidbody _rigidbody;

        private T Find<T>(ref T cache) where T : Component
        {
            if (!cache) cache = GetComponent<T>();
            return cache;
        }

        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;
        public Vector3 footPosition => transform.position;
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;

        public string GetDisplayName() => Language.GetString(baseNameToken);
        public string GetSubtitle() => Language.GetString(subtitleNameToken);
        public string GetUserName() => master && master.playerCharacterMasterController && master.playerCharacterMasterController.networkUser
            ? master.playerCharacterMasterController.networkUser.userName : GetDisplayName();

        // ---- Buffs ----
        private int[] buffs = Array.Empty<int>();
        /// <summary>
        /// Nothing here ever counts these timers down, so timed buffs stay until they are removed
        /// by hand; the game ticks them every fixed update and removes the buff when a timer runs
        /// out.
        /// </summary>
        private readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();
        public int activeBuffsListCount => Array.FindAll(buffs, c => c > 0).Length;

        public class TimedBuff
        {
            public BuffIndex buffIndex;
            public float timer;
            public float totalDuration;
        }

        public int GetBuffCount(BuffIndex buffIndex) => (int)buffIndex >= 0 && (int)buffIndex < buffs.Length ? buffs[(int)buffIndex] : 0;
        public int GetBuffCount(BuffDef buffDef) => buffDef ? GetBuffCount(buffDef.buffIndex) : 0;
        public bool HasBuff(BuffIndex buffIndex) => GetBuffCount(buffIndex) > 0;
        public bool HasBuff(BuffDef buffDef) => buffDef && HasBuff(buffDef.buffIndex);

        public void SetBuffCount(BuffIndex buffIndex, int newCount)
        {
            int i = (int)buffIndex;
            if (i < 0) return;
            if (i >= buffs.Length) Array.Resize(ref buffs, Math.Max(i + 1, BuffCatalog.buffCount));
            BuffDef def = BuffCatalog.GetBuffDef(buffIndex);
            if (def && !def.canStack) newCount = Math.Min(newCount, 1);
            buffs[i] = Math.Max(0, newCount);
            statsDirty = true;
        }

        public void AddBuff(BuffIndex buffIndex) => SetBuffCount(buffIndex, GetBuffCount(buffIndex) + 1);
        public void AddBuff(BuffDef buffDef) { if (buffDef) AddBuff(buffDef.buffIndex); }
        public void RemoveBuff(BuffIndex buffIndex) => SetBuffCount(buffIndex, GetBuffCount(buffIndex) - 1);
        public void RemoveBuff(BuffDef buffDef) { if (buffDef) RemoveBuff(buffDef.buffIndex); }
        public void RemoveOldestTimedBuff(BuffIndex buffIndex)
        {
            int i = timedBuffs.FindIndex(t => t.buffIndex == buffIndex);
            if (i < 0) return;
            timedBuffs.RemoveAt(i);
            RemoveBuff(buffIndex);
        }
        public void RemoveOldestTimedBuff(BuffDef buffDef) { if (buffDef) RemoveOldestTimedBuff(buffDef.buffIndex); }

        /// <summary>
        /// Each call adds a new timer entry, even for a buff that cannot stack and is already
        /// present. The game instead extends the existing timer, raising it to the new duration if
        /// that is longer.
        /// </summary>
        public void AddTimedBuff(BuffIndex buffIndex, float duration)
        {
            AddBuff(buffIndex);
            timedBuffs.Add(new TimedBuff { buffIndex = buffIndex, timer = duration, totalDuration = duration });
        }
        public void AddTimedBuff(BuffDef buffDef, float duration) { if (buffDef) AddTimedBuff(buffDef.buffIndex, duration); }
        public void AddTimedBuff(BuffDef buffDef, float duration, int maxStacks)
        {
            if (!buffDef) return;
            if (GetBuffCount(buffDef) >= maxStacks) RemoveOldestTimedBuff(buffDef);
            AddTimedBuff(buffDef, duration);
        }
        /// <summary>
        /// Applies the buff directly here; the game sends the request to the server when called on
        /// a client without server rights.
        /// </summary>
        public void AddTimedBuffAuthority(BuffIndex buffIndex, float duration) => AddTimedBuff(buffIndex, duration);

        public void ClearTimedBuffs(BuffIndex buffIndex)
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                if (timedBuffs[i].buffIndex != buffIndex) continue;
                timedBuffs.RemoveAt(i);
                RemoveBuff(buffIndex);
            }
        }
        public void ClearTimedBuffs(BuffDef buffDef) { if (buffDef) ClearTimedBuffs(buffDef.buffIndex); }

        // ---- Item behaviours ----
        public T AddItemBehavior<T>(int stack) where T : ItemBehavior
        {
            T behavior = GetComponent<T>();
            if (stack > 0)
            {
                if (!behavior)
                {
                    behavior = gameObject.AddComponent<T>();
                    behavior.body = this;
                    behavior.enabled = true;
                }
                behavior.stack = stack;
                return behavior;
            }
            if (behavior) Destroy(behavior);
            return null;
        }

        // ---- Lifecycle and events ----
        public void Awake()
        {
            onBodyAwakeGlobal?.Invoke(this);
        }

        public void Start() => On.RoR2.CharacterBody.Start_Hooks.Wrap(body => body.StartBody())(this);

        private void StartBody()
        {
            if (!instancesList.Contains(this)) instancesList.Add(this);
            RecalculateStats();
            if (healthComponent && healthComponent.health <= 0f) healthComponent.health = maxHealth;
            onBodyStartGlobal?.Invoke(this);
        }

        public void OnDestroy()
        {
            instancesList.Remove(this);
            onBodyDestroyGlobal?.Invoke(this);
        }

        public void OnInventoryChanged()
        {
            statsDirty = true;
            onInventoryChanged?.Invoke();
            onBodyInventoryChangedGlobal?.Invoke(this);
        }

        /// <summary>
        /// Both events fire on every call here; the game raises the server event only on the server
        /// and the authority event only where the body has authority.
        /// </summary>
        public void OnSkillActivated(GenericSkill skill)
        {
            onSkillActivatedAuthority?.Invoke(skill);
            onSkillActivatedServer?.Invoke(skill);
        }

        public void OnTeamLevelChanged()
        {
            if (TeamManager.instance && teamComponent) level = TeamManager.instance.GetTeamLevel(teamComponent.teamIndex);
            statsDirty = true;
        }

        public void MarkAllStatsDirty() => statsDirty = true;

        // Raises R2API's stat event and applies its arguments to the base stats and level.
        public void RecalculateStats() => On.RoR2.CharacterBody.RecalculateStats_Hooks.Wrap(self => self.RecalculateStatsPlain())(this);

        /// <summary>
        /// This stub reads no item counts from the inventory, so only the base and per-level stats
        /// and R2API's hook arguments shape the result. The game's recalculation also applies item
        /// and buff effects.
        /// </summary>
        private void RecalculateStatsPlain()
        {
            // The body takes its team's level at each recalculation.
            if (TeamManager.instance && teamComponent) level = TeamManager.instance.GetTeamLevel(teamComponent.teamIndex);
            RecalculateStatsAPI.StatHookEventArgs args = RecalculateStatsAPI.Raise(this);
            float levelsAboveOne = Math.Max(0f, level - 1f) + args.levelFlatAdd;
            float oldMaxHealth = maxHealth;
            float oldMaxShield = maxShield;

            maxHealth = (baseMaxHealth + args.baseHealthAdd + (levelMaxHealth + args.levelHealthAdd) * levelsAboveOne)
                * (1f + args.healthMultAdd) * args.healthTotalMult / Math.Max(1f, cursePenalty);
            maxShield = (baseMaxShield + args.baseShieldAdd + levelMaxShield * levelsAboveOne) * (1f + args.shieldMultAdd);
            regen = (baseRegen + args.baseRegenAdd + levelRegen * levelsAboveOne) * (1f + args.regenMultAdd) * args.regenTotalMult;
            moveSpeed = (baseMoveSpeed + args.baseMoveSpeedAdd + levelMoveSpeed * levelsAboveOne) * (1f + args.moveSpeedMultAdd)
                / (1f + args.moveSpeedReductionMultAdd);
            if (isSprinting) moveSpeed *= sprintingSpeedMultiplier;
            acceleration = baseMoveSpeed > 0f ? baseAcceleration * moveSpeed / baseMoveSpeed : baseAcceleration;
            jumpPower = baseJumpPower + levelJumpPower * levelsAboveOne;
            maxJumpCount = baseJumpCount;
            damage = (baseDamage + args.baseDamageAdd + levelDamage * levelsAboveOne) * (1f + args.damageMultAdd) * args.damageTotalMult;
            attackSpeed = (baseAttackSpeed + args.baseAttackSpeedAdd + levelAttackSpeed * levelsAboveOne) * (1f + args.attackSpeedMultAdd)
                / (1f + args.attackSpeedReductionMultAdd);
            crit = baseCrit + levelCrit * levelsAboveOne + args.critAdd;
            critMultiplier = 2f + args.critDamageMultAdd;
            armor = (baseArmor + levelArmor * levelsAboveOne + args.armorAdd) * args.armorTotalMult;

            SkillLocator skills = skillLocator;
            if (skills)
            {
                float allScale = 1f + args.cooldownMultAdd;
                ApplyCooldown(skills.primary, allScale * args.GetSkillCooldownScale(SkillSlot.Primary), args.cooldownReductionAdd);
                ApplyCooldown(skills.secondary, allScale * args.GetSkillCooldownScale(SkillSlot.Secondary), args.cooldownReductionAdd);
                ApplyCooldown(skills.utility, allScale * args.GetSkillCooldownScale(SkillSlot.Utility), args.cooldownReductionAdd);
                ApplyCooldown(skills.special, allScale * args.GetSkillCooldownScale(SkillSlot.Special), args.cooldownReductionAdd);
            }

            HealthComponent health = healthComponent;
            if (health)
            {
                if (maxHealth > oldMaxHealth && oldMaxHealth > 0f) health.health += maxHealth - oldMaxHealth;
                if (maxShield > oldMaxShield) health.shield += maxShield - oldMaxShield;
                health.health = Math.Min(health.health, maxHealth);
                health.shield = Math.Min(health.shield, maxShield);
            }
            statsDirty = false;
        }

        private static void ApplyCooldown(GenericSkill skill, float scale, float flatReduction)
        {
            if (!skill) return;
            skill.cooldownScale = scale;
            skill.flatCooldownReduction = flatReduction;
        }
    }

    public class CharacterMotor : MonoBehaviour
    {
        public KinematicCharacterController.KinematicCharacterMotor Motor;
        public Vector3 velocity;
        public Vector3 moveDirection;
        public float mass = 100f;
        public bool isGrounded { get; set; } = true;
        public bool isFlying { get; set; }
        public float initialCapsuleHeight { get; set; } = 2f;
        public float initialCapsuleRadius { get; set; } = 0.5f;
        public float airControl = 0.25f;
        public float walkSpeedPenaltyCoefficient = 1f;
        public bool netIsGrounded { get => isGrounded; set => isGrounded = value; }

        /// <summary>
        /// Both flags are ignored here, and the force is always added to the velocity; in the game,
        /// disableAirControlUntilCollision suspends air control until the body next collides with
        /// something.
        /// </summary>
        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false) =>
            velocity += mass > 0f ? force / mass : force;
        public void Motor_SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 forward { get => transform.forward; set => transform.forward = value; }
        public float yaw;
        public float pitch;
        public Vector3 moveVector;
        public Transform targetTransform;
        public float turnSpeed = 360f;
    }

    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public EntityStates.SerializableEntityStateType deathState;
        public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();

        /// <summary>
        /// Empty in this stub; the game puts the death state on deathStateMachine and sets each of
        /// the idle state machines to idle.
        /// </summary>
        public void OnDeath()
        {
        }
    }

    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public bool hideOnDeath;
            public bool ignoresMaterialOverrides;
            public UnityEngine.AddressableAssets.AssetReferenceT<Material> defaultMaterialAddress;
        }

        [Serializable]
        public struct LightInfo
        {
            public Light light;
            public Color defaultColor;
        }

        public class LimbFlagSet
        {
            public LimbFlags flags;
            public void AddFlags(LimbFlags newFlags) => flags |= newFlags;
            public void RemoveFlags(LimbFlags removedFlags) => flags &= ~removedFlags;
        }

        // The game loads its ghost materials at startup.
        public static Material ghostMaterial = LegacyResourcesAPI.Load<Material>("Materials/matGhostEffect");
        public static Material ghostParticleReplacementMaterial = LegacyResourcesAPI.Load<Material>("Materials/matGhostParticleReplacement");

        public CharacterBody body;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();
        public LightInfo[] baseLightInfos = Array.Empty<LightInfo>();
        public bool autoPopulateLightInfos = true;
        public int invisibilityCount;
        public bool forceUpdate;
        public VisibilityLevel visibility = VisibilityLevel.Visible;
        public bool isGhost { get; set; }
        public bool isDoppelganger { get; set; }
        private LimbFlagSet limbFlagSet = new LimbFlagSet();
    }

    public struct CharacterCameraParamsData
    {
        public struct BlendableFloat
        {
            public float value;
            public float alpha;
            public static implicit operator BlendableFloat(float value) => new BlendableFloat { value = value, alpha = 1f };
        }

        public struct BlendableVector3
        {
            public Vector3 value;
            public float alpha;
            public static implicit operator BlendableVector3(Vector3 value) => new BlendableVector3 { value = value, alpha = 1f };
        }

        public BlendableFloat minPitch;
        public BlendableFloat maxPitch;
        public BlendableFloat wallCushion;
        public BlendableFloat pivotVerticalOffset;
        public BlendableVector3 idealLocalCameraPos;
        public BlendableFloat fov;
        public BlendableFloat overrideFirstPersonFadeDuration;
        public BlendableBool isFirstPerson;

        public struct BlendableBool
        {
            public bool value;
            public float alpha;
        }

        public static readonly CharacterCameraParamsData basic = new CharacterCameraParamsData
        {
            minPitch = -70f, maxPitch = 70f, wallCushion = 0.1f, pivotVerticalOffset = 1.6f,
            idealLocalCameraPos = new Vector3(0f, 0f, -5f), fov = 60f
        };

        public static void Blend(in CharacterCameraParamsData src, ref CharacterCameraParamsData dest, float alpha)
        {
            dest.minPitch = Mix(dest.minPitch, src.minPitch, alpha);
            dest.maxPitch = Mix(dest.maxPitch, src.maxPitch, alpha);
            dest.wallCushion = Mix(dest.wallCushion, src.wallCushion, alpha);
            dest.pivotVerticalOffset = Mix(dest.pivotVerticalOffset, src.pivotVerticalOffset, alpha);
            dest.fov = Mix(dest.fov, src.fov, alpha);
            if (src.idealLocalCameraPos.alpha > 0f)
                dest.idealLocalCameraPos.value = Vector3.Lerp(dest.idealLocalCameraPos.value, src.idealLocalCameraPos.value, alpha * src.idealLocalCameraPos.alpha);
        }

        private static BlendableFloat Mix(BlendableFloat a, BlendableFloat b, float alpha) =>
            b.alpha > 0f ? new BlendableFloat { value = a.value + (b.value - a.value) * alpha * b.alpha, alpha = Math.Max(a.alpha, b.alpha) } : a;
    }

    public class CharacterCameraParams : ScriptableObject
    {
        public CharacterCameraParamsData data = CharacterCameraParamsData.basic;
    }

    public class CameraTargetParams : MonoBehaviour
    {
        public struct CameraParamsOverrideHandle
        {
            public object target;
            public bool isValid => target != null;
        }

        public struct CameraParamsOverrideRequest
        {
            public CharacterCameraParamsData cameraParamsData;
            public float priority;
        }

        public CharacterCameraParams cameraParams;
        public Transform cameraPivotTransform;
        private readonly List<CameraParamsOverrideRequest> overrides = new List<CameraParamsOverrideRequest>();

        /// <summary>
        /// The transition duration is ignored, so the override takes full effect at once; the game
        /// blends it in over that time.
        /// </summary>
        public CameraParamsOverrideHandle AddParamsOverride(CameraParamsOverrideRequest request, float transitionDuration = 0.2f)
        {
            overrides.Add(request);
            return new CameraParamsOverrideHandle { target = request };
        }

        public CameraParamsOverrideHandle RemoveParamsOverride(CameraParamsOverrideHandle handle, float transitionDuration = 0.2f)
        {
            if (handle.target is CameraParamsOverrideRequest request) overrides.Remove(request);
            return default;
        }

        public void CalcParams(out CharacterCameraParamsData dest)
        {
            On.RoR2.CameraTargetParams.orig_CalcParams body = (CameraTargetParams self, out CharacterCameraParamsData result) =>
            {
                result = self.cameraParams ? self.cameraParams.data : CharacterCameraParamsData.basic;
                foreach (CameraParamsOverrideRequest request in self.overrides)
                    CharacterCameraParamsData.Blend(request.cameraParamsData, ref result, 1f);
            };
            On.RoR2.CameraTargetParams.CalcParams_Hooks.Wrap(body)(this, out dest);
        }
    }

    public class CameraRigController : MonoBehaviour
    {
        private static readonly List<CameraRigController> instancesList = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instancesList.AsReadOnly();

        public Camera sceneCam;
        public GameObject target;
        public GameObject nextTarget;
        public LocalUser localUserViewer { get; set; }
        public NetworkUser viewer => localUserViewer?.currentNetworkUser;
        public CharacterBody targetBody => target ? target.GetComponent<CharacterBody>() : null;
        public RoR2.UI.HUD hud;
        public bool isControlAllowed = true;

        public void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        public void OnDisable() => instancesList.Remove(this);

        public void SetBaseAIEnabled(bool enabled) { }

        public void EarlyUpdate() => On.RoR2.CameraRigController.EarlyUpdate_Hooks.Wrap(self => { if (self.nextTarget) self.target = self.nextTarget; })(this);

        /// <summary>
        /// Always gives a default context here; the game fills it with the camera, target and
        /// viewer information.
        /// </summary>
        public void GenerateCameraModeContext(out CameraModes.CameraModeBase.CameraModeContext result)
        {
            On.RoR2.CameraRigController.orig_GenerateCameraModeContext body =
                (CameraRigController self, out CameraModes.CameraModeBase.CameraModeContext context) => { context = default; };
            On.RoR2.CameraRigController.GenerateCameraModeContext_Hooks.Wrap(body)(this, out result);
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            public bool wasDown;
            public bool hasPressBeenClaimed;
            public bool justReleased => !down && wasDown;
            public bool justPressed => down && !wasDown;

            public void PushState(bool newState)
            {
                hasPressBeenClaimed &= newState;
                wasDown = down;
                down = newState;
            }
        }

        public ButtonState skill1;
        public ButtonState skill2;
        public ButtonState skill3;
        public ButtonState skill4;
        public ButtonState interact;
        public ButtonState jump;
        public ButtonState sprint;
        public ButtonState activateEquipment;
        public ButtonState ping;
        public Vector3 moveVector;
        public Vector3 aimOrigin { get; set; }
        public Vector3 aimDirection { get; set; } = Vector3.forward;

        private void Awake()
        {
        }

        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye;
        public bool isSniperTarget;
        public short indexInGroup = -1;
        public Collider collider { get; set; }
        public TeamIndex teamIndex => healthComponent && healthComponent.body && healthComponent.body.teamComponent
            ? healthComponent.body.teamComponent.teamIndex : TeamIndex.None;
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = Array.Empty<HurtBox>();
        public HurtBox mainHurtBox;
        public int bullseyeCount;
        public int hurtBoxesDeactivatorCounter;
    }

    public class HitBox : MonoBehaviour
    {
    }

    public class HitBoxGroup : MonoBehaviour
    {
        public string groupName;
        public HitBox[] hitBoxes = Array.Empty<HitBox>();
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        public NameTransformPair[] transformPairs = Array.Empty<NameTransformPair>();
        public int Count => transformPairs.Length;

        public int FindChildIndex(string childName) => Array.FindIndex(transformPairs, p => p.name == childName);
        public int FindChildIndex(Transform childTransform) => Array.FindIndex(transformPairs, p => p.transform == childTransform);
        public Transform FindChild(string childName) => FindChild(FindChildIndex(childName));
        public Transform FindChild(int childIndex) => childIndex >= 0 && childIndex < transformPairs.Length ? transformPairs[childIndex].transform : null;
        public GameObject FindChildGameObject(string childName) { Transform t = FindChild(childName); return t ? t.gameObject : null; }
        public string FindChildName(int childIndex) => childIndex >= 0 && childIndex < transformPairs.Length ? transformPairs[childIndex].name : null;

        public bool TryFindChild(string childName, out Transform child)
        {
            child = FindChild(childName);
            return child;
        }

        public T FindChildComponent<T>(string childName) where T : Component
        {
            Transform t = FindChild(childName);
            return t ? t.GetComponent<T>() : null;
        }
    }
}
