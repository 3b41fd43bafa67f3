/*
 * Builds two networked choice-picker prefabs by cloning the command cube, removing its
 * pickup-display effects and attaching this component. Spawn creates one on the server with a
 * displayed pickup and a list of options. A player's choice arrives through the picker's
 * unique-pickup event and is handed to a caller-supplied callback, which decides whether to accept
 * it. An accepted choice destroys the object, and a rejected one leaves it open. Each frame,
 * renderers, lights and the highlight are tinted with either a blend that cycles through the
 * options' colors or the displayed pickup's color.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty;

internal sealed class ChoiceArtifactPicker : MonoBehaviour
{
    /// <summary>
    /// Set by Register, which must run before either prefab is passed to Spawn.
    /// </summary>
    internal static GameObject AssemblyPrefab, DominionPrefab;
    /// <summary>
    /// Returns true to accept the choice; false keeps the picker open for another selection.
    /// </summary>
    Func<UniquePickup, Interactor, bool> select;
    internal Action OnAbandon;
    /// <summary>
    /// Set while the callback runs so a second selection in the meantime is ignored; cleared again
    /// on rejection or exception.
    /// </summary>
    bool consumed;
    Renderer[] renderers = Array.Empty<Renderer>();
    Light[] lights = Array.Empty<Light>();
    PickupPickerController picker;
    public bool cycleColors;
    MaterialPropertyBlock colors;
    Highlight highlight;

    internal static void Register()
    {
        GameObject commandCube = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/CommandCube");
        AssemblyPrefab = Make(commandCube, "ResonatorsAssemblyChoice", "ROS_ASSEMBLY_CHOICE");
        DominionPrefab = Make(commandCube, "ResonatorsDominionChoice", "ROS_DOMINION_CHOICE");
        // Only the Dominion picker cycles colors; the Assembly picker tints with its displayed
        // pickup's color.
        DominionPrefab.GetComponent<ChoiceArtifactPicker>().cycleColors = true;
    }

    static GameObject Make(GameObject source, string name, string token)
    {
        GameObject prefab = PrefabAPI.InstantiateClone(source, name, true);
        PickupPickerController controller = prefab.GetComponent<PickupPickerController>();
        controller.contextString = token;
        // Fresh event instances replace those copied from the cube, so the only handler is the one
        // Awake adds.
        controller.onPickupSelected = new();
        controller.onUniquePickupSelected = new();
        PickupIndexNetworker networker = prefab.GetComponent<PickupIndexNetworker>();
        PickupDisplay display = networker.pickupDisplay;
        if (display)
        {
            // Detaching the display stops the networker from driving it, and only the tier-1
            // effect is left visible.
            networker.pickupDisplay = null;
            display.enabled = false;
            foreach (GameObject effect in new[] { display.tier2ParticleEffect, display.tier3ParticleEffect,
                                                  display.bossParticleEffect, display.lunarParticleEffect,
                                                  display.voidParticleEffect, display.equipmentParticleEffect,
                                                  display.foodParticleEffect, display.temporaryItemIndicator })
            {
                if (effect)
                    effect.SetActive(false);
            }
            if (display.tier1ParticleEffect)
                display.tier1ParticleEffect.SetActive(true);
        }
        prefab.AddComponent<ChoiceArtifactPicker>();
        return prefab;
    }

    void Awake()
    {
        picker = GetComponent<PickupPickerController>();
        // Awake runs inside Instantiate, so picker is already set when Spawn reads result.picker.
        picker.onUniquePickupSelected.AddListener(Selected);
    }

    void Start()
    {
        renderers = GetComponentsInChildren<Renderer>(true);
        lights = GetComponentsInChildren<Light>(true);
        colors = new();
        highlight = GetComponent<Highlight>();
        if (highlight)
            highlight.highlightColor = Highlight.HighlightColor.custom;
    }

    void Update()
    {
        // colors stays null until Start has run, and zero options would make the modulo below
        // divide by zero.
        if (colors == null || picker.options.Length == 0)
            return;
        // Each option is held for 1.5 s of blending; with 3 options at Time.time 2.25, time is
        // 1.5, index is 1, and SmoothStep(0.5) gives an even mix of options 1 and 2.
        float time = Time.time / 1.5f;
        int index = Mathf.FloorToInt(time) % picker.options.Length;
        Color from = PickupCatalog.GetPickupDef(picker.options[index].pickup.pickupIndex).baseColor;
        Color to = PickupCatalog.GetPickupDef(picker.options[(index + 1) % picker.options.Length].pickup.pickupIndex).baseColor;
        Color color = Color.Lerp(from, to, Mathf.SmoothStep(0f, 1f, time - Mathf.Floor(time)));
        // The blended color is discarded here, but the option-count check above still applies.
        if (!cycleColors)
            color = PickupCatalog.GetPickupDef(GetComponent<PickupIndexNetworker>().pickupState.pickupIndex)?.baseColor ?? Color.white;
        foreach (Renderer renderer in renderers)
        {
            if (!renderer) continue;
            // The renderer's existing block is fetched first so its other overrides survive
            // SetPropertyBlock.
            renderer.GetPropertyBlock(colors);
            Material material = renderer.sharedMaterial;
            if (material)
            {
                TintProperty(material, "_TintColor", color);
                TintProperty(material, "_Color", color);
                renderer.SetPropertyBlock(colors);
            }
        }
        foreach (Light light in lights)
            if (light) light.color = color;
        if (highlight)
            highlight.CustomColor = color;
    }

    /// <summary>
    /// Scales the tint by the material's brightest channel and keeps the material's alpha; original
    /// (0.2, 0.8, 0.4, 0.5) with a red tint gives (0.8, 0, 0, 0.5).
    /// </summary>
    void TintProperty(Material material, string property, Color tint)
    {
        if (!material.HasProperty(property))
            return;
        Color original = material.GetColor(property);
        float brightest = Mathf.Max(original.r, Mathf.Max(original.g, original.b));
        Color adjusted = tint * brightest;
        adjusted.a = original.a;
        colors.SetColor(property, adjusted);
    }

    /// <summary>
    /// Server-side only, because it ends with NetworkServer.Spawn; choices is enumerated once, and
    /// every option starts available.
    /// </summary>
    internal static ChoiceArtifactPicker Spawn(GameObject prefab, Vector3 position, UniquePickup display,
                                               IEnumerable<UniquePickup> choices, Func<UniquePickup, Interactor, bool> callback,
                                               ChestBehavior chest = null)
    {
        GameObject instance = Instantiate(prefab, position, Quaternion.identity);
        ChoiceArtifactPicker result = instance.GetComponent<ChoiceArtifactPicker>();
        result.select = callback;
        instance.GetComponent<PickupIndexNetworker>().NetworkpickupState = display;
        result.picker.chestGeneratedFrom = chest;
        result.picker.SetOptionsServer(choices.Select(p => new PickupPickerController.Option
        {
            pickup = p,
            available = true
        }).ToArray());
        NetworkServer.Spawn(instance);
        return result;
    }

    internal void Open(Interactor activator)
    {
        picker.OnInteractionBegin(activator);
    }

    void Selected(UniquePickup pickup)
    {
        // The chooser is taken from the prompt's current participant, and selections from a dead
        // body or one without an Interactor are ignored.
        if (!NetworkServer.active || consumed || select == null)
            return;
        CharacterMaster master = GetComponent<NetworkUIPromptController>().currentParticipantMaster;
        CharacterBody body = master ? master.GetBody() : null;
        Interactor interactor = body ? body.GetComponent<Interactor>() : null;
        if (!interactor || !body.healthComponent || !body.healthComponent.alive)
            return;
        consumed = true;
        try
        {
            if (!select(pickup, interactor))
            {
                consumed = false;
                return;
            }
            // Cleared before destruction so OnDestroy does not report an accepted choice as
            // abandoned.
            OnAbandon = null;
            picker.SetAvailable(false);
            NetworkServer.Destroy(gameObject);
        }
        catch
        {
            consumed = false;
            throw;
        }
    }

    /// <summary>
    /// Runs on any server-side destruction that did not come from an accepted choice.
    /// </summary>
    void OnDestroy()
    {
        if (NetworkServer.active)
            OnAbandon?.Invoke();
    }
}
