/*
 * Keeps the Cloak buff in step with a small server-side invisibility timer. Using the utility
 * skill sets the timer to 3 seconds and any other skill clears it. The timer is counted down every
 * physics tick and is cleared on death. ApplyCloak adds or removes the buff only when the timer's
 * state changes, so only one Cloak stack is ever owned.
 */
using RoR2;
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    sealed class EchoPresenceController : MonoBehaviour
    {
        readonly EchoPresenceRules rules = new EchoPresenceRules();
        CharacterBody body;
        /// <summary>
        /// Whether this controller has added the Cloak buff. It keeps removals paired with
        /// additions.
        /// </summary>
        bool ownsCloak;

        void OnEnable()
        {
            body = GetComponent<CharacterBody>();
            if (body) body.onSkillActivatedServer += SkillActivated;
        }

        void SkillActivated(GenericSkill skill)
        {
            if (!NetworkServer.active || !body || !skill) return;
            // Example: casting the utility skill with 1.2 s left resets the timer to 3; firing the
            // primary ends it at once.
            rules.SkillUsed(skill.skillDef == EchoSurvivorModule.Utility);
            ApplyCloak();
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active || !body) return;
            if (!body.healthComponent || !body.healthComponent.alive) rules.End();
            else rules.Tick(Time.fixedDeltaTime);
            ApplyCloak();
        }

        void ApplyCloak()
        {
            // Acts only on a change of state. Calling AddBuff on every tick would stack extra
            // Cloak buffs.
            if (ownsCloak == rules.Active) return;
            ownsCloak = rules.Active;
            if (ownsCloak) body.AddBuff(RoR2Content.Buffs.Cloak);
            else body.RemoveBuff(RoR2Content.Buffs.Cloak);
        }

        void OnDisable()
        {
            if (body) body.onSkillActivatedServer -= SkillActivated;
            rules.End();
            // Removes the buff on the server before the flag is reset; otherwise the Cloak added
            // here would stay on the body.
            if (NetworkServer.active && body) ApplyCloak();
            ownsCloak = false;
        }
    }

    sealed class EchoPresenceRules
    {
        internal const float Duration = 3f;
        internal float Remaining { get; private set; }
        internal bool Active => Remaining > 0f;

        internal void SkillUsed(bool isPresence)
        {
            if (isPresence) Remaining = Duration;
            else End();
        }

        /// <summary>
        /// Negative elapsed time is treated as zero, and the timer never goes below zero. Example:
        /// 3 s at 0.02 s per tick runs out after 150 ticks.
        /// </summary>
        internal void Tick(float elapsed) => Remaining = Math.Max(0f, Remaining - Math.Max(0f, elapsed));

        internal void End() => Remaining = 0f;
    }
}
