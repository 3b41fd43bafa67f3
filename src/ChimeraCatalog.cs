/*
 * Builds the tables of donor bodies and skills. It keeps survivor body prefabs that have a
 * SkillLocator and a NetworkStateMachine, excluding ChimeraModule.Survivor. It then collects every
 * usable skill variant in their four slots, keyed by body name, slot index and skill-def name.
 * Build must run before FindBody, FindSkill or Validate, because all three read only the arrays
 * and dictionary that Build fills.
 */
using HG;
using RoR2;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HurricaneDifficulty {
    internal static class ChimeraCatalog {
        /// <summary>
        /// Empty until Build runs, so FindBody returns null and Validate fails before then.
        /// </summary>
        internal static GameObject[] Bodies { get; private set; } = Array.Empty<GameObject>();
        internal static Skill[] Skills { get; private set; } = Array.Empty<Skill>();
        /// <summary>
        /// Written by Build and read by FindSkill, with ordinal, case-sensitive keys.
        /// </summary>
        private static readonly Dictionary<string, Skill> ByKey = new(StringComparer.Ordinal);
        /// <summary>
        /// Indexed in the same slot order as GetSlot.
        /// </summary>
        internal static readonly string[] SlotNames = { "M1", "M2", "Shift", "R" };

        internal sealed class Skill {
            internal readonly string Key;
            internal readonly GameObject Body;
            internal readonly SkillDef Def;
            internal readonly int Slot;

            internal Skill(GameObject body, SkillDef def, int slot) {
                Body = body;
                Def = def;
                Slot = slot;
                // For example, a body "CommandoBody", slot 1 and a def "Foo" give
                // "CommandoBody|1|Foo", so the same def in two slots yields two distinct entries.
                Key = body.name + "|" + slot + "|" + def.name;
            }

            internal string Name => Language.GetString(Def.skillNameToken);
            internal string Label => BodyName(Body) + " · " + Name;
        }

        internal static void Build() {
            // Drops null entries, bodies lacking a locator or state machine, and the chimera
            // survivor. Distinct merges a prefab shared by several survivor defs, and the ordinal
            // sort keeps the order stable.
            Bodies = SurvivorCatalog.allSurvivorDefs
                .Where(s => s && s.bodyPrefab && s != ChimeraModule.Survivor
                    && s.bodyPrefab.GetComponent<SkillLocator>()
                    && s.bodyPrefab.GetComponent<NetworkStateMachine>())
                .Select(s => s.bodyPrefab).Distinct()
                .OrderBy(b => b.name, StringComparer.Ordinal).ToArray();
            // Clearing lets Build run again without keeping skills from an earlier catalog.
            ByKey.Clear();
            foreach (GameObject body in Bodies) {
                SkillLocator locator = body.GetComponent<SkillLocator>();
                for (int slot = 0; slot < 4; slot++) {
                    GenericSkill genericSkill = GetSlot(locator, slot);
                    if (!genericSkill || !genericSkill.skillFamily) continue;
                    foreach (SkillFamily.Variant variant in genericSkill.skillFamily.variants) {
                        SkillDef def = variant.skillDef;
                        // Variants with no activation state type are left out of the catalog.
                        if (!def || def.activationState.stateType == null) continue;
                        Skill skill = new(body, def, slot);
                        ByKey[skill.Key] = skill;
                    }
                }
            }
            // Sorting by key makes Skills independent of dictionary enumeration order.
            Skills = ByKey.Values.OrderBy(s => s.Key, StringComparer.Ordinal).ToArray();
        }

        internal static GameObject FindBody(string name) => Bodies.FirstOrDefault(b => b.name == name);
        internal static Skill FindSkill(string key) => ByKey.TryGetValue(key, out Skill found) ? found : null;
        internal static string BodyName(GameObject body) => Language.GetString(body.GetComponent<CharacterBody>().baseNameToken);

        internal static GenericSkill GetSlot(SkillLocator locator, int slot) {
            // Any index other than 0, 1 or 2 falls through to special, so both 3 and 7 return
            // locator.special.
            return slot switch { 0 => locator.primary, 1 => locator.secondary, 2 => locator.utility, _ => locator.special };
        }

        internal static string Passive(GameObject body) {
            SkillLocator.PassiveSkill passive = body.GetComponent<SkillLocator>().passiveSkill;
            // When the passive is enabled, its name and description are joined; otherwise a fixed
            // fallback text is returned.
            return passive.enabled ? Language.GetString(passive.skillNameToken) + "：" + Language.GetString(passive.skillDescriptionToken) : "无独立被动说明；保留基底的原生机制。";
        }

        /// <summary>
        /// A selection passes when its body is catalogued, it has exactly four entries, and each
        /// entry is either empty or a known skill key.
        /// </summary>
        internal static bool Validate(ChimeraSelection selection) =>
            FindBody(selection.Body) && selection.Skills.Length == 4 &&
            selection.Skills.All(key => key.Length == 0 || FindSkill(key) != null);
    }
}
