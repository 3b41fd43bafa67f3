// Stand-in for MonoMod's generated IL.* hook events, written from this plugin's calls.
using MonoMod.Cil;
namespace IL
{
    public static class JunkPickup
    {
        public static event ILContext.Manipulator OnTriggerStay;
    }
}
