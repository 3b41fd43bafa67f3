/*
 * Sets up a PvP game mode on top of the classic run and answers whether the current run uses it.
 * Initialize binds configuration, then registers text tokens, team slots, the selectable run
 * prefab and a custom ending. It then installs each feature module, and Shutdown calls those
 * modules' Uninstall in exactly the reverse order and drops the ending. A run counts as PvP only
 * when a global PvP switch is on and the run carries the marker component added to the cloned
 * prefab. The two ending getters return the custom ending dressed with a built-in ending's
 * visuals, or a built-in ending when the custom one is unavailable.
 */
using BepInEx;
using BepInEx.Logging;
using System;
using UnityEngine;

namespace PvPMode;

/// <summary>
/// Carries no data; IsPvPModeRun only checks whether it is present on a Run's GameObject.
/// RegisterGameMode adds it to the cloned prefab, so every run spawned from that prefab has it.
/// </summary>
public sealed class PvPModeRunMarker : MonoBehaviour
{
}

public static class Plugin
{
    /// <summary>
    /// Name given to the cloned run prefab. The two tokens below get their text in RegisterLanguage
    /// and are attached to the prefab in RegisterGameMode.
    /// </summary>
    internal const string GameModePrefabName = "PritaNorPvPModeRun";
    internal const string GameModeNameToken = "PRITANOR_PVP_MODE_NAME";
    internal const string GameModeDescriptionToken = "PRITANOR_PVP_MODE_DESCRIPTION";

    /// <summary>
    /// Instance and Log are set once by Initialize before any registration step;
    /// RegisterMatchEnding writes warnings through Log, so the order matters.
    /// </summary>
    internal static BaseUnityPlugin Instance { get; private set; }
    internal static ManualLogSource Log { get; private set; }
    /// <summary>
    /// Stays null when the custom ending could not be registered, and again after Shutdown;
    /// GetMatchEnding then falls back to a built-in ending.
    /// </summary>
    internal static RoR2.GameEndingDef PvPMatchEnding { get; private set; }
    /// <summary>
    /// False while no run exists, because IsPvPModeRun treats a null Run.instance as non-PvP.
    /// </summary>
    public static bool IsPvPModeActive => IsPvPModeRun(RoR2.Run.instance);
    private static bool initialized;

    internal static bool IsPvPModeRun(RoR2.Run run)
    {
        // The global switch is checked first, so turning it off makes every run non-PvP even when
        // it carries the marker. `is null` catches a missing reference, and `!run` uses Unity's
        // overloaded check to also reject a destroyed Run.
        if (!HurricaneDifficulty.Config.ResonatorModules.PvPActive || run is null || !run)
        {
            return false;
        }

        // GetComponent yields the marker or null, and Unity's implicit bool conversion turns that
        // into true only for runs built from the PvP prefab.
        return run.GetComponent<PvPModeRunMarker>();
    }

    internal static void Initialize(BaseUnityPlugin owner, ManualLogSource logger)
    {
        // A second call returns at once, keeping the first owner and logger and skipping every
        // registration.
        if (initialized)
        {
            return;
        }
        initialized = true;
        Instance = owner;
        Log = logger;

        // Configuration is bound first because RegisterLanguage and RegisterTeams both read
        // MaxPvPTeams.Value. With the same value, both cover team indices 0 through
        // MaxPvPTeams.Value - 1.
        Config.PvPConfig.Bind(owner.Config);
        RegisterLanguage();
        Teams.PvPTeamRegistry.RegisterTeams(Config.PvPConfig.MaxPvPTeams.Value);
        Compatibility.TeamFogCompatibility.Install();
        // RegisterGameMode throws when the prefab cannot be loaded or is refused. The exception
        // escapes Initialize with initialized already true, so RegisterMatchEnding and the Install
        // calls below do not run. RegisterMatchEnding, by contrast, catches its own failures.
        RegisterGameMode();
        RegisterMatchEnding();

        // Shutdown uninstalls these modules in exactly the reverse of this order, so each module
        // is removed before any module installed ahead of it.
        Teams.PvPTeamManager.Install();
        Match.PvPMatchManager.Install();
        Compatibility.VanillaPlayerTeamCompatibility.Install();
        Compatibility.PvPSurvivorMechanics.Install();
        Minions.PvPMinionTeamController.Install();
        Combat.PvPDamageController.Install();
        Spawn.PvPSpawnManager.Install();
        Respawn.PvPRespawnManager.Install();
        Routes.PvPStageRouteManager.Install();
        Loadouts.PvPStartingLoadoutManager.Install();
        Equipment.PvPRadarScannerNames.Install();
        UI.PvPScoreboardPrivacy.Install();
        UI.PvPLobbySettingsUI.Install();
        Debugging.PvPCommands.Install();

        Log.LogInfo("Resonators of the Soul PvP module initialized.");
    }

