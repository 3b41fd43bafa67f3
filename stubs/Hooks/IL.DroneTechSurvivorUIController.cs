// Stand-in for MonoMod's generated IL.* hook events, written from this plugin's calls.
using MonoMod.Cil;
namespace IL
{
    public static class DroneTechSurvivorUIController
    {
        public static event ILContext.Manipulator UpdateTarget;
    }
}
