// Stand-in for the game (RoR2.Artifacts), written from this plugin's calls.
namespace RoR2.Artifacts
{
    public static class TeamDeathArtifactManager
    {
        public static void OnServerCharacterDeathGlobal(DamageReport damageReport) => On.RoR2.Artifacts.TeamDeathArtifactManager.OnServerCharacterDeathGlobal_Hooks.Wrap(report => { })(damageReport);
    }
}
