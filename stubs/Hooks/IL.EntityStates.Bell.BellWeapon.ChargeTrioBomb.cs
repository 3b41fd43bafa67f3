// Stand-in for MonoMod's generated IL.* hook events, written from this plugin's calls.
using MonoMod.Cil;
namespace IL.EntityStates.Bell.BellWeapon
{
    public static class ChargeTrioBomb
    {
        public static event ILContext.Manipulator FixedUpdate;
    }
}
