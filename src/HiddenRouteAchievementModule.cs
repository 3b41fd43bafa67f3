/*
 * Adds two hidden-route challenges and grants them when their final encounters are cleared in a
 * qualifying run. Install registers localized tokens and hooks the logbook so the challenges can
 * be selected. It also hooks the Voidling outro portal and the Meridian event clear. When either
 * hook passes its checks on the server, Complete raises RouteCompleted. Each participating user's
 * server achievement listens for that event and grants itself once. Icons are built from body
 * portraits once both catalogs are ready. A one-shot audit logs whether each achievement was
 * registered correctly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HurricaneDifficulty.Pantheon;
using HurricaneDifficulty.Routes;
using R2API;
using RoR2;
using RoR2.Achievements;
using RoR2.ExpansionManagement;
using RoR2.UI.LogBook;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates.MeridianEvent;

namespace HurricaneDifficulty
{
    internal static class HiddenRouteAchievementModule
    {
        /// <summary>
        /// Caches sprites by achievement id, so repeated PrepareIcons calls reuse a sprite instead
        /// of creating another.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
        private static bool installed;

        internal static event Action<string> RouteCompleted;

        internal static void Install()
        {
            if (installed) return;
            installed = true;
            RegisterLanguage("ResonatorsBeyondTheForegoneConclusion", "Beyond the Foregone Conclusion", "越过终局", "Complete the hidden Foregone Conclusion route in a standard run and defeat Voidling, the Foregone Conclusion.", "在常规冒险中通过隐藏路线，击败虚灵·既定终局。");
            RegisterLanguage("ResonatorsTwoWillsOne", "Two Wills, One", "二志归一", "Fuse the Halcyon Seed and Beads of Fealty at Prime Meridian, then defeat the New Son in a standard run.", "在常规冒险中将哈雷肯种子与忠诚之珠带至本初子午线融合，并击败崭新子嗣。");
            // PrepareIcons returns early until both catalogs are available, so whichever callback
            // fires second sets the icons.
            AchievementManager.availability.CallWhenAvailable(PrepareIcons);
            BodyCatalog.availability.CallWhenAvailable(PrepareIcons);
            On.RoR2.UI.LogBook.LogBookController.CanSelectAchievementEntry += ShowRouteChallenge;
            On.RoR2.VoidRaidGauntletController.SpawnOutroPortal += ForegoneDefeated;
            On.EntityStates.MeridianEvent.MeridianEventCleared.OnEnter += NewSonDefeated;
            PrepareIcons();
            HiddenRouteRegistrationAudit.Install();
        }

        internal static void Uninstall()
        {
            // The availability callbacks stay queued, but PrepareIcons checks this flag, so after
            // uninstall they do nothing.
            installed = false;
            HiddenRouteRegistrationAudit.Uninstall();
            On.RoR2.UI.LogBook.LogBookController.CanSelectAchievementEntry -= ShowRouteChallenge;
            On.RoR2.VoidRaidGauntletController.SpawnOutroPortal -= ForegoneDefeated;
            On.EntityStates.MeridianEvent.MeridianEventCleared.OnEnter -= NewSonDefeated;
        }

        /// <summary>
        /// A route counts only on the server, only when the Pantheon mode is off, and only when the
        /// Concord seed module is enabled for this run.
        /// </summary>
        private static bool CanComplete => NetworkServer.active && !PantheonModule.IsActive && ConcordSeedModule.IsEnabledForCurrentRun();

        private static bool ShowRouteChallenge(On.RoR2.UI.LogBook.LogBookController.orig_CanSelectAchievementEntry orig, AchievementDef achievement, Dictionary<ExpansionDef, bool> expansions)
        {
            // Makes the two non-silent route challenges selectable no matter which expansions are
            // enabled. Every other entry uses the game's normal rule.
            if (achievement != null && !achievement.silent && (achievement.identifier == "ResonatorsBeyondTheForegoneConclusion" || achievement.identifier == "ResonatorsTwoWillsOne")) return true;
            return orig(achievement, expansions);
        }

        private static void ForegoneDefeated(On.RoR2.VoidRaidGauntletController.orig_SpawnOutroPortal orig, VoidRaidGauntletController self)
        {
            // The original runs first, so the portal always spawns. Completion requires the
            // selected Foregone visit, the voidraid scene and the custom encounter controller.
            orig(self);
            if (CanComplete && ForegoneConclusionRouteModule.IsSelectedVisit && self.gameObject.scene.name == "voidraid" && self.GetComponent<ForegoneConclusionEncounterController>()) Complete(ForegoneConclusionAchievement.Identifier);
        }

        private static void NewSonDefeated(On.EntityStates.MeridianEvent.MeridianEventCleared.orig_OnEnter orig, MeridianEventCleared self)
        {
            orig(self);
            // The instance is null-checked before its scene is read. Completion also requires the
            // meridian scene and the regular New Son encounter controller.
            if (CanComplete && MeridianEventTriggerInteraction.instance && MeridianEventTriggerInteraction.instance.gameObject.scene.name == "meridian" && MeridianEventTriggerInteraction.instance.GetComponent<RegularNewSonEncounterController>()) Complete(NewSonAchievement.Identifier);
        }

        private static void Complete(string identifier)
        {
            // With no subscribers the event is skipped, but the completion is still logged.
            RouteCompleted?.Invoke(identifier);
            PantheonModule.Log.LogInfo("Hidden route completed: " + identifier + ".");
        }

        private static void RegisterLanguage(string identifier, string englishName, string chineseName, string englishDescription, string chineseDescription)
        {
            // For example, "ResonatorsTwoWillsOne" gives the tokens
            // "ACHIEVEMENT_RESONATORSTWOWILLSONE_NAME" and "_DESCRIPTION". Each token is added for
            // the default language and for zh-CN.
            string prefix = "ACHIEVEMENT_" + identifier.ToUpperInvariant();
            LanguageAPI.Add(prefix + "_NAME", englishName);
            LanguageAPI.Add(prefix + "_NAME", chineseName, "zh-CN");
            LanguageAPI.Add(prefix + "_DESCRIPTION", englishDescription);
            LanguageAPI.Add(prefix + "_DESCRIPTION", chineseDescription, "zh-CN");
        }

        private static void PrepareIcons()
        {
            if (!installed || !AchievementManager.availability.available || !BodyCatalog.availability.available) return;
            SetIcon("ResonatorsBeyondTheForegoneConclusion", "MiniVoidRaidCrabBodyPhase3");
            SetIcon("ResonatorsTwoWillsOne", "FalseSonBossBodyBrokenLunarShard");
        }

        private static void SetIcon(string identifier, string bodyName)
        {
            AchievementDef achievement = AchievementManager.GetAchievementDef(identifier);
            if (achievement == null) return;
            if (!Icons.TryGetValue(identifier, out Sprite icon))
            {
                CharacterBody body = BodyCatalog.GetBodyPrefabBodyComponent(BodyCatalog.FindBodyIndex(bodyName));
                // If the body is missing or its portrait is not a Texture2D, nothing is cached, so
                // a later call tries again.
                if (!body || !(body.portraitIcon is Texture2D texture)) return;
                // Covers the whole texture, with the pivot at its center.
                icon = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                icon.name = "tex" + identifier;
                Icons.Add(identifier, icon);
            }
            achievement.SetAchievedIcon(icon);
        }
    }

    public abstract class HiddenRouteAchievement : BaseAchievement
    {
        public override void OnInstall()
        {
            base.OnInstall();
            // Marks the client achievement as server tracked, so granting it depends on the Server
            // type named in its attribute.
            SetServerTracked(true);
        }
    }

    public abstract class HiddenRouteServerAchievement : BaseServerAchievement
    {
        /// <summary>
        /// Per instance, this prevents a second grant if the same route is completed again during
        /// the session.
        /// </summary>
        private bool granted;
        protected abstract string Identifier { get; }
        public override void OnInstall() { base.OnInstall(); HiddenRouteAchievementModule.RouteCompleted += OnRouteCompleted; }
        public override void OnUninstall() { HiddenRouteAchievementModule.RouteCompleted -= OnRouteCompleted; base.OnUninstall(); }
        private void OnRouteCompleted(string identifier)
        {
            // Reacts only to its own id, and only for a network user who is present and
            // participating.
            if (granted || identifier != Identifier || !networkUser || !networkUser.isParticipating) return;
            granted = true;
            Grant();
        }
    }


    /// <summary>
    /// No unlockable reward. The nested Server class is the tracker created for each user.
    /// </summary>
    [RegisterAchievement(ForegoneConclusionAchievement.Identifier, "", null, 0u, typeof(ForegoneConclusionAchievement.Server))]
    public sealed class ForegoneConclusionAchievement : HiddenRouteAchievement
    {
        public const string Identifier = "ResonatorsBeyondTheForegoneConclusion";
        public sealed class Server : HiddenRouteServerAchievement { protected override string Identifier => ForegoneConclusionAchievement.Identifier; }
    }

    [RegisterAchievement(NewSonAchievement.Identifier, "", null, 0u, typeof(NewSonAchievement.Server))]
    public sealed class NewSonAchievement : HiddenRouteAchievement
    {
        public const string Identifier = "ResonatorsTwoWillsOne";
        public sealed class Server : HiddenRouteServerAchievement { protected override string Identifier => NewSonAchievement.Identifier; }
    }

    internal static class HiddenRouteRegistrationAudit
    {
        private static bool installed;
        /// <summary>
        /// Makes the audit report at most once. It is triggered by load, by logbook registration
        /// and by a direct call, whichever comes after every precondition holds.
        /// </summary>
        private static bool reported;

        internal static void Install()
        {
            installed = true;
            RoR2Application.onLoad += Inspect;
            LogBookController.OnViewablesRegistered += Inspect;
            Inspect();
        }

        internal static void Uninstall()
        {
            installed = false;
            RoR2Application.onLoad -= Inspect;
            LogBookController.OnViewablesRegistered -= Inspect;
        }

        private static void Inspect()
        {
            if (!installed || reported || !AchievementManager.availability.available || !BodyCatalog.availability.available || LogBookController.categories == null || LogBookController.categories.Length == 0) return;
            reported = true;
            // Builds the achievement logbook entries with no profile. If the category is missing,
            // the entries are empty, so every vanillaLogbook check reads false.
            Entry[] achievementEntries = LogBookController.categories.FirstOrDefault(item => item.nameToken == "LOGBOOK_CATEGORY_ACHIEVEMENTS")?.BuildEntries((UserProfile)null) ?? Array.Empty<Entry>();
            foreach (string identifier in new[] { "ResonatorsBeyondTheForegoneConclusion", "ResonatorsTwoWillsOne", "ResonatorsObtainArtifactPioneering" })
            {
                AchievementDef definition = AchievementManager.GetAchievementDef(identifier);
                // Server tracking needs both a tracker type and a server index of zero or more.
                bool registered = definition != null; bool serverTracked = definition != null && definition.serverTrackerType != null && definition.serverIndex.intValue >= 0;
                // Pioneering has no server tracker, so it passes through this check instead. Its
                // type must derive from BaseObtainArtifactAchievement, the artifact's unlockable
                // must have a valid index, and the reward id must match.
                bool artifactUnlock = identifier == "ResonatorsObtainArtifactPioneering" && definition != null && typeof(RoR2.Achievements.Artifacts.BaseObtainArtifactAchievement).IsAssignableFrom(definition.type) && ArtifactRegistry.Pioneering.unlockableDef && ArtifactRegistry.Pioneering.unlockableDef.index != UnlockableIndex.None && definition.unlockableRewardIdentifier == PioneeringArtifactAchievement.UnlockableName;
                bool vanilla = registered && achievementEntries.Any(entry => entry.extraData == (object)definition); bool icon = definition != null && definition.GetAchievedIcon();
                string message = $"Hidden route achievement audit: id={identifier}, registered={registered}, " + $"serverTracked={serverTracked}, artifactUnlock={artifactUnlock}, vanillaLogbook={vanilla}, icon={icon}, " + $"index={definition?.index.intValue ?? -1}, serverIndex={definition?.serverIndex.intValue ?? -1}.";
                // Logs at info level only when registration passes, the entry appears in the
                // logbook and an achieved icon is set. Any other result is logged as an error.
                if (((registered && serverTracked) || artifactUnlock) && vanilla && icon) PantheonModule.Log.LogInfo(message);
                else PantheonModule.Log.LogError(message);
            }
            // Matches the plugin by its metadata name and only logs a warning. It does not change
            // any registration.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.Values.Any(info => info.Metadata.Name == "Unlockify")) PantheonModule.Log.LogWarning("Unlockify is enabled: its HasAchievement override treats all challenges as completed, bypassing vanilla achievement tracking and first-unlock chat. Catalog registration is independent of this override.");
        }
    }
}
