/*
 * Added once to a void raid gauntlet to run the encounter's changes. On the server it adds a
 * traversal controller, moves captured-monster directors from the Monster team to the Void team,
 * and listens for their spawns to tag them. On every peer it watches body starts in this scene and
 * gives phased boss bodies a body controller and an immunity visual. On the server, those bodies
 * also get a summon controller. Everything it adds or changes is tracked so OnDestroy can undo or
 * destroy it.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Pantheon;

internal sealed class ForegoneConclusionEncounterController : MonoBehaviour
{
    private readonly List<(CombatDirector Director, TeamIndex Team)> directors = new();
    private readonly List<ForegoneConclusionBodyController> bosses = new();
    private readonly List<ForegoneConclusionSummonController> summoners = new();
    private readonly List<ForegoneConclusionImmunityVisual> immunityVisuals = new();
    private readonly List<ForegoneConclusionCapturedMonster> capturedMonsters = new();
    private ForegoneConclusionTraversalController traversal;

    /// <summary>
    /// Does nothing if the gauntlet already has this controller.
    /// </summary>
    internal static void EnableForEncounter(VoidRaidGauntletController encounter)
    {
        if (!encounter.GetComponent<ForegoneConclusionEncounterController>())
            encounter.gameObject.AddComponent<ForegoneConclusionEncounterController>();
    }

    private void Awake()
    {
        if (NetworkServer.active)
        {
            traversal = gameObject.AddComponent<ForegoneConclusionTraversalController>();
            // Only Monster-team directors are changed, and their original team is stored for
            // restoration.
            foreach (var director in PantheonRunAccess.GetVoidRaidCapturedDirectors(
                GetComponent<VoidRaidGauntletController>()))
            {
                if (director.teamIndex != TeamIndex.Monster) continue;
                directors.Add((director, director.teamIndex));
                // Monsters these directors spawn afterwards join the Void team.
                director.teamIndex = TeamIndex.Void;
                director.onSpawnedServer.AddListener(OnCapturedMonsterSpawned);
            }
        }

        CharacterBody.onBodyStartGlobal += OnBodyStart;
        PantheonModule.Log.LogInfo(
            $"Foregone Conclusion enabled: scene={gameObject.scene.name}, server={NetworkServer.active}, allied captured-monster directors={directors.Count}.");
        // Handles bodies that started before the subscription. The duplicate check in OnBodyStart
        // prevents double attachment.
        foreach (var body in CharacterBody.readOnlyInstancesList) OnBodyStart(body);
    }

    private void OnBodyStart(CharacterBody body)
    {
        // Bodies from other scenes are ignored.
        if (!body || body.gameObject.scene != gameObject.scene) return;
        // Phase 0 means the body name is not one of the three phased boss bodies.
        if (ForegoneConclusionRules.GetPhase(body.name) == 0) return;
        if (body.GetComponent<ForegoneConclusionBodyController>()) return;
        bosses.Add(body.gameObject.AddComponent<ForegoneConclusionBodyController>());
        immunityVisuals.Add(body.gameObject.AddComponent<ForegoneConclusionImmunityVisual>());
        if (NetworkServer.active)
            summoners.Add(body.gameObject.AddComponent<ForegoneConclusionSummonController>());
    }

    private void OnCapturedMonsterSpawned(GameObject spawnedObject)
    {
        var master = spawnedObject.GetComponent<CharacterMaster>();
        // Spawns without a master, and masters already tagged, are skipped.
        if (master && !master.GetComponent<ForegoneConclusionCapturedMonster>())
            capturedMonsters.Add(master.gameObject.AddComponent<ForegoneConclusionCapturedMonster>());
    }

    private void OnDestroy()
    {
        if (traversal) Object.Destroy(traversal);
        CharacterBody.onBodyStartGlobal -= OnBodyStart;
        foreach (var (director, team) in directors)
        {
            if (!director) continue;
            director.onSpawnedServer.RemoveListener(OnCapturedMonsterSpawned);
            // Restores the director's team recorded in Awake.
            director.teamIndex = team;
        }
        // Destroying each boss controller triggers its own OnDestroy, which restores the subtitle,
        // drivers, AI flags and ward radius.
        foreach (var boss in bosses) if (boss) Object.Destroy(boss);
        foreach (var captured in capturedMonsters) if (captured) Object.Destroy(captured);
        foreach (var summoner in summoners) if (summoner) Object.Destroy(summoner);
        foreach (var visual in immunityVisuals) if (visual) Object.Destroy(visual);
    }
}