    internal static void Shutdown()
    {
        // Does nothing unless Initialize has run. Clearing the flag lets a later Initialize call
        // run the whole setup again, including the language, team, game-mode and ending
        // registrations.
        if (!initialized)
        {
            return;
        }
        initialized = false;

        Debugging.PvPCommands.Uninstall();
        UI.PvPLobbySettingsUI.Uninstall();
        UI.PvPScoreboardPrivacy.Uninstall();
        Equipment.PvPRadarScannerNames.Uninstall();
        Loadouts.PvPStartingLoadoutManager.Uninstall();
        Routes.PvPStageRouteManager.Uninstall();
        Respawn.PvPRespawnManager.Uninstall();
        Spawn.PvPSpawnManager.Uninstall();
        Combat.PvPDamageController.Uninstall();
        Minions.PvPMinionTeamController.Uninstall();
        Compatibility.PvPSurvivorMechanics.Uninstall();
        Compatibility.VanillaPlayerTeamCompatibility.Uninstall();
        Match.PvPMatchManager.Uninstall();
        Teams.PvPTeamManager.Uninstall();
        Compatibility.TeamFogCompatibility.Uninstall();
        // After this, GetMatchEnding returns the built-in template instead of the custom ending.
        PvPMatchEnding = null;
    }

    private static void RegisterLanguage()
    {
        // Each token gets a string added without a language tag, plus a zh-CN string. These first
        // two tokens are added directly; the rest go through AddLanguage, which makes the same
        // pair of calls.
        R2API.LanguageAPI.Add(GameModeNameToken, "PvP Mode");
        R2API.LanguageAPI.Add(GameModeNameToken, "PvP 对战", "zh-CN");
        R2API.LanguageAPI.Add(
            GameModeDescriptionToken,
            "Rival player teams with scaled PvP damage, separated spawns, minion allegiance, and respawning.");
        R2API.LanguageAPI.Add(
            GameModeDescriptionToken,
            "玩家分属敌对队伍，具有独立 PvP 伤害倍率、分散出生、召唤物阵营继承和死亡重生。",
            "zh-CN");

        AddLanguage("PRITANOR_PVP_SETTINGS_BUTTON", "PvP Settings", "PvP 设置");
        AddLanguage("PRITANOR_PVP_SETTINGS_TITLE", "PvP Lobby Settings", "PvP 房间设置");
        AddLanguage(
            "PRITANOR_PVP_SETTINGS_HINT",
            "Host settings are saved immediately and apply when the run starts.",
            "仅房主可修改；设置会立即保存，并在开局时生效。");
        AddLanguage("PRITANOR_PVP_SETTINGS_TAB_RULES", "RULES", "规则");
        AddLanguage("PRITANOR_PVP_SETTINGS_TAB_MODE", "MODE", "模式");
        AddLanguage("PRITANOR_PVP_SETTINGS_TAB_TEAMS", "TEAMS", "分队");
        AddLanguage("PRITANOR_PVP_SETTINGS_TAB_LOADOUT", "LOADOUT", "装备");
        AddLanguage(
            "PRITANOR_PVP_SETTINGS_MODE_HINT",
            "Choose the match ending rule, team structure, and respawn behavior.",
            "设置比赛结束条件、队伍结构和复活规则。");
        AddLanguage("PRITANOR_PVP_SETTINGS_HOST_ONLY", "Only the host can edit match rules.", "仅房主可修改对战规则。");
        AddLanguage("PRITANOR_PVP_SETTINGS_SECTION_MATCH", "MATCH", "对战");
        AddLanguage("PRITANOR_PVP_SETTINGS_SECTION_MATCH_RULE", "MATCH RULE", "胜负规则");
        AddLanguage("PRITANOR_PVP_SETTINGS_SECTION_TEAMS", "TEAMS", "队伍");
        AddLanguage("PRITANOR_PVP_SETTINGS_SECTION_SPAWN", "SPAWNING", "出生");
        AddLanguage("PRITANOR_PVP_SETTINGS_SECTION_RESPAWN", "RESPAWNING", "复活");
        AddLanguage("PRITANOR_PVP_SETTINGS_SECTION_ROUTE", "STAGE ROUTE", "关卡路线");
        AddLanguage(
            "PRITANOR_PVP_SETTINGS_TEAM_HINT",
            "Choose your own team. Automatic players still follow the host's assignment rule.",
            "选择你要加入的队伍；选择自动的玩家仍按房主设定的规则分配。");
        AddLanguage("PRITANOR_PVP_SETTINGS_TEAM_AUTO", "Automatic", "自动分配");
        AddLanguage("PRITANOR_PVP_SETTINGS_TEAM_CURRENT", "Current choice", "当前选择");
        AddLanguage("PRITANOR_PVP_SETTINGS_TEAM_ROSTER", "LOBBY PLAYERS", "房间玩家");
        AddLanguage("PRITANOR_PVP_SETTINGS_TEAM_PENDING", "Automatic / pending", "自动 / 待分配");
        AddLanguage(
            "PRITANOR_PVP_LOADOUT_HINT",
            "The host sets per-player allowances. Every player chooses only their own starting items.",
            "房主设置每人额度；每名玩家只能选择自己的初始物品。");
        AddLanguage("PRITANOR_PVP_LOADOUT_CATEGORY", "Item category", "物品类别");
        AddLanguage("PRITANOR_PVP_LOADOUT_ALLOWANCE", "Per-player allowance", "每人额度");
        // Placeholders such as {0} and {1} are filled by the code that formats these tokens, so
        // both language versions must keep the same placeholder indices.
        AddLanguage("PRITANOR_PVP_LOADOUT_SELECTED", "Selected: {0} / {1}", "已选择：{0} / {1}");
        AddLanguage(
            "PRITANOR_PVP_LOADOUT_CLICK_HINT",
            "Left click to add; right click to remove. Lunar equipment uses blue allowance.",
            "左键增加，右键减少；月球主动装备占用蓝色额度。");
        AddLanguage("PRITANOR_PVP_LOADOUT_CLEAR", "Clear this category", "清空当前类别");
        AddLanguage("PRITANOR_PVP_LOADOUT_WHITE", "White", "白色");
        AddLanguage("PRITANOR_PVP_LOADOUT_GREEN", "Green", "绿色");
        AddLanguage("PRITANOR_PVP_LOADOUT_YELLOW", "Yellow", "黄色");
        AddLanguage("PRITANOR_PVP_LOADOUT_ORANGE", "Orange equipment", "橙色主动装备");
        AddLanguage("PRITANOR_PVP_LOADOUT_RED", "Red", "红色");
        AddLanguage("PRITANOR_PVP_LOADOUT_BLUE", "Blue / Lunar", "蓝色／月球");
        AddLanguage("PRITANOR_PVP_LOADOUT_VOID_WHITE", "Void white", "白紫");
        AddLanguage("PRITANOR_PVP_LOADOUT_VOID_GREEN", "Void green", "绿紫");
        AddLanguage("PRITANOR_PVP_LOADOUT_VOID_RED", "Void red", "红紫");
        AddLanguage("PRITANOR_PVP_LOADOUT_PRESETS", "LOCAL PRESETS", "本地配装预设");
        AddLanguage(
            "PRITANOR_PVP_LOADOUT_PRESET_HINT",
            "Left click a slot to load it; right click to overwrite-save the current full loadout.",
            "左键一键加载；右键用当前完整配装覆盖保存。");
        AddLanguage("PRITANOR_PVP_LOADOUT_PRESET_SLOT_SAVED", "◆ Preset {0}", "◆ 预设 {0}");
        AddLanguage("PRITANOR_PVP_LOADOUT_PRESET_SLOT_EMPTY", "Preset {0}", "预设 {0}");
        AddLanguage(
            "PRITANOR_PVP_LOADOUT_PRESET_SAVED",
            "Saved preset {0} ({1} selections).",
            "已保存预设 {0}（{1} 件）。");
        AddLanguage(
            "PRITANOR_PVP_LOADOUT_PRESET_LOADED",
            "Loaded preset {0}: {1} selected, {2} skipped.",
            "已加载预设 {0}：选择 {1} 件，跳过 {2} 件。");
        AddLanguage("PRITANOR_PVP_LOADOUT_PRESET_EMPTY", "This preset slot is empty.", "这个预设栏位为空。");
        AddLanguage("PRITANOR_PVP_LOADOUT_PRESET_INVALID", "This preset could not be read.", "这个预设无法读取。");
        AddLanguage("PRITANOR_PVP_SETTINGS_MATCH_MODE", "Match mode", "比赛模式");
        AddLanguage("PRITANOR_PVP_SETTINGS_MATCH_LIMITED", "Limited lives", "有限生命");
        AddLanguage("PRITANOR_PVP_SETTINGS_MATCH_UNLIMITED", "Unlimited", "无限制");
        AddLanguage("PRITANOR_PVP_SETTINGS_MATCH_TIMED", "Timed team kills", "限时队伍击杀");
        AddLanguage("PRITANOR_PVP_SETTINGS_LIVES", "Lives per player", "每人生命数");
        AddLanguage("PRITANOR_PVP_SETTINGS_TIME_LIMIT", "Time limit", "时间限制");
        AddLanguage("PRITANOR_PVP_SETTINGS_CLOSE", "Close", "关闭");
        AddLanguage("PRITANOR_PVP_SETTINGS_ENABLED", "Enabled", "开启");
        AddLanguage("PRITANOR_PVP_SETTINGS_DISABLED", "Disabled", "关闭");
        AddLanguage("PRITANOR_PVP_SETTINGS_TEAM_MODE", "Teams", "组队");
        AddLanguage("PRITANOR_PVP_SETTINGS_MODE", "Team assignment", "队伍模式");
        AddLanguage("PRITANOR_PVP_SETTINGS_TEAM_COUNT", "Team count", "队伍数量");
        AddLanguage("PRITANOR_PVP_SETTINGS_FRIENDLY_FIRE", "Friendly fire", "队友伤害");
        AddLanguage("PRITANOR_PVP_SETTINGS_PLAYER_PLAYER", "Player → player damage", "玩家 → 玩家伤害");
        AddLanguage("PRITANOR_PVP_SETTINGS_MINION_PLAYER", "Minion → player damage", "召唤物 → 玩家伤害");
        AddLanguage("PRITANOR_PVP_SETTINGS_PLAYER_MINION", "Player → minion damage", "玩家 → 召唤物伤害");
        AddLanguage("PRITANOR_PVP_SETTINGS_MINION_MINION", "Minion → minion damage", "召唤物 → 召唤物伤害");
        AddLanguage("PRITANOR_PVP_SETTINGS_CONTROL_DURATION", "Player hard-control duration", "玩家硬控时间倍率");
        AddLanguage("PRITANOR_PVP_SETTINGS_FALLBACK_DISTANCE", "Fallback spawn distance", "备用出生距离");
        AddLanguage("PRITANOR_PVP_SETTINGS_TEAM_RADIUS", "Ally spawn radius", "队友出生半径");
        AddLanguage("PRITANOR_PVP_SETTINGS_SPAWN_PROTECTION", "Initial spawn protection", "初始出生保护");
        AddLanguage("PRITANOR_PVP_SETTINGS_RESPAWN", "Automatic respawn", "自动复活");
        AddLanguage("PRITANOR_PVP_SETTINGS_RESPAWN_DELAY", "Respawn delay", "复活等待时间");
        AddLanguage("PRITANOR_PVP_SETTINGS_RESPAWN_PROTECTION", "Respawn protection", "复活保护");
        AddLanguage("PRITANOR_PVP_SETTINGS_STAGE_FIVE_ROUTE", "Sky Meadow default route", "第五层默认路线");
        AddLanguage("PRITANOR_PVP_SETTINGS_ROUTE_LOOP", "Loop", "循环");
        AddLanguage("PRITANOR_PVP_SETTINGS_ROUTE_MOON", "Moon", "月球");

        AddLanguage("PRITANOR_PVP_MATCH_ENDING", "PvP match complete", "PvP 对战结束");
        AddLanguage("PRITANOR_PVP_MATCH_START_LIVES", "Limited-lives match started: {0} lives per player.", "有限生命比赛开始：每名玩家 {0} 条生命。");
        AddLanguage("PRITANOR_PVP_MATCH_START_UNLIMITED", "Unlimited PvP match started. There is no automatic ending condition.", "无限制比赛开始：不会自动结束。");
        AddLanguage("PRITANOR_PVP_MATCH_START_TIMED", "Timed team-kill match started: {0} minutes.", "限时队伍击杀比赛开始：限时 {0} 分钟。");
        AddLanguage("PRITANOR_PVP_MATCH_LIVES_MESSAGE", "{0} has {1} lives remaining.", "{0} 剩余 {1} 条生命。");
        AddLanguage("PRITANOR_PVP_MATCH_SEEKER_LIFE",
            "Seeker revived eliminated player {0} and restored 1 life.", "求道者复活了已淘汰玩家 {0}，并为其恢复 1 条生命。");
        AddLanguage("PRITANOR_PVP_MATCH_SCORE_MESSAGE", "{0} now has {1} kills.", "{0} 当前击杀数：{1}。");
        AddLanguage("PRITANOR_PVP_MATCH_OVERTIME", "The score is tied. Overtime continues until there is a sole leading team.",
            "最高击杀数相同，进入加时；出现唯一领先队伍时结束。");
        AddLanguage("PRITANOR_PVP_MATCH_WINNER", "{0} wins the PvP match!", "{0} 赢得了 PvP 比赛！");
        AddLanguage("PRITANOR_PVP_MATCH_NO_VIABLE_TEAMS", "No team has any lives remaining.", "所有队伍的生命均已耗尽。");
        AddLanguage("PRITANOR_PVP_RESPAWN_COUNTDOWN", "Respawning in {0}s  •  {1} lives remaining", "将在 {0} 秒后复活　•　剩余 {1} 条生命");
        AddLanguage("PRITANOR_PVP_RESPAWN_NOW", "Respawning…  •  {0} lives remaining", "正在复活…　•　剩余 {0} 条生命");

        // Adds one name token for each possible team, using the same MaxPvPTeams value that was
        // passed to RegisterTeams. Labels are one-based: with a maximum of 4, index 0 reads "PvP
        // Team 1" and index 3 reads "PvP Team 4". Raising the setting after Initialize adds no new
        // tokens.
        for (int i = 0; i < Config.PvPConfig.MaxPvPTeams.Value; i++)
        {
            string token = Teams.PvPTeamRegistry.GetTeamNameToken(i);
            R2API.LanguageAPI.Add(token, $"PvP Team {i + 1}");
            R2API.LanguageAPI.Add(token, $"PvP 队伍 {i + 1}", "zh-CN");
        }
    }

