/*
 * Gives every controllable body prefab an EquipmentSlot, added disabled. Player-controlled
 * instances then enable theirs, while other instances keep the prefab's state. Install also
 * installs PlayerBodyAuthority, and Uninstall removes it again. On load, slots are added to the
 * catalog and an audit runs. The runtime hooks recompute slot authority at start and log equipment
 * presses from the selected run body.
 */
using System;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Debugging
{
    internal static class PlayerBodyEquipment
    {
        /// <summary>
        /// Reflection handle to EquipmentSlot's private UpdateAuthority, invoked after Start.
        /// </summary>
        private static readonly MethodInfo RefreshAuthority =
            typeof(EquipmentSlot).GetMethod("UpdateAuthority", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static void Install()
        {
            PlayerBodyAuthority.Install();
            RoR2.RoR2Application.onLoad += PrepareCatalog;
            On.RoR2.EquipmentSlot.Start += Start;
            On.RoR2.EquipmentSlot.MyFixedUpdate += EquipmentUpdate;
        }

        internal static void Uninstall()
        {
            PlayerBodyAuthority.Uninstall();
            RoR2.RoR2Application.onLoad -= PrepareCatalog;
            On.RoR2.EquipmentSlot.Start -= Start;
            On.RoR2.EquipmentSlot.MyFixedUpdate -= EquipmentUpdate;
        }

        /// <summary>
        /// Adding the slot at the prefab level gives every instance the same NetworkBehaviour
        /// components, whoever controls it. It starts disabled so only Configure turns it on.
        /// </summary>
        private static void PrepareCatalog()
        {
            var added = 0;
            foreach (var body in BodyCatalog.allBodyPrefabs.Where(DebugCharacterModule.Controllable))
            {
                if (!body.GetComponent<EquipmentSlot>())
                {
                    body.AddComponent<EquipmentSlot>().enabled = false;
                    added++;
                }
            }
            DebugCharacterModule.Log.LogInfo(
                $"Player equipment catalog: addedSlots={added}; " +
                "authority prepared per controlled instance.");
            Audit();
        }

        /// <summary>
        /// Skips null, non-player and death-drone bodies.
        /// </summary>
        internal static void Configure(CharacterBody body)
        {
            if (!body || !body.isPlayerControlled || DebugRemoteOperation.IsDeathDrone(body))
                return;
            Enable(body.GetComponent<EquipmentSlot>(), true);
        }

        /// <summary>
        /// Only ever enables; passing false leaves the slot's current state untouched.
        /// </summary>
        private static void Enable(EquipmentSlot slot, bool player)
        {
            if (slot && player)
                slot.enabled = true;
        }

        /// <summary>
        /// Runs UpdateAuthority again after the original Start, only for player-controlled bodies.
        /// </summary>
        private static void Start(On.RoR2.EquipmentSlot.orig_Start orig, EquipmentSlot slot)
        {
            orig(slot);
            if (slot.characterBody && slot.characterBody.isPlayerControlled)
            {
                RefreshAuthority.Invoke(slot, null);
            }
        }

        /// <summary>
        /// The press is read before the original update and logged after it, so stock and cooldown
        /// show the state after this update handled the press; only the selected run body is
        /// logged.
        /// </summary>
        private static void EquipmentUpdate(
            On.RoR2.EquipmentSlot.orig_MyFixedUpdate orig,
            EquipmentSlot slot,
            float deltaTime)
        {
            var body = slot.characterBody;
            var pressed = body && body.isPlayerControlled && body.inputBank &&
                          body.inputBank.activateEquipment.justPressed &&
                          DebugCharacterModule.IsSelectedRunBody(body);
            orig(slot, deltaTime);
            if (pressed)
            {
                DebugCharacterModule.Log.LogInfo(
                    $"Debug equipment input: body={body.name}, equipment={slot.equipmentIndex}, " +
                    $"stock={slot.stock}, cooldown={slot.cooldownTimer:0.##}, " +
                    $"authority={RoR2.Util.HasEffectiveAuthority(slot.gameObject)}, " +
                    $"allowed={body.isEquipmentActivationAllowed}, " +
                    $"inventoryDisabled={body.inventory && body.inventory.GetEquipmentDisabled()}.");
            }
        }

        /// <summary>
        /// Checks that every controllable prefab has a slot. Then, for a fixed list of bodies that
        /// exist and are controllable, it builds a player copy and a non-player copy under an
        /// inactive probe. It confirms that their NetworkBehaviour type sequences match, that the
        /// player copy gets its slot and authority, and that the other copy and the prefab keep
        /// their catalog values.
        /// </summary>
        private static void Audit()
        {
            var probe = new GameObject("PlayerEquipmentAudit");
            probe.SetActive(false);
            try
            {
                var layoutsSafe = true;
                var playersEnabled = true;
                var inactiveSafe = true;
                var authoritySafe = true;
                var tested = 0;
                foreach (var body in BodyCatalog.allBodyPrefabs.Where(DebugCharacterModule.Controllable))
                {
                    playersEnabled &= body.GetComponent<EquipmentSlot>();
                    tested++;
                }

                string[] bodyNames = { "CommandoBody", "ClayBossBody", "BrotherBody", "Drone1Body", "EquipmentDroneBody" };
                foreach (var bodyName in bodyNames)
                {
                    var prefab = BodyCatalog.FindBodyPrefab(bodyName);
                    if (!prefab || !DebugCharacterModule.Controllable(prefab))
                        continue;
                    var player = UnityEngine.Object.Instantiate(prefab, probe.transform);
                    var inactive = UnityEngine.Object.Instantiate(prefab, probe.transform);
                    var playerSlot = player.GetComponent<EquipmentSlot>();
                    var inactiveSlot = inactive.GetComponent<EquipmentSlot>();
                    // Catalog values are captured before any instance is changed, so the
                    // comparisons below show whether per-instance changes leaked into the prefab.
                    var catalogEnabled = prefab.GetComponent<EquipmentSlot>().enabled;
                    var catalogAuthority = prefab.GetComponent<NetworkIdentity>().localPlayerAuthority;
                    layoutsSafe &= player.GetComponents<NetworkBehaviour>()
                        .Select(component => component.GetType())
                        .SequenceEqual(inactive.GetComponents<NetworkBehaviour>()
                            .Select(component => component.GetType()));
                    Enable(playerSlot, true);
                    Enable(inactiveSlot, false);
                    PlayerBodyAuthority.Prepare(player.GetComponent<NetworkIdentity>(), true);
                    // allow is false, so this and Enable(inactiveSlot, false) must be no-ops.
                    PlayerBodyAuthority.Prepare(inactive.GetComponent<NetworkIdentity>(), false);
                    var playerAuthorized = player.GetComponent<NetworkIdentity>().localPlayerAuthority;
                    playersEnabled &= playerSlot.enabled;
                    authoritySafe &= playerAuthorized;
                    inactiveSafe &= inactiveSlot.enabled == catalogEnabled &&
                                    prefab.GetComponent<EquipmentSlot>().enabled == catalogEnabled &&
                                    inactive.GetComponent<NetworkIdentity>().localPlayerAuthority == catalogAuthority &&
                                    prefab.GetComponent<NetworkIdentity>().localPlayerAuthority == catalogAuthority;
                    UnityEngine.Object.DestroyImmediate(player);
                    UnityEngine.Object.DestroyImmediate(inactive);
                }

                var valid = tested > 0 && layoutsSafe && playersEnabled && inactiveSafe && authoritySafe;
                var result =
                    $"Player equipment audit: bodies={tested}, networkLayouts={layoutsSafe}, " +
                    $"players={playersEnabled}, npcPreserved={inactiveSafe}, " +
                    $"clientAuthority={authoritySafe}, valid={valid}.";
                if (valid)
                    DebugCharacterModule.Log.LogInfo(result);
                else
                    DebugCharacterModule.Log.LogError(result);
            }
            catch (Exception ex)
            {
                DebugCharacterModule.Log.LogError($"Player equipment audit failed: {ex}");
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(probe);
            }
        }
    }
}
