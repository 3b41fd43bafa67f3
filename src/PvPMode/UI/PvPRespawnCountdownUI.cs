/*
 * Shows each local player a respawn countdown with their remaining lives. Other code writes
 * per-master entries, keyed by network id, through SetCountdown and ClearCountdown. Each HUD gets
 * a PvPRespawnCountdownHud that polls TryGetCountdown every frame for the HUD's viewing user.
 * TryGetCountdown also drops an entry once that user's body is alive. Deadlines are read against
 * Run.fixedTime. The table is emptied when a run is destroyed or the hooks are uninstalled, so no
 * entry survives into a later run.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace PvPMode.UI
{
    internal static class PvPRespawnCountdownUI
    {
        /// <summary>
        /// Static table shared by every HUD. An entry lasts until it is overwritten, cleared,
        /// removed by the living-body check, or wiped with the run.
        /// </summary>
        private static readonly Dictionary<NetworkInstanceId, CountdownState> Countdowns =
            new Dictionary<NetworkInstanceId, CountdownState>();
        private static bool installed;

        internal static void Install()
        {
            if (installed)
                return;

            installed = true;
            On.RoR2.UI.HUD.Awake += HudAwake;
            Run.onRunDestroyGlobal += OnRunDestroy;
        }

        internal static void Uninstall()
        {
            if (!installed)
                return;

            installed = false;
            On.RoR2.UI.HUD.Awake -= HudAwake;
            Run.onRunDestroyGlobal -= OnRunDestroy;
            Countdowns.Clear();
        }

        internal static void SetCountdown(NetworkInstanceId masterNetId, float deadline, int remainingLives)
        {
            // Replaces any earlier entry for the same master. Negative lives are clamped, so -2 is
            // stored as 0. The deadline must use the same clock as Run.fixedTime, because
            // TryGetCountdown subtracts that.
            Countdowns[masterNetId] = new CountdownState(deadline, Mathf.Max(0, remainingLives));
        }

        internal static void ClearCountdown(NetworkInstanceId masterNetId)
        {
            Countdowns.Remove(masterNetId);
        }

        internal static bool TryGetCountdown(NetworkUser user, out float remainingSeconds, out int remainingLives)
        {
            remainingSeconds = 0.0f;
            remainingLives = 0;
            // Outside PvP mode, or for a user without a networked master, there is no countdown to
            // look up.
            if (!Plugin.IsPvPModeActive || !user || !user.master || !user.master.networkIdentity)
                return false;

            NetworkInstanceId masterNetId = user.master.networkIdentity.netId;
            CharacterBody body = user.master.GetBody();
            // A living body means the player has respawned. The entry is removed here without
            // waiting for ClearCountdown, and no countdown is shown.
            if (body && body.healthComponent && body.healthComponent.alive)
            {
                Countdowns.Remove(masterNetId);
                return false;
            }

            if (!Countdowns.TryGetValue(masterNetId, out CountdownState state))
                return false;

            Run run = Run.instance;
            if (!run)
                return false;

            // This can be zero or negative once the deadline passes. For example, a deadline of
            // 42.0 at fixedTime 39.3 gives 2.7 seconds.
            remainingSeconds = state.Deadline - run.fixedTime;
            remainingLives = state.RemainingLives;
            return true;
        }

        private static void HudAwake(On.RoR2.UI.HUD.orig_Awake orig, RoR2.UI.HUD self)
        {
            orig(self);
            // The component check keeps a HUD from getting a second countdown panel.
            if (!self.GetComponent<PvPRespawnCountdownHud>())
                self.gameObject.AddComponent<PvPRespawnCountdownHud>();
        }

        private static void OnRunDestroy(Run run)
        {
            Countdowns.Clear();
        }

        private readonly struct CountdownState
        {
            internal CountdownState(float deadline, int remainingLives)
            {
                Deadline = deadline;
                RemainingLives = remainingLives;
            }

            internal float Deadline { get; }
            internal int RemainingLives { get; }
        }
    }

    /// <summary>
    /// Per-HUD display: Start builds a hidden panel once, and Update shows or hides it and rewrites
    /// its text each frame.
    /// </summary>
    internal sealed class PvPRespawnCountdownHud : MonoBehaviour
    {
        private RoR2.UI.HUD hud;
        private GameObject panelObject;
        private HGTextMeshProUGUI countdownText;

        private void Start()
        {
            hud = GetComponent<RoR2.UI.HUD>();
            if (!hud || !hud.mainContainer)
            {
                // With no HUD or main container there is nothing to attach to. Disabling the
                // component means Update never runs.
                enabled = false;
                return;
            }

            // The panel goes under the game-mode UI root when the HUD has one, and under the main
            // container otherwise.
            Transform parent = hud.gameModeUiRoot ? hud.gameModeUiRoot : hud.mainContainer.transform;
            panelObject = new GameObject(
                "PritaNorPvPRespawnCountdown",
                typeof(RectTransform),
                typeof(Image),
                typeof(Outline));
            panelObject.layer = parent.gameObject.layer;
            panelObject.transform.SetParent(parent, false);

            RectTransform rootRect = (RectTransform)panelObject.transform;
            // Anchors the panel at the horizontal centre, 72% of the way up its parent, as a 470
            // by 76 box centred on that point.
            rootRect.anchorMin = new Vector2(0.5f, 0.72f);
            rootRect.anchorMax = new Vector2(0.5f, 0.72f);
            rootRect.pivot = new Vector2(0.5f, 0.5f);
            rootRect.anchoredPosition = Vector2.zero;
            rootRect.sizeDelta = new Vector2(470.0f, 76.0f);

            Image panel = panelObject.GetComponent<Image>();
            panel.color = new Color(0.02f, 0.035f, 0.050f, 0.88f);
            // Both the panel and its text ignore raycasts, so the overlay does not catch clicks
            // meant for UI beneath it.
            panel.raycastTarget = false;

            Outline outline = panelObject.GetComponent<Outline>();
            outline.effectColor = new Color(0.34f, 0.75f, 0.93f, 0.72f);
            outline.effectDistance = new Vector2(1.0f, -1.0f);

            GameObject textObject = new GameObject("CountdownText", typeof(RectTransform));
            textObject.layer = panelObject.layer;
            textObject.transform.SetParent(panelObject.transform, false);
            RectTransform textRect = (RectTransform)textObject.transform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            // Stretches the text over the panel, inset 14 units left and right and 6 units top and
            // bottom.
            textRect.offsetMin = new Vector2(14.0f, 6.0f);
            textRect.offsetMax = new Vector2(-14.0f, -6.0f);

            countdownText = textObject.AddComponent<HGTextMeshProUGUI>();
            // Takes the font and material of the first TMP text under the HUD, inactive ones
            // included, so the countdown matches the HUD. If none is found, the component's
            // default font stays.
            TMP_Text existingText = hud.GetComponentInChildren<TMP_Text>(true);
            if (existingText)
            {
                countdownText.font = existingText.font;
                countdownText.fontSharedMaterial = existingText.fontSharedMaterial;
            }
            countdownText.fontSize = 25.0f;
            countdownText.fontStyle = FontStyles.Bold;
            countdownText.alignment = TextAlignmentOptions.Center;
            countdownText.color = Color.white;
            countdownText.enableWordWrapping = false;
            countdownText.raycastTarget = false;

            // Starts hidden. Update shows it only while TryGetCountdown succeeds.
            panelObject.SetActive(false);
        }

        private void Update()
        {
            if (!panelObject || !hud)
                return;

            // A HUD without a local viewer yields a null user, and the panel is hidden.
            NetworkUser user = hud.localUserViewer?.currentNetworkUser;
            if (user == null || !user || !PvPRespawnCountdownUI.TryGetCountdown(
                user,
                out float remainingSeconds,
                out int remainingLives))
            {
                panelObject.SetActive(false);
                return;
            }

            panelObject.SetActive(true);
            // Time left is rounded up, so 2.1 seconds shows as 3 and the text never reads 0 while
            // time remains. At zero or below, the second string is used and gets only the lives
            // count.
            countdownText.text = remainingSeconds > 0.0f
                ? string.Format(
                    Language.GetString("PRITANOR_PVP_RESPAWN_COUNTDOWN"),
                    Mathf.CeilToInt(remainingSeconds),
                    remainingLives)
                : string.Format(Language.GetString("PRITANOR_PVP_RESPAWN_NOW"), remainingLives);
        }
    }
}
