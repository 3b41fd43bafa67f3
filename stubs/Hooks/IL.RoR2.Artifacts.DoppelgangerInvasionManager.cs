// Stand-in for MonoMod's generated IL.* hook events, written from this plugin's calls.
using MonoMod.Cil;
namespace IL.RoR2.Artifacts
{
    public static class DoppelgangerInvasionManager
    {
        public static event ILContext.Manipulator PerformInvasion;
    }
}
