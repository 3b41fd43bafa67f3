/*
 * Creates and registers every artifact, three hidden stacking buffs and their English and
 * Simplified Chinese text through R2API's ContentAddition and LanguageAPI, then keeps the
 * definitions in static properties for the modules to read. RegisterAll must run before anything
 * reads those properties: until then each definition is null and All is empty. Any definition that
 * R2API rejects throws, which stops the rest of the registration. IsEnabled is the shared gate the
 * artifact modules call before they change game behavior.
 */
using BepInEx.Logging;
using R2API;
using RoR2;
using System;
using UnityEngine;

namespace HurricaneDifficulty;

internal static class ArtifactRegistry
{
    /// <summary>
    /// Namespace of the embedded icon resources. Each artifact appends a stem and suffix to it, so
    /// "new_moon" with "_selected.png" becomes
    /// HurricaneDifficulty.Assets.Artifacts.new_moon_selected.png.
    /// </summary>
    private const string ResourcePrefix = "HurricaneDifficulty.Assets.Artifacts.";
    /// <summary>
    /// Language tokens are added first, then the buffs, then the 26 artifacts. loadSprite is called
    /// with an embedded resource path and a sprite name, and it must return the sprite for each
    /// icon. The first argument of each RegisterArtifact call must uppercase to the key used in
    /// RegisterLanguageTokens: "NewMoon" becomes NEWMOON. Otherwise the artifact's tokens have no
    /// text.
    /// </summary>
    internal static void RegisterAll(Func<string, string, Sprite> loadSprite)
    {
        RegisterLanguageTokens();
        AtrophyHealthLossBuff   = RegisterHiddenStateBuff("EnhancedDifficulties_AtrophyHealthLoss");
        AtrophyShieldLossBuff   = RegisterHiddenStateBuff("EnhancedDifficulties_AtrophyShieldLoss");
        BehemothBossBuff        = RegisterHiddenStateBuff("CataclysmResonator_BehemothTeleporterBoss");
        Assembly    = RegisterArtifact(loadSprite, "Assembly",     "assembly");
        Dominion    = RegisterArtifact(loadSprite, "Dominion",     "dominion");
        Eminence    = RegisterArtifact(loadSprite, "Eminence",     "eminence");
        Cannot      = RegisterArtifact(loadSprite, "Cannot",       "cannot");
        Stability   = RegisterArtifact(loadSprite, "Stability",    "stability");
        Erosion     = RegisterArtifact(loadSprite, "Erosion",      "erosion");
        Nadir       = RegisterArtifact(loadSprite, "Nadir",        "nadir");
        NewMoon     = RegisterArtifact(loadSprite, "NewMoon",      "new_moon");
        BlueMoon    = RegisterArtifact(loadSprite, "BlueMoon",     "blue_moon");
        Solitude    = RegisterArtifact(loadSprite, "Solitude",     "solitude");
        Apex        = RegisterArtifact(loadSprite, "Apex",         "apex");
        Bounty      = RegisterArtifact(loadSprite, "Bounty",       "bounty");
        Revival     = RegisterArtifact(loadSprite, "Revival",      "revival");
        Destiny     = RegisterArtifact(loadSprite, "Destiny",      "destiny");
        Atrophy     = RegisterArtifact(loadSprite, "Atrophy",      "atrophy");
        Mirror      = RegisterArtifact(loadSprite, "Mirror",       "mirror");
        Warp        = RegisterArtifact(loadSprite, "Warp",         "warp");
        Infinite    = RegisterArtifact(loadSprite, "Infinite",     "infinite");
        Extremity   = RegisterArtifact(loadSprite, "Extremity",    "extremity");
        Radiance    = RegisterArtifact(loadSprite, "Radiance",     "radiance");
        Desolation  = RegisterArtifact(loadSprite, "Desolation",   "desolation");
        Mountainous = RegisterArtifact(loadSprite, "Mountainous",  "mountainous");
        Behemoth    = RegisterArtifact(loadSprite, "Behemoth",     "behemoth");
        Void        = RegisterArtifact(loadSprite, "Void",         "void");
        Flaw        = RegisterArtifact(loadSprite, "Flaw",         "flaw");
        Pioneering  = RegisterArtifact(loadSprite, "Pioneering",   "pioneering");
        // The expansion definition is read at this moment, so ConcordSeedModule must have created
        // it before RegisterAll runs. The unlockable below reads the same value.
        Pioneering.requiredExpansion = ConcordSeedModule.ExpansionDef;

        // The unlockable is built after the artifact so that it can reuse the artifact's name
        // token and selected icon. It is attached to the artifact only once R2API has accepted it.
        UnlockableDef pioneeringUnlock = ScriptableObject.CreateInstance<UnlockableDef>();
        pioneeringUnlock.cachedName = "Artifacts.ResonatorsPioneering";
        pioneeringUnlock.nameToken = Pioneering.nameToken;
        pioneeringUnlock.achievementIcon = Pioneering.smallIconSelectedSprite;
        pioneeringUnlock.requiredExpansion = ConcordSeedModule.ExpansionDef;
        if (!ContentAddition.AddUnlockableDef(pioneeringUnlock))
            throw new InvalidOperationException("Could not register the Pioneering artifact unlockable.");
        Pioneering.unlockableDef = pioneeringUnlock;

        // All follows its own order, not the registration order above. Code that iterates All sees
        // the artifacts in this order. The hidden buffs are not part of it.
        All = [Apex, Bounty, Revival, Destiny, Atrophy, Mirror, Warp, Infinite,
               Extremity, Radiance, Desolation, Mountainous, Behemoth, Void, Flaw,
               Pioneering, BlueMoon, Solitude, NewMoon, Nadir, Erosion,
               Assembly, Dominion, Eminence, Cannot, Stability];
    }
    /// <summary>
    /// Returns false outside a run, when RunArtifactManager has no instance, and whenever the
    /// artifact is not toggled on. An enabled artifact then counts only when the config switch is
    /// on, or when it is Radiance and the Pantheon module reports Radiance as active.
    /// </summary>
    internal static bool IsEnabled(ArtifactDef artifactDef)
    {
        RunArtifactManager manager = RunArtifactManager.instance;
        if (manager is null || !manager.IsArtifactEnabled(artifactDef)) return false;
        // Once the Resonators themselves are activated, an enabled native
        // artifact is offered and applies through its normal RoR2 path.
        // Only Radiance remains the Pantheon's self-contained fallback lever.
        return Config.ResonatorModules.ArtifactsActive ||
               (artifactDef == Radiance && Pantheon.PantheonModule.IsRadianceActive);
    }
    /// <summary>
    /// Derives every identifier from internalName. For "BlueMoon" the token base is
    /// ENHANCEDDIFFICULTIES_ARTIFACT_BLUEMOON, with _NAME and _DESCRIPTION suffixes. The cached
    /// name is EnhancedDifficultiesArtifactBlueMoon. The sprites are named
    /// texArtifactBlueMoonSelected and texArtifactBlueMoonDeselected, loaded from
    /// blue_moon_selected.png and blue_moon_deselected.png. ToUpperInvariant keeps the tokens the
    /// same under any system culture.
    /// </summary>
    private static ArtifactDef RegisterArtifact(Func<string, string, Sprite> loadSprite,
                                                string internalName, string resourceStem)
    {
        string token = $"ENHANCEDDIFFICULTIES_ARTIFACT_{internalName.ToUpperInvariant()}";
        var artifact = ScriptableObject.CreateInstance<ArtifactDef>();
        artifact.cachedName = $"EnhancedDifficultiesArtifact{internalName}";
        artifact.nameToken = $"{token}_NAME";
        artifact.descriptionToken = $"{token}_DESCRIPTION";
        artifact.smallIconSelectedSprite = loadSprite($"{ResourcePrefix}{resourceStem}_selected.png",
                                                      $"texArtifact{internalName}Selected");
        artifact.smallIconDeselectedSprite = loadSprite($"{ResourcePrefix}{resourceStem}_deselected.png",
                                                        $"texArtifact{internalName}Deselected");
        // If R2API rejects the definition, the exception ends RegisterAll, and later artifacts are
        // never created.
        if (!ContentAddition.AddArtifactDef(artifact))
            throw new InvalidOperationException($"R2API rejected artifact definition {internalName}.");
        return artifact;
    }

