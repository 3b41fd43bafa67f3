/*
 * Switches the Command artifact on or off per stage on the server, following a stage list chosen
 * in the lobby. At run start the lobby text is parsed once into a CommandStageSelection and bound
 * to that run. After that, each server scene change and each SceneDirector start checks the
 * upcoming stage number against the selection, and the artifact is flipped only when its state
 * differs. The selection and the bound run are static state shared by all hooks. They are cleared
 * when that run is destroyed or the module is uninstalled.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Globalization;
using BepInEx.Logging;
using HurricaneDifficulty.Config;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Modules
{
    internal static class CommandStageModule
    {
        private static ManualLogSource log;
        private static Run scheduledRun;
        private static CommandStageSelection selection;

        /// <summary>
        /// This is true while a lobby exists and its rule book has Command chosen. CanEdit also
        /// needs the server to be active, no run in progress and the lobby's artifacts module
        /// enabled.
        /// </summary>
        public static bool LobbyCommandEnabled => PreGameController.instance && CommandSelected(PreGameController.instance.readOnlyRuleBook);
        public static bool CanEdit => NetworkServer.active && !Run.instance && LobbyCommandEnabled &&
            ResonatorModules.GetLobbyEnabled(ResonatorModules.ModuleKind.Artifacts);

        private static bool CommandSelected(RuleBook rules)
        {
            // If the artifact definition is missing, Command never counts as selected.
            ArtifactDef command = RoR2Content.Artifacts.commandArtifactDef;
            if (!command)
            {
                return false;
            }
            // Every rule's current choice is scanned, and the method returns true on the first one
            // that carries Command's artifact index.
            for (int index = 0; index < RuleCatalog.ruleCount; index++)
            {
                if (rules.GetRuleChoice(index).artifactIndex == command.artifactIndex)
                {
                    return true;
                }
            }
            return false;
        }

        public static void Install(ManualLogSource logger)
        {
            log = logger;
            Run.onRunStartGlobal += OnRunStart;
            Run.onRunDestroyGlobal += OnRunDestroy;
            // Both hooks lead into Apply, which only acts when the artifact state differs, so two
            // calls for one scene switch it at most once.
            On.RoR2.Run.OnServerSceneChanged += OnServerSceneChanged;
            On.RoR2.SceneDirector.Start += SceneDirectorStart;
            log.LogInfo("Command stages: lobby configuration and native artifact switching installed.");
        }

        public static void Uninstall()
        {
            Run.onRunStartGlobal -= OnRunStart;
            Run.onRunDestroyGlobal -= OnRunDestroy;
            On.RoR2.Run.OnServerSceneChanged -= OnServerSceneChanged;
            On.RoR2.SceneDirector.Start -= SceneDirectorStart;
            scheduledRun = null;
            selection = null;
        }

        private static void OnRunStart(Run run)
        {
            // Both fields are cleared first, so a previous run's selection never carries into a
            // run that does not qualify.
            scheduledRun = null;
            selection = null;
            if (!NetworkServer.active || !ResonatorModules.ArtifactsActive || !CommandSelected(run.ruleBook))
            {
                return;
            }
            // The parse result is ignored. On bad text TryParse leaves the all-stages '*'
            // selection, which, like an explicit '*', schedules nothing and leaves Command as the
            // lobby set it.
            CommandStageSelection.TryParse(ResonatorModules.LobbyCommandStages, out CommandStageSelection resolved);
            if (resolved.Expression == "*")
            {
                return;
            }
            // From here the selection is fixed for this run, and later lobby edits are not read
            // again.
            scheduledRun = run;
            selection = resolved;
            log?.LogInfo($"Command stages: frozen rule '{resolved.Expression}'.");
            Apply(run);
        }

        private static void OnRunDestroy(Run run)
        {
            // Only the bound run clears the state, so destroying any other run instance leaves it
            // in place.
            if (scheduledRun == run)
            {
                scheduledRun = null;
                selection = null;
            }
        }

        private static void OnServerSceneChanged(On.RoR2.Run.orig_OnServerSceneChanged orig, Run self, string sceneName)
        {
            // Apply runs before the original handler, so the artifact is already switched when
            // that handler runs.
            Apply(self);
            orig(self, sceneName);
        }

        private static void SceneDirectorStart(On.RoR2.SceneDirector.orig_Start orig, SceneDirector self)
        {
            Apply(Run.instance);
            orig(self);
        }

        private static void Apply(Run run)
        {
            // Apply does nothing on clients, for runs other than the bound one, or before the
            // artifact manager exists.
            if (!NetworkServer.active || !run || scheduledRun != run || selection == null || !RunArtifactManager.instance)
            {
                return;
            }
            // stageClearCount counts finished stages, so after two cleared stages this checks
            // stage 3.
            int stage = run.stageClearCount + 1;
            bool enabled = selection.Contains(stage);
            ArtifactDef command = RoR2Content.Artifacts.commandArtifactDef;
            // When the state already matches, the server call and the log are skipped, as on the
            // second hook call for the same scene.
            if (RunArtifactManager.instance.IsArtifactEnabled(command) == enabled)
            {
                return;
            }
            RunArtifactManager.instance.SetArtifactEnabledServer(command, enabled);
            log?.LogInfo($"Command stages: stage={stage}, enabled={enabled}.");
        }
    }

    // Ranges are inclusive; an open-ended "16+" starts at 16.
    internal sealed class CommandStageSelection
    {
        /// <summary>
        /// These are inclusive (minimum, maximum) pairs. A stage is selected if any pair holds it,
        /// and pairs may overlap.
        /// </summary>
        private readonly (int Minimum, int Maximum)[] ranges;
        public string Expression { get; }
        private CommandStageSelection(string expression, (int Minimum, int Maximum)[] ranges)
        {
            Expression = expression;
            this.ranges = ranges;
        }

        public bool Contains(int stage) => ranges.Any(range => stage >= range.Minimum && stage <= range.Maximum);

        public static bool TryParse(string expression, out CommandStageSelection selection)
        {
            // The out value is preset to the all-stages wildcard, so every failing path still
            // hands back a usable selection.
            selection = new CommandStageSelection("*", new[] { (1, int.MaxValue) });
            // Null input, or text longer than 256 characters, fails before any parsing.
            if (expression == null || expression.Length > 256)
            {
                return false;
            }
            // Full-width comma, plus and minus are mapped to their ASCII forms before splitting,
            // so both forms parse the same.
            string trimmed = expression.Trim().Replace('，', ',').Replace('＋', '+').Replace('－', '-');
            // Either wildcard literal succeeds with the preset all-stages selection.
            if (trimmed == "*" || trimmed == "全部")
            {
                return true;
            }

            List<(int, int)> parsed = new List<(int, int)>();
            List<string> normalized = new List<string>();
            // Each item is a single stage, a closed range or an open-ended range. For example, '
            // 3, 5-7 ,16+' normalizes to '3,5-7,16+', so Contains(6) and Contains(20) are true and
            // Contains(4) is false. An empty item, as in '1,,2', fails Positive, and one bad item
            // rejects the whole text.
            foreach (string raw in trimmed.Split(','))
            {
                string part = raw.Trim();
                int minimum;
                int maximum;
                if (part.EndsWith("+", StringComparison.Ordinal))
                {
                    if (!Positive(part.Substring(0, part.Length - 1), out minimum))
                    {
                        return false;
                    }
                    maximum = int.MaxValue;
                    normalized.Add(minimum.ToString(CultureInfo.InvariantCulture) + "+");
                }
                else if (part.IndexOf('-') >= 0)
                {
                    // A range needs exactly one dash, a positive number on each side and a minimum
                    // not above the maximum. '3-', '-5', '1-2-3' and '7-3' all fail.
                    string[] bounds = part.Split('-');
                    if (bounds.Length != 2 || !Positive(bounds[0], out minimum) || !Positive(bounds[1], out maximum) || minimum > maximum)
                    {
                        return false;
                    }
                    normalized.Add(minimum.ToString(CultureInfo.InvariantCulture) + "-" + maximum.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    if (!Positive(part, out minimum))
                    {
                        return false;
                    }
                    maximum = minimum;
                    normalized.Add(minimum.ToString(CultureInfo.InvariantCulture));
                }
                parsed.Add((minimum, maximum));
            }
            selection = new CommandStageSelection(string.Join(",", normalized), parsed.ToArray());
            return true;
        }

        /// <summary>
        /// NumberStyles.None rejects signs and separators, overflow makes TryParse fail, and zero
        /// is refused, so stages start at 1.
        /// </summary>
        private static bool Positive(string value, out int number) =>
            int.TryParse(value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out number) && number > 0;
    }
}
