/*
 * Sends server-side chat dialogue for the New Son encounter. While enabled, NewSonSpeechController
 * listens to damage, deaths and the False Son unlock event, and turns what it sees into cues that
 * it offers to a NewSonSpeechRules instance along with the current fixed time. On each FixedUpdate
 * it asks the rules which cue to speak. It then picks a line index for that cue, avoiding the one
 * used last time, and broadcasts it with a speaker format chosen by phase. NewSonSpeechLanguage
 * holds the English and Chinese lines for each cue and registers them as language tokens; the
 * controller relies on its Count and Token.
 */
using System;
using System.Collections.Generic;
using EntityStates.FalseSonBoss;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Pantheon
{
    internal sealed class NewSonSpeechController : MonoBehaviour
    {
        private readonly NewSonSpeechRules rules = new NewSonSpeechRules();
        private readonly System.Random random = new System.Random();
        /// <summary>
        /// Last line index spoken for each cue, handed to SelectLine; a cue never spoken is treated
        /// as -1.
        /// </summary>
        private readonly Dictionary<NewSonSpeechCue, int> previousLines = new Dictionary<NewSonSpeechCue, int>();
        private CharacterMaster boss;
        /// <summary>
        /// nextSightScan is the fixed time of the next scene scan, repeated every 0.5 s.
        /// phaseStarted is when the current phase was bound and is used for the phase-two Memory
        /// timer.
        /// </summary>
        private float nextSightScan;
        private float phaseStarted;

        private void OnEnable()
        {
            // Handlers are added only on the server. Removing a handler that was never added has
            // no effect, so OnDisable needs no server check.
            if (!NetworkServer.active) return;
            GlobalEventManager.onServerDamageDealt += OnDamage;
            GlobalEventManager.onCharacterDeathGlobal += OnDeath;
            SkyJumpDeathState.falseSonUnlockEvent += OnPurified;
        }

        private void OnDisable()
        {
            GlobalEventManager.onServerDamageDealt -= OnDamage;
            GlobalEventManager.onCharacterDeathGlobal -= OnDeath;
            SkyJumpDeathState.falseSonUnlockEvent -= OnPurified;
        }

        internal void BindPhase(CharacterMaster master, int phase)
        {
            // If the rules reject the phase, the bound master and timers stay as they were.
            if (!rules.BeginPhase(phase, Time.fixedTime)) return;
            boss = master;
            phaseStarted = Time.fixedTime;
            // Setting the scan time to now makes the first sighting check run on the next server
            // FixedUpdate.
            nextSightScan = Time.fixedTime;
            PantheonModule.Log.LogInfo($"New Son dialogue bound P{phase} to {master.name}.");
        }

        internal void GhostSpawned() => rules.GhostSpawned(Time.fixedTime);

        private void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            if (!rules.PhaseEnded && boss && Time.fixedTime >= nextSightScan)
            {
                nextSightScan = Time.fixedTime + 0.5f;
                CheckSightings();
                // Example: in phase 2, with phaseStarted at 100, Memory is offered at every
                // half-second scan from fixed time 130 on.
                if (rules.Phase == 2 && Time.fixedTime - phaseStarted >= 30f) rules.Offer(NewSonSpeechCue.Memory, Time.fixedTime);
            }
            // Tick runs every server step, even without a bound boss or after the phase has ended;
            // a None cue means there is nothing to say.
            var spoken = rules.Tick(Time.fixedTime);
            if (spoken.Cue == NewSonSpeechCue.None) return;

            int previous;
            // A cue that has never been spoken gets -1 as its last index.
            int lastIndex = previousLines.TryGetValue(spoken.Cue, out previous) ? previous : -1;
            int index = NewSonSpeechRules.SelectLine(NewSonSpeechLanguage.Count(spoken.Cue), lastIndex, random.Next());
            previousLines[spoken.Cue] = index;
            // Phase 3 lines use the New Son speaker format, and every other phase uses the False
            // Son format.
            Chat.SendBroadcastChat(new Chat.NpcChatMessage
            {
                baseToken = NewSonSpeechLanguage.Token(spoken.Cue, index),
                formatStringToken = spoken.Phase == 3 ? NewSonSpeechLanguage.NewSonFormat : NewSonSpeechLanguage.FalseSonFormat
            });
            PantheonModule.Log.LogDebug($"New Son dialogue P{spoken.Phase}: {spoken.Cue}/{index}.");
        }

        /// <summary>
        /// Only living bodies in this component's scene count. Heretic and TitanGoldBody together
        /// give SeeBoth; otherwise a player-controlled FalseSonBody gives SeeSon, then Heretic
        /// alone gives SeeHeretic and gold alone gives SeeGold. When nothing matches, None is
        /// offered.
        /// </summary>
        private void CheckSightings()
        {
            bool heretic = false, gold = false, newSon = false;
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || body.gameObject.scene != gameObject.scene || !body.healthComponent || !body.healthComponent.alive) continue;
                heretic |= body.bodyIndex == BodyCatalog.FindBodyIndex("HereticBody");
                gold |= body.bodyIndex == BodyCatalog.FindBodyIndex("TitanGoldBody");
                newSon |= body.isPlayerControlled && body.bodyIndex == BodyCatalog.FindBodyIndex("FalseSonBody");
            }
            var cue = heretic && gold ? NewSonSpeechCue.SeeBoth : newSon ? NewSonSpeechCue.SeeSon : heretic ? NewSonSpeechCue.SeeHeretic : gold ? NewSonSpeechCue.SeeGold : NewSonSpeechCue.None;
            rules.Offer(cue, Time.fixedTime);
        }

        private void OnDamage(DamageReport report)
        {
            // Only positive damage from the bound boss to player bodies counts, and only while the
            // phase is still running.
            if (!NetworkServer.active || rules.PhaseEnded || !boss || report.attackerMaster != boss || !report.victimBody || !report.victimBody.isPlayerControlled || report.damageDealt <= 0f) return;
            // Each qualifying hit has a 5% chance; phase 3 offers FinalHit instead of Hit.
            if (random.NextDouble() < 0.05) rules.Offer(rules.Phase == 3 ? NewSonSpeechCue.FinalHit : NewSonSpeechCue.Hit, Time.fixedTime);
        }

        private void OnDeath(DamageReport report)
        {
            if (!NetworkServer.active || !report.victimBody || report.victimBody.gameObject.scene != gameObject.scene) return;
            var victimSpeaker = report.victimMaster ? report.victimMaster.GetComponent<NewSonSpeechSpeaker>() : null;
            // The death of a master whose NewSonSpeechSpeaker belongs to this controller, with a
            // positive phase, ends that phase and offers no other cue.
            if (victimSpeaker && victimSpeaker.Encounter == this && victimSpeaker.Phase > 0)
            {
                rules.EndPhase(victimSpeaker.Phase, Time.fixedTime);
                return;
            }
            if (rules.PhaseEnded || !boss) return;
            var body = report.victimBody;
            // A TitanGoldBody death is offered whoever the killer was.
            if (body.bodyIndex == BodyCatalog.FindBodyIndex("TitanGoldBody")) { rules.Offer(NewSonSpeechCue.GoldDeath, Time.fixedTime); return; }
            if (report.attackerMaster != boss)
            {
                // For kills not made by the boss, only a player who dies with no attacker, from
                // damage carrying the Shock5s flag, gives the Lightning cue.
                if (body.isPlayerControlled && !report.attacker && (report.damageInfo.damageType.damageType & DamageType.Shock5s) != 0)
                    rules.Offer(NewSonSpeechCue.Lightning, Time.fixedTime);
                return;
            }
            // Checks run in order: HereticBody, FalseSonBody, any player, then a mechanical
            // non-player at a 15% chance. For example, a player on HereticBody gets KillHeretic,
            // not Kill; any other victim gives no cue.
            bool finalPhase = rules.Phase == 3;
            NewSonSpeechCue cue;
            if (body.bodyIndex == BodyCatalog.FindBodyIndex("HereticBody")) cue = finalPhase ? NewSonSpeechCue.FinalKillHeretic : NewSonSpeechCue.KillHeretic;
            else if (body.bodyIndex == BodyCatalog.FindBodyIndex("FalseSonBody")) cue = finalPhase ? NewSonSpeechCue.FinalKillSon : NewSonSpeechCue.KillSon;
            else if (body.isPlayerControlled) cue = finalPhase ? NewSonSpeechCue.FinalKill : NewSonSpeechCue.Kill;
            else if ((body.bodyFlags & CharacterBody.BodyFlags.Mechanical) != 0 && random.NextDouble() < 0.15) cue = NewSonSpeechCue.Mechanical;
            else return;
            rules.Offer(cue, Time.fixedTime);
        }

        private void OnPurified()
        {
            // Purification counts only in phase 3 with a bound boss.
            if (NetworkServer.active && rules.Phase == 3 && boss) rules.Purify(Time.fixedTime);
        }
    }

    internal static class NewSonSpeechLanguage
    {
        internal const string FalseSonFormat = "RESONATORS_NEW_SON_SPEECH_FALSE_FORMAT";
        internal const string NewSonFormat = "RESONATORS_NEW_SON_SPEECH_NEW_FORMAT";

        /// <summary>
        /// A line's position in its array becomes the index in its token, so reordering changes
        /// which text a token shows. Every cue that can be spoken needs an entry, since Count reads
        /// the dictionary directly and throws KeyNotFoundException for a missing cue.
        /// </summary>
        private static readonly Dictionary<NewSonSpeechCue, (string Chinese, string English)[]> Lines =
        new Dictionary<NewSonSpeechCue, (string, string)[]>
        {
            [NewSonSpeechCue.Opening] = new[]
            {
                ("来者，抬起头。让我看见你的意志。", "Raise your head, traveler. Let me see your resolve."),
                ("你带来了力量。你打算用它守护什么？", "You bring power. What will you protect with it?"),
                ("既然走到了这里，就以你的选择回答我。", "You have come this far. Let your choices answer me.")
            },
            [NewSonSpeechCue.Transition] = new[] { ("很好。你值得见到更完整的答案。", "Good. You deserve a fuller answer.") },
            [NewSonSpeechCue.Ghost] = new[] { ("塑造万物的手，守护众生的心。此刻，都回应我的意志。", "The hand that shapes all things. The heart that guards all life. Both now answer my will.") },
            [NewSonSpeechCue.Concord] = new[] { ("两位兄弟的意志，在我之中归一。前路，由我开辟。", "The wills of two brothers are one within me. I shall open the way ahead.") },
            [NewSonSpeechCue.Memory] = new[]
            {
                ("我记得他们共同仰望过的天空。", "I remember the sky they once watched together."),
                ("他们未能走完的路，由我继续。", "I will follow the path they could not finish.")
            },
            [NewSonSpeechCue.Hit] = new[]
            {
                ("看清这一击。", "See this blow clearly."),
                ("力量需要方向。", "Power needs direction."),
                ("你的决心，还能再进一步。", "Your resolve can carry you further."),
                ("站稳。前路比这里更险。", "Stand firm. The road ahead is harsher than this.")
            },
            [NewSonSpeechCue.FinalHit] = new[]
            {
                ("我看见你的决心了。", "I see your resolve."),
                ("拿出足以改变前路的力量。", "Show me the strength to change the road ahead."),
                ("这一击，我不会退让。", "I will not yield this blow."),
                ("继续。让我看见你的答案。", "Continue. Let me see your answer.")
            },
            [NewSonSpeechCue.Kill] = new[]
            {
                ("你走到了这里。我会记得。", "You made it this far. I will remember."),
                ("这份勇气，不该如此终结。", "Such courage deserved a better end.")
            },
            [NewSonSpeechCue.FinalKill] = new[]
            {
                ("我承认你的意志，也承担这一击的后果。", "I honor your resolve, and bear the consequences of this blow."),
                ("愿后来者，走得更远。", "May those who follow reach further.")
            },
            [NewSonSpeechCue.Defeat] = new[]
            {
                ("你已越过我。往前走。", "You have surpassed me. Go forward."),
                ("原来，前路还能这样开辟。", "So this, too, can open a path ahead."),
                ("愿你所救的，远多于你所毁的。", "May what you save far outweigh what you destroy.")
            },
            [NewSonSpeechCue.Purified] = new[] { ("我听得清自己的声音。余下的路，由我选择。", "I hear my own voice clearly. The rest of my path is mine to choose.") },
            [NewSonSpeechCue.SeeHeretic] = new[]
            {
                ("我记得那场背叛。说吧，你如今为何而来？", "I remember that betrayal. Tell me, what brings you here now?"),
                ("旧日的判决已经留下伤痕。今日，我看你的选择。", "The old judgment has left its scars. Today, I will judge your choices.")
            },
            [NewSonSpeechCue.SeeGold] = new[]
            {
                ("奥利雷奥尼特。愿你的力量，服从你自己的意志。", "Aurelionite. May your strength serve your own will."),
                ("我记得那座牢笼。你本应拥有更广阔的天地。", "I remember that prison. You deserved a wider world.")
            },
            [NewSonSpeechCue.SeeBoth] = new[] { ("旧日的囚徒与流亡者，都走到了这里。", "The prisoner and the exile of old have both found their way here.") },
            [NewSonSpeechCue.SeeSon] = new[]
            {
                ("同源之人。让我看看，你将成为谁。", "One of my own origin. Let me see who you will become."),
                ("你也走出了自己的道路。很好。", "You have found a path of your own as well. Good.")
            },
            [NewSonSpeechCue.KillHeretic] = new[] { ("你的选择，我看清了。", "I have seen your choice clearly.") },
            [NewSonSpeechCue.FinalKillHeretic] = new[] { ("这场争执，就到这里。", "Let this conflict end here.") },
            [NewSonSpeechCue.GoldDeath] = new[]
            {
                ("我会记得，你曾站在这里。", "I will remember that you stood here."),
                ("愿你终于得到安宁。", "May you find peace at last.")
            },
            [NewSonSpeechCue.KillSon] = new[] { ("相同的起点，也会走向不同的终局。", "The same beginning can lead to different ends.") },
            [NewSonSpeechCue.FinalKillSon] = new[] { ("我记住了你的选择，同源之人。", "I will remember your choice, kin of my origin.") },
            [NewSonSpeechCue.Mechanical] = new[]
            {
                ("构造精巧。承载得还不够。", "An elegant design. It cannot bear enough yet."),
                ("这一处，需要重新铸造。", "This part must be forged anew.")
            },
            [NewSonSpeechCue.Lightning] = new[]
            {
                ("风暴不会因勇气而停歇。", "Courage alone cannot still the storm."),
                ("你走得太急了。", "You pressed ahead too quickly.")
            }
        };

        /// <summary>
        /// Example: Hit with index 2 gives RESONATORS_NEW_SON_SPEECH_Hit_2, since the enum value is
        /// interpolated as its name.
        /// </summary>
        internal static string Token(NewSonSpeechCue cue, int index) => $"RESONATORS_NEW_SON_SPEECH_{cue}_{index}";
        internal static int Count(NewSonSpeechCue cue) => Lines[cue].Length;

        /// <summary>
        /// Each format and line is added with English as the default text and Chinese under zh-CN.
        /// Tokens are built with the same Token method the controller uses, so the broadcast keys
        /// match the registered ones.
        /// </summary>
        internal static void Register()
        {
            R2API.LanguageAPI.Add(FalseSonFormat, "<color=#c6d5ff><size=120%>False Son: {0}</size></color>");
            R2API.LanguageAPI.Add(FalseSonFormat, "<color=#c6d5ff><size=120%>虚假子嗣：{0}</size></color>", "zh-CN");
            R2API.LanguageAPI.Add(NewSonFormat, "<color=#c6d5ff><size=120%>New Son: {0}</size></color>");
            R2API.LanguageAPI.Add(NewSonFormat, "<color=#c6d5ff><size=120%>崭新子嗣：{0}</size></color>", "zh-CN");
            foreach (var pair in Lines)
            {
                for (int index = 0; index < pair.Value.Length; index++)
                {
                    R2API.LanguageAPI.Add(Token(pair.Key, index), pair.Value[index].English);
                    R2API.LanguageAPI.Add(Token(pair.Key, index), pair.Value[index].Chinese, "zh-CN");
                }
            }
        }
    }
}
