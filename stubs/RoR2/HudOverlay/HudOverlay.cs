// Stand-in for the game (RoR2.HudOverlay), written from this plugin's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.HudOverlay
{
    public struct OverlayCreationParams
    {
        public GameObject prefab;
        public string childLocatorEntry;
    }

    // One overlay request; its instances would be made inside each HUD that views the owner (no HUD is simulated).
    public class OverlayController
    {
        private readonly GameObject owner;
        private readonly OverlayCreationParams creationParams;
        public readonly List<GameObject> instancesList = new List<GameObject>();
        public float alpha { get; set; } = 1f;

        public event Action<OverlayController, GameObject> onInstanceAdded;

        public OverlayController(GameObject owner, OverlayCreationParams creationParams)
        {
            this.owner = owner;
            this.creationParams = creationParams;
        }
    }

    // Keeps the overlays that are added, until they are removed.
    public static class HudOverlayManager
    {
        private static readonly List<OverlayController> overlays = new List<OverlayController>();

        public static OverlayController AddOverlay(GameObject owner, OverlayCreationParams overlayCreationParams)
        {
            OverlayController controller = new OverlayController(owner, overlayCreationParams);
            overlays.Add(controller);
            return controller;
        }

        public static void RemoveOverlay(OverlayController overlayController) { overlays.Remove(overlayController); }
    }
}
