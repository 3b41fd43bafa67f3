/*
 * Keeps the difficulty strip in the pre-game rule book focused on the chosen difficulty and
 * anchors its tooltips to the hovered choice. SetData tags any strip that holds a choice of the
 * "Difficulty" rule and wraps its choice container in a clipping viewport. The viewport snaps the
 * strip's own scroll state to the selected choice once, either right after the original SetData or
 * in a later LateUpdate. An IL patch in the same method changes when the tutorial object shows for
 * difficulty choices, and a tooltip hook uses the strip tag to reposition tooltips and hide stale
 * ones.
 */
using MonoMod.Cil;
using Mono.Cecil.Cil;
using RoR2;
using RoR2.UI;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace HurricaneDifficulty;

internal static class DifficultySelectionUI {
    internal static void Install() {
        On.RoR2.UI.RuleBookViewerStrip.SetData += SetData;
        IL.RoR2.UI.RuleBookViewerStrip.SetData += TutorialChoice;
        On.RoR2.UI.TooltipController.SetTooltip += PositionTooltip;
    }

    internal static void Uninstall() {
        On.RoR2.UI.RuleBookViewerStrip.SetData -= SetData;
        IL.RoR2.UI.RuleBookViewerStrip.SetData -= TutorialChoice;
        On.RoR2.UI.TooltipController.SetTooltip -= PositionTooltip;
    }

    /// <summary>
    /// Attach runs before orig so the container is already inside the viewport when orig lays out
    /// the choices; Refresh runs after, once the choice controllers exist.
    /// </summary>
    static void SetData(On.RoR2.UI.RuleBookViewerStrip.orig_SetData orig, RuleBookViewerStrip self, List<RuleChoiceDef> choices, int selected) {
        bool difficulty = choices.Exists(c => c.ruleDef.globalName == "Difficulty");
        DifficultyScrollViewport scroll = difficulty ? DifficultyScrollViewport.Attach(self) : null;
        if (difficulty && !self.GetComponent<DifficultyStripMarker>()) self.gameObject.AddComponent<DifficultyStripMarker>();
        orig(self, choices, selected);
        if (scroll) scroll.Refresh(choices, selected);
    }

    /// <summary>
    /// Whether the new provider belongs to a tagged strip is decided before orig, and the old
    /// tooltip is captured before orig replaces it.
    /// </summary>
    static void PositionTooltip(On.RoR2.UI.TooltipController.orig_SetTooltip orig, MPEventSystem eventSystem, RoR2.UI.TooltipProvider provider, Vector2 position, RectTransform target) {
        if (!eventSystem) {
            orig(eventSystem, provider, position, target);
            return;
        }
        DifficultyStripMarker marked = FindStrip(provider);
        TooltipController previous = eventSystem.currentTooltip;
        // When the hover moves away from a tagged strip's tooltip, the old tooltip object is
        // switched off so it is not left showing beside the new one.
        if (previous && eventSystem.currentTooltipProvider != provider && FindStrip(eventSystem.currentTooltipProvider)) previous.gameObject.SetActive(false);
        orig(eventSystem, provider, position, target);
        TooltipController current = eventSystem.currentTooltip;
        // Only tooltips of tagged strips that have a center transform are moved.
        if (!marked || !current || !current.tooltipCenterTransform) return;
        Vector2 screen = position;
        // A target rect is converted from world space to screen space; the camera is left null for
        // overlay canvases.
        if (target) {
            Canvas canvas = target.GetComponentInParent<Canvas>();
            Camera camera = canvas ? canvas.worldCamera : null;
            if (!camera && canvas && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay) camera = canvas.rootCanvas.worldCamera;
            screen = RectTransformUtility.WorldToScreenPoint(camera, target.TransformPoint(target.rect.center));
        } else if (eventSystem.GetCursorPosition(out Vector2 cursor)) screen = cursor;
        Vector3 initial = current.tooltipCenterTransform.position;
        current.tooltipCenterTransform.position = screen;
        // A new controller instance gets an immediate layout rebuild so its flip transform is
        // sized for the new position; repeat calls for the same tooltip only move it.
        if (previous != current) {
            if (current.tooltipFlipTransform) LayoutRebuilder.ForceRebuildLayoutImmediate(current.tooltipFlipTransform);
            // Each strip logs at most six placements: the post-increment compares the old count,
            // so counts 0 through 5 log.
            if (marked.LoggedPlacements++ < 6) Debug.Log($"Resonators difficulty tooltip placement: token={provider.bodyToken}, initial={initial}, target={screen}, frame={Time.frameCount}.");
        }
    }

    /// <summary>
    /// Walks from the provider up to its choice controller and then to that controller's strip,
    /// returning the tag or null when any link is missing.
    /// </summary>
    static DifficultyStripMarker FindStrip(RoR2.UI.TooltipProvider provider) {
        if (!provider) return null;
        RuleChoiceController controller = provider.GetComponentInParent<RuleChoiceController>();
        return controller && controller.strip ? controller.strip.GetComponent<DifficultyStripMarker>() : null;
    }

