/*
 * Fires the Echo round as a FireFMJ variant. It uses the Echo projectile, lasts twice as long as
 * the heavy railgun shot's base duration, spends one secondary stock, and gains bonus damage from
 * a boosted reload.
 */
using EntityStates;
using EntityStates.Commando.CommandoWeapon;
using EntityStates.Railgunner.Reload;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;

namespace HurricaneDifficulty
{
    public sealed class EchoRoundFireState : FireFMJ, EntityStates.Railgunner.Weapon.IBaseWeaponState
    {
        public const float BaseSpeedRatio = .5f;
        public const float DamageCoefficient = 2f;
        public const float ReloadBonusCoefficient = 1f;
        public const float ProcCoefficient = .8f;
        public override void OnEnter()
        {
            // FireFMJ's defaults are copied in first and then overridden; base.OnEnter runs last
            // so it uses the overridden values.
            EchoRoundSkill.CopySettings(new FireFMJ(), this);
            projectilePrefab = EchoRoundSkill.Projectile;
            damageCoefficient = DamageCoefficient;
            // Dividing by BaseSpeedRatio 0.5 doubles the duration.
            baseDuration = new EntityStates.Railgunner.Weapon.FireSnipeHeavy().baseDuration / BaseSpeedRatio;
            if (isAuthority)
            {
                EntityStateMachine reload = EntityStateMachine.FindByCustomName(gameObject, "Reload");
                // A boosted reload adds 1 to the damage coefficient (2 becomes 3) and uses up the
                // boost; a waiting reload is queued instead.
                if (reload && reload.state is Boosted boosted) { damageCoefficient += ReloadBonusCoefficient; boosted.ConsumeBoost(true); }
                else if (reload && reload.state is Waiting waiting) waiting.QueueReload();
                // Only the authority deducts the stock, so it is spent once.
                if (skillLocator.secondary) skillLocator.secondary.DeductStock(1);
            }
            base.OnEnter();
        }

        public override void ModifyProjectileInfo(ref FireProjectileInfo info)
        {
            // Hits deal generic damage but are attributed to the secondary skill.
            info.damageTypeOverride = new DamageTypeCombo { damageType = DamageType.Generic, damageSource = DamageSource.Secondary };
        }

        public bool CanScope() { return true; }

        /// <summary>
        /// Priority Death means only death can interrupt the shot.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Death; }
    }
}
