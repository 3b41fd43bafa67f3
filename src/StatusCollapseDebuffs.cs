/*
 * Strips whitelisted damage-over-time stacks and their buffs from a body and reports how many
 * stacks were consumed, using reflection into DotController's private stack list and removal
 * method. Prepare must run once content is loaded: it turns the rule descriptors into BuffDefs and
 * their buff indices, and Consume relies on both. Consume counts DoT stacks per associated buff
 * and picks the removable ones. It then adds buff stacks that no DoT accounts for, removes the
 * picked DoTs, and resets each whitelisted buff to the number of DoTs still present.
 */
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace HurricaneDifficulty
{
    internal static class StatusCollapseDebuffs
    {
        /// <summary>
        /// These handles resolve to null if the private members are not found, and Prepare refuses
        /// to continue in that case.
        /// </summary>
        private static readonly FieldInfo StackList = typeof(DotController).GetField("dotStackList", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly Type StackType = typeof(DotController).GetNestedType("DotStack", BindingFlags.NonPublic);
        private static readonly FieldInfo StackDefinition = StackType.GetField("dotDef");
        private static readonly FieldInfo StackIndex = StackType.GetField("dotIndex");
        private static readonly MethodInfo RemoveStack = typeof(DotController).GetMethod("RemoveDotStackAtServer", BindingFlags.Instance | BindingFlags.NonPublic);
        private static BuffDef[] allowed = Array.Empty<BuffDef>();
        private static readonly HashSet<BuffIndex> allowedIndices = new HashSet<BuffIndex>();

        internal static void Prepare()
        {
            if (StackList == null || StackDefinition == null || StackIndex == null || RemoveStack == null)
                throw new InvalidOperationException("Status Collapse: native DOT accessors are unavailable.");
            List<BuffDef> defs = new List<BuffDef>();
            foreach (string descriptor in StatusCollapseRules.BuffFields)
            {
                string[] parts = descriptor.Split('.');
                // For "RoR2Content.Bleeding", this looks up the nested type RoR2.RoR2Content+Buffs
                // and reads its static field Bleeding.
                Type container = typeof(CharacterBody).Assembly.GetType("RoR2." + parts[0] + "+Buffs");
                BuffDef def = (BuffDef)container.GetField(parts[1], BindingFlags.Public | BindingFlags.Static).GetValue(null);
                // A field that exists but is not yet assigned yields a destroyed or null BuffDef,
                // which stops Prepare with an error.
                if (!def) throw new InvalidOperationException("Status Collapse: missing whitelisted buff " + descriptor);
                defs.Add(def);
            }
            // The index set is rebuilt from scratch, so calling Prepare again never leaves stale
            // entries.
            allowed = defs.ToArray(); allowedIndices.Clear();
            foreach (BuffDef def in allowed) allowedIndices.Add(def.buffIndex);
        }

        /// <summary>
        /// This is true only when none of the curse or void fog buffs ended up in the whitelist.
        /// </summary>
        internal static bool ProtectsEncounterMechanics =>
            !allowedIndices.Contains(RoR2Content.Buffs.PermanentCurse.buffIndex) &&
            !allowedIndices.Contains(RoR2Content.Buffs.VoidFogMild.buffIndex) &&
            !allowedIndices.Contains(RoR2Content.Buffs.VoidFogStrong.buffIndex) &&
            !allowedIndices.Contains(DLC1Content.Buffs.VoidRaidCrabWardWipeFog.buffIndex);

        internal static int Consume(CharacterBody body)
        {
            // A body with no DotController leaves stacks null, so only plain buff stacks are
            // counted.
            DotController controller = DotController.FindDotController(body.gameObject);
            IList stacks = controller ? (IList)StackList.GetValue(controller) : null;
            Dictionary<BuffIndex, int> represented = new Dictionary<BuffIndex, int>();
            List<object> tokens = new List<object>();
            if (stacks != null) foreach (object token in stacks)
            {
                DotController.DotDef def = (DotController.DotDef)StackDefinition.GetValue(token);
                if (def.associatedBuff)
                {
                    // Every DoT stack is tallied per buff, removable or not, so that
                    // ExtraBuffStacks does not count buff stacks a DoT already accounts for.
                    represented.TryGetValue(def.associatedBuff.buffIndex, out int count);
                    represented[def.associatedBuff.buffIndex] = count + 1;
                }
                DotController.DotIndex dot = (DotController.DotIndex)StackIndex.GetValue(token);
                // A stack is removable only if its buff is whitelisted and its DotIndex name is in
                // the allowed DoT names.
                if (def.associatedBuff && allowedIndices.Contains(def.associatedBuff.buffIndex) && StatusCollapseRules.AllowsDot(dot.ToString()))
                    tokens.Add(token);
            }
            int amount = tokens.Count;
            foreach (BuffDef def in allowed)
            {
                represented.TryGetValue(def.buffIndex, out int dotCount);
                // For example, Bleeding at 5 buff stacks with 3 bleed DoTs adds 2. A non-stacking
                // buff adds at most 1.
                amount += StatusCollapseRules.ExtraBuffStacks(body.GetBuffCount(def), dotCount, def.canStack);
            }
            // With nothing to consume, the body is left untouched.
            if (amount == 0) return 0;
            for (int i = tokens.Count - 1; i >= 0; i--)
            {
                // The index is looked up again for each token because earlier removals shift the
                // positions in the list.
                int index = stacks.IndexOf(tokens[i]);
                if (index >= 0) RemoveStack.Invoke(controller, new object[] { index });
            }
            // The survivors are recounted after removal so the buff counts can match the DoTs that
            // remain.
            represented.Clear();
            if (stacks != null) foreach (object token in stacks)
            {
                DotController.DotDef def = (DotController.DotDef)StackDefinition.GetValue(token);
                if (!def.associatedBuff) continue;
                represented.TryGetValue(def.associatedBuff.buffIndex, out int count);
                represented[def.associatedBuff.buffIndex] = count + 1;
            }
            foreach (var def in allowed)
            {
                if (body.GetBuffCount(def) <= 0) continue;
                // Timed copies are cleared, then the count is set to the surviving DoTs. A buff
                // backed only by DoTs that were not removed therefore keeps those stacks.
                body.ClearTimedBuffs(def);
                represented.TryGetValue(def.buffIndex, out int count);
                body.SetBuffCount(def.buffIndex, count);
            }
            return amount;
        }
    }
}
