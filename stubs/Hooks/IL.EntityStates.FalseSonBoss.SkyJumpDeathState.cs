// Stand-in for MonoMod's generated IL.* hook events, written from this plugin's calls.
using MonoMod.Cil;
namespace IL.EntityStates.FalseSonBoss
{
    public static class SkyJumpDeathState
    {
        public static event ILContext.Manipulator GiveColossusItem;
    }
}
