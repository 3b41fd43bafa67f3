// Stand-in for MonoMod's generated IL.* hook events, written from this plugin's calls.
using MonoMod.Cil;
namespace IL.RoR2.UI
{
    public static class ItemIcon
    {
        public static event ILContext.Manipulator Awake;
        public static event ILContext.Manipulator ItemClicked;
    }
}
