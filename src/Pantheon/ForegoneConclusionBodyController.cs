/*
 * Added to each phased boss body to adjust its behavior for the encounter. Awake swaps the
 * subtitle token on every peer. On the server only, it makes the master's AIs ignore friendly hits
 * and drop their target. In phases 2 and 3 it lowers the vacuum skill driver's health threshold.
 * In phase 3 it shrinks the fog SphereZone as the boss loses health. Each original value is
 * recorded and restored in OnDestroy. ApplyStats is a static stat hook that cuts cooldowns only
 * while this component is enabled.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Pantheon;

internal sealed class ForegoneConclusionBodyController : MonoBehaviour
{
    private CharacterBody body;
    private SphereZone ward;
    private float originalRadius;
    private float updateTimer;
    private readonly List<(AISkillDriver Driver, float MaximumHealthFraction)> drivers = new();
    private readonly List<(BaseAI Ai, bool RetaliateFriendlies)> ais = new();
    private string originalSubtitle = string.Empty;

    /// <summary>
    /// Example: a 10 second cooldown becomes 6 seconds while the component is present and enabled.
    /// </summary>
    internal static void ApplyStats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
    {
        var controller = body.GetComponent<ForegoneConclusionBodyController>();
        if (controller && controller.isActiveAndEnabled)
            args.allSkills.cooldownMultiplier *= 0.6f;
    }

    /// <summary>
    /// Marking stats dirty makes the stat hook run again, so the cooldown cut appears and
    /// disappears with the component's enabled state.
    /// </summary>
    private void OnEnable() => body.MarkAllStatsDirty();
    private void OnDisable()
    {
        if (body) body.MarkAllStatsDirty();
    }
    private void Awake()
    {
        body = GetComponent<CharacterBody>();
        // Saved before being overwritten, and put back in OnDestroy.
        originalSubtitle = body.subtitleNameToken;
        body.subtitleNameToken = "RESONATORS_PANTHEON_RAIN_VOIDLING_SUBTITLE";
        // Clients stop here. Their lists stay empty and ward stays null, so FixedUpdate and most
        // of OnDestroy do nothing on them.
        if (!NetworkServer.active) return;

        int phase = ForegoneConclusionRules.GetPhase(body.name);
        var master = body.master;
        if (master)
        {
            foreach (var ai in master.GetComponents<BaseAI>())
            {
                // The previous flag is stored so OnDestroy can restore it per AI.
                ais.Add((ai, ai.neverRetaliateFriendlies));
                ai.neverRetaliateFriendlies = true;
                ai.currentEnemy.Reset();
            }

            if (ForegoneConclusionRules.ChangesBlackHole(phase))
            {
                foreach (var driver in master.GetComponents<AISkillDriver>())
                {
                    // Only drivers whose required skill enters exactly VacuumEnter are changed;
                    // subclasses of it are not matched.
                    if (!driver.requiredSkill || driver.requiredSkill.activationState.stateType
                        != typeof(EntityStates.VoidRaidCrab.VacuumEnter)) continue;
                    drivers.Add((driver, driver.maxUserHealthFraction));
                    // With a threshold just under 0.7, the driver is used only below about 70%
                    // health.
                    driver.maxUserHealthFraction = ForegoneConclusionRules.BlackHoleMaxHealthFraction;
                }
            }
        }

        // Also warns when there is no master, because no driver could then be found.
        if (ForegoneConclusionRules.ChangesBlackHole(phase) && drivers.Count == 0)
        {
            PantheonModule.Log.LogWarning(
                $"Foregone Conclusion P{phase}: vacuum AI driver not found.");
        }

        if (phase == 3)
        {
            ward = body.GetComponent<SphereZone>();
            if (ward)
            {
                originalRadius = ward.radius;
                UpdateWard();
                // Returning here skips the missing-ward warning below.
                return;
            }
            PantheonModule.Log.LogWarning("Foregone Conclusion P3: fog SphereZone not found.");
        }
    }

    private void Start()
    {
            PantheonModule.Log.LogInfo(
            $"Foregone Conclusion P{ForegoneConclusionRules.GetPhase(body.name)} attached: " +
            $"body={body.name}, server={NetworkServer.active}, vacuum drivers={drivers.Count}, " +
            $"fog ward={ward != null}, summon controller={GetComponent<ForegoneConclusionSummonController>() != null}.");
    }

    private void FixedUpdate()
    {
        if (!NetworkServer.active || !ward) return;
        updateTimer -= Time.fixedDeltaTime;
        if (updateTimer <= 0f)
        {
            // Throttles ward updates to every 0.1 seconds of fixed time.
            updateTimer = 0.1f;
            UpdateWard();
        }
    }

    private void UpdateWard()
    {
        if (!ward || !body.healthComponent) return;
        // Example: at 40% combined health the radius is 75 + 30 = 105. Full health gives 150, and
        // zero health gives 75.
        float radius = ForegoneConclusionRules.SafeRadius(body.healthComponent.combinedHealthFraction);
        // Skipping changes of 0.01 or less avoids writing the networked radius on every tick.
        if (Mathf.Abs(ward.radius - radius) > 0.01f)
            ward.Networkradius = radius;
    }

    private void OnDestroy()
    {
        if (body) body.subtitleNameToken = originalSubtitle;
        foreach (var (driver, value) in drivers)
            if (driver) driver.maxUserHealthFraction = value;
        foreach (var (ai, value) in ais)
            if (ai) ai.neverRetaliateFriendlies = value;
        // The radius is restored only on the server, since only the server wrote the networked
        // value.
        if (NetworkServer.active && ward) ward.Networkradius = originalRadius;
    }
}
