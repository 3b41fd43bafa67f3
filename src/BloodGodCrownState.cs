/*
 * Gives each inventory with the crown item one server-side reprieve per scene. TryActivate runs
 * when a hit would take health below the threshold share of full health. It marks the state used,
 * adds the Sacrifice buff, swaps the item for its consumed form and starts a countdown.
 * FixedUpdate ticks the countdown, and End finishes a body still at zero health with the last
 * recorded attacker. ResetScene restores the item for the next scene.
 */
using BepInEx.Logging;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using RoR2;
using RoR2.UI;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace HurricaneDifficulty {
    internal sealed class BloodGodCrownState : MonoBehaviour {
        /// <summary>
        /// Every live instance registers itself here in Awake and leaves in OnDestroy, so code
        /// outside can reach all of them.
        /// </summary>
        internal static readonly HashSet<BloodGodCrownState> Instances = new HashSet<BloodGodCrownState>();
        Inventory inventory;
        HealthComponent activeHealth;
        float remaining;
        /// <summary>
        /// used allows at most one activation until ResetScene clears it; changing blocks re-entry
        /// into Reconcile while its transformation runs.
        /// </summary>
        bool used, changing;
        internal bool Ending;
        internal GameObject LastAttacker;
        internal GameObject LastInflictor;
        internal DamageTypeCombo LastDamageType;

        void Awake() {
            inventory=GetComponent<Inventory>();
            Instances.Add(this);
        }

        void OnDestroy() {
            Instances.Remove(this);
            if(NetworkServer.active&&activeHealth&&activeHealth.body){
                activeHealth.body.RemoveBuff(BloodGodCrownModule.Sacrifice);
            }
        }

        internal bool TryActivate(HealthComponent health,float projectedHealth){
            // Rejects the call off the server, after use, during End, mid-swap, on a dead or
            // bodiless target, or when the projected health neither drops nor falls below the
            // threshold.
            if(!NetworkServer.active||used||Ending||changing||!health.body||health.health<=0f||!(projectedHealth<health.health)||!(projectedHealth<health.fullHealth*BloodGodCrownModule.Threshold)||!ConcordSeedModule.IsEnabledForCurrentRun())return false;
            int stacks=inventory.GetItemCountEffective(BloodGodCrownModule.Item);
            if(stacks<=0)return false;
            used=true;
            activeHealth=health;
            // Duration grows by 10 seconds per extra stack: one stack gives 15 seconds, three
            // stacks give 15 + 10 × 2 = 35 seconds.
            remaining=15f+10f*(stacks-1);
            health.body.AddBuff(BloodGodCrownModule.Sacrifice);
            Reconcile(true);
            return true;
        }

        internal void Reconcile(bool notify=false) {
            if(changing||!inventory||!ConcordSeedModule.IsEnabledForCurrentRun())return;
            changing=true;
            try {
                // The swap direction follows used: after activation Item becomes Consumed, and
                // after ResetScene Consumed becomes Item, converting every stack.
                ItemDef from=used?BloodGodCrownModule.Item:BloodGodCrownModule.Consumed;
                ItemDef to=used?BloodGodCrownModule.Consumed:BloodGodCrownModule.Item;
                if(inventory.GetItemCountEffective(from)<=0)return;
                var transformation=new Inventory.ItemTransformation(){
                    originalItemIndex=from.itemIndex,newItemIndex=to.itemIndex,maxToTransform=int.MaxValue,
                    allowWhenDisabled=true,transformationType=notify?ItemTransformationTypeIndex.Default:ItemTransformationTypeIndex.None
                };
                transformation.TryTransform(inventory,out _);
            } finally {
                changing=false;
            }
        }

        void FixedUpdate() {
            if(!NetworkServer.active||!activeHealth)return;
            remaining-=Time.fixedDeltaTime;
            if(remaining<=0f||!BloodGodCrownModule.IsProtected(activeHealth)||!ConcordSeedModule.IsEnabledForCurrentRun())End();
        }

        internal void ResetScene(){
            End();
            used=false;
            LastAttacker=LastInflictor=null;
            LastDamageType=default;
            Reconcile();
        }

        internal void ForgetBody(HealthComponent health) {
            if(activeHealth!=health)return;
            if(health.body)health.body.RemoveBuff(BloodGodCrownModule.Sacrifice);
            activeHealth=null;
        }

        void End() {
            HealthComponent health=activeHealth;
            if(!health){activeHealth=null;return;}
            // TryActivate refuses while Ending is set, so the Suicide below cannot set off the
            // crown again.
            Ending=true;
            try {
                bool killed=health.health<=0f;
                // A body at zero health is first raised to 1 and loses the buff, then is killed
                // with the recorded attacker, inflictor and damage type.
                if(killed)health.Networkhealth=1f;
                if(health.body)health.body.RemoveBuff(BloodGodCrownModule.Sacrifice);
                activeHealth=null;
                if(killed)health.Suicide(LastAttacker,LastInflictor,LastDamageType);
            } finally {
                Ending=false;
            }
        }
    }
}
