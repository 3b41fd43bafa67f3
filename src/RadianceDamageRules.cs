/*
 * Treats damage as void fog only when all three flags are true.
 */
namespace HurricaneDifficulty
{
    internal static class RadianceDamageRules
    {
        internal static bool IsVoidFog(bool voidColor, bool hazard, bool damageField)
        {
            return voidColor && hazard && damageField;
        }
    }
}
