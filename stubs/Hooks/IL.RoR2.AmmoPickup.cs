// Stand-in for MonoMod's generated IL.* hook events, written from this plugin's calls.
using MonoMod.Cil;
namespace IL.RoR2
{
    public static class AmmoPickup
    {
        public static event ILContext.Manipulator OnTriggerStay;
    }
}
