/*
 * Attached to a teleporter, this shows and opens the Foregone Conclusion portal. While the run
 * state is qualified and the teleporter is not yet charged, clients with a graphics device see an
 * orb circling above the teleporter. After charging, and outside the final sequence or a scene
 * exit, the server asks the placement helper for a spawn spot. It retries every five seconds until
 * one succeeds, then broadcasts the opening once. The RNG is seeded from the stage RNG and exists
 * only on the server, which is the only side that places the portal.
 */
using System;
using System.Collections.Generic;
using HurricaneDifficulty.Pantheon;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace HurricaneDifficulty.Routes;

internal sealed class ForegoneConclusionTeleporter : MonoBehaviour
{
    private TeleporterInteraction teleporter;
    private GameObject orb;
    private readonly List<Transform> otherOrbs = [];
    private Xoroshiro128Plus rng;
    private bool spawned;
    private float retryAt;
    private bool warned;

    private void Awake()
    {
        teleporter = GetComponent<TeleporterInteraction>();
        if (NetworkServer.active) rng = new(Run.instance.stageRng.nextUlong);
        // A headless instance leaves orb null, so LateUpdate returns at once and no visuals are
        // built.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        foreach (var child in teleporter.GetComponentsInChildren<Transform>(true))
            if (child.name.EndsWith("PortalIndicator", StringComparison.Ordinal))
                foreach (var light in child.GetComponentsInChildren<Light>(true)) otherOrbs.Add(light.gameObject.transform);
        orb = Instantiate(ForegoneConclusionPortalContent.OrbPrefab, transform);
        orb.name = "ForegoneConclusionPortalOrb";
        orb.SetActive(false);
    }

    private void FixedUpdate()
    {
        if (!NetworkServer.active || spawned || !ForegoneConclusionRunState.Instance ||
            !ForegoneConclusionRunState.Instance.Qualified || !teleporter.isCharged || teleporter.isInFinalSequence ||
            SceneExitController.isRunning || Time.fixedTime < retryAt) return;
        // The first attempt runs as soon as the conditions hold, and later attempts wait five
        // seconds each. spawned stops all further attempts after a success.
        retryAt = Time.fixedTime + 5f;
        if (ForegoneConclusionPortalPlacement.TrySpawn(teleporter, rng))
        {
            spawned = true;
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "RESONATORS_FOREGONE_PORTAL_OPEN" });
            PantheonModule.Log.LogInfo($"Foregone Conclusion portal spawned beside {teleporter.name}.");
        }
        else if (!warned)
        {
            // The warning is logged once per teleporter, however many retries fail.
            warned = true;
            PantheonModule.Log.LogWarning("Foregone Conclusion portal found no safe separated node; will retry while the charged teleporter remains available.");
        }
    }

    private void LateUpdate()
    {
        if (!orb) return;
        var active = ForegoneConclusionRunState.Instance && ForegoneConclusionRunState.Instance.Qualified &&
                     !teleporter.isCharged && !teleporter.isInFinalSequence;
        orb.SetActive(active);
        if (!active) return;
        var center = teleporter.gameObject.transform.position;
        var distance = 0f;
        // The farthest indicator sets the distance. With no indicators, distance stays 0 and
        // OrbRadius receives 0.
        foreach (var other in otherOrbs) if (other) distance = Mathf.Max(distance, Vector3.Distance(center, other.position));
        var radius = ForegoneConclusionProgress.OrbRadius(distance);
        // At 0.6 rad per second of run time, the orb completes a circle in about 10.5 s, 3.25
        // units above the teleporter.
        var angle = (Run.instance ? Run.instance.GetRunStopwatch() : Time.time) * 0.6f;
        orb.transform.position = center + new Vector3(Mathf.Cos(angle) * radius, 3.25f, Mathf.Sin(angle) * radius);
    }

    private void OnDestroy() { if (orb) Destroy(orb); }
}
