/*
 * Registers a "Sunny" difficulty with scaling value 0, English and Chinese text, and an embedded
 * icon. It then IL-patches three vanilla methods. When Sunny is selected and the config enables
 * the difficulties, player setup treats the run as Easy, and the difficulty coefficient sees zero
 * cleared stages or wave index zero. Each patch counts its injection sites and throws on an
 * unexpected count. Audit logs those counts after game load, together with catalog checks.
 * Uninstall detaches everything Register attached.
 */
using System;
using BepInEx.Logging;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using R2API;
using RoR2;
using UnityEngine;
using static MonoMod.Cil.ILPatternMatchingExt;

namespace HurricaneDifficulty
{
    internal static class SunnyDifficulty
    {
        /// <summary>
        /// Stays Invalid until registration succeeds, so IsSelected is false before then.
        /// </summary>
        internal static DifficultyIndex Index { get; private set; } = DifficultyIndex.Invalid;
        private static ManualLogSource log;
        /// <summary>
        /// The IL patches write these counts, resetting each on every manipulation, and Audit reads
        /// them.
        /// </summary>
        private static int stageReads, waveReads, helperReads;

        internal static bool IsSelected(DifficultyIndex difficulty) =>
            Index != DifficultyIndex.Invalid && difficulty == Index;

        /// <summary>
        /// Both the config switch and the run's selected difficulty must agree.
        /// </summary>
        private static bool Active(Run run) =>
            HurricaneDifficulty.Config.ResonatorModules.DifficultiesActive && IsSelected(run.selectedDifficulty);

        internal static void Register(ManualLogSource logger)
        {
            log = logger;
            LanguageAPI.Add("RESONATORS_SUNNY_NAME", "Sunny", "en");
            LanguageAPI.Add("RESONATORS_SUNNY_NAME", "晴朗", "zh-CN");
            LanguageAPI.Add("RESONATORS_SUNNY_DESCRIPTION",
                "Take your time under a clear sky." +
                "<style=cStack>\n\n>Player Health Regeneration: <style=cIsHealing>+50%</style>" +
                "\n>Player Damage Reduction: <style=cIsHealing>+38%</style>" +
                "\n>Difficulty Scaling: <style=cIsHealing>-100%</style></style>",
                "en");
            LanguageAPI.Add("RESONATORS_SUNNY_DESCRIPTION",
                "晴空之下，不必匆忙。" +
                "<style=cStack>\n\n>玩家生命值再生速度：<style=cIsHealing>提高50%</style>" +
                "\n>玩家伤害减免：<style=cIsHealing>增加38%</style>" +
                "\n>难度调整：<style=cIsHealing>降低100%</style></style>",
                "zh-CN");

            // Scaling 0 with an empty icon path, since the sprite is supplied directly. The final
            // false matches Audit's requirement that countsAsHardMode be off.
            Index = DifficultyAPI.AddDifficulty(new DifficultyDef(
                0f, "RESONATORS_SUNNY_NAME", string.Empty,
                "RESONATORS_SUNNY_DESCRIPTION", new Color32(0xFF, 0xDD, 0x5F, 0xFF),
                "SUNNY", false),
                Plugin.LoadEmbeddedSprite("HurricaneDifficulty.Assets.sunny.png", "texSunnyDifficulty"));
            // Throwing here stops the hooks from being attached for an unusable index.
            if (Index == DifficultyIndex.Invalid)
            {
                throw new InvalidOperationException("Sunny difficulty registration failed.");
            }

            IL.RoR2.Run.SetupUserCharacterMaster += PlayerHelper;
            IL.RoR2.Run.RecalculateDifficultyCoefficentInternal += StageScaling;
            IL.RoR2.InfiniteTowerRun.RecalculateDifficultyCoefficentInternal += WaveScaling;
            DifficultySelectionUI.Install();
            RoR2Application.onLoad += Audit;
        }

