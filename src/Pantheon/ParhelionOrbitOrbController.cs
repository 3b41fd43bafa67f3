/*
 * Drives a networked orb that circles a fixed anchor point. Its radius grows, holds and then
 * shrinks over a fixed lifetime while it deals periodic contact damage and runs one of two timed
 * attacks chosen by its kind. The server calls ServerInitialize to set the owner, geometry, health
 * and damage, then FixedUpdate advances the elapsed time, moves the orb, applies damage and runs
 * the attack. The orb is destroyed with a final blast when its lifetime ends, or silently as soon
 * as the owner dies or the challenge state no longer matches. Clients receive the same values
 * through OnSerialize/OnDeserialize and reproduce the motion by smoothing toward the position
 * computed from their own elapsed counter.
 */
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Pantheon {
internal enum ParhelionOrbKind : byte
{
    Gold,
    Moon
}

internal sealed class ParhelionOrbitOrbController : NetworkBehaviour
{
    private const float StartRadius = 1f;
    private const float MaximumRadius = 20f;
    private const float RadiusSpeed = 2f;
    private const float HoldDuration = 3f;
    private const float AngularSpeed = 45f;
    private const float ContactDamageCoefficient = 3f;
    private const float NaturalExplosionRadius = 8f;
    private const float AbilityCooldown = 6f;
    private const float GoldWarningDuration = 2f;
    private const float GoldStrikeRadius = 5f;
    private const float GoldStrikeDamageCoefficient = 5.5f;
    private const float MoonProjectileDamageCoefficient = 1.5f;
    private const float MoonHorizontalSpeed = 35f;
    private const int MoonProjectileCount = 6;
    private const float MoonVolleyInterval = 0.12f;

    private CharacterBody body;
    private HealthComponent health;
    private SphereCollider hurtBoxCollider;
    private GameObject ownerObject;
    private CharacterBody ownerBody;
    private Transform visual;
    private Vector3 anchor;
    private float initialAngle;
    private float diameter;
    private float desiredHealth;
    private float ownerDamage;
    private float elapsed;
    private float contactTimer;
    private bool initialized;
    private ParhelionOrbKind kind;
    private bool goldStrikePending;
    private float goldStrikeTimer;
    private Vector3 goldStrikePosition;
    private int moonVolleyRemaining;
    private float moonVolleyTimer;
    /// <summary>
    /// Starts at the full cooldown, so the first attack happens six seconds after spawn rather than
    /// on the first tick.
    /// </summary>
    private float abilityTimer = AbilityCooldown;

    private float ExpandDuration => 9.5f;
    /// <summary>
    /// 9.5 * 2 + 3 = 22 seconds: 9.5 s growing, 3 s held at full radius, then 9.5 s shrinking.
    /// </summary>
    private float TotalDuration => ExpandDuration * 2f + HoldDuration;

    private void Awake()
    {
        body = GetComponent<CharacterBody>();
        health = GetComponent<HealthComponent>();
        // The hurt box is looked up by child name; if it is absent, UpdatePresentation skips the
        // collider resize.
        hurtBoxCollider = transform.Find("ParhelionOrbHurtBox")?.GetComponent<SphereCollider>();
        ModelLocator modelLocator = GetComponent<ModelLocator>();
        Transform modelRoot = modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform : transform;
        visual = FindDescendant(modelRoot, "ParhelionOrbitOrbVisual");
    }

    /// <summary>
    /// Damage is fixed from owner.damage at this moment, so later changes to the owner's stats do
    /// not affect this orb. ConfigureBody needs initialized set first, because it returns early
    /// otherwise.
    /// </summary>
    internal void ServerInitialize(CharacterBody owner, Vector3 fixedAnchor, float angle, float orbDiameter, float orbHealth, ParhelionOrbKind orbKind)
    {
        ownerObject = owner.gameObject;
        ownerBody = owner;
        anchor = fixedAnchor;
        initialAngle = angle;
        diameter = orbDiameter;
        desiredHealth = orbHealth;
        ownerDamage = owner.damage;
        kind = orbKind;
        initialized = true;
        ConfigureBody();
        UpdatePresentation();
        UpdateOrbitPosition();
    }

    private void Start()
    {
        ResolveOwner();
        // Repeats the configuration that ServerInitialize already applied; the assignments are
        // idempotent. On a client this only takes effect if OnDeserialize has already set
        // initialized.
        ConfigureBody();
        UpdatePresentation();
    }

    private void FixedUpdate()
    {
        if (!NetworkServer.active)
        {
            // Clients advance their own elapsed between updates; each deserialized elapsed value
            // from the server resynchronizes it.
            elapsed += Time.fixedDeltaTime;
            // Moves 45% of the way toward the computed point each tick, which smooths corrections
            // when a new elapsed value arrives.
            transform.position = Vector3.Lerp(transform.position, CalculatePosition(), 0.45f);
            transform.Rotate(Vector3.up, AngularSpeed * Time.fixedDeltaTime, Space.World);
            return;
        }

        if (!initialized || !health || !health.alive)
        {
            return;
        }

        // Checked every tick, so the orb disappears without its final blast once the owner dies or
        // the encounter leaves this state.
        if (!ResolveOwner() || !IsRainPhaseThreeActive())
        {
            NetworkServer.Destroy(gameObject);
            return;
        }

        elapsed += Time.fixedDeltaTime;
        UpdateOrbitPosition();
        ProcessContactDamage();
        ProcessAbility();

        if (elapsed >= TotalDuration)
        {
            // Reached at 22 s. The blast has no falloff, so everything within 8 units takes the
            // full 3x owner damage.
            FireBlast(NaturalExplosionRadius, ContactDamageCoefficient, transform.position);
            SpawnNaturalExplosionEffect();
            NetworkServer.Destroy(gameObject);
        }
    }

    /// <summary>
    /// Recovers the body from the stored object, which is the only owner reference a client
    /// receives. The result also requires the owner to be alive.
    /// </summary>
    private bool ResolveOwner()
    {
        if (!ownerBody && ownerObject)
        {
            ownerBody = ownerObject.GetComponent<CharacterBody>();
        }
        return ownerBody && ownerBody.healthComponent && ownerBody.healthComponent.alive;
    }

    private void ConfigureBody()
    {
        if (!initialized || !body || !health)
        {
            return;
        }

        body.baseMaxHealth = desiredHealth;
        // Zeroing the per-level growth keeps max health and damage equal to the given values
        // whatever the level.
        body.levelMaxHealth = 0f;
        body.baseDamage = ownerDamage;
        body.levelDamage = 0f;
        if (body.teamComponent)
        {
            body.teamComponent.teamIndex = TeamIndex.Monster;
        }
        // Stats must be recalculated before fullHealth reflects the new baseMaxHealth below.
        body.RecalculateStats();
        if (NetworkServer.active)
        {
            health.Networkhealth = health.fullHealth;
            health.Networkshield = 0f;
        }
    }

    private void UpdatePresentation()
    {
        if (!initialized)
        {
            return;
        }

        if (hurtBoxCollider)
        {
            hurtBoxCollider.radius = diameter * 0.5f;
        }

        if (visual)
        {
            // The scale is reset to one before measuring, so the renderer bounds reflect the
            // unscaled model and repeated calls do not compound.
            visual.localScale = Vector3.one;
            Renderer[] renderers = visual.GetComponentsInChildren<Renderer>(true);
            Bounds bounds = default;
            bool boundsInitialized = false;
            foreach (Renderer renderer in renderers)
            {
                // Particle, trail and line renderers are skipped because their bounds do not
                // describe the orb's shape.
                if (!renderer.enabled || renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer)
                {
                    continue;
                }
                if (!boundsInitialized)
                {
                    bounds = renderer.bounds;
                    boundsInitialized = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }
            float baseSize = boundsInitialized ? Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)) : 1f;
            // Scales the largest bounds dimension to the diameter. For example, a 2-unit model
            // with diameter 6 gets scale 3. The 0.1 floor avoids division by zero for a degenerate
            // model.
            visual.localScale = Vector3.one * (diameter / Mathf.Max(0.1f, baseSize));
            ParhelionThreefoldContent.ApplyColor(visual.gameObject, kind);
        }
    }

    private void UpdateOrbitPosition()
    {
        transform.position = CalculatePosition();
        transform.Rotate(Vector3.up, AngularSpeed * Time.fixedDeltaTime, Space.World);
    }

    private Vector3 CalculatePosition()
    {
        float radius;
        // Example: at 9.5 s the radius is 1 + 9.5 * 2 = 20. It stays at 20 until 12.5 s, and at 22
        // s it is 20 - 9.5 * 2 = 1.
        if (elapsed <= ExpandDuration)
        {
            radius = StartRadius + elapsed * RadiusSpeed;
        }
        else if (elapsed <= ExpandDuration + HoldDuration)
        {
            radius = MaximumRadius;
        }
        else
        {
            radius = MaximumRadius - (elapsed - ExpandDuration - HoldDuration) * RadiusSpeed;
        }
        radius = Mathf.Max(0f, radius);
        // At 45 degrees per second one lap takes 8 seconds, offset by the orb's starting angle.
        float radians = (initialAngle + elapsed * AngularSpeed) * Mathf.Deg2Rad;
        return anchor + new Vector3(Mathf.Cos(radians), 0f, Mathf.Sin(radians)) * radius;
    }

    private void ProcessContactDamage()
    {
        // The timer starts at zero, so the first contact blast fires on the first server tick,
        // then every 0.5 s.
        contactTimer -= Time.fixedDeltaTime;
        if (contactTimer > 0f)
        {
            return;
        }
        contactTimer = 0.5f;
        // Reaches 0.6 units beyond the hurt box surface. For example, diameter 4 gives a blast
        // radius of 2.6.
        FireBlast(diameter * 0.5f + 0.6f, ContactDamageCoefficient, transform.position);
    }

    private void ProcessAbility()
    {
        abilityTimer -= Time.fixedDeltaTime;
        if (kind == ParhelionOrbKind.Gold)
        {
            ProcessGoldAbility();
        }
        else
        {
            ProcessMoonAbility();
        }
    }

    private void ProcessGoldAbility()
    {
        // The cooldown resets even when no player is found, so a failed search still waits six
        // seconds. The timer keeps counting down during the 2 s warning, so a new strike cannot be
        // scheduled until the pending one resolves.
        if (!goldStrikePending && abilityTimer <= 0f)
        {
            CharacterBody target = FindNearestPlayer();
            abilityTimer = AbilityCooldown;
            if (!target)
            {
                return;
            }
            // The marked spot is fixed at selection time; the player can leave it during the
            // warning.
            goldStrikePosition = FindGroundPosition(target.footPosition);
            goldStrikeTimer = GoldWarningDuration;
            goldStrikePending = true;
            EffectManager.SpawnEffect(ParhelionThreefoldContent.GoldWarningEffect, new EffectData
            {
                origin = goldStrikePosition,
                scale = GoldStrikeRadius,
                genericFloat = GoldWarningDuration
            }, true);
        }

        if (!goldStrikePending)
        {
            return;
        }
        goldStrikeTimer -= Time.fixedDeltaTime;
        if (goldStrikeTimer > 0f)
        {
            return;
        }
        goldStrikePending = false;
        EffectManager.SpawnEffect(ParhelionThreefoldContent.GoldPillarEffect, new EffectData
        {
            origin = goldStrikePosition,
            scale = GoldStrikeRadius
        }, true);
        FireBlast(GoldStrikeRadius, GoldStrikeDamageCoefficient, goldStrikePosition);
    }

    private void ProcessMoonAbility()
    {
        if (abilityTimer <= 0f && moonVolleyRemaining <= 0)
        {
            abilityTimer = AbilityCooldown;
            moonVolleyRemaining = MoonProjectileCount;
            // With the timer at zero, the first shot fires on this same tick. The remaining five
            // follow at 0.12 s intervals, so a volley spans about 0.6 s.
            moonVolleyTimer = 0f;
        }
        if (moonVolleyRemaining <= 0)
        {
            return;
        }
        moonVolleyTimer -= Time.fixedDeltaTime;
        if (moonVolleyTimer > 0f)
        {
            return;
        }
        moonVolleyTimer = MoonVolleyInterval;
        moonVolleyRemaining--;
        FirePredictiveMoonProjectile();
    }

    private void FirePredictiveMoonProjectile()
    {
        // The nearest player is chosen per shot, so shots in one volley can change target.
        CharacterBody target = FindNearestPlayer();
        if (!target || !ProjectileManager.instance)
        {
            return;
        }

        Vector3 origin = transform.position;
        Vector3 velocity = target.characterMotor ? target.characterMotor.velocity : target.GetComponent<Rigidbody>()?.velocity ?? Vector3.zero;
        Vector3 predicted = target.footPosition;
        // Flight time is the horizontal distance divided by 35, clamped to 0.65–2.75 s. For
        // example, 35 units gives 1 s.
        float duration = Mathf.Clamp(HorizontalDistance(origin, predicted) / MoonHorizontalSpeed, 0.65f, 2.75f);
        // Fixed-point refinement: aim where the target will be after the current flight time, then
        // recompute the flight time for that new point, four times over. For a target 35 units
        // away moving 10 units/s directly away, the times go 1 s, 1.29 s, 1.37 s and so on.
        for (int i = 0; i < 4; i++)
        {
            predicted = target.footPosition + velocity * duration;
            duration = Mathf.Clamp(HorizontalDistance(origin, predicted) / MoonHorizontalSpeed, 0.65f, 2.75f);
        }

        // Computes the launch velocity that reaches the predicted point in the chosen time.
        // speedOverride below uses its magnitude so the projectile's speed matches that arc.
        Vector3 velocityToTarget = Trajectory.CalculateInitialVelocityFromTime(origin, predicted, duration, 0f, float.PositiveInfinity);
        ProjectileManager.instance.FireProjectile(new FireProjectileInfo
        {
            projectilePrefab = ParhelionThreefoldContent.MoonProjectilePrefab,
            position = origin,
            rotation = Util.QuaternionSafeLookRotation(velocityToTarget),
            owner = ownerObject ? ownerObject : gameObject,
            damage = ownerDamage * MoonProjectileDamageCoefficient,
            force = 300f,
            crit = ownerBody && Util.CheckRoll(ownerBody.crit, ownerBody.master),
            damageColorIndex = DamageColorIndex.Default,
            speedOverride = velocityToTarget.magnitude
        });
    }

    /// <summary>
    /// Compares squared distances from each living player's core position. It returns null when no
    /// living player exists.
    /// </summary>
    private CharacterBody FindNearestPlayer()
    {
        CharacterBody nearest = null;
        float nearestDistanceSqr = float.PositiveInfinity;
        foreach (TeamComponent teamComponent in TeamComponent.GetTeamMembers(TeamIndex.Player))
        {
            CharacterBody body = teamComponent ? teamComponent.body : null;
            if (!body || !body.healthComponent || !body.healthComponent.alive)
            {
                continue;
            }
            float distanceSqr = (body.corePosition - transform.position).sqrMagnitude;
            if (distanceSqr < nearestDistanceSqr)
            {
                nearestDistanceSqr = distanceSqr;
                nearest = body;
            }
        }
        return nearest;
    }

    private void FireBlast(float radius, float coefficient, Vector3 position)
    {
        new BlastAttack
        {
            // Falls back to the orb itself as attacker once the owner object is gone.
            attacker = ownerObject ? ownerObject : gameObject,
            inflictor = gameObject,
            teamIndex = TeamIndex.Monster,
            position = position,
            radius = radius,
            baseDamage = ownerDamage * coefficient,
            baseForce = 700f,
            falloffModel = BlastAttack.FalloffModel.None,
            procCoefficient = 1f,
            attackerFiltering = AttackerFiltering.NeverHitSelf,
            damageColorIndex = DamageColorIndex.Default
        }.Fire();
    }

    private void SpawnNaturalExplosionEffect()
    {
        GameObject effectPrefab = kind == ParhelionOrbKind.Gold
            ? ParhelionThreefoldContent.GoldPillarEffect
            : ParhelionThreefoldContent.MoonProjectilePrefab.GetComponent<ProjectileImpactExplosion>()?.explosionEffect;
        if (effectPrefab)
        {
            EffectManager.SpawnEffect(effectPrefab, new EffectData
            {
                origin = transform.position,
                scale = NaturalExplosionRadius
            }, true);
        }
    }

    private bool IsRainPhaseThreeActive()
    {
        PantheonRunController run = PantheonRunController.Instance;
        return run && run.Challenge == PantheonChallenge.Rain && run.Phase == PantheonPhase.Fighting && ownerBody && PantheonModule.IsFalseSonBossThirdPhaseBody(ownerBody);
    }

    private static Vector3 FindGroundPosition(Vector3 position)
    {
        // Casts from 10 units above the point, 200 units down, against world geometry only and
        // ignoring triggers. If nothing is hit, the original point is used.
        if (Physics.Raycast(position + Vector3.up * 10f, Vector3.down, out RaycastHit hit, 200f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
        {
            return hit.point;
        }
        return position;
    }

    private static float HorizontalDistance(Vector3 a, Vector3 b)
    {
        Vector3 delta = b - a;
        delta.y = 0f;
        return delta.magnitude;
    }

    /// <summary>
    /// Depth-first, pre-order search; it returns the first match found.
    /// </summary>
    private static Transform FindDescendant(Transform root, string name)
    {
        foreach (Transform child in root)
        {
            if (child.name == name)
            {
                return child;
            }
            Transform nested = FindDescendant(child, name);
            if (nested)
            {
                return nested;
            }
        }
        return null;
    }

    /// <summary>
    /// Writes the same full state whether or not this is the initial state. Returning true marks
    /// the data as changed on every call. The field order must match OnDeserialize exactly.
    /// </summary>
    public override bool OnSerialize(NetworkWriter writer, bool initialState)
    {
        writer.Write(ownerObject);
        writer.Write(anchor);
        writer.Write(initialAngle);
        writer.Write(diameter);
        writer.Write(desiredHealth);
        writer.Write(ownerDamage);
        writer.Write(elapsed);
        writer.Write((byte)kind);
        return true;
    }

    public override void OnDeserialize(NetworkReader reader, bool initialState)
    {
        // Only the owner object is transmitted; ResolveOwner below looks up its body.
        ownerObject = reader.ReadGameObject();
        anchor = reader.ReadVector3();
        initialAngle = reader.ReadSingle();
        diameter = reader.ReadSingle();
        desiredHealth = reader.ReadSingle();
        ownerDamage = reader.ReadSingle();
        elapsed = reader.ReadSingle();
        kind = (ParhelionOrbKind)reader.ReadByte();
        // Setting initialized on the client lets UpdatePresentation and ConfigureBody run; on
        // clients they only size and colour the visual.
        initialized = true;
        ResolveOwner();
        UpdatePresentation();
    }
}
}
