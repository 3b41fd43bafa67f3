/*
 * Fires the third-phase shard barrage as a chain of eight state instances. Once an instance's
 * attack-speed-scaled duration passes on authority, it replaces itself with a fresh instance
 * holding one fewer remaining shot. The instance with one shot left starts no successor, and when
 * it exits on the server it tells KingUnboundedThirdPhase the shards finished.
 */
using EntityStates;
using EntityStates.BrotherMonster.Weapon;
using R2API;
using RoR2;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Pantheon {
    internal sealed class KingUnboundedShardVolley : FireLunarShardsHurt
    {
        private const int ShotsPerVolley = 8;
        private int shotsRemaining = ShotsPerVolley;
        private bool completed;

        public override void OnEnter()
        {
            // Copies damage and spread from a fresh vanilla FireLunarShards before base.OnEnter
            // uses them.
            var vanilla = (FireLunarShards)EntityStateCatalog.InstantiateState(typeof(FireLunarShards));
            damageCoefficient = vanilla.damageCoefficient;
            maxSpread = vanilla.maxSpread;
            spreadYawScale = vanilla.spreadYawScale;
            spreadPitchScale = vanilla.spreadPitchScale;
            base.OnEnter();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority || fixedAge < baseDuration / attackSpeedStat) { return; }
            completed = true;
            if (shotsRemaining > 1) { outer.SetNextState(new KingUnboundedShardVolley { shotsRemaining = shotsRemaining - 1 }); }
        }

        public override void OnExit()
        {
            base.OnExit();
            if (!completed || shotsRemaining != 1 || !NetworkServer.active) { return; }
            GetComponent<KingUnboundedThirdPhase>()?.CompleteAttack(wasShards: true);
        }

        /// <summary>
        /// A byte is enough for at most eight shots.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write((byte)shotsRemaining); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); shotsRemaining = reader.ReadByte(); }
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }
}
