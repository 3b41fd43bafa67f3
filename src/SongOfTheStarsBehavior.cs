/*
 * Pools the health of an item holder and all its minions, including minions of minions, at a set
 * interval on the server. FixedUpdate advances a progress fraction using the interval for the
 * current stack. Each time progress passes 1, Redistribute gathers living same-team bodies, hands
 * their health and maximums to SongOfTheStarsRules.Redistribute and writes the results back. The
 * lists are fields reused on every pass.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty;

sealed class SongOfTheStarsBehavior : CharacterBody.ItemBehavior
{
    readonly List<CharacterMaster> masters = new();
    readonly List<HealthComponent> participants = new();
    readonly List<float> health = new(), maximum = new(), redistributed = new();
    double interval = 15.0;
    double progress;
    int previousStack;

    void FixedUpdate()
    {
        if (!NetworkServer.active || !body || stack <= 0 || !body.healthComponent || !body.healthComponent.alive
            || !ConcordSeedModule.IsEnabledForCurrentRun()) return;
        if (previousStack != stack)
        {
            previousStack = stack;
            interval = SongOfTheStarsRules.Interval(stack);
        }
        // Each tick adds the fraction of the interval it covers; Max keeps a zero or tiny interval
        // from firing more than once a tick. With 15 s and 0.02 s ticks, it fires about every 750
        // ticks.
        progress += Time.fixedDeltaTime / Math.Max(interval, Time.fixedDeltaTime);
        if (progress < 1.0) return;
        // Subtracting 1 keeps the leftover progress, so the period does not drift.
        progress -= 1.0;
        Redistribute();
    }

    void Redistribute()
    {
        if (!body.master || !body.teamComponent) return;
        masters.Clear(); participants.Clear(); health.Clear(); maximum.Clear();
        masters.Add(body.master);
        // masters grows while this loop runs, so the loop walks the whole minion tree; Contains
        // keeps each master in the list once, which also ends cycles.
        for (int i = 0; i < masters.Count; i++)
        {
            var master = masters[i];
            if (!master) continue;
            var owned = master.GetBody();
            if (owned && owned.teamComponent && owned.teamComponent.teamIndex == body.teamComponent.teamIndex)
            {
                var participant = owned.healthComponent;
                if (participant && participant.alive && participant.fullHealth > 0f && !participants.Contains(participant))
                {
                    participants.Add(participant); health.Add(participant.health); maximum.Add(participant.fullHealth);
                }
            }
            var group = MinionOwnership.MinionGroup.FindGroup(master.netId);
            if (group != null) for (int idx = 0; idx < group.memberCount; idx++)
            {
                var ownership = group.members[idx];
                // Only members this master owns directly are added.
                if (!ownership || ownership.ownerMaster != master) continue;
                var member = ownership.GetComponent<CharacterMaster>();
                if (member && !masters.Contains(member)) masters.Add(member);
            }
        }
        if (!SongOfTheStarsRules.Redistribute(health, maximum, redistributed)) return;
        // The indexes line up because participants, health and maximum were filled together.
        for (int idx = 0; idx < participants.Count; idx++) participants[idx].Networkhealth = redistributed[idx];
    }
}
