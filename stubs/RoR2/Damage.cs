// Stand-in for the game (health, damage, attacks and effects), written from this plugin's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0,
        BypassArmor = 1 << 1,
        BypassOneShotProtection = 1 << 8,
        Shock5s = 1 << 12,
        BypassBlock = 1 << 16,
        VoidDeath = 1 << 27
    }

    [Flags]
    public enum DamageTypeExtended : uint
    {
    }

    [Flags]
    public enum DamageSource : byte
    {
        Primary = 1,
        Secondary = 2,
        Utility = 4,
        Special = 8,
        Hazard = 64
    }

    public enum DamageColorIndex : byte { Default, Bleed, Item, BossItem, Void }

    [Serializable]
    public struct DamageTypeCombo : IEquatable<DamageTypeCombo>
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;

        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        {
            this.damageType = damageType;
            this.damageTypeExtended = damageTypeExtended;
            this.damageSource = damageSource;
        }

        public static DamageTypeCombo Generic => default;
        public static DamageTypeCombo GenericPrimary => new DamageTypeCombo(DamageType.Generic, (DamageTypeExtended)0, DamageSource.Primary);
        public static DamageTypeCombo GenericSecondary => new DamageTypeCombo(DamageType.Generic, (DamageTypeExtended)0, DamageSource.Secondary);
        public static DamageTypeCombo GenericUtility => new DamageTypeCombo(DamageType.Generic, (DamageTypeExtended)0, DamageSource.Utility);
        public static DamageTypeCombo GenericSpecial => new DamageTypeCombo(DamageType.Generic, (DamageTypeExtended)0, DamageSource.Special);

        public static implicit operator DamageTypeCombo(DamageType damageType) => new DamageTypeCombo(damageType, (DamageTypeExtended)0, (DamageSource)0);
        public static implicit operator DamageTypeCombo(DamageTypeExtended extended) => new DamageTypeCombo(DamageType.Generic, extended, (DamageSource)0);
        public static implicit operator DamageTypeCombo(DamageSource source) => new DamageTypeCombo(DamageType.Generic, (DamageTypeExtended)0, source);

        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageTypeCombo b) =>
            new DamageTypeCombo(a.damageType | b.damageType, a.damageTypeExtended | b.damageTypeExtended, a.damageSource | b.damageSource);
        public static DamageTypeCombo operator &(DamageTypeCombo a, DamageTypeCombo b) =>
            new DamageTypeCombo(a.damageType & b.damageType, a.damageTypeExtended & b.damageTypeExtended, a.damageSource & b.damageSource);
        public static DamageTypeCombo operator ~(DamageTypeCombo a) =>
            new DamageTypeCombo(~a.damageType, ~a.damageTypeExtended, ~a.damageSource);
        public static bool operator ==(DamageTypeCombo a, DamageTypeCombo b) => a.Equals(b);
        public static bool operator !=(DamageTypeCombo a, DamageTypeCombo b) => !a.Equals(b);

        public bool Equals(DamageTypeCombo other) =>
            damageType == other.damageType && damageTypeExtended == other.damageTypeExtended && damageSource == other.damageSource;
        public override bool Equals(object obj) => obj is DamageTypeCombo other && Equals(other);
        public override int GetHashCode() => ((int)damageType * 397) ^ ((int)damageTypeExtended * 31) ^ (int)damageSource;
        public bool IsDamageSourceSkillBased => (damageSource & (DamageSource.Primary | DamageSource.Secondary | DamageSource.Utility | DamageSource.Special)) != 0;
    }

    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject inflictor;
        public GameObject attacker;
        public Vector3 position;
        public Vector3 force;
        public bool rejected;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public HurtBox inflictedHurtbox;
        public bool canRejectForce = true;
        public bool delayedDamageSecondHalf;
        public bool firstHitOfDelayedDamageSecondHalf;
        public bool physForceFlags;
    }

    public class DamageReport
    {
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            attacker = damageInfo?.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerBodyIndex = attackerBody ? attackerBody.bodyIndex : BodyIndex.None;
            attackerMaster = attackerBody ? attackerBody.master : null;
            attackerTeamIndex = attackerBody && attackerBody.teamComponent ? attackerBody.teamComponent.teamIndex : TeamIndex.None;
            attackerOwnerMaster = attackerMaster && attackerMaster.minionOwnership ? attackerMaster.minionOwnership.ownerMaster : null;
            attackerOwnerBodyIndex = attackerOwnerMaster && attackerOwnerMaster.GetBody() ? attackerOwnerMaster.GetBody().bodyIndex : BodyIndex.None;
            victimBody = victim ? victim.body : null;
            victimBodyIndex = victimBody ? victimBody.bodyIndex : BodyIndex.None;
            victimMaster = victimBody ? victimBody.master : null;
            victimTeamIndex = victimBody && victimBody.teamComponent ? victimBody.teamComponent.teamIndex : TeamIndex.None;
            victimIsElite = victimBody && victimBody.isElite;
            victimIsBoss = victimBody && victimBody.isBoss;
            dotType = (DotController.DotIndex)(-1);
        }

        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody;
        public readonly BodyIndex victimBodyIndex;
        public readonly TeamIndex victimTeamIndex;
        public readonly CharacterMaster victimMaster;
        public readonly bool victimIsElite;
        public readonly bool victimIsBoss;
        public readonly GameObject attacker;
        public readonly CharacterBody attackerBody;
        public readonly BodyIndex attackerBodyIndex;
        public readonly TeamIndex attackerTeamIndex;
        public readonly CharacterMaster attackerMaster;
        public readonly CharacterMaster attackerOwnerMaster;
        public readonly BodyIndex attackerOwnerBodyIndex;
        public readonly float damageDealt;
        public readonly float combinedHealthBeforeDamage;
        public DotController.DotIndex dotType;
        public bool wasKilled => victim && !victim.alive;
        /// <summary>
        /// This is always false in this stub. The game reports fall damage from the damage type
        /// flags.
        /// </summary>
        public bool isFallDamage => false;
    }

    public class HealthComponent : NetworkBehaviour
    {
        public struct HealthBarValues
        {
            public bool hasInfusion;
            public bool hasVoidShields;
            public bool isBoss;
            public bool isElite;
            public float cullFraction;
            public float healthFraction;
            public float shieldFraction;
            public float barrierFraction;
            public float magneticFraction;
            public float curseFraction;
            public float ospFraction;
            public float echoFraction;
            public int healthDisplayValue;
            public int maxHealthDisplayValue;
        }

        public static event Action<HealthComponent, float, ProcChainMask> onCharacterHealServer;

        private static readonly List<HealthComponent> instancesList = new List<HealthComponent>();
        public static readonly System.Collections.ObjectModel.ReadOnlyCollection<HealthComponent> readOnlyInstancesList = instancesList.AsReadOnly();

        public float health;
        public float shield;
        public float barrier;
        public float magnetiCharge;
        public bool godMode;
        public bool dontShowHealthbar;
        public float globalDeathEventChanceCoefficient = 1f;
        public bool isInFrozenState { get; set; }
        public float lastHitTime { get; set; } = float.NegativeInfinity;
        public GameObject lastHitAttacker { get; set; }
        public bool killingDamageType;

        private CharacterBody _body;
        public CharacterBody body { get => _body ? _body : _body = GetComponent<CharacterBody>(); set => _body = value; }

        public float Networkhealth { get => health; set => health = value; }
        public float Networkshield { get => shield; set => shield = value; }
        public float Networkbarrier { get => barrier; set => barrier = value; }

        public bool alive => health > 0f;
        public float fullHealth => body ? body.maxHealth : 0f;
        public float fullShield => body ? body.maxShield : 0f;
        public float fullBarrier => body ? body.maxBarrier : 0f;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float combinedHealth => health + shield + barrier;
        public float combinedHealthFraction => fullCombinedHealth > 0f ? combinedHealth / fullCombinedHealth : 0f;
        public float missingCombinedHealth => fullCombinedHealth - (health + shield);
        public bool isHealthLow => fullCombinedHealth > 0f && (health + shield) / fullCombinedHealth <= 0.25f;

        public void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        public void OnDisable() => instancesList.Remove(this);

        // Plain damage: barrier, then shield, then health; the victim dies at zero health.
        public void TakeDamage(DamageInfo damageInfo) =>
            On.RoR2.HealthComponent.TakeDamage_Hooks.Wrap((self, info) => self.TakeDamageProcess(info))(this, damageInfo);

        public void TakeDamageProcess(DamageInfo damageInfo) =>
            On.RoR2.HealthComponent.TakeDamageProcess_Hooks.Wrap((self, info) => self.TakeDamagePlain(info))(this, damageInfo);

        private void TakeDamagePlain(DamageInfo damageInfo)
        {
            if (damageInfo == null || !alive || godMode || damageInfo.rejected) return;
            float before = combinedHealth;
            // A crit adds nothing here. In the game a critical hit multiplies the damage, doubling
            // it by default.
            float damage = Math.Max(0f, damageInfo.damage);
            if (body && (damageInfo.damageType.damageType & DamageType.BypassArmor) == 0)
                damage *= body.armor >= 0f ? 100f / (100f + body.armor) : 2f - 100f / (100f - body.armor);
            float remaining = damage;
            float fromBarrier = Math.Min(barrier, remaining); barrier -= fromBarrier; remaining -= fromBarrier;
            float fromShield = Math.Min(shield, remaining); shield -= fromShield; remaining -= fromShield;
            health = Math.Max(0f, health - remaining);
            lastHitTime = Time.fixedTime;
            lastHitAttacker = damageInfo.attacker;
            DamageReport report = new DamageReport(damageInfo, this, damage, before);
            if (!alive) killingDamageType = true;
            GlobalEventManager.ServerDamageDealt(report);
            if (!alive) OnDeath(report);
        }

        /// <summary>
        /// nonRegen is never read here and the amount is not scaled. The game boosts heals that
        /// have nonRegen set by the stack of its Rejuvenation Rack item.
        /// </summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true) =>
            On.RoR2.HealthComponent.Heal_Hooks.Wrap((self, a, mask, nr) =>
            {
                if (!self.alive || a <= 0f) return 0f;
                float before = self.health;
                self.health = Math.Min(self.fullHealth, self.health + a);
                float healed = self.health - before;
                onCharacterHealServer?.Invoke(self, healed, mask);
                return healed;
            })(this, amount, procChainMask, nonRegen);

        // A death is reported to every listener and to the body's master.
        private void OnDeath(DamageReport report)
        {
            GlobalEventManager.NotifyCharacterDeath(report);
            CharacterBody victim = body;
            if (victim && victim.master) victim.master.OnBodyDeath(victim);
        }

        public float HealFraction(float fraction, ProcChainMask procChainMask) => Heal(fraction * fullHealth, procChainMask, true);

        public void AddBarrier(float value) =>
            On.RoR2.HealthComponent.AddBarrier_Hooks.Wrap((self, amount) =>
            {
                if (self.alive) self.barrier = Math.Max(0f, Math.Min(self.barrier + amount, self.fullBarrier));
            })(this, value);

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default) =>
            On.RoR2.HealthComponent.Suicide_Hooks.Wrap((self, killer, inflictor, type) =>
            {
                if (!self.alive) return;
                DamageInfo info = new DamageInfo
                {
                    damage = self.combinedHealth, attacker = killer, inflictor = inflictor, damageType = type | DamageType.BypassArmor,
                    position = self.transform.position, procCoefficient = 0f
                };
                float before = self.combinedHealth;
                self.health = 0f;
                self.shield = 0f;
                self.barrier = 0f;
                DamageReport report = new DamageReport(info, self, before, before);
                self.OnDeath(report);
            })(this, killerOverride, inflictorOverride, damageType);

        public void Die(bool noCorpse = false) =>
            On.RoR2.HealthComponent.Die_Hooks.Wrap((self, nc) =>
            {
                self.health = 0f;
                self.shield = 0f;
                self.barrier = 0f;
            })(this, noCorpse);

        public void ReviveCharacterInvisibly() =>
            On.RoR2.HealthComponent.ReviveCharacterInvisibly_Hooks.Wrap(self =>
            {
                self.health = Math.Max(1f, self.fullHealth);
                self.shield = self.fullShield;
            })(this);

        public HealthBarValues GetHealthBarValues() =>
            On.RoR2.HealthComponent.GetHealthBarValues_Hooks.Wrap(self =>
            {
                float total = Math.Max(1f, self.fullCombinedHealth + self.barrier);
                return new HealthBarValues
                {
                    healthFraction = Mathf.Clamp01(self.health / total),
                    shieldFraction = Mathf.Clamp01(self.shield / total),
                    barrierFraction = Mathf.Clamp01(self.barrier / total),
                    curseFraction = self.body && self.body.cursePenalty > 1f ? 1f - 1f / self.body.cursePenalty : 0f,
                    healthDisplayValue = (int)Math.Ceiling(self.combinedHealth),
                    maxHealthDisplayValue = (int)Math.Ceiling(self.fullHealth),
                    isBoss = self.body && self.body.isBoss,
                    isElite = self.body && self.body.isElite
                };
            })(this);

        /// <summary>
        /// This is empty here, so nothing regenerates, recharges shield or decays barrier over
        /// time. The game does all of these in this method.
        /// </summary>
        public void ServerFixedUpdate(float deltaTime) { }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;

        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onClientDamageNotified;
        public static event Action<DamageReport> onCharacterDeathGlobal;
        public static event Action<DamageReport> onServerCharacterExecuted;
        public static event Action<TeamIndex> onTeamLevelUp;
        public static event Action<CharacterBody, int> onCharacterLevelUp;
        public static event Action<Interactor, IInteractable, GameObject> OnInteractionsGlobal;

        public void OnEnable() => instance = this;
        public void OnDisable() { if (instance == this) instance = null; }

        public static void ServerDamageDealt(DamageReport damageReport) => onServerDamageDealt?.Invoke(damageReport);
        public static void NotifyInteraction(Interactor interactor, IInteractable interactable, GameObject interactableObject) =>
            OnInteractionsGlobal?.Invoke(interactor, interactable, interactableObject);

        /// <summary>
        /// Only the hook chain runs here, and the plain body does nothing. The game triggers its
        /// on-hit item effects in this method.
        /// </summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) =>
            On.RoR2.GlobalEventManager.OnHitEnemy_Hooks.Wrap((self, info, v) => { })(this, damageInfo, victim);

        /// <summary>
        /// This is empty here. In the game this method triggers the effects that apply to any hit,
        /// whether or not it hits an enemy.
        /// </summary>
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }

        public void OnCharacterDeath(DamageReport damageReport) => NotifyCharacterDeath(damageReport);

        public static void NotifyCharacterDeath(DamageReport damageReport) => onCharacterDeathGlobal?.Invoke(damageReport);

        /// <summary>
        /// This is empty here. The game applies fall damage from the impact velocity in this
        /// method.
        /// </summary>
        public void OnCharacterHitGroundServer(CharacterBody characterBody, Vector3 impactVelocity) { }

        public static void OnTeamLevelUp(TeamIndex teamIndex) => onTeamLevelUp?.Invoke(teamIndex);
    }

    public static class FriendlyFireManager
    {
        public static bool friendlyFireEnabled;

        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex)
        {
            if (!victim || !victim.body || !victim.body.teamComponent) return true;
            TeamIndex victimTeam = victim.body.teamComponent.teamIndex;
            return friendlyFireEnabled || victimTeam != attackerTeamIndex || attackerTeamIndex == TeamIndex.None;
        }

        public static bool ShouldSplashHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex) => ShouldDirectHitProceed(victim, attackerTeamIndex);
    }

    public class BlastAttack
    {
        public enum FalloffModel { None }

        public struct HitPoint
        {
            public HurtBox hurtBox;
            public Vector3 hitPosition;
            public Vector3 hitNormal;
            public float distanceSqr;
        }

        public struct Result
        {
            public int hitCount;
            public HitPoint[] hitPoints;
        }

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public AttackerFiltering attackerFiltering;
        public Vector3 position;
        public float radius;
        public FalloffModel falloffModel;
        public float baseDamage;
        public float baseForce;
        public Vector3 bonusForce;
        public bool crit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public bool canRejectForce = true;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;

        /// <summary>
        /// Both plain bodies hit nothing and report no hits. The game finds the hurt boxes within
        /// the radius, and Fire also damages them.
        /// </summary>
        public Result Fire() => On.RoR2.BlastAttack.Fire_Hooks.Wrap(self => new Result { hitPoints = Array.Empty<HitPoint>() })(this);
        public Result FireNoDamage() => On.RoR2.BlastAttack.FireNoDamage_Hooks.Wrap(self => new Result { hitPoints = Array.Empty<HitPoint>() })(this);
    }

    public enum AttackerFiltering { NeverHitSelf = 2 }

    public class BulletAttack
    {
        public enum FalloffModel { None }

        public struct BulletHit
        {
            public Vector3 direction;
            public Vector3 point;
            public Vector3 surfaceNormal;
            public float distance;
            public Collider collider;
            public HurtBox hitHurtBox;
            public GameObject entityObject;
            public int isSniperHit;
            public bool damageModifier;
        }

        public delegate bool HitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);
        public delegate bool FilterCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);

        public static readonly HitCallback defaultHitCallback = DefaultHitCallbackImplementation;
        public static readonly FilterCallback defaultFilterCallback = (BulletAttack attack, ref BulletHit hit) => true;

        public GameObject owner;
        public GameObject weapon;
        public Vector3 origin;
        public Vector3 aimVector;
        public float maxDistance = 200f;
        public float radius;
        public uint bulletCount = 1;
        public float minSpread;
        public float maxSpread;
        public float spreadPitchScale = 1f;
        public float spreadYawScale = 1f;
        public float damage = 1f;
        public float force;
        public bool isCrit;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public FalloffModel falloffModel;
        public string muzzleName = "";
        public GameObject tracerEffectPrefab;
        public GameObject hitEffectPrefab;
        public bool smartCollision;
        public bool stopperMask;
        public bool allowTrajectoryAimAssist = true;
        public float trajectoryAimAssistMultiplier = 1f;
        public HitCallback hitCallback = defaultHitCallback;
        public FilterCallback filterCallback = defaultFilterCallback;

        public DamageSource damageSource { get => damageType.damageSource; set => damageType.damageSource = value; }

        // Plain: a bullet that hits a hurt box deals its damage; nothing is ray cast.
        private static bool DefaultHitCallbackImplementation(BulletAttack bulletAttack, ref BulletHit hitInfo)
        {
            HealthComponent target = hitInfo.hitHurtBox ? hitInfo.hitHurtBox.healthComponent : null;
            if (target)
                target.TakeDamage(new DamageInfo
                {
                    damage = bulletAttack.damage, crit = bulletAttack.isCrit, attacker = bulletAttack.owner,
                    inflictor = bulletAttack.weapon, position = hitInfo.point, procCoefficient = bulletAttack.procCoefficient,
                    damageType = bulletAttack.damageType, damageColorIndex = bulletAttack.damageColorIndex, procChainMask = bulletAttack.procChainMask
                });
            return false;
        }

        /// <summary>
        /// This is empty here, so neither callback ever runs from it. The game casts its bullets
        /// along the spread directions and passes each hit through filterCallback and then
        /// hitCallback.
        /// </summary>
        public void Fire() { }
    }

    public class BullseyeSearch
    {
        public enum SortMode { Angle = 2 }

        public CharacterBody viewer;
        public Vector3 searchOrigin;
        public Vector3 searchDirection;
        public float minDistanceFilter;
        public float maxDistanceFilter = float.PositiveInfinity;
        public float minAngleFilter;
        public float maxAngleFilter = 180f;
        public TeamMask teamMaskFilter;
        public bool filterByLoS = true;
        public bool filterByDistinctEntity;
        public SortMode sortMode;
        private List<HurtBox> candidates = new List<HurtBox>();

        // Plain: the main hurt box of every living body in range.
        public void RefreshCandidates()
        {
            candidates = new List<HurtBox>();
            foreach (HealthComponent health in HealthComponent.readOnlyInstancesList)
            {
                // teamMaskFilter, filterByLoS, the angle filters and filterByDistinctEntity are
                // not applied here. The game drops candidates by team, line of sight and angle.
                if (!health || !health.alive || !health.body || health.body == viewer) continue;
                HurtBox box = health.body.mainHurtBox;
                if (!box) continue;
                float distance = Vector3.Distance(searchOrigin, box.transform.position);
                if (distance < minDistanceFilter || distance > maxDistanceFilter) continue;
                candidates.Add(box);
            }
            candidates = sortMode == SortMode.Angle
                ? candidates.OrderBy(b => Vector3.Angle(searchDirection, b.transform.position - searchOrigin)).ToList()
                : candidates.OrderBy(b => Vector3.Distance(searchOrigin, b.transform.position)).ToList();
        }

        public void FilterOutGameObject(GameObject gameObject) => candidates.RemoveAll(b => b.healthComponent && b.healthComponent.gameObject == gameObject);

        public IEnumerable<HurtBox> GetResults() => candidates.ToArray();
    }

    public class DotController : MonoBehaviour
    {
        public enum DotIndex
        {
            Bleed, SuperBleed, Burn, StrongerBurn, Poison, Blight, Fracture, Frost
        }

        public class DotDef
        {
            public float interval;
            public float damageCoefficient;
            public DamageColorIndex damageColorIndex;
            public BuffDef associatedBuff;
            public BuffDef terminalTimedBuff;
            public float terminalTimedBuffDuration;
            public bool resetTimerOnAdd;
        }

        private class DotStack
        {
            public DotIndex dotIndex;
            public DotDef dotDef;
            public GameObject attackerObject;
            public TeamIndex attackerTeam;
            public float timer;
            public float totalDuration;
            public float damage;
            public DamageTypeCombo damageType;
        }

        private static readonly Dictionary<GameObject, DotController> controllers = new Dictionary<GameObject, DotController>();

        public GameObject victimObject;
        private List<DotStack> dotStackList = new List<DotStack>();

        public static DotController FindDotController(GameObject victimObject)
        {
            if (!victimObject) return null;
            if (controllers.TryGetValue(victimObject, out DotController controller) && controller) return controller;
            controller = victimObject.GetComponent<DotController>();
            if (controller) controllers[victimObject] = controller;
            return controller;
        }

        public bool HasDotActive(DotIndex dotIndex) => dotStackList.Exists(s => s.dotIndex == dotIndex);

        private void RemoveDotStackAtServer(int dotStackIndex)
        {
            if (dotStackIndex >= 0 && dotStackIndex < dotStackList.Count) dotStackList.RemoveAt(dotStackIndex);
        }
    }

    public class DelayBlast : MonoBehaviour
    {
        public Vector3 position;
        public GameObject attacker;
        public GameObject inflictor;
        public float baseDamage;
        public bool crit;
        public float baseForce;
        public float radius;
        public float maxTimer;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public BlastAttack.FalloffModel falloffModel;
        public GameObject explosionEffect;
        public GameObject delayEffect;
        public TeamIndex teamIndex;
        public BlastAttack blastAttackOverride;

        public void Detonate() => On.RoR2.DelayBlast.Detonate_Hooks.Wrap(self =>
        {
            BlastAttack attack = self.blastAttackOverride ?? new BlastAttack
            {
                position = self.position, attacker = self.attacker, inflictor = self.inflictor, baseDamage = self.baseDamage,
                crit = self.crit, baseForce = self.baseForce, radius = self.radius, procCoefficient = self.procCoefficient,
                damageType = self.damageType, damageColorIndex = self.damageColorIndex, falloffModel = self.falloffModel,
                teamIndex = self.teamIndex
            };
            // Unless a hook on BlastAttack.Fire deals damage, detonation here only destroys the
            // object. This is because the plain Fire in this stub hits nothing.
            attack.Fire();
            Destroy(self.gameObject);
        })(this);
    }

    public class EffectData
    {
        public Vector3 origin;
        public Vector3 start;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public Color32 color = new Color32(255, 255, 255, 255);
        public float genericFloat;
        public uint genericUInt;
        public bool genericBool;
        public GameObject rootObject;
        public short modelChildIndex = -1;

        public void SetNetworkedObjectReference(GameObject networkedObject) => rootObject = networkedObject;
        public void SetHurtBoxReference(HurtBox hurtBox) => rootObject = hurtBox ? hurtBox.gameObject : null;
        public void SetHurtBoxReference(GameObject gameObject) => rootObject = gameObject;
        public EffectData Clone() => (EffectData)MemberwiseClone();
    }

    public class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
        public bool positionAtReferencedTransform;
        public bool parentToReferencedTransform;
        public bool applyScale;
        public string soundName;
        public bool disregardZScale;
    }

    // Effects are visual only: spawning one creates nothing.
    public static class EffectManager
    {
        /// <summary>
        /// The game instantiates the effect prefab. When transmit is true, it also sends the effect
        /// to the other clients.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit) { }
        public static void SimpleEffect(GameObject effectPrefab, Vector3 position, Quaternion rotation, bool transmit) { }
        public static void SimpleImpactEffect(GameObject effectPrefab, Vector3 hitPos, Vector3 normal, bool transmit) { }
        public static void SimpleImpactEffect(GameObject effectPrefab, Vector3 hitPos, Vector3 normal, Color color, bool transmit) { }
        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit) { }
    }
}
