/*
 * Adapts some monster behaviours so they work on bodies a player controls. Install attaches a
 * MonoMod detour to IronHaulerController.FixedUpdate, On hooks on Iron Hauler shooting, Solus
 * Heart boss-state entry and EntityStateMachine.SetState, and registers the audit for load.
 * Uninstall removes each of these and clears the stored detour, so it undoes Install. When no
 * Solus wing grid exists, player-controlled machines have states that need a grid swapped for a
 * safe main state. The audit below creates a Solus Heart body under an inactive root and checks
 * each of these helpers on it.
 */
using EntityStates;
using EntityStates.SolusHeart;
using MonoMod.RuntimeDetour;
using RoR2;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Debugging
{
    using Hauler = EntityStates.IronHauler.Weapon.ShootProjectile;

    internal static class PlayerMonsterCompatibility
    {
        /// <summary>
        /// Holds the detour so Uninstall can dispose it. Events registered with += are removed with
        /// -= instead.
        /// </summary>
        private static Hook haulerHook;
        internal static void Install()
        {
            haulerHook = new Hook(
                typeof(RoR2.Scripts.GameBehaviors.IronHaulerController).GetMethod("FixedUpdate", BindingFlags.NonPublic | BindingFlags.Instance),
                new Action<Action<RoR2.Scripts.GameBehaviors.IronHaulerController>, RoR2.Scripts.GameBehaviors.IronHaulerController>(HaulerUpdate));
            On.EntityStates.IronHauler.Weapon.ShootProjectile.OnEnter += HaulerShoot;
            On.EntityStates.SolusHeart.SolusHeartBossBaseState.OnEnter += HeartEnter;
            On.RoR2.EntityStateMachine.SetState += SetState;
            RoR2.RoR2Application.onLoad += PlayerMonsterCompatibilityAudit.Check;
        }

        internal static void Uninstall()
        {
            haulerHook?.Dispose();
            haulerHook = null;
            On.EntityStates.IronHauler.Weapon.ShootProjectile.OnEnter -= HaulerShoot;
            On.EntityStates.SolusHeart.SolusHeartBossBaseState.OnEnter -= HeartEnter;
            On.RoR2.EntityStateMachine.SetState -= SetState;
            RoR2.RoR2Application.onLoad -= PlayerMonsterCompatibilityAudit.Check;
        }

        private static void HaulerUpdate(Action<RoR2.Scripts.GameBehaviors.IronHaulerController> orig,
            RoR2.Scripts.GameBehaviors.IronHaulerController controller)
        {
            // On clients the original FixedUpdate never runs. On the server it runs only for
            // bodies that are not player-controlled and whose master has a BaseAI, so
            // player-driven haulers skip it.
            if (!NetworkServer.active) return;
            CharacterBody body = controller.GetComponent<CharacterBody>();
            if (body && body.master && !body.isPlayerControlled && body.master.GetComponent<RoR2.CharacterAI.BaseAI>()) orig(controller);
        }

        private static void HaulerShoot(On.EntityStates.IronHauler.Weapon.ShootProjectile.orig_OnEnter orig, Hauler state)
        {
            CharacterBody body = state.outer.GetComponent<CharacterBody>();
            // The flag is changed before orig runs, so the original OnEnter sees the new value for
            // player bodies.
            if (body && body.isPlayerControlled) state.isNonFriendly = false;
            orig(state);
        }

        private static void HeartEnter(On.EntityStates.SolusHeart.SolusHeartBossBaseState.orig_OnEnter orig,
            SolusHeartBossBaseState state)
        {
            CharacterBody body = state.outer.GetComponent<CharacterBody>();
            // The silhouette is repaired before the original OnEnter runs, so that entry finds a
            // target already set.
            if (body && body.isPlayerControlled) EnsureHeartSilhouette(body.gameObject);
            orig(state);
        }

        internal static bool EnsureHeartSilhouette(GameObject body)
        {
            // The search includes inactive children. A body with no ChipAnimator reports false and
            // is left alone.
            var animator = body.GetComponentInChildren<RoR2.SolusWeb.ChipAnimator>(true);
            if (!animator) return false;
            if (animator.targetSilhouette) return true;
            var silhouettes = body.GetComponentsInChildren<RoR2.SolusWeb.ChipSilhouette>(true);
            // Prefers the first silhouette that is not one of the two excluded names and has at
            // least one muzzle transform, then falls back to the first silhouette of any kind. The
            // result is false only when the body has none.
            animator.targetSilhouette = silhouettes.FirstOrDefault(silhouette =>
                silhouette.name != "silhouette_giant" && silhouette.name != "silhouette_rattled"
                && silhouette.projectileMuzzleTransforms != null && silhouette.projectileMuzzleTransforms.Length > 0)
                ?? silhouettes.FirstOrDefault();
            return animator.targetSilhouette;
        }

        /// <summary>
        /// Because the test uses "is", subclasses of these four states also count, while a null
        /// state never does.
        /// </summary>
        internal static bool RequiresGrid(EntityState state)
            => state is ProjectileGridAttackPatternBaseState || state is BaseNodePathfindingState
            || state is TerrainShift || state is GroundSlamState;

        private static void SetState(On.RoR2.EntityStateMachine.orig_SetState orig, EntityStateMachine machine, EntityState state)
        {
            // States are swapped only when the grid manager or its current grid is missing, and
            // only on player-controlled bodies. AI bodies and other states pass through unchanged.
            if (RequiresGrid(state) && (!RoR2.SolusWingGrid.GridManager.Instance || !RoR2.SolusWingGrid.GridManager.Instance.currentGrid))
            {
                CharacterBody body = machine.GetComponent<CharacterBody>();
                if (body && body.isPlayerControlled) state = SafeMain(machine);
            }
            orig(machine, state);
        }

        internal static EntityState SafeMain(EntityStateMachine machine)
        {
            EntityState main = EntityStateCatalog.InstantiateState(ref machine.mainStateType);
            // Falls back to Idle when the main state cannot be created or would itself need a
            // grid, so the replacement never becomes another grid state.
            return main == null || RequiresGrid(main) ? new EntityStates.Idle() : main;
        }
    }

    internal static class PlayerMonsterCompatibilityAudit
    {
        internal static void Check()
        {
            GameObject root = new GameObject("PlayerMonsterCompatibilityAudit");
            root.SetActive(false);
            try
            {
                // The inactive root means this body's Awake methods do not run, so the steps below
                // set up by hand what the DDOS state needs.
                GameObject body = UnityEngine.Object.Instantiate(BodyCatalog.FindBodyPrefab("SolusHeartBody"), root.transform);
                var animator = body.GetComponentInChildren<RoR2.SolusWeb.ChipAnimator>(true);
                // Clearing the target forces EnsureHeartSilhouette down its repair path instead of
                // the early return.
                animator.targetSilhouette = null;
                bool repaired = PlayerMonsterCompatibility.EnsureHeartSilhouette(body);
                var silhouette = animator.targetSilhouette;
                // A second call must take the early return and keep the same silhouette.
                bool stable = PlayerMonsterCompatibility.EnsureHeartSilhouette(body)
                    && animator.targetSilhouette == silhouette;
                EntityStateMachine machine = body.GetComponent<EntityStateMachine>();
                // Fills the machine's private component cache and calls InputBankTest's private
                // Awake, because neither ran on the inactive copy.
                typeof(EntityStateMachine).GetField("commonComponents",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                    .SetValue(machine, new EntityStateMachine.CommonComponentCache(body));
                typeof(InputBankTest).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(body.GetComponent<InputBankTest>(), null);
                // Enters the native DDOS state directly and reads its private spawn-point array,
                // to confirm the unhooked state still finds its anchors.
                var nativeDdos = new EntityStates.SolusHeart.DDOS.DDOS_3Fires { outer = machine };
                nativeDdos.OnEnter();
                var spawns = (Transform[])typeof(EntityStates.SolusHeart.DDOS)
                    .GetField("_spawnPoints", BindingFlags.Instance | BindingFlags.NonPublic)
                    .GetValue(nativeDdos);
                bool nativeAnchors = spawns != null && spawns.Length > 0;
                nativeDdos.OnExit();
                // Grid states must be classified as needing a grid, while DDOS_3Fires and Idle
                // must not.
                bool grids = PlayerMonsterCompatibility.RequiresGrid(new EntityStates.SolusHeart.Underclock.QuickCast())
                    && PlayerMonsterCompatibility.RequiresGrid(new DDOSGridAttack())
                    && PlayerMonsterCompatibility.RequiresGrid(new TerrainShift())
                    && !PlayerMonsterCompatibility.RequiresGrid(new EntityStates.SolusHeart.DDOS.DDOS_3Fires())
                    && !PlayerMonsterCompatibility.RequiresGrid(new Idle());
                // The Solus Heart's main state must resolve to a state that needs no grid.
                bool safeMain = !PlayerMonsterCompatibility.RequiresGrid(PlayerMonsterCompatibility.SafeMain(machine));
                bool valid = repaired && stable && nativeAnchors && grids && safeMain;
                string result = $"Player monster compatibility audit: silhouette={silhouette?.name}, " +
                    $"initialized={repaired}, stable={stable}, nativeDdos={nativeAnchors}, " +
                    $"gridStates={grids}, safeMain={safeMain}, valid={valid}.";
                if (valid) DebugCharacterModule.Log.LogInfo(result); else DebugCharacterModule.Log.LogError(result);
            }
            catch (Exception exception) { DebugCharacterModule.Log.LogError($"Player monster compatibility audit failed: {exception}"); }
            finally { UnityEngine.Object.DestroyImmediate(root); }
        }
    }
}
