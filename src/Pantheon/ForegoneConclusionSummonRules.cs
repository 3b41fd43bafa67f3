/*
 * Fixed numbers for summons: the spawn height above the owner, one spawn card address per phase 1
 * to 3 (null otherwise), and the share of health a summon keeps.
 */
namespace HurricaneDifficulty.Pantheon
{
    internal static class ForegoneConclusionSummonRules
    {
        internal const float SpawnHeight = 10f;
        internal const float BaseHealthMultiplier = 0.35f;

        internal static string SpawnCardAddress(int phase)
        {
            switch (phase)
            {
                case 1: return @"RoR2/Base/Vagrant/cscVagrant.asset";
                case 2: return @"RoR2/Base/ElectricWorm/cscElectricWorm.asset";
                case 3: return @"RoR2/Base/RoboBallBoss/cscSuperRoboBallBoss.asset";
                default: return null;
            }
        }

        /// <summary>
        /// Returns the amount to add so that the total becomes BaseHealthMultiplier of the input:
        /// 1000 gives 1000 × (0.35 − 1) = −650, leaving 350.
        /// </summary>
        internal static float BaseHealthAdjustment(float value)
        {
            return value * (BaseHealthMultiplier - 1f);
        }
    }
}
