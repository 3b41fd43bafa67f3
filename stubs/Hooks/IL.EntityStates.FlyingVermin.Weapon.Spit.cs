// Stand-in for MonoMod's generated IL.* hook events, written from this plugin's calls.
using MonoMod.Cil;
namespace IL.EntityStates.FlyingVermin.Weapon
{
    public static class Spit
    {
        public static event ILContext.Manipulator FireProjectile;
    }
}
