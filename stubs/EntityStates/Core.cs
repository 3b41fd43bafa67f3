// Stand-in for the game's EntityStates, written from this plugin's calls.
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    // Ordered: a state can be interrupted by a priority at least its minimum.
    public enum InterruptPriority
    {
        Any,
        Skill,
        PrioritySkill,
        /// <summary>
        /// Death is 3 here because only these four values exist; the game's enum also has Pain,
        /// Stun, Frozen and Vehicle before Death, which makes Death 7 there, so numeric values do
        /// not carry over.
        /// </summary>
        Death,
    }

    [Serializable]
    public struct SerializableEntityStateType
    {
        [SerializeField] private string _typeName;

        public SerializableEntityStateType(Type stateType)
        {
            _typeName = null;
            this.stateType = stateType;
        }

        public Type stateType
        {
            get => string.IsNullOrEmpty(_typeName) ? null : Type.GetType(_typeName) ?? FindType(_typeName);
            set => _typeName = value != null && typeof(EntityState).IsAssignableFrom(value) ? value.AssemblyQualifiedName : null;
        }

        private static Type FindType(string name)
        {
            foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(name);
                if (type != null) return type;
            }
            return null;
        }
    }

    // The state of an EntityStateMachine. Its components are looked up on the machine's object.
    public class EntityState
    {
        public EntityState() => StandIn.AssetTable.ConfigureState(this);

        public EntityStateMachine outer;

        public float age { get; set; }
        public float fixedAge { get; set; }

        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => outer ? outer.transform : null;
        public bool isAuthority => outer && Util.HasEffectiveAuthority(outer.gameObject);

        private T Find<T>() where T : Component => outer ? outer.GetComponent<T>() : null;

        public CharacterBody characterBody => Find<CharacterBody>();
        public SkillLocator skillLocator => Find<SkillLocator>();
        public InputBankTest inputBank => Find<InputBankTest>();
        public CharacterMotor characterMotor => Find<CharacterMotor>();
        public CharacterDirection characterDirection => Find<CharacterDirection>();
        public ModelLocator modelLocator => Find<ModelLocator>();
        public TeamComponent teamComponent => Find<TeamComponent>();
        public CameraTargetParams cameraTargetParams => Find<CameraTargetParams>();

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        public float GetDeltaTime() => Time.fixedDeltaTime;

        public T GetComponent<T>() where T : Component => outer ? outer.GetComponent<T>() : null;

        public Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;
        public Transform FindModelChild(string childName)
        {
            Transform model = GetModelTransform();
            ChildLocator locator = model ? model.GetComponent<ChildLocator>() : null;
            return locator ? locator.FindChild(childName) : null;
        }

        /// <summary>
        /// PlayAnimation and PlayCrossfade have empty bodies here, so no animator state changes;
        /// the game's versions play the named state on the model's Animator.
        /// </summary>
        public void PlayAnimation(string layerName, string animationStateName) { }
        public void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration, float transition) { }
        public void PlayCrossfade(string layerName, string animationStateName, string playbackRateParam, float duration, float crossfadeDuration) { }

        public static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);
    }

    public class BaseState : EntityState
    {
        public float attackSpeedStat = 1f;
        public float damageStat;
        public float critStat;
        public float moveSpeedStat;

        public override void OnEnter()
        {
            base.OnEnter();
            CharacterBody body = characterBody;
            if (body)
            {
                attackSpeedStat = body.attackSpeed;
                damageStat = body.damage;
                critStat = body.crit;
                moveSpeedStat = body.moveSpeed;
            }
        }

        public Ray GetAimRay()
        {
            if (inputBank) return new Ray(inputBank.aimOrigin, inputBank.aimDirection);
            Transform t = transform;
            return t ? new Ray(t.position, t.forward) : default;
        }

        /// <summary>
        /// Only the aim timer is set here, and aimRay and snap are ignored; the game's StartAimMode
        /// also turns the character's direction toward the ray.
        /// </summary>
        public void StartAimMode(Ray aimRay, float duration = 2f, bool snap = false) { if (characterBody) characterBody.SetAimTimer(duration); }

        /// <summary>
        /// Empty here; the game's AddRecoil passes these ranges on to the camera target's recoil.
        /// </summary>
        public void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax) { }
    }

    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot { get; set; }

        // True while the input button of the slot that activated this state is held.
        public bool IsKeyDownAuthority()
        {
            InputBankTest bank = inputBank;
            SkillLocator locator = skillLocator;
            if (!bank || !locator || activatorSkillSlot == null) return false;
            switch (locator.FindSkillSlot(activatorSkillSlot))
            {
                case SkillSlot.Primary: return bank.skill1.down;
                case SkillSlot.Secondary: return bank.skill2.down;
                case SkillSlot.Utility: return bank.skill3.down;
                case SkillSlot.Special: return bank.skill4.down;
                default: return false;
            }
        }
    }

    public class BaseCharacterMain : BaseState
    {
    }

    public class Idle : EntityState
    {
    }

    public class GenericCharacterVehicleSeated : BaseState
    {
    }

    public class GenericCharacterDeath : BaseState
    {
        public virtual bool shouldAutoDestroy => true;

        public void DestroyBodyAsapServer()
        {
            if (NetworkServer.active && gameObject) UnityEngine.Object.Destroy(gameObject);
        }
    }

    public class ImmobilizeState : BaseState
    {
        public static float GiveupDuration;
    }

    public class ShockStateRed : BaseState
    {
        public float shockDuration;
    }
}