        private static void PlayerHelper(ILContext il)
        {
            var c = new ILCursor(il);
            helperReads = 0;
            // MoveType.After puts the cursor just after each getter call, so the delegate receives
            // the pushed DifficultyIndex and replaces it. Sunny becomes Easy, and every other
            // difficulty passes through unchanged.
            while (c.TryGotoNext(MoveType.After, i => i.MatchCallOrCallvirt<Run>("get_selectedDifficulty")))
            {
                c.EmitDelegate<Func<DifficultyIndex, DifficultyIndex>>(
                    difficulty => HurricaneDifficulty.Config.ResonatorModules.DifficultiesActive && IsSelected(difficulty)
                        ? DifficultyIndex.Easy : difficulty);
                helperReads++;
            }
            // Exactly two reads are expected; any other count means the method's shape differs,
            // and the patch aborts by throwing.
            if (helperReads != 2)
            {
                throw new InvalidOperationException(
                    $"Sunny: expected 2 player helper difficulty reads, got {helperReads}.");
            }
        }

        private static void StageScaling(ILContext il)
        {
            var c = new ILCursor(il);
            stageReads = 0;
            while (c.TryGotoNext(MoveType.After,
                i => i.MatchCallOrCallvirt<Run>("get_effectiveStageClearCount")))
            {
                // Ldarg_0 pushes the Run instance, so the delegate takes (int, Run) from the stack
                // and leaves an int. Example: after 3 cleared stages on Sunny, the coefficient is
                // computed as if 0 were cleared.
                c.Emit(OpCodes.Ldarg_0);
                c.EmitDelegate<Func<int, Run, int>>((stages, run) => Active(run) ? 0 : stages);
                stageReads++;
            }
            if (stageReads != 1)
            {
                throw new InvalidOperationException(
                    $"Sunny: expected 1 effective stage scaling read, got {stageReads}.");
            }
        }

        private static void WaveScaling(ILContext il)
        {
            var c = new ILCursor(il);
            waveReads = 0;
            while (c.TryGotoNext(MoveType.After,
                i => i.MatchCallOrCallvirt<InfiniteTowerRun>("get_waveIndex")))
            {
                // The argument pushed is the InfiniteTowerRun itself, passed to the delegate as a
                // Run; both wave-index reads in the method become 0 while active.
                c.Emit(OpCodes.Ldarg_0);
                c.EmitDelegate<Func<int, Run, int>>((wave, run) => Active(run) ? 0 : wave);
                waveReads++;
            }
            if (waveReads != 2)
            {
                throw new InvalidOperationException(
                    $"Sunny: expected 2 wave scaling reads, got {waveReads}.");
            }
        }

        private static void Audit()
        {
            var rule = RuleCatalog.FindRuleDef("Difficulty");
            // A missing rule or missing choice gives -1. Sunny must appear before Easy in the
            // choice list.
            var sunny = rule?.choices.FindIndex(c => c.difficultyIndex == Index) ?? -1;
            var drizzle = rule?.choices.FindIndex(c => c.difficultyIndex == DifficultyIndex.Easy) ?? -1;
            var def = DifficultyCatalog.GetDifficultyDef(Index);
            // Valid needs all of these: correct ordering, a zero-scaling non-hard-mode definition
            // with an icon, and the exact patch counts. The result is only logged.
            var valid = sunny >= 0 && sunny < drizzle && def != null
                && def.scalingValue == 0f && !def.countsAsHardMode
                && def.GetIconSprite() && helperReads == 2 && stageReads == 1 && waveReads == 2;
            log.LogInfo(
                $"Sunny difficulty audit: index={Index}, beforeDrizzle={sunny >= 0 && sunny < drizzle}, " +
                $"helperReads={helperReads}, stageReads={stageReads}, waveReads={waveReads}, valid={valid}.");
        }

        internal static void Uninstall()
        {
            // This reverses Register: the UI comes off first, then the IL hooks and the load
            // callback.
            DifficultySelectionUI.Uninstall();
            IL.RoR2.Run.SetupUserCharacterMaster -= PlayerHelper;
            IL.RoR2.Run.RecalculateDifficultyCoefficentInternal -= StageScaling;
            IL.RoR2.InfiniteTowerRun.RecalculateDifficultyCoefficentInternal -= WaveScaling;
            RoR2Application.onLoad -= Audit;
        }
    }
}
