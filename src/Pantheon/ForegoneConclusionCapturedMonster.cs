/*
 * Marks a captured monster's master for the encounter. Each of its bodies gets a hidden marker
 * buff, plus an optional extra buff, including bodies started later through onBodyStart. Its AIs
 * ignore friendly hits and have their current target cleared. OnDestroy unsubscribes, strips the
 * buffs from the current body and restores the AI flags. RegisterContent must run before any
 * instance wakes, because ApplyMarker uses MarkerBuff.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;

namespace HurricaneDifficulty.Pantheon;

internal sealed class ForegoneConclusionCapturedMonster : MonoBehaviour
{
    private CharacterMaster master;
    private BuffDef additionalMarker;
    internal static BuffDef MarkerBuff { get; private set; }
    private readonly List<(BaseAI Ai, bool RetaliateFriendlies)> ais = new();

    internal static void RegisterContent()
    {
        MarkerBuff = ScriptableObject.CreateInstance<BuffDef>();
        MarkerBuff.name = "ResonatorsForegoneConclusionCapturedMonster";
        MarkerBuff.isHidden = true;
        MarkerBuff.canStack = false;
        // Registration failure throws rather than leaving an unregistered buff in use.
        if (!R2API.ContentAddition.AddBuffDef(MarkerBuff))
            throw new System.InvalidOperationException("R2API rejected the captured-monster marker buff.");
    }

    private void Awake()
    {
        master = GetComponent<CharacterMaster>();
        master.onBodyStart += ApplyMarker;
        // Covers a body that already exists when the component is added. A null body is ignored by
        // ApplyMarker.
        ApplyMarker(master.GetBody());
        foreach (var ai in GetComponents<BaseAI>())
        {
            ais.Add((ai, ai.neverRetaliateFriendlies));
            ai.neverRetaliateFriendlies = true;
            ai.currentEnemy.Reset();
        }
    }

    internal void SetAdditionalMarker(BuffDef buff)
    {
        additionalMarker = buff;
        // Applies the new buff to the current body at once; later bodies get it through
        // onBodyStart.
        ApplyMarker(master.GetBody());
    }

    private void ApplyMarker(CharacterBody body)
    {
        // The HasBuff checks keep each marker at a single stack, even when ApplyMarker runs more
        // than once for the same body.
        if (body && !body.HasBuff(MarkerBuff)) body.AddBuff(MarkerBuff);
        if (body && additionalMarker && !body.HasBuff(additionalMarker)) body.AddBuff(additionalMarker);
    }

    private void OnDestroy()
    {
        if (master)
        {
            master.onBodyStart -= ApplyMarker;
            var body = master.GetBody();
            // Only the master's current body is cleaned; earlier bodies are not touched.
            if (body && body.HasBuff(MarkerBuff)) body.RemoveBuff(MarkerBuff);
            if (body && additionalMarker && body.HasBuff(additionalMarker)) body.RemoveBuff(additionalMarker);
        }
        foreach (var (ai, value) in ais)
            if (ai) ai.neverRetaliateFriendlies = value;
    }
}
