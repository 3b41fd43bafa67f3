/*
 * Shortens the phase-four transition death. The model dissolves and the death effect plays over
 * 0.6 seconds, and from then on the state reports itself ready for auto-destroy. The server
 * destroys the body 0.1 seconds later.
 */
using EntityStates;
using EntityStates.BrotherMonster;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Pantheon {
    internal sealed class KingUnboundedTransitionDeath : TrueDeathState
    {
        private const float TransitionDissolveDuration = 0.6f;
        public override bool shouldAutoDestroy { get { return fixedAge >= TransitionDissolveDuration; } }

        public override void OnEnter()
        {
            base.OnEnter();
            var modelTransform = base.GetModelTransform();
            var dissolve = modelTransform ? modelTransform.GetComponent<PrintController>() : null;
            if (dissolve)
            {
                // Disabled while printTime changes and enabled afterwards, so the dissolve runs
                // with the 0.6 second time.
                dissolve.enabled = false;
                dissolve.printTime = TransitionDissolveDuration;
                dissolve.enabled = true;
            }
            var effect = base.FindModelChild("TrueDeathEffect");
            if (effect)
            {
                effect.gameObject.SetActive(true);
                var scale = effect.GetComponent<ScaleParticleSystemDuration>();
                if (scale) { scale.newDuration = TransitionDissolveDuration; }
            }
            PantheonModule.Log.LogInfo("King Unbounded P4 transition death: short dissolve, body cleanup within 0.8 seconds.");
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Server only: destroys the body at 0.7 seconds, inside the 0.8 second limit the log
            // reports.
            if (!NetworkServer.active || fixedAge < TransitionDissolveDuration + 0.1f) { return; }
            base.DestroyBodyAsapServer();
        }
    }
}