    /// <summary>
    /// Patches the point where SetData loads its tutorial-visibility local. If the pattern is not
    /// found the hook throws rather than leaving the method unpatched.
    /// </summary>
    static void TutorialChoice(ILContext il) {
        ILCursor c = new ILCursor(il);
        if (!c.TryGotoNext(MoveType.After, i => i.MatchLdfld<RuleBookViewerStrip>("tutorialPrefab"),
            i => i.MatchLdcI4(0), i => i.MatchCallOrCallvirt<GameObject>("SetActive"),
            i => i.MatchLdloc(out int _))) throw new System.InvalidOperationException("Difficulty UI: missing tutorial visibility check.");
        // The last matched instruction is the ldloc, so its index names the local to write back.
        c.Prev.MatchLdloc(out int local);
        c.Emit(OpCodes.Ldarg_0);
        c.Emit(OpCodes.Ldarg_1);
        c.Emit(OpCodes.Ldarg_2);
        // The stack holds the loaded local, this, the choices list and the selected index,
        // matching the delegate's parameters in order; the result replaces the loaded value.
        c.EmitDelegate<System.Func<bool, RuleBookViewerStrip, List<RuleChoiceDef>, int, bool>>(TutorialVisible);
        // The result is duplicated so one copy goes to whatever consumed the original load and the
        // other is stored into the local for later reads.
        c.Emit(OpCodes.Dup);
        c.Emit(OpCodes.Stloc, il.Body.Variables[local]);
    }

    /// <summary>
    /// Non-difficulty selections keep the game's own answer. For a difficulty selection the
    /// tutorial shows only for Easy, in a single-player, non-local-multiplayer "ClassicRun"
    /// pre-game.
    /// </summary>
    static bool TutorialVisible(bool native, RuleBookViewerStrip strip, List<RuleChoiceDef> choices, int selected) {
        RuleChoiceDef choice = choices.Find(c => c.localIndex == selected);
        if (choice == null || choice.ruleDef.globalName != "Difficulty") return native;
        return choice.difficultyIndex == DifficultyIndex.Easy
            && PreGameController.instance && PreGameController.GameModeConVar.instance != null && RoR2Application.isInSinglePlayer && !RoR2Application.isInLocalMultiPlayer
            && PreGameController.GameModeConVar.instance.GetString() == "ClassicRun";
    }
}

/// <summary>
/// Component that marks a strip as a difficulty strip and counts its logged tooltip placements.
/// </summary>
internal sealed class DifficultyStripMarker : MonoBehaviour { internal int LoggedPlacements; }

/// <summary>
/// Host object inserted between the strip and its choice container. It reports the container's
/// layout sizes with priority 1, so the strip's layout group sizes the host as it would have sized
/// the container. Its layout-controller callbacks do nothing.
/// </summary>
internal sealed class DifficultyScrollViewport : MonoBehaviour, ILayoutElement, ILayoutGroup {
    /// <summary>
    /// The strip's private scroll position and velocity, written once so the strip starts at the
    /// selected choice.
    /// </summary>
    static readonly FieldInfo ScrollPosition = typeof(RuleBookViewerStrip).GetField("currentPosition", BindingFlags.Instance | BindingFlags.NonPublic);
    static readonly FieldInfo ScrollVelocity = typeof(RuleBookViewerStrip).GetField("velocity", BindingFlags.Instance | BindingFlags.NonPublic);
    RuleBookViewerStrip owner;
    RectTransform content;
    bool initialized;
    int loggedChanges;
    int lastSelected = -1;

