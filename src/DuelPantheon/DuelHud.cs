/*
 * Adds a centred status line to the game HUD for the duel mode and keeps it in step with
 * DuelRunController on every frame. Start builds the label once under the HUD's main container.
 * Update copies the controller's Status text and hides the label while the phase is Resting.
 * LateUpdate writes one diagnostic log entry once resting has lasted two seconds.
 */
using System.Linq;
using HurricaneDifficulty.Pantheon;
using RoR2.UI;
using UnityEngine;

namespace HurricaneDifficulty.DuelPantheon
{
    // Duel injects a status label into the native HUD mainContainer after the HUD is initialized,
    // so it shares the HUD's own coordinate space and scaling.
    internal sealed class DuelHud : MonoBehaviour
    {
        private HGTextMeshProUGUI label;
        private float restingAge;
        private bool visibilityAudited;

        private void Start()
        {
            HUD hud = GetComponent<HUD>();
            // Without a HUD or main container no label is created, so Update returns early on
            // every frame.
            if (!hud || !hud.mainContainer)
            {
                return;
            }

            GameObject host = new GameObject("DuelStatus", typeof(RectTransform), typeof(HGTextMeshProUGUI));
            host.layer = gameObject.layer;
            host.transform.SetParent(hud.mainContainer.transform, false);
            RectTransform rect = (RectTransform)host.transform;
            // Anchor and pivot sit at the top centre, so the 680 by 75 box hangs 95 units below
            // the container's top edge.
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, -95f);
            rect.sizeDelta = new Vector2(680f, 75f);

            label = host.GetComponent<HGTextMeshProUGUI>();
            // The new label is already a child of this HUD, so it is filtered out, and the first
            // other text component supplies the font and material.
            TMPro.TMP_Text native = GetComponentsInChildren<TMPro.TMP_Text>()
                .FirstOrDefault(text => text != label);
            if (native)
            {
                // Reuse only TextMeshPro font resources, not the native HUD's TMP object.
                label.font = native.font;
                label.fontSharedMaterial = native.fontSharedMaterial;
            }
            label.fontSize = 19f;
            label.alignment = TMPro.TextAlignmentOptions.Center;
            label.color = new Color(0.80f, 0.72f, 1f);
            label.raycastTarget = false;
        }

        private void Update()
        {
            if (!label)
            {
                return;
            }
            DuelRunController duel = DuelRunController.Instance;
            label.text = duel ? duel.Status : "";
            // The label is hidden, not cleared, while resting. With no controller the text is
            // empty and the label is off.
            label.enabled = duel && duel.Phase != PantheonPhase.Resting;
        }

        private void LateUpdate()
        {
            if (visibilityAudited || !DuelRunController.Instance ||
                DuelRunController.Instance.Phase != PantheonPhase.Resting)
            {
                return;
            }
            // Unscaled time keeps counting while the game is paused. The count is never reset, so
            // it adds up across separate resting periods.
            restingAge += UnityEngine.Time.unscaledDeltaTime;
            if (restingAge < 2f)
            {
                return;
            }
            // The flag is set before logging, so the entry is written at most once per HUD
            // instance.
            visibilityAudited = true;
            HUD hud = GetComponent<HUD>();
            PantheonLoadoutPanel loadout = GetComponent<PantheonLoadoutPanel>();
            DuelModule.Log.LogInfo(
                $"Duel HUD visibility: native={hud.mainContainer.activeInHierarchy}, " +
                $"loadout={(loadout ? loadout.IsVisible : false)}, receivedRest={PantheonLoadoutManager.ClientResting}.");
        }
    }
}
