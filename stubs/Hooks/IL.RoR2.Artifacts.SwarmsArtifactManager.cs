// Stand-in for MonoMod's generated IL.* hook events, written from this plugin's calls.
using MonoMod.Cil;
namespace IL.RoR2.Artifacts
{
    public static class SwarmsArtifactManager
    {
        public static event ILContext.Manipulator OnSpawnCardOnSpawnedServerGlobal;
    }
}
