// Stand-in for MonoMod's generated IL.* hook events, written from this plugin's calls.
using MonoMod.Cil;
namespace IL.RoR2
{
    public static class HealthComponent
    {
        public static event ILContext.Manipulator GetHealthBarValues;
        public static event ILContext.Manipulator Heal;
        public static event ILContext.Manipulator ServerFixedUpdate;
        public static event ILContext.Manipulator TakeDamageProcess;
    }
}