    /// <summary>
    /// Adds the untagged English string first, then the zh-CN string for the same token.
    /// </summary>
    private static void AddLanguage(string token, string english, string simplifiedChinese)
    {
        R2API.LanguageAPI.Add(token, english);
        R2API.LanguageAPI.Add(token, simplifiedChinese, "zh-CN");
    }

    private static void RegisterGameMode()
    {
        // Loads the stock classic run prefab synchronously: WaitForCompletion blocks until
        // Addressables has finished loading it.
        GameObject classicRun = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("RoR2/Base/ClassicRun/ClassicRun.prefab").WaitForCompletion();
        if (!classicRun)
        {
            throw new InvalidOperationException("Could not load the current ClassicRun prefab.");
        }

        // Cloning leaves the stock prefab untouched. The true argument asks R2API to register the
        // clone as a networked prefab.
        GameObject clone = R2API.PrefabAPI.InstantiateClone(classicRun, GameModePrefabName, true);
        RoR2.Run run = clone.GetComponent<RoR2.Run>();
        run.nameToken = GameModeNameToken;
        // userPickable makes the mode selectable. The marker added next is what IsPvPModeRun later
        // detects on runs spawned from this prefab.
        run.userPickable = true;
        clone.AddComponent<PvPModeRunMarker>();

        // AddGameMode returns false when it refuses the prefab. That result is turned into an
        // exception, which stops Initialize before the remaining setup.
        if (!R2API.ContentAddition.AddGameMode(clone, GameModeDescriptionToken))
        {
            throw new InvalidOperationException("R2API rejected the PvP game-mode prefab.");
        }
    }

