// Stand-in for MonoMod's generated IL.* hook events, written from this plugin's calls.
using MonoMod.Cil;
namespace IL.EntityStates.BrotherMonster
{
    public static class ExitSkyLeap
    {
        public static event ILContext.Manipulator OnEnter;
    }
}
