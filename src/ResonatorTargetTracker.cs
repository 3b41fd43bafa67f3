/*
 * On the instance with authority, picks the enemy hurtbox closest in angle to the aim ray, exposes
 * it as CurrentTarget and keeps an attack reticle on it. A search runs every 0.05 s, and between
 * searches only the reticle is refreshed. When a search finds nothing, a still-valid target is
 * kept for a short grace period before being cleared; an invalid one is cleared at once.
 */
using RoR2;
using System.Linq;
using UnityEngine;

namespace HurricaneDifficulty
{
    internal sealed class ResonatorTargetTracker : MonoBehaviour
    {
        private const float UpdateInterval = 0.05f;
        private const float MaxTargetDistance = 1000f;
        private const float MaxTargetAngle = 30f;
        private const float LostTargetGraceDuration = 0.35f;

        [SerializeField]
        private GameObject indicatorPrefab;

        private CharacterBody body;
        private InputBankTest inputBank;
        private Indicator indicator;
        private DroneTechIndicatorController indicatorController;
        private float updateStopwatch;
        private float lostTargetStopwatch;

        internal HurtBox CurrentTarget { get; private set; }

        internal void Configure(GameObject targetIndicatorPrefab)
        {
            indicatorPrefab = targetIndicatorPrefab;
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            inputBank = GetComponent<InputBankTest>();

            // Awake reads indicatorPrefab once, so a prefab passed to Configure after the
            // component has awoken creates no indicator.
            if (indicatorPrefab)
                indicator = new Indicator(gameObject, indicatorPrefab);
        }

        private void OnEnable()
        {
            if (indicator != null)
                indicator.active = true;
        }

        private void OnDisable()
        {
            // Disabling drops the target, so no stale HurtBox is kept.
            SetTarget(null);
            if (indicator != null)
                indicator.active = false;
        }

        private void FixedUpdate()
        {
            if (!body || !inputBank || !Util.HasEffectiveAuthority(gameObject))
                return;

            updateStopwatch -= Time.fixedDeltaTime;
            if (updateStopwatch > 0f)
            {
                UpdateIndicatorReticle();
                return;
            }

            // Adding the interval instead of resetting the stopwatch keeps the average cadence at
            // 0.05 s even when that is not a whole number of physics steps.
            updateStopwatch += UpdateInterval;
            HurtBox foundTarget = FindBestTarget(body, new Ray(inputBank.aimOrigin,
                inputBank.aimDirection));
            if (foundTarget)
            {
                lostTargetStopwatch = 0f;
                SetTarget(foundTarget);
            }
            else if (CurrentTarget && IsTargetValid(CurrentTarget))
            {
                // Grace time counts search periods, so about seven empty searches in a row drop a
                // still-valid target.
                lostTargetStopwatch += UpdateInterval;
                if (lostTargetStopwatch >= LostTargetGraceDuration)
                    SetTarget(null);
            }
            else
                SetTarget(null);

            UpdateIndicatorReticle();
        }

        private void SetTarget(HurtBox target)
        {
            CurrentTarget = target;
            if (indicator != null)
                indicator.targetTransform = target ? target.transform : null;
        }

        private void UpdateIndicatorReticle()
        {
            if (indicator == null || !indicator.hasVisualizer)
                return;

            // The reticle controller is looked up once from the visualizer instance and then
            // cached.
            if (indicatorController == null)
                indicatorController = indicator.visualizerInstance
                    .GetComponent<DroneTechIndicatorController>();
            if (!indicatorController)
                return;

            indicatorController.ShowNeutralReticle(false);
            indicatorController.ShowHealReticle(false);
            // The attack reticle shows only while a target is set; the neutral and heal reticles
            // stay hidden.
            indicatorController.ShowAttackReticle(CurrentTarget);
        }

        private static HurtBox FindBestTarget(CharacterBody viewer, Ray aimRay)
        {
            // A body without a team component searches as if it were on the player team.
            TeamIndex viewerTeam = viewer.teamComponent ?
                viewer.teamComponent.teamIndex : TeamIndex.Player;
            BullseyeSearch search = new BullseyeSearch
            {
                viewer = viewer,
                searchOrigin = aimRay.origin,
                searchDirection = aimRay.direction,
                minDistanceFilter = 0f,
                maxDistanceFilter = MaxTargetDistance,
                teamMaskFilter = TeamMask.GetEnemyTeams(viewerTeam),
                filterByLoS = true,
                filterByDistinctEntity = true,
                sortMode = BullseyeSearch.SortMode.Angle,
                maxAngleFilter = MaxTargetAngle,
            };

            search.RefreshCandidates();
            // Results are sorted by angle, so the first valid one is the best aligned;
            // filterByDistinctEntity keeps one hurtbox per body.
            return search.GetResults().FirstOrDefault(IsTargetValid);
        }

        private static bool IsTargetValid(HurtBox hurtBox)
        {
            CharacterBody targetBody = hurtBox?.healthComponent?.body;
            return hurtBox && hurtBox.healthComponent
                && hurtBox.healthComponent.alive && targetBody
                && !targetBody.isPlayerControlled;
        }
    }
}
