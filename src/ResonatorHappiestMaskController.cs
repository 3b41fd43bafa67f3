/*
 * On the server, when the body starts, gives its master one permanent GhostOnKill if the master
 * does not already have one. It skips this when the player's stats show time alive on this body
 * type. A master without a player stats component is treated as never having spawned.
 */
using RoR2;
using RoR2.Stats;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    internal sealed class ResonatorHappiestMaskController : MonoBehaviour
    {
        private CharacterBody characterBody;

        private void Awake() => characterBody = GetComponent<CharacterBody>();

        private void Start()
        {
            if (!NetworkServer.active || !characterBody || !characterBody.master)
            {
                return;
            }

            var master = characterBody.master;
            var hasSpawned = master.playerStatsComponent &&
                             master.playerStatsComponent.currentStats.GetStatValueDouble(
                                 PerBodyStatDef.totalTimeAlive,
                                 BodyCatalog.GetBodyName(characterBody.bodyIndex)) > 0d;
            // Checking the item count as well prevents a duplicate stack.
            if (!hasSpawned && master.inventory &&
                master.inventory.GetItemCountEffective(RoR2Content.Items.GhostOnKill) <= 0)
            {
                master.inventory.GiveItemPermanent(RoR2Content.Items.GhostOnKill, 1);
            }
        }
    }
}
