/*
 * Replays recorded punches on the server. Fire keeps one OverlapAttack per attack id, so repeated
 * pulses with the same id reuse one attack and whatever state it carries. Before each pulse the
 * matching hit box is moved to the recorded world pose and scale; the attack then fires and the
 * box's local transform is restored.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace HurricaneDifficulty;

sealed class EchoFistsReplay : MonoBehaviour
{
    CharacterBody body;
    HitBoxGroup normal, final;
    readonly Dictionary<uint, OverlapAttack> punches = new();

    void Awake()
    {
        body = GetComponent<CharacterBody>();
        var boxes = GetComponent<ModelLocator>().modelTransform.GetComponents<HitBoxGroup>();
        // Single throws when the model lacks either group or has one twice, so Awake expects the
        // copied Loader groups to be present.
        normal = boxes.Single(group => group.groupName == "Punch");
        final = boxes.Single(group => group.groupName == "PunchLollypop");
    }

    internal void Fire(EchoFistsReplayNetwork.Pulse pulse)
    {
        // Clients return without effect; damage comes only from the server copy.
        if (!NetworkServer.active) return;
        if (!punches.TryGetValue(pulse.AttackId, out var attack))
        {
            var swing = new EntityStates.Loader.SwingChargedFist();
            // Hit effect and impact sound come from a fresh SwingChargedFist's defaults, and a
            // missing sound becomes the Invalid index.
            attack = new OverlapAttack { attacker = gameObject, inflictor = gameObject, teamIndex = body.teamComponent.teamIndex, hitEffectPrefab = swing.hitEffectPrefab, impactSound = swing.impactSound ? swing.impactSound.index : RoR2.Audio.NetworkSoundEventIndex.Invalid };
            punches.Add(pulse.AttackId, attack);
        }
        // Every pulse overwrites these values, so one attack id may switch between the normal and
        // final box across pulses.
        attack.hitBoxGroup = pulse.FinalBox ? final : normal;
        attack.damage = pulse.Damage;
        attack.isCrit = pulse.Crit;
        attack.procCoefficient = pulse.Proc;
        attack.forceVector = pulse.Force;
        attack.pushAwayForce = pulse.PushAway;
        attack.damageType = pulse.DamageType;
        var box = attack.hitBoxGroup.hitBoxes[0].transform;
        var position = box.localPosition;
        var scale = box.localScale;
        var rotation = box.localRotation;
        try
        {
            box.SetPositionAndRotation(pulse.Position, pulse.Rotation);
            var parentScale = box.parent.lossyScale;
            // Pulse.Scale is a world scale, so dividing by the parent's world scale gives the
            // local scale: world 2 under a parent of 0.5 becomes local 4.
            box.localScale = new(pulse.Scale.x / parentScale.x, pulse.Scale.y / parentScale.y, pulse.Scale.z / parentScale.z);
            attack.Fire();
        }
        finally { box.localPosition = position; box.localRotation = rotation; box.localScale = scale; }
    }
}
