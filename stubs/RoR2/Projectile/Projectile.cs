// Stand-in for the game (RoR2.Projectile), written from this plugin's calls.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public GameObject target;
        public float damage;
        public float force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public float speedOverride;
        public DamageTypeCombo? damageTypeOverride;
    }

    public struct ProjectileImpactInfo
    {
        public Collider collider;
    }

    public class ProjectileManager : MonoBehaviour
    {
        public static ProjectileManager instance { get; set; }

        private void Awake() { instance = this; }

        /// <summary>
        /// Every call goes straight to the server path in this stub, with no check for
        /// NetworkServer.active; in the game a client sends the request to the server instead.
        /// </summary>
        public void FireProjectile(FireProjectileInfo fireProjectileInfo) => FireProjectileServer(fireProjectileInfo, null, 0, 0.0);

        public void FireProjectileWithoutDamageType(GameObject prefab, Vector3 position, Quaternion rotation, GameObject owner, float damage, float force, bool crit, DamageColorIndex damageColorIndex = DamageColorIndex.Default, GameObject target = null, float speedOverride = -1f)
        {
            FireProjectile(new FireProjectileInfo { projectilePrefab = prefab, position = position, rotation = rotation, owner = owner, damage = damage, force = force, crit = crit, damageColorIndex = damageColorIndex, target = target, speedOverride = speedOverride });
        }

        public GameObject FireProjectileImmediateServer(FireProjectileInfo fireProjectileInfo, NetworkConnection clientAuthorityOwner = null, ushort predictionId = 0, double fastForwardTime = 0.0)
        {
            if (!fireProjectileInfo.projectilePrefab) return null;
            // The projectile is only instantiated here and is never passed to NetworkServer.Spawn,
            // which the game uses so that clients see it.
            GameObject projectile = Object.Instantiate(fireProjectileInfo.projectilePrefab, fireProjectileInfo.position, fireProjectileInfo.rotation);
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            if (controller) InitializeProjectile(controller, fireProjectileInfo);
            return projectile;
        }

        public void FireProjectileServer(FireProjectileInfo fireProjectileInfo, NetworkConnection clientAuthorityOwner = null, ushort predictionId = 0, double fastForwardTime = 0.0)
            => On.RoR2.Projectile.ProjectileManager.FireProjectileServer_Hooks.Wrap((self, info, connection, prediction, fastForward) => self.FireProjectileImmediateServer(info, connection, prediction, fastForward))(this, fireProjectileInfo, clientAuthorityOwner, predictionId, fastForwardTime);

        public static void InitializeProjectile(ProjectileController projectileController, FireProjectileInfo fireProjectileInfo)
            => On.RoR2.Projectile.ProjectileManager.InitializeProjectile_Hooks.Wrap((controller, info) =>
            {
                if (!controller) return;
                controller.owner = info.owner;
                controller.procChainMask = info.procChainMask;
                ProjectileDamage damage = controller.GetComponent<ProjectileDamage>();
                if (damage)
                {
                    damage.damage = info.damage;
                    damage.force = info.force;
                    damage.crit = info.crit;
                    damage.damageColorIndex = info.damageColorIndex;
                }
            })(projectileController, fireProjectileInfo);
    }

    public class ProjectileController : MonoBehaviour
    {
        public GameObject ghostPrefab;
        public UnityEngine.AddressableAssets.AssetReferenceGameObject ghostPrefabAddress;
        public ProjectileGhostController ghost;
        public GameObject owner;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public bool allowPrediction = true;

        /// <summary>
        /// Start does nothing beyond its hooks in this stub; the game's Start sets the projectile
        /// up, including spawning its ghost.
        /// </summary>
        private void Start() => On.RoR2.Projectile.ProjectileController.Start_Hooks.Wrap(self => { })(this);
    }

    public class ProjectileGhostController : MonoBehaviour { }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public bool crit;
        public float force;
        public DamageColorIndex damageColorIndex;
    }

    public class ProjectileSimple : MonoBehaviour
    {
        public float lifetime = 5f;
        public float desiredForwardSpeed;
    }

    public class ProjectileExplosion : MonoBehaviour
    {
        public float blastRadius;
        public float blastDamageCoefficient;
        public float blastProcCoefficient = 1f;
        public GameObject explosionEffect;
        public GameObject blastImpactEffect;
    }

    public class ProjectileImpactExplosion : ProjectileExplosion
    {
        public GameObject impactEffect;
        public float lifetime;
        public bool destroyOnEnemy = true;
        public bool destroyOnWorld;
        public bool destroyOnDistance;
        public float maxDistance = 1000f;

        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
            => On.RoR2.Projectile.ProjectileImpactExplosion.OnProjectileImpact_Hooks.Wrap((self, info) => { })(this, impactInfo);
    }

    public class ProjectileOverlapAttack : MonoBehaviour
    {
        public float damageCoefficient = 1f;
        public GameObject impactEffect;
        public float overlapProcCoefficient = 1f;
        public UnityEvent onServerHit = new UnityEvent();

        public void AddToDamageCoefficient(float bonus) { damageCoefficient += bonus; }
    }
}