    /// <summary>
    /// Builds a buff that exists only to carry state on a body. canStack lets its stack count serve
    /// as a number. isHidden keeps it off the buff display. The debuff and damage-over-time flags
    /// are cleared, and Growth Nectar is told to ignore it. The internal name is the buff's only
    /// identifier.
    /// </summary>
    private static BuffDef RegisterHiddenStateBuff(string internalName)
    {
        var buff = ScriptableObject.CreateInstance<BuffDef>();
        buff.name = internalName;
        buff.canStack = true;
        buff.isHidden = true;
        buff.isDebuff = false;
        buff.isDOT = false;
        buff.ignoreGrowthNectar = true;
        buff.buffColor = new Color32(93, 66, 126, 255);
        if (!ContentAddition.AddBuffDef(buff))
            throw new InvalidOperationException($"R2API rejected hidden state buff {internalName}.");
        return buff;
    }

    /// <summary>
    /// Each call supplies the English and Chinese name and description for one artifact. The key
    /// must equal the uppercased internal name given to RegisterArtifact, so NEWMOON pairs with
    /// "NewMoon". Display names may differ from internal names: MIRROR is shown as "Artifact of
    /// Mirrors" and FLAW as "Artifact of Deficiency".
    /// </summary>
    private static void RegisterLanguageTokens()
    {
        AddArtifactLanguage("STABILITY",
            "Artifact of Stability",
            "Guarantees at least one eligible Halcyon Shrine, Altar of Gold, Drone Scrapper, Drone Combiner and Cleansing Pool, using the stage's normal interactable budget. Newt Altars appear at every native candidate location.",
            "稳固神器",
            "本关可生成的哈雷肯神龛、黄金神龛、无人机粉碎机、无人机合并机和净化池各至少出现一个，正常消耗生成预算。所有原生候选点均出现纽特祭坛。");

        AddArtifactLanguage("CANNOT",
            "Artifact of Cannot",
            "Keep your gold when teleporting to the next stage instead of converting it into experience.",
            "坎诺特神器",
            "传送时保留金币并带到下一关，不再转化为经验。");

        AddArtifactLanguage("EMINENCE",
            "Artifact of Eminence",
            "Each stage's randomly spawned elites share one eligible type. Does not affect infestation or scripted elites.",
            "精锐神器",
            "每层随机生成的精英怪均为同一种本层可用类型。不影响虚空寄生等特殊机制。");

        AddArtifactLanguage("EXTREMITY",
            "Artifact of Extremity",
            "Raises the player level cap to 16,777,215.",
            "穷极神器",
            "将玩家等级上限提高至 16,777,215。");

        AddArtifactLanguage("ASSEMBLY",
            "Artifact of Assembly",
            "Choose which drone to repair or obtain from the same tier.",
            "组构神器",
            "修复或获得无人机时，可以选择同品质的无人机。");

        AddArtifactLanguage("DOMINION",
            "Artifact of Dominion",
            "Choose the quality of item and equipment drops from the source's possible rewards.",
            "支配神器",
            "物品和装备掉落时，可以从该来源可能产出的品质中选择。");

        // These two choice tokens use their own ROS_ prefix rather than the artifact prefix. They
        // are registered with an explicit "en" tag, unlike the artifact text, which
        // AddArtifactLanguage adds without a language argument.
        LanguageAPI.Add("ROS_ASSEMBLY_CHOICE", "Assemble drone", "en");
        LanguageAPI.Add("ROS_ASSEMBLY_CHOICE", "组构无人机", "zh-CN");
        LanguageAPI.Add("ROS_DOMINION_CHOICE", "Choose quality", "en");
        LanguageAPI.Add("ROS_DOMINION_CHOICE", "选择品质", "zh-CN");

        AddArtifactLanguage("EROSION",
            "Artifact of Erosion",
            "All corruptible items you obtain automatically become their void counterparts, except boss items. Void Cradles no longer spawn.",
            "侵蚀神器",
            "获得的可无效化物品自动转为虚空物品，首领物品除外。虚空摇篮不再生成。");

        AddArtifactLanguage("NADIR",
            "Artifact of Nadir",
            "All item and equipment attacks have a proc coefficient of 0.",
            "天底神器",
            "所有物品和主动装备攻击的触发系数变为 0。");

        AddArtifactLanguage("NEWMOON",
            "Artifact of New Moon",
            "Cannot pick up lunar items or equipment, except Beads of Fealty.",
            "新月神器",
            "无法拾取月球物品或装备，忠诚之珠除外。");

        AddArtifactLanguage("BLUEMOON",
            "Artifact of Blue Moon",
            "Teleporters always summon a Blue Orb.",
            "蓝月神器",
            "传送器总是附带蓝色球体。");

        AddArtifactLanguage("SOLITUDE",
            "Artifact of Solitude",
            "Gold and experience are not shared. Each player levels independently. Starting chest prices do not increase with player count.",
            "孤寂神器",
            "金币和经验不再共享，玩家独立升级。开局箱子价格不再随人数增加。");

        AddArtifactLanguage("APEX",
            "Artifact of Apex",
            "Monster spawns ignore stage progression requirements.",
            "顶点神器",
            "敌怪生成无视关卡数限制。");

        AddArtifactLanguage("BOUNTY",
            "Artifact of Bounty",
            "All gold interactions are free.",
            "得宝神器",
            "所有金币交互免费。");

        AddArtifactLanguage("REVIVAL",
            "Artifact of Revival",
            "Each player can revive once per stage.",
            "复苏神器",
            "每名玩家每层可复活一次。");

        AddArtifactLanguage("DESTINY",
            "Artifact of Destiny",
            "Players remain at level 1.",
            "命运神器",
            "玩家等级固定为 1。");

        AddArtifactLanguage("ATROPHY",
            "Artifact of Atrophy",
            "Damage also reduces maximum health or shields.",
            "凋亡神器",
            "受到伤害时，生命值或护盾上限也会降低。");

        AddArtifactLanguage("MIRROR",
            "Artifact of Mirrors",
            "New monsters inherit the players' items.",
            "镜像神器",
            "新生成的怪物会继承玩家的道具。");

        AddArtifactLanguage("WARP",
            "Artifact of Warp",
            "Defeating the teleporter bosses fully charges the teleporter.",
            "折跃神器",
            "击败传送器首领后，传送器立即充满。");

        AddArtifactLanguage("INFINITE",
            "Artifact of Infinity",
            "Raises the monster and ambient level cap to 16,777,215.",
            "无极神器",
            "将怪物与环境等级上限提高至 16,777,215。");

        AddArtifactLanguage("RADIANCE",
            "Artifact of Radiance",
            "Enemy attacks are instantly fatal.",
            "辐辉神器",
            "敌人的攻击会一击致命。");

        AddArtifactLanguage("DESOLATION",
            "Artifact of Desolation",
            "Ordinary items cannot be picked up.",
            "荒芜神器",
            "不能拾取常规物品。");

        AddArtifactLanguage("MOUNTAINOUS",
            "Artifact of Mountain Ranges",
            "Teleporters gain additional Challenges of the Mountain.",
            "群峦神器",
            "传送器会获得额外的山之挑战。");

        AddArtifactLanguage("BEHEMOTH",
            "Artifact of Behemoths",
            "Teleporter events summon an additional random unusual boss: Mithrix, Solus Wing, phase-two Voidling or phase-one False Son.",
            "巨兽神器",
            "传送器事件额外随机召唤一只非常规首领：米斯历克斯、独一之翼、二阶段虚灵或一阶段虚假子嗣。");

        AddArtifactLanguage("VOID",
            "Artifact of the Void",
            "All infectable enemies are Voidtouched, and every stage contains a Void Seed.",
            "虚空神器",
            "所有可侵染的敌怪均被虚空侵染，地图必定出现虚空种子。");

        AddArtifactLanguage("FLAW",
            "Artifact of Deficiency",
            "Equipment cannot be picked up.",
            "缺憾神器",
            "不能拾取装备。");

        AddArtifactLanguage("PIONEERING",
            "Artifact of Pioneering",
            "Begin each run with your offering to the New Son. The stored item persists until replaced by another offering. Without an offering, receive a random item.",
            "开拓神器",
            "携带献给崭新子嗣的物品开始游戏。初始物品将一直保留，直到下一次献祭替换；尚未献祭时获得一件随机物品。");
    }

