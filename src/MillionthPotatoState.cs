/*
 * Per-inventory server component, refreshed every FixedUpdate and on inventory changes. It feeds
 * the clock whether the item is held and sets the body's growth buff to the whole minutes held, or
 * zero while not held.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty {
    internal sealed class MillionthPotatoState : MonoBehaviour {
        private readonly MillionthPotatoClock clock = new MillionthPotatoClock();
        private Inventory inventory;
        private CharacterMaster master;

        private void Awake() {
            inventory = GetComponent<Inventory>();
            master = GetComponent<CharacterMaster>();
        }

        internal void Refresh() {
            if (!NetworkServer.active || !inventory || !Run.instance)
                return;
            bool held = MillionthPotatoModule.Count(inventory) > 0;
            clock.Observe(Run.instance.GetRunStopwatch(), held);
            // Falls back to a body on the same object when no master is present.
            CharacterBody body = master ? master.GetBody() : GetComponent<CharacterBody>();
            if (!body || !MillionthPotatoModule.Growth)
                return;
            int visible = held ? clock.Minutes : 0;
            // The buff count is written only when it differs.
            if (body.GetBuffCount(MillionthPotatoModule.Growth) != visible)
                body.SetBuffCount(MillionthPotatoModule.Growth.buffIndex, visible);
        }

        private void FixedUpdate() {
            Refresh();
        }
    }
}
