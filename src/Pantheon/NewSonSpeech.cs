/*
 * Makes the boss of the New Son encounter speak through its own cue system instead of the stock
 * character speech. It does this by hooking the Meridian phase state's server-side member-added
 * callback and CharacterSpeechController.SpeakNow. Each boss master, and the ghost's master, is
 * tagged with a NewSonSpeechSpeaker. The tag links it to a single NewSonSpeechController added to
 * the encounter's trigger object, and SpeakNow drops stock speech for any tagged character.
 * NewSonSpeechRules is a time-driven queue: a phase must begin before cues are accepted, and each
 * Tick returns at most one cue, subject to speech and combat cooldowns.
 */
using System;
using System.Collections.Generic;
using EntityStates.MeridianEvent;
using RoR2;
using RoR2.CharacterSpeech;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Pantheon
{
    internal static class NewSonSpeechModule
    {
        /// <summary>
        /// Registers the language strings before hooking, so the strings exist before the first
        /// hooked call.
        /// </summary>
        internal static void Install()
        {
            NewSonSpeechLanguage.Register();
            On.EntityStates.MeridianEvent.FSBFPhaseBaseState.OnMemberAddedServer += OnMemberAdded;
            On.RoR2.CharacterSpeech.CharacterSpeechController.SpeakNow += SpeakNow;
        }

        /// <summary>
        /// Removing the hooks stops stock speech from being suppressed, even though
        /// NewSonSpeechSpeaker components left on masters are not removed here.
        /// </summary>
        internal static void Uninstall()
        {
            On.EntityStates.MeridianEvent.FSBFPhaseBaseState.OnMemberAddedServer -= OnMemberAdded;
            On.RoR2.CharacterSpeech.CharacterSpeechController.SpeakNow -= SpeakNow;
            foreach (NewSonSpeechController controller in UnityEngine.Object.FindObjectsOfType<NewSonSpeechController>())
            {
                UnityEngine.Object.Destroy(controller);
            }
        }

        /// <summary>
        /// Runs on the server only. The ghost is tagged with phase 0, so it is never treated as one
        /// of the boss phases 1 to 3.
        /// </summary>
        internal static void GhostSpawned(MeridianEventTriggerInteraction encounter, CharacterMaster master)
        {
            if (!NetworkServer.active || !encounter || !master) return;
            NewSonSpeechController controller = GetController(encounter);
            MarkSpeaker(master, controller, 0);
            controller.GhostSpawned();
        }

        private static void OnMemberAdded(On.EntityStates.MeridianEvent.FSBFPhaseBaseState.orig_OnMemberAddedServer orig,
            FSBFPhaseBaseState self, CharacterMaster master)
        {
            CharacterBody body = master ? master.GetBody() : null;
            // Only False Son boss bodies count, and only while the New Son encounter is active and
            // a Meridian trigger instance exists.
            if (NetworkServer.active && body && PantheonModule.IsFalseSonBossBody(body) && PantheonModule
                .IsNewSonEncounterActive() && MeridianEventTriggerInteraction.instance)
            {
                NewSonSpeechController controller = GetController(MeridianEventTriggerInteraction.instance);
                // The third-phase test runs first, and any other False Son boss body that is not
                // first-phase falls back to phase 2.
                int phase = PantheonModule.IsFalseSonBossThirdPhaseBody(body) ? 3 :
                    PantheonModule.IsFalseSonBossFirstPhaseBody(body) ? 1 : 2;
                MarkSpeaker(master, controller, phase);
                controller.BindPhase(master, phase);
            }
            // The speaker is tagged before orig runs, so any SpeakNow reached from inside orig
            // already finds it and is skipped.
            orig(self, master);
        }

        /// <summary>
        /// Looks for a speaker first in the parents of the speech controller, then on its character
        /// master. When one is found, orig is never called and the stock line is dropped.
        /// </summary>
        private static void SpeakNow(On.RoR2.CharacterSpeech.CharacterSpeechController.orig_SpeakNow orig,
            CharacterSpeechController self, ref CharacterSpeechController.SpeechInfo speechInfo)
        {
            NewSonSpeechSpeaker speaker = self.GetComponentInParent<NewSonSpeechSpeaker>();
            if (!speaker && self.characterMaster) speaker = self.characterMaster.GetComponent<NewSonSpeechSpeaker>();
            if (speaker) return;
            orig(self, ref speechInfo);
        }

        /// <summary>
        /// Reuses the controller already on the encounter object, so repeated calls for the same
        /// encounter share one controller and its state.
        /// </summary>
        private static NewSonSpeechController GetController(MeridianEventTriggerInteraction encounter)
        {
            return encounter.GetComponent<NewSonSpeechController>()
                ?? encounter.gameObject.AddComponent<NewSonSpeechController>();
        }

        /// <summary>
        /// Calling this again on a master that is already tagged overwrites its controller and
        /// phase instead of adding a second component.
        /// </summary>
        private static void MarkSpeaker(CharacterMaster master, NewSonSpeechController controller, int phase)
        {
            NewSonSpeechSpeaker speaker = master.GetComponent<NewSonSpeechSpeaker>()
                ?? master.gameObject.AddComponent<NewSonSpeechSpeaker>();
            speaker.Encounter = controller;
            speaker.Phase = phase;
        }
    }

    internal sealed class NewSonSpeechSpeaker : MonoBehaviour
    {
        internal NewSonSpeechController Encounter;
        internal int Phase;
    }

    internal sealed class NewSonSpeechRules
    {
        /// <summary>
        /// Due is the earliest time a cue may play, Expires is when it is discarded unheard, and a
        /// higher Priority wins among cues that are due.
        /// </summary>
        private sealed class Request
        {
            internal NewSonSpeechCue Cue;
            internal int Phase;
            internal float Due;
            internal float Expires;
            internal int Priority;
        }

        private readonly List<Request> pending = new List<Request>();
        /// <summary>
        /// Holds cues for which IsOnce is true once they have been returned by Tick. Queue then
        /// refuses them for the rest of this object's life.
        /// </summary>
        private readonly HashSet<NewSonSpeechCue> spokenOnce = new HashSet<NewSonSpeechCue>();
        /// <summary>
        /// nextSpeech is the minimum gap between any two lines, and nextCombat is the gap before
        /// combat cues are accepted again.
        /// </summary>
        private float nextSpeech;
        private float nextCombat;
        private bool ghostPresent;

        internal int Phase { get; private set; }
        internal bool PhaseEnded { get; private set; }

        /// <summary>
        /// Phases only move forward within 1 to 3. For example, after phase 2, BeginPhase(1) and
        /// BeginPhase(2) both return false and leave the state unchanged. Anything still pending
        /// from the previous phase is discarded.
        /// </summary>
        internal bool BeginPhase(int phase, float now)
        {
            if (phase < 1 || phase > 3 || phase <= Phase) return false;
            Phase = phase;
            PhaseEnded = false;
            pending.Clear();
            if (phase == 1) Queue(NewSonSpeechCue.Opening, now, 3, Mathf.Infinity);
            if (phase == 2 && ghostPresent) Queue(NewSonSpeechCue.Ghost, now, 3, Mathf.Infinity);
            if (phase == 3) Queue(NewSonSpeechCue.Concord, now, 3, Mathf.Infinity);
            return true;
        }

        /// <summary>
        /// When the ghost appears before phase 2, only the flag is recorded, and BeginPhase(2)
        /// queues the Ghost cue later.
        /// </summary>
        internal void GhostSpawned(float now)
        {
            ghostPresent = true;
            if (Phase == 2 && !PhaseEnded) Queue(NewSonSpeechCue.Ghost, now, 3, Mathf.Infinity);
        }

        /// <summary>
        /// Acts only once, and only for the current phase. For phase 3, nextSpeech is pulled in to
        /// at most one second away, so an earlier line's 6-second gap cannot delay Defeat. For
        /// example, if nextSpeech is now+5, it becomes now+1.
        /// </summary>
        internal void EndPhase(int phase, float now)
        {
            if (phase != Phase || PhaseEnded) return;
            PhaseEnded = true;
            pending.Clear();
            if (phase == 1) Queue(NewSonSpeechCue.Transition, now, 4, Mathf.Infinity);
            if (phase == 3)
            {
                nextSpeech = Math.Min(nextSpeech, now + 1f);
                Queue(NewSonSpeechCue.Defeat, now + 1f, 4, Mathf.Infinity);
            }
        }

        /// <summary>
        /// Does not check PhaseEnded, so it can follow EndPhase(3). It clears a still-pending
        /// Defeat. When Defeat has already played, its speech gap is left in place before Purified.
        /// </summary>
        internal void Purify(float now)
        {
            if (Phase != 3) return;
            PhaseEnded = true;
            pending.Clear();
            if (!spokenOnce.Contains(NewSonSpeechCue.Defeat)) nextSpeech = Math.Min(nextSpeech, now + 1f);
            Queue(NewSonSpeechCue.Purified, now + 1f, 4, Mathf.Infinity);
        }

        /// <summary>
        /// Returns whether the cue was queued. Combat cues are refused during the combat cooldown,
        /// and all cues are refused before the first phase or after the phase has ended.
        /// </summary>
        internal bool Offer(NewSonSpeechCue cue, float now)
        {
            if (Phase == 0 || PhaseEnded || cue == NewSonSpeechCue.None) return false;
            bool combat = IsCombat(cue);
            if (combat && now < nextCombat) return false;
            if (IsOnce(cue) && spokenOnce.Contains(cue)) return false;
            if (pending.Exists(request => request.Cue == cue)) return false;
            // GoldDeath replaces any pending final hit or final kill line.
            if (cue == NewSonSpeechCue.GoldDeath)
                pending.RemoveAll(request => request.Cue == NewSonSpeechCue.FinalHit || request.Cue == NewSonSpeechCue.FinalKill);
            // Offered cues get priority 1 or 2, so they always lose to the phase cues queued at 3
            // or 4. Combat cues expire after 2 seconds and other cues after 18.
            Queue(cue, now, cue == NewSonSpeechCue.FinalHit || cue == NewSonSpeechCue.FinalKill ? 1 : 2,
                combat ? now + 2f : now + 18f);
            return true;
        }

        /// <summary>
        /// Returns None while the speech gap is running or nothing is due. Among due cues, the
        /// highest priority wins, and on a tie the earliest queued wins because the comparison is
        /// strict. The returned phase is the one stored when the cue was queued.
        /// </summary>
        internal (NewSonSpeechCue Cue, int Phase) Tick(float now)
        {
            pending.RemoveAll(request => request.Expires < now);
            if (now < nextSpeech) return (NewSonSpeechCue.None, Phase);
            Request next = null;
            foreach (Request candidate in pending)
            {
                if (candidate.Due > now) continue;
                if (next == null || candidate.Priority > next.Priority) next = candidate;
            }
            if (next == null) return (NewSonSpeechCue.None, Phase);
            pending.Remove(next);
            if (IsOnce(next.Cue)) spokenOnce.Add(next.Cue);
            nextSpeech = now + 6f;
            nextCombat = now + 12f;
            // After any line plays, pending combat chatter is dropped rather than played late.
            pending.RemoveAll(request => IsCombat(request.Cue));
            return (next.Cue, next.Phase);
        }

        /// <summary>
        /// Skips cues that are already pending or already spoken once. This also stops BeginPhase
        /// and EndPhase from stacking duplicates.
        /// </summary>
        private void Queue(NewSonSpeechCue cue, float due, int priority, float expires = Mathf.Infinity)
        {
            if (spokenOnce.Contains(cue) || pending.Exists(request => request.Cue == cue)) return;
            pending.Add(new Request { Cue = cue, Phase = Phase, Due = due, Expires = expires, Priority = priority });
        }

        private static bool IsCombat(NewSonSpeechCue cue)
        {
            switch (cue)
            {
                case NewSonSpeechCue.Hit:
                case NewSonSpeechCue.FinalHit:
                case NewSonSpeechCue.Kill:
                case NewSonSpeechCue.FinalKill:
                case NewSonSpeechCue.KillHeretic:
                case NewSonSpeechCue.FinalKillHeretic:
                case NewSonSpeechCue.KillSon:
                case NewSonSpeechCue.FinalKillSon:
                case NewSonSpeechCue.Mechanical:
                case NewSonSpeechCue.Lightning:
                    return true;
                default:
                    return false;
            }
        }

        private static bool IsOnce(NewSonSpeechCue cue)
        {
            // Every non-combat cue plays at most once. Among combat cues, only Mechanical does.
            return !IsCombat(cue) || cue == NewSonSpeechCue.Mechanical;
        }

        /// <summary>
        /// Picks an index in [0, count) that avoids repeating previous when previous is a valid
        /// index. For example, with count 4 and previous 1, a roll of 5 gives pool 3 and selected
        /// 2, which shifts to 3. A roll of 3 gives 0, which is kept.
        /// </summary>
        internal static int SelectLine(int count, int previous, int roll)
        {
            if (count < 1) throw new ArgumentOutOfRangeException(nameof(count));
            if (count == 1) return 0;
            bool hasPrevious = previous >= 0 && previous < count;
            int pool = hasPrevious ? count - 1 : count;
            int selected = roll % pool;
            return hasPrevious && selected >= previous ? selected + 1 : selected;
        }
    }
}
