// Stand-in for MonoMod's generated IL.* hook events, written from this plugin's calls.
using MonoMod.Cil;
namespace IL.EntityStates.SolusHeart.Death.SolusHeartFinaleSequence
{
    public static class OfferingAccepted
    {
        public static event ILContext.Manipulator AddOverlayToNewMember;
        public static event ILContext.Manipulator FreezeNewMember;
    }
}
