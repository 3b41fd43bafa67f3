/*
 * Checks the Uncertain Fists secondary against Loader's charge-fist skill and writes one summary
 * line, as info when every check passes and as an error otherwise, then returns the result. The
 * five checks cover registration, swing values, lunge velocity scaling, copied hit boxes and the
 * replay component on the phantom body. It reads EchoFistsSkill.Secondary and the copied hit
 * boxes, so it needs the catalogs loaded and Register already run.
 */
using System.Linq;
using RoR2;
namespace HurricaneDifficulty;

static class EchoFistsAudit
{
    internal static bool Inspect(CharacterBody body)
    {
        // The body passed in must be the echo body whose secondary family Register replaced.
        var family = body.GetComponent<SkillLocator>().secondary.skillFamily;
        var loader = BodyCatalog.GetBodyPrefabBodyComponent(BodyCatalog.FindBodyIndex("LoaderBody"));
        var originalChargeDef = loader.GetComponent<SkillLocator>().utility.skillFamily.defaultSkillDef;
        var echoChargeDef = EchoFistsSkill.Secondary;
        // Requires exactly two variants with the round as default and an unlocked echo def. The
        // echo def must be a separate clone whose charge state and swing state are both in the
        // state catalog. Loader's def must still start ChargeFist, and the cooldown, cooldown
        // timing, machine name and sole heavy keyword must carry over unchanged.
        bool registered = family.defaultSkillDef == EchoRoundSkill.Secondary &&
            family.variants.Length == 2 && family.variants[1].skillDef == echoChargeDef && !family.variants[1].unlockableDef &&
            echoChargeDef != originalChargeDef &&
            echoChargeDef.activationState.stateType == typeof(EchoFistsChargeState) &&
            EntityStateCatalog.GetStateIndex(typeof(EchoFistsChargeState)) >= 0 &&
            EntityStateCatalog.GetStateIndex(typeof(EchoFistsSwingState)) >= 0 &&
            originalChargeDef.activationState.stateType == typeof(EntityStates.Loader.ChargeFist) &&
            UnityEngine.Mathf.Approximately(echoChargeDef.baseRechargeInterval, originalChargeDef.baseRechargeInterval) &&
            echoChargeDef.beginSkillCooldownOnSkillEnd == originalChargeDef.beginSkillCooldownOnSkillEnd &&
            echoChargeDef.activationStateMachineName == originalChargeDef.activationStateMachineName &&
            echoChargeDef.keywordTokens.SequenceEqual(["KEYWORD_HEAVY"]);
        // Fresh state instances expose their field defaults; Configure is called on the echo swing
        // so its adjusted values are what gets compared.
        var original = new EntityStates.Loader.SwingChargedFist();
        var swing = new EchoFistsSwingState();
        swing.Configure();
        // Lunge speeds must be Loader's multiplied by LungeSpeedRatio, so a Loader speed of 10
        // should read 1, while damage, proc and durations stay equal.
        bool configured = UnityEngine.Mathf.Approximately(swing.minLungeSpeed, original.minLungeSpeed * EchoFistsSkill.LungeSpeedRatio) &&
            UnityEngine.Mathf.Approximately(swing.maxLungeSpeed, original.maxLungeSpeed * EchoFistsSkill.LungeSpeedRatio) &&
            UnityEngine.Mathf.Approximately(swing.damageCoefficient, original.damageCoefficient) &&
            UnityEngine.Mathf.Approximately(swing.procCoefficient, original.procCoefficient) &&
            UnityEngine.Mathf.Approximately(swing.minDuration, original.minDuration) && UnityEngine.Mathf.Approximately(swing.maxDuration, original.maxDuration);
        var forward = UnityEngine.Vector3.forward;
        bool velocity = true;
        // Three charge levels times four aim vectors, including a zero aim, give twelve cases.
        foreach (float charge in new float[] { 0f, 0.5f, 1f })
            foreach (var aim in new UnityEngine.Vector3[] { UnityEngine.Vector3.zero, UnityEngine.Vector3.forward * 10f, UnityEngine.Vector3.back * 10f, UnityEngine.Vector3.right * 10f })
            {
                // Zero speeds give the part of the velocity that does not come from lunge speed.
                // The echo result must equal that base plus 0.1 of Loader's extra over it; the
                // squared tolerance allows a gap of about 0.003.
                var originalVelocity = EntityStates.Loader.BaseSwingChargedFist.CalculateLungeVelocity(aim, forward, charge, 0f, 0f);
                var originalLunge = EntityStates.Loader.BaseSwingChargedFist.CalculateLungeVelocity(aim, forward, charge, original.minLungeSpeed, original.maxLungeSpeed);
                var echoLunge = EntityStates.Loader.BaseSwingChargedFist.CalculateLungeVelocity(aim, forward, charge, swing.minLungeSpeed, swing.maxLungeSpeed);
                velocity &= (echoLunge - (originalVelocity + (originalLunge - originalVelocity) * EchoFistsSkill.LungeSpeedRatio)).sqrMagnitude < 0.00001f;
            }
        var originalBoxes = loader.GetComponent<ModelLocator>().modelTransform.GetComponents<HitBoxGroup>();
        var echoBoxes = body.GetComponent<ModelLocator>().modelTransform.GetComponents<HitBoxGroup>();
        // Single throws when a group name is missing or repeated on either model, so Inspect
        // throws instead of returning false. Each group must hold its own single box, scaled like
        // Loader's.
        bool boxes = new[] { "Punch", "PunchLollypop" }.All(name => {
            var original = originalBoxes.Single(group => group.groupName == name);
            var echo = echoBoxes.Single(group => group.groupName == name);
            return original != echo && original.hitBoxes.Length == 1 && echo.hitBoxes.Length == 1 && original.hitBoxes[0] != echo.hitBoxes[0] &&
                (original.hitBoxes[0].transform.localScale - echo.hitBoxes[0].transform.localScale).sqrMagnitude < 0.00001f;
        });
        // Only checks that the phantom prefab carries the component; Unity's implicit bool
        // converts a missing component to false.
        bool replay = EchoResonanceSkill.PhantomBody.GetComponent<EchoFistsReplay>();
        string message = $"Echo Fists audit: registered={registered}, configuration={configured}, velocity={velocity}, hitBoxes={boxes}, replay={replay}; " +
            $"cooldown={echoChargeDef.baseRechargeInterval}, chargeDuration={new EntityStates.Loader.ChargeFist().baseChargeDuration}, " +
            $"lunge={swing.minLungeSpeed}..{swing.maxLungeSpeed}, proc={swing.procCoefficient}, " +
            $"stationaryFullDamageCoefficient={swing.damageCoefficient + swing.maxLungeSpeed * EntityStates.Loader.BaseSwingChargedFist.velocityDamageCoefficient}.";
        // The logged values are informational; only these five flags decide the outcome.
        bool valid = registered && configured && velocity && boxes && replay;
        if (valid) EchoSurvivorModule.Log.LogInfo(message);
        else EchoSurvivorModule.Log.LogError(message);
        return valid;
    }
}