    private static void RegisterMatchEnding()
    {
        // Unlike RegisterGameMode, every failure here is caught and logged. PvPMatchEnding stays
        // null, and PvP mode keeps working with a built-in ending.
        try
        {
            RoR2.GameEndingDef ending = ScriptableObject.CreateInstance<RoR2.GameEndingDef>();
            ending.name = "PritaNorPvPMatchEnding";
            ending.cachedName = "PritaNorPvPMatchEnding";
            ending.endingTextToken = "PRITANOR_PVP_MATCH_ENDING";
            // Marked as a win with no lunar coin reward and no credits. gameOverControllerState,
            // icon and material are left unset here; GetMatchEnding copies them from a built-in
            // ending.
            ending.isWin = true;
            ending.showCredits = false;
            ending.lunarCoinReward = 0;
            ending.defaultKillerOverride = null;
            ending.backgroundColor = new Color(0.035f, 0.055f, 0.09f, 1f);
            ending.foregroundColor = new Color(0.55f, 0.85f, 1f, 1f);
            if (R2API.ContentAddition.AddGameEndingDef(ending))
            {
                PvPMatchEnding = ending;
            }
            else
            {
                // A refused ending is destroyed so the unregistered ScriptableObject is not kept
                // around, and PvPMatchEnding stays null.
                UnityEngine.Object.Destroy(ending);
                Log.LogWarning("R2API rejected the custom PvP ending. A vanilla ending will be used instead.");
            }
        }
        catch (Exception exception)
        {
            PvPMatchEnding = null;
            Log.LogWarning($"Could not register the custom PvP ending; PvP mode remains available. {exception}");
        }
    }

