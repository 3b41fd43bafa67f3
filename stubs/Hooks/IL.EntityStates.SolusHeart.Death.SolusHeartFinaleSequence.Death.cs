// Stand-in for MonoMod's generated IL.* hook events, written from this plugin's calls.
using MonoMod.Cil;
namespace IL.EntityStates.SolusHeart.Death.SolusHeartFinaleSequence
{
    public static class Death
    {
        public static event ILContext.Manipulator OnEnter;
    }
}
