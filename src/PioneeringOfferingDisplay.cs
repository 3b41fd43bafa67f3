/*
 * Runs on the cloned Rebirth display and refreshes when enabled and on start. It finds the local
 * user through the panel's event-system locator, loads that user's stored name, and shows the item
 * in the inspect panel. When the name does not resolve to an item, it just force-enables the empty
 * panel.
 */
using RoR2;
using RoR2.UI;
using UE = UnityEngine;

namespace HurricaneDifficulty
{
    /// <summary>
    /// Presents the saved item through Artifact of Rebirth's ordinary
    /// item inspector while leaving that artifact's real gameplay state untouched.
    /// </summary>
    internal sealed class PioneeringOfferingDisplay : UE.MonoBehaviour
    {
        /// <summary>
        /// Set by PioneeringArtifactUI when the display is cloned; while null, Refresh does
        /// nothing.
        /// </summary>
        public InspectPanelController Panel;

        void OnEnable()
        {
            Refresh();
        }

        void Start()
        {
            Refresh();
        }

        void Refresh()
        {
            if(!Panel) return;
            var locator = Panel.GetComponent<MPEventSystemLocator>();
            // Stops when no local user can be found through the panel's event system, since the
            // stored item is per profile.
            if(!locator || !locator.eventSystem || locator.eventSystem.localUser == null) return;
            var user = locator.eventSystem.localUser;
            var definition = PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(PioneeringArtifactModule.Load(user)));
            Panel.gameObject.SetActive(true);
            if(definition != null && definition.itemIndex != ItemIndex.None)
            {
                var inspect = (InspectInfo)definition;
                inspect.MarkForceShowInfo();
                Panel.Show(inspect, false, user.userProfile);
            }
            else Panel.ForceEnableInspectPanel();
        }
    }
}
