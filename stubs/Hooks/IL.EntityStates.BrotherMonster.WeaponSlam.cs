// Stand-in for MonoMod's generated IL.* hook events, written from this plugin's calls.
using MonoMod.Cil;
namespace IL.EntityStates.BrotherMonster
{
    public static class WeaponSlam
    {
        public static event ILContext.Manipulator FixedUpdate;
    }
}
