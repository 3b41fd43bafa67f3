/*
 * Builds Uncertain Fists as a clone of Loader's default utility skill with its own name, tokens,
 * icon and charge state, and registers the def and both states through ContentAddition, throwing
 * when any registration fails. The echo body's secondary family is then replaced by two variants,
 * the round first and the fists second. Loader's Punch and PunchLollypop hit boxes are copied onto
 * the echo model, and the replay networking is installed. Uninstall removes only that networking.
 */
using System.Linq;
using EntityStates.Loader;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
namespace HurricaneDifficulty;

static class EchoFistsSkill
{
    /// <summary>
    /// Multiplier on Loader's lunge speeds; EchoFistsAudit checks speeds and velocities against it.
    /// </summary>
    internal const float LungeSpeedRatio = 0.1f;
    internal static SkillDef Secondary { get; private set; }

    internal static void Register(SkillLocator locator)
    {
        var loader = EchoSurvivorModule.Load<GameObject>("RoR2/Base/Loader/LoaderBody.prefab");
        // Instantiate makes a separate def, so renaming and re-stating it leaves Loader's skill
        // untouched.
        Secondary = Object.Instantiate(loader.GetComponent<SkillLocator>().utility.skillFamily.defaultSkillDef);
        Secondary.name = "ResonatorsEchoUncertainFists";
        Secondary.skillName = "UncertainFists";
        Secondary.skillNameToken = "RESONATORS_ECHO_FISTS_NAME";
        Secondary.skillDescriptionToken = "RESONATORS_ECHO_FISTS_DESCRIPTION";
        Secondary.icon = EchoSkillIcons.Fists;
        Secondary.keywordTokens = ["KEYWORD_HEAVY"];
        // Both states must be newly added and the def accepted, or registration throws before the
        // family is touched.
        Secondary.activationState = ContentAddition.AddEntityState<EchoFistsChargeState>(out bool chargeAdded);
        ContentAddition.AddEntityState<EchoFistsSwingState>(out bool swingAdded);
        if (!chargeAdded || !swingAdded || !ContentAddition.AddSkillDef(Secondary))
            throw new System.InvalidOperationException("Could not register Uncertain Fists.");
        // The round sits at index 0, which EchoFistsAudit checks as the family default.
        locator.secondary.skillFamily.variants = new[] { new SkillFamily.Variant { skillDef = EchoRoundSkill.Secondary }, new SkillFamily.Variant { skillDef = Secondary } };
        CopyHitBoxes(loader, locator.gameObject);
        EchoFistsReplayNetwork.Install();
    }

    static void CopyHitBoxes(GameObject loader, GameObject echo)
    {
        var loaderModel = loader.GetComponent<ModelLocator>().modelTransform;
        var echoModel = echo.GetComponent<ModelLocator>().modelTransform;
        foreach (string name in new[] { "Punch", "PunchLollypop" })
        {
            var source = loaderModel.GetComponents<HitBoxGroup>().Single(group => group.groupName == name);
            if (source.hitBoxes.Length != 1) throw new System.InvalidOperationException("Unexpected Loader " + name + " hit box count.");
            var sourceBox = source.hitBoxes[0].transform;
            var copy = new GameObject("Echo" + name + "HitBox") { layer = sourceBox.gameObject.layer };
            copy.transform.SetParent(echoModel, false);
            // The box's world position is expressed in Loader's model space and reused as a local
            // position under the echo model, keeping the same relative placement.
            copy.transform.localPosition = loaderModel.InverseTransformPoint(sourceBox.position);
            copy.transform.localRotation = Quaternion.Inverse(loaderModel.rotation) * sourceBox.rotation;
            var childScale = sourceBox.lossyScale;
            var parentScale = loaderModel.lossyScale;
            // Local scale is the box's world scale divided by Loader's model scale: world 3 under
            // a model of 1.5 gives 2.
            copy.transform.localScale = new(childScale.x / parentScale.x, childScale.y / parentScale.y, childScale.z / parentScale.z);
            // Each group goes on the model's own object and holds the single copied box, matching
            // the one-box layout the audit and replay expect.
            var group = echoModel.gameObject.AddComponent<HitBoxGroup>();
            group.groupName = name;
            group.hitBoxes = new[] { copy.AddComponent<HitBox>() };
        }
    }

    internal static void Uninstall() => EchoFistsReplayNetwork.Uninstall();
}