    internal static RoR2.GameEndingDef GetMatchEnding()
    {
        // Uses the Prismatic Trial ending as the visual template, or StandardLoss when that is
        // missing. When both the custom ending and a template exist, the custom ending receives
        // the template's game-over state, icon and material on every call and is returned.
        // Otherwise the template itself is returned. For example, with no custom ending and
        // Prismatic missing, the result is StandardLoss; if both templates are missing, the result
        // is null even when the custom ending exists.
        RoR2.GameEndingDef ending = PvPMatchEnding;
        RoR2.GameEndingDef template = RoR2.RoR2Content.GameEndings.PrismaticTrialEnding;
        if (!template)
        {
            template = RoR2.RoR2Content.GameEndings.StandardLoss;
        }

        if (ending && template)
        {
            ending.gameOverControllerState = template.gameOverControllerState;
            ending.icon = template.icon;
            ending.material = template.material;
            return ending;
        }

        return template;
    }

    internal static RoR2.GameEndingDef GetLossEnding()
    {
        // Prefers the built-in standard loss ending. When it is missing, GetMatchEnding can only
        // use the Prismatic Trial ending as its template, so the result is null if that is missing
        // too.
        RoR2.GameEndingDef loss = RoR2.RoR2Content.GameEndings.StandardLoss;
        return loss ? loss : GetMatchEnding();
    }
}
