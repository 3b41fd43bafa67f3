// Stand-in for the game's EntityStates, written from this plugin's calls.
using RoR2;
using RoR2.Audio;
using RoR2.Projectile;
using UnityEngine;

namespace EntityStates
{
    public class BasicMeleeAttack : BaseState
    {
        [SerializeField] public float damageCoefficient;
        [SerializeField] public float procCoefficient;
        [SerializeField] public GameObject hitEffectPrefab;
        [SerializeField] public string swingEffectMuzzleString;
        [SerializeField] public NetworkSoundEventDef impactSound;

        public float duration;

        public virtual void PlayAnimation() { }
        public virtual void AuthorityModifyOverlapAttack(OverlapAttack overlapAttack) { }
        /// <summary>
        /// AuthorityFireAttack and BeginMeleeAttackEffect are empty here, so no hit is dealt and no
        /// swing effect spawns; the game's versions fire the state's OverlapAttack and create the
        /// swing effect at swingEffectMuzzleString. No OnEnter here sets duration or builds the
        /// attack either.
        /// </summary>
        public virtual void AuthorityFireAttack() { }
        public virtual void OnMeleeHitAuthority() { }
        public void BeginMeleeAttackEffect() { }
    }
}

namespace EntityStates.Loader
{
    public class BaseSwingChargedFist : BasicMeleeAttack
    {
        public static float velocityDamageCoefficient;

        [SerializeField] public float minLungeSpeed;
        [SerializeField] public float maxLungeSpeed;
        [SerializeField] public float minDuration;
        [SerializeField] public float maxDuration;

        public float charge;

        // The lunge adds the aim direction scaled between the two speeds by the charge.
        public static Vector3 CalculateLungeVelocity(Vector3 currentVelocity, Vector3 aimDirection, float charge, float minLungeSpeed, float maxLungeSpeed)
            => currentVelocity + aimDirection * Mathf.Lerp(minLungeSpeed, maxLungeSpeed, charge);
    }

    public class SwingChargedFist : BaseSwingChargedFist
    {
    }

    public class BaseChargeFist : BaseSkillState
    {
        public static string enterSFXString;
        public static string startChargeLoopSFXString;
        public static string endChargeLoopSFXString;
        public static GameObject chargeVfxPrefab;
        public static GameObject crosshairOverridePrefab;
        public static float walkSpeedCoefficient;

        [SerializeField] public float baseChargeDuration;
    }

    public class ChargeFist : BaseChargeFist
    {
    }
}

namespace EntityStates.Commando.CommandoWeapon
{
    public class FireFMJ : BaseState
    {
        [SerializeField] public GameObject projectilePrefab;
        [SerializeField] public float damageCoefficient;
        [SerializeField] public float baseDuration;

        public virtual void ModifyProjectileInfo(ref FireProjectileInfo fireProjectileInfo) { }
    }

    public class FirePistol2 : BaseSkillState
    {
        public static float baseDuration;
        public static string firePistolSoundString;
        public static GameObject muzzleEffectPrefab;
        public static GameObject tracerEffectPrefab;
        public static GameObject hitEffectPrefab;
        public static float recoilAmplitude;
        public static float damageCoefficient;
        public static float force;
        public static float trajectoryAimAssistMultiplier;
        public static float spreadBloomValue;
    }

    public class ReloadPistols : BaseState
    {
    }
}

namespace EntityStates.Railgunner.Weapon
{
    public interface IBaseWeaponState
    {
        bool CanScope();
    }

    public class FireSnipeHeavy : BaseSkillState
    {
        [SerializeField] public float baseDuration;
    }
}

namespace EntityStates.Railgunner.Scope
{
    public class BaseScopeState : BaseSkillState
    {
        [SerializeField] public GameObject scopeOverlayPrefab;
        [SerializeField] public GameObject crosshairOverridePrefab;
        [SerializeField] public CharacterCameraParams cameraParams;
        [SerializeField] public float cameraOverridePriority;
    }

    public class WindUpScopeHeavy : BaseScopeState
    {
        [SerializeField] public float baseDuration;
        [SerializeField] public string enterSoundString;
    }

    public class ActiveScopeHeavy : BaseScopeState
    {
        [SerializeField] public LoopSoundDef loopSound;
    }

    public class WindDownScopeHeavy : BaseScopeState
    {
        [SerializeField] public float baseDuration;
        [SerializeField] public string enterSoundString;
    }
}

namespace EntityStates.Railgunner.Reload
{
    public class Waiting : BaseState
    {
        private bool reloadQueued;

        public void QueueReload() => reloadQueued = true;
    }

    public class Reloading : BaseState
    {
        [SerializeField] public float baseDuration;
        [SerializeField] public float boostWindowDelay;
        [SerializeField] public float boostWindowDuration;
        [SerializeField] public float boostGracePeriod;
        [SerializeField] public GameObject overlayPrefab;

        public override void OnEnter() => On.EntityStates.Railgunner.Reload.Reloading.OnEnter_Hooks.Wrap(s => s.OnEnterPlain())(this);

        private void OnEnterPlain() { base.OnEnter(); }
    }

    public class BoostConfirm : BaseState
    {
        [SerializeField] public float duration;

        public override void OnEnter() => On.EntityStates.Railgunner.Reload.BoostConfirm.OnEnter_Hooks.Wrap(s => s.OnEnterPlain())(this);

        private void OnEnterPlain() { base.OnEnter(); }
    }

    public class Boosted : BaseState
    {
        private bool boostConsumed;

        public void ConsumeBoost(bool queueReload) => boostConsumed = true;
    }
}

namespace EntityStates.Seeker
{
    public class SeekerInitialWeaponState : BaseState
    {
    }

    public class SpiritPunch : BaseSkillState
    {
        [SerializeField] public GameObject projectilePrefab;
        [SerializeField] public GameObject projectileFinisherPrefab;
        [SerializeField] public float damageCoefficient;
        [SerializeField] public float comboDamageCoefficient;
        [SerializeField] public float procCoefficient;
        [SerializeField] public float dmgBuffIncrease;

        public override void OnEnter() => On.EntityStates.Seeker.SpiritPunch.OnEnter_Hooks.Wrap(s => s.OnEnterPlain())(this);

        private void OnEnterPlain() { base.OnEnter(); }
    }

    public class SojournBase : BaseSkillState
    {
        [SerializeField] public RoR2.AsyncManagement.EntityStateGameObject vehiclePrefab;

        public override void OnEnter() => On.EntityStates.Seeker.SojournBase.OnEnter_Hooks.Wrap(s => s.OnEnterPlain())(this);

        // The server spawns the vehicle where the body is and seats the body in it.
        private void OnEnterPlain()
        {
            base.OnEnter();
            GameObject prefab = vehiclePrefab?.gameObject;
            if (!UnityEngine.Networking.NetworkServer.active || !prefab || !gameObject) return;
            GameObject vehicle = UnityEngine.Object.Instantiate(prefab, transform.position, transform.rotation);
            UnityEngine.Networking.NetworkServer.Spawn(vehicle);
            RoR2.VehicleSeat seat = vehicle.GetComponent<RoR2.VehicleSeat>();
            if (seat) seat.AssignPassenger(gameObject);
        }
    }

    public class Sojourn : SojournBase
    {
    }
}
