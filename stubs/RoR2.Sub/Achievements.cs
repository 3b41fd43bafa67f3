// Stand-in for Risk of Rain 2 (RoR2.Achievements), written from this plugin's calls.
namespace RoR2.Achievements
{
    // A client-side achievement of one local user; Grant marks it granted.
    public abstract class BaseAchievement
    {
        public LocalUser localUser;
        private bool serverTracked;
        private bool granted;

        public virtual void OnInstall() { }

        public virtual void OnUninstall() { SetServerTracked(false); }

        public void SetServerTracked(bool shouldTrack) { serverTracked = shouldTrack; }

        public void Grant() { granted = true; }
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
