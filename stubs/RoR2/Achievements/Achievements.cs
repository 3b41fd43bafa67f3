// Stand-in for the game (RoR2.Achievements), written from this plugin's calls.
namespace RoR2.Achievements
{
    // A client-side achievement of one local user; Grant marks it granted, records it in the
    // user's profile and reports it to the server once.
    public abstract class BaseAchievement
    {
        public LocalUser localUser;
        public AchievementDef achievementDef;
        private bool serverTracked;
        private bool granted;

        public virtual void OnInstall() { }

        public virtual void OnUninstall() { SetServerTracked(false); }

        public void SetServerTracked(bool shouldTrack) { serverTracked = shouldTrack; }

        public void Grant()
        {
            if (granted) return;
            granted = true;
            if (achievementDef == null || localUser == null) return;
            UserProfile profile = localUser.userProfile;
            if (profile != null && !profile.HasAchievement(achievementDef.identifier)) profile.achievementsList.Add(achievementDef.identifier);
            if (localUser.currentNetworkUser) localUser.currentNetworkUser.CmdReportAchievement(achievementDef.nameToken);
        }
    }

    // The server-side tracker of an achievement for one network user.
    public abstract class BaseServerAchievement
    {
        public NetworkUser networkUser;
        private bool granted;

        public virtual void OnInstall() { }

        public virtual void OnUninstall() { }

        protected void Grant() { granted = true; }
    }
}

namespace RoR2.Achievements.Artifacts
{
    public abstract class BaseObtainArtifactAchievement : BaseAchievement
    {
        public abstract ArtifactDef artifactDef { get; }
    }
}
