/*
 * Holds one duel configuration, with defaults equal to the config defaults, and serialises it
 * field by field for network messages.
 */
using UnityEngine.Networking;

namespace HurricaneDifficulty.DuelPantheon
{
    // Carries the host's complete configuration to every client.
    internal sealed class DuelSettings
    {
        internal string BossPlayer = "";
        internal string BossBody = "VagrantBody";
        internal string Map = "itgolemplains";
        internal int ChallengerLevel = 20, BossLevel = 20;
        internal int ChallengerPoints = 40, BossPoints = 20;
        internal float BossHealth = 1f, BossDamage = 1f;
        internal float ChallengerHealth = 1f, ChallengerDamage = 1f;
        internal int Countdown = 5, TimeLimitMinutes = 10, SpawnDistance = 60;

        /// <summary>
        /// Writes the fields in a fixed order with no names or count: three strings, four ints,
        /// four floats, then three ints.
        /// </summary>
        internal void Write(NetworkWriter writer)
        {
            writer.Write(BossPlayer); writer.Write(BossBody); writer.Write(Map);
            writer.Write(ChallengerLevel); writer.Write(BossLevel);
            writer.Write(ChallengerPoints); writer.Write(BossPoints);
            writer.Write(BossHealth); writer.Write(BossDamage);
            writer.Write(ChallengerHealth); writer.Write(ChallengerDamage);
            writer.Write(Countdown); writer.Write(TimeLimitMinutes);
            writer.Write(SpawnDistance);
        }

        /// <summary>
        /// This must read in exactly the order and types that Write used. Object initializer
        /// assignments run in the order written, which keeps the reads in sequence. Adding,
        /// removing or reordering a field needs the same change in both methods, or every later
        /// value is read from the wrong bytes.
        /// </summary>
        internal static DuelSettings Read(NetworkReader reader)
        {
            return new DuelSettings {
                BossPlayer = reader.ReadString(), BossBody = reader.ReadString(),
                Map = reader.ReadString(), ChallengerLevel = reader.ReadInt32(),
                BossLevel = reader.ReadInt32(), ChallengerPoints = reader.ReadInt32(),
                BossPoints = reader.ReadInt32(), BossHealth = reader.ReadSingle(),
                BossDamage = reader.ReadSingle(), ChallengerHealth = reader.ReadSingle(),
                ChallengerDamage = reader.ReadSingle(), Countdown = reader.ReadInt32(),
                TimeLimitMinutes = reader.ReadInt32(), SpawnDistance = reader.ReadInt32()
            };
        }
    }
}