    /// <summary>
    /// Returns the existing host when the container already sits under one. Otherwise a host is
    /// made only when the container is a direct child of the strip, the strip has an enabled
    /// LayoutGroup and both reflected fields were found; in all other cases it returns null and the
    /// strip is left unchanged.
    /// </summary>
    internal static DifficultyScrollViewport Attach(RuleBookViewerStrip strip) {
        if (!strip.choiceContainer || !strip.choiceContainer.parent) return null;
        RectTransform originalContent = strip.choiceContainer;
        DifficultyScrollViewport existingHost = originalContent.parent.GetComponent<DifficultyScrollViewport>();
        if (existingHost) return existingHost;
        LayoutGroup layout = strip.GetComponent<LayoutGroup>();
        if (originalContent.parent != strip.transform || !layout || !layout.enabled) return null;
        if (ScrollPosition == null || ScrollVelocity == null) { Debug.LogError("Resonators difficulty viewport: native scroll fields unavailable."); return null; }

        Vector3 localPosition = originalContent.localPosition;
        GameObject host = new GameObject("ResonatorsDifficultyViewport", typeof(RectTransform));
        RectTransform rect = (RectTransform)host.transform;
        rect.SetParent(strip.transform, false);
        // The host takes the container's sibling slot and rect settings so the strip's layout
        // order and sizing stay the same.
        rect.SetSiblingIndex(originalContent.GetSiblingIndex());
        rect.anchorMin = originalContent.anchorMin; rect.anchorMax = originalContent.anchorMax; rect.pivot = originalContent.pivot; rect.sizeDelta = originalContent.sizeDelta; rect.anchoredPosition3D = originalContent.anchoredPosition3D;
        rect.localScale = originalContent.localScale; rect.localRotation = originalContent.localRotation;
        DifficultyScrollViewport viewport = host.AddComponent<DifficultyScrollViewport>();
        viewport.owner = strip; viewport.content = originalContent;

        // Inside the host the container stretches to fill it and keeps only the scroll-axis part
        // of its old position; for example a horizontal strip at (120, 30, 0) becomes (120, 0, 0).
        originalContent.SetParent(rect, false);
        originalContent.localScale = Vector3.one; originalContent.localRotation = Quaternion.identity;
        originalContent.anchorMin = Vector2.zero; originalContent.anchorMax = Vector2.one;
        originalContent.pivot = new Vector2(0.5f, 0.5f);
        originalContent.sizeDelta = Vector2.zero;
        originalContent.localPosition = strip.movementAxis == RectTransform.Axis.Horizontal ? new Vector3(localPosition.x, 0, 0) : new Vector3(0, localPosition.y, 0);
        // The mask clips choices scrolled outside the host's rect.
        host.AddComponent<RectMask2D>();
        return viewport;
    }

    /// <summary>
    /// Maps the rule-local selected index to its position in the list, e.g. localIndex values [0,
    /// 2, 5] with selected 5 give display index 2. Nothing happens when the index is missing or
    /// beyond the created controllers.
    /// </summary>
    internal void Refresh(List<RuleChoiceDef> choices, int selected) {
        int displayed = choices.FindIndex(c => c.localIndex == selected);
        if (!owner || !content || displayed < 0 || displayed >= owner.choiceControllers.Count) return;
        owner.currentDisplayChoiceIndex = displayed;
        LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)owner.transform);
        // The snap is attempted only while the host is active; otherwise LateUpdate retries it.
        if (!initialized && owner.isActiveAndEnabled && gameObject.activeInHierarchy) SnapInitialPosition();
        // At most twelve selection changes are logged per viewport.
        if (lastSelected != selected && loggedChanges++ < 12) Debug.Log($"Resonators difficulty strip: rule={selected}, display={displayed}, difficulty={choices[displayed].difficultyIndex}, scroll={content.localPosition}, isolated={content.parent == transform}.");
        lastSelected = selected;
    }

    /// <summary>
    /// Retries the one-time snap each frame until the strip is active and has controllers.
    /// </summary>
    void LateUpdate() {
        if (initialized || !owner || !owner.isActiveAndEnabled || owner.choiceControllers.Count == 0) return;
        LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)owner.transform);
        SnapInitialPosition();
    }

    /// <summary>
    /// Sets the scroll value to the negated local offset of the selected controller along the
    /// movement axis. For a horizontal controller at x = 240 the value is -240 and the container
    /// moves to (-240, 0, 0). Velocity is zeroed so the strip does not keep moving.
    /// </summary>
    void SnapInitialPosition() {
        int selected = owner.currentDisplayChoiceIndex;
        if (selected < 0 || selected >= owner.choiceControllers.Count) return;
        Vector3 position = owner.choiceControllers[selected].transform.localPosition;
        float value = owner.movementAxis == RectTransform.Axis.Horizontal ? -position.x : -position.y;
        ScrollPosition.SetValue(owner, value);
        ScrollVelocity.SetValue(owner, 0f);
        content.localPosition = owner.movementAxis == RectTransform.Axis.Horizontal ? new Vector3(value, 0, 0) : new Vector3(0, value, 0);
        initialized = true;
    }

    public void CalculateLayoutInputHorizontal() { }
    public void CalculateLayoutInputVertical() { }
    public void SetLayoutHorizontal() { }
    public void SetLayoutVertical() { }
    public float minWidth => content ? LayoutUtility.GetMinWidth(content) : 0;
    public float preferredWidth => content ? LayoutUtility.GetPreferredWidth(content) : 0;
    public float flexibleWidth => content ? LayoutUtility.GetFlexibleWidth(content) : 0;
    public float minHeight => content ? LayoutUtility.GetMinHeight(content) : 0;
    public float preferredHeight => content ? LayoutUtility.GetPreferredHeight(content) : 0;
    public float flexibleHeight => content ? LayoutUtility.GetFlexibleHeight(content) : 0;
    public int layoutPriority => 1;
}