    /// <summary>
    /// Builds the same ENHANCEDDIFFICULTIES_ARTIFACT_ prefix that RegisterArtifact uses. The
    /// English strings are added without a language argument, and the Chinese strings are tagged
    /// zh-CN.
    /// </summary>
    private static void AddArtifactLanguage(string key, string englishName, string englishDescription,
                                            string chineseName, string chineseDescription)
    {
        string prefix = $"ENHANCEDDIFFICULTIES_ARTIFACT_{key}";
        LanguageAPI.Add($"{prefix}_NAME", englishName);
        LanguageAPI.Add($"{prefix}_DESCRIPTION", englishDescription);
        LanguageAPI.Add($"{prefix}_NAME", chineseName, "zh-CN");
        LanguageAPI.Add($"{prefix}_DESCRIPTION", chineseDescription, "zh-CN");
    }

    /// <summary>
    /// Each definition is null until RegisterAll assigns it, and only this class can assign it.
    /// Reading a property earlier yields null. IsEnabled would then ask the artifact manager about
    /// a null definition.
    /// </summary>
    internal static ArtifactDef Assembly { get; private set; } = null;
    internal static ArtifactDef Dominion { get; private set; } = null;
    internal static ArtifactDef Eminence { get; private set; } = null;
    internal static ArtifactDef Cannot { get; private set; } = null;
    internal static ArtifactDef Stability { get; private set; } = null;
    internal static ArtifactDef Erosion { get; private set; } = null;
    internal static ArtifactDef Nadir { get; private set; } = null;
    internal static ArtifactDef NewMoon { get; private set; } = null;
    internal static ArtifactDef BlueMoon { get; private set; } = null;
    internal static ArtifactDef Solitude { get; private set; } = null;
    internal static ArtifactDef Apex { get; private set; } = null;
    internal static ArtifactDef Bounty { get; private set; } = null;
    internal static ArtifactDef Revival { get; private set; } = null;
    internal static ArtifactDef Destiny { get; private set; } = null;
    internal static ArtifactDef Atrophy { get; private set; } = null;
    internal static ArtifactDef Mirror { get; private set; } = null;
    internal static ArtifactDef Warp { get; private set; } = null;
    internal static ArtifactDef Infinite { get; private set; } = null;
    internal static ArtifactDef Extremity { get; private set; } = null;
    internal static ArtifactDef Radiance { get; private set; } = null;
    internal static ArtifactDef Desolation { get; private set; } = null;
    internal static ArtifactDef Mountainous { get; private set; } = null;
    internal static ArtifactDef Behemoth { get; private set; } = null;
    internal static ArtifactDef Void { get; private set; } = null;
    internal static ArtifactDef Flaw { get; private set; } = null;
    internal static ArtifactDef Pioneering { get; private set; } = null;
    /// <summary>
    /// Hidden stacking buffs created by RegisterHiddenStateBuff. They are registered before any
    /// artifact, so they exist even if a later artifact registration throws.
    /// </summary>
    internal static BuffDef AtrophyHealthLossBuff { get; private set; } = null;
    internal static BuffDef AtrophyShieldLossBuff { get; private set; } = null;
    internal static BuffDef BehemothBossBuff { get; private set; } = null;
    /// <summary>
    /// Starts as an empty array rather than null, so code that enumerates it before RegisterAll
    /// sees no artifacts instead of failing.
    /// </summary>
    internal static ArtifactDef[] All { get; private set; } = [];
}
