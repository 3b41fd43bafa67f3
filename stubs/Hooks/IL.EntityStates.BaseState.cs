// Stand-in for MonoMod's generated IL.* hook events, written from this plugin's calls.
using MonoMod.Cil;
namespace IL.EntityStates
{
    public static class BaseState
    {
        public static event ILContext.Manipulator OnEnter;
    }
}
