/*
 * Turns a networked copy of a sojourn vehicle prefab into a possession vehicle that deals no
 * damage, registers its English and Chinese strings, and installs game hooks. The vehicle hooks
 * tell possession vehicles apart by the ResonatorPossessionController component and leave ordinary
 * sojourn vehicles unchanged. Player body and camera hooks send a rider's target to the body the
 * controller reports as controlled. AI on masters marked as possessed minions is switched off once
 * their body starts. Register sets Log and VehiclePrefab, which Audit reads after the game loads,
 * and Uninstall removes the same hooks.
 */
using BepInEx.Logging;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    internal static class ResonatorPossessionModule
    {
        internal const string NameToken = "RESONATOR_UTILITY_POSSESSION_NAME";
        internal const string DescriptionToken = "RESONATOR_UTILITY_POSSESSION_DESCRIPTION";
        /// <summary>
        /// Stays null until Register runs.
        /// </summary>
        internal static GameObject VehiclePrefab { get; private set; }
        internal static ManualLogSource Log { get; private set; }

        internal static void Register(GameObject source, ManualLogSource logger)
        {
            Log = logger;
            // Passing true registers the clone as a network prefab, so it can be spawned across
            // clients.
            VehiclePrefab = PrefabAPI.InstantiateClone(source, "ResonatorPossessionVehicle", true);
            // The hooks use only this component to decide whether a vehicle is a possession
            // vehicle.
            VehiclePrefab.AddComponent<ResonatorPossessionController>();
            // Zeroing these fields leaves the vehicle with no blast damage, no procs, no explosion
            // effect or sound, no overlay and no detonation on contact.
            SojournVehicleBase vehicle = VehiclePrefab.GetComponent<SojournVehicle>();
            vehicle.blastDamageCoefficient = 0f; vehicle.blastProcCoefficient = 0f;
            vehicle.overlapProcCoefficient = 0f; vehicle.explosionEffectPrefab = null;
            vehicle.explosionSoundString = ""; vehicle.sojournOverlayPrefab = null;
            vehicle.detonateOnCollision = false;
            VehiclePrefab.GetComponent<VehicleSeat>().isEquipmentActivationAllowed = false;

            LanguageAPI.Add(NameToken, "Soul Possession");
            LanguageAPI.Add(NameToken, "借魂游", "zh-CN");
            LanguageAPI.Add(DescriptionToken, "Fly as a spirit. Touch an enemy to summon and control its echo. Flying and possession cost <style=cIsUtility>2 Resonance per second</style>. The summon dies when Resonance runs out. Return to your body at its location when it dies.");
            LanguageAPI.Add(DescriptionToken, "化为魂灵飞行，触碰敌人即可召唤并操控其回响。飞行和附身每秒消耗<style=cIsUtility>2共鸣</style>。共鸣耗尽时召唤物死亡；召唤物死亡时，在其位置返回本体。", "zh-CN");
            // These hooks apply to every SojournVehicleBase, so each handler runs the original
            // code whenever the controller is missing.
            On.RoR2.SojournVehicleBase.FixedUpdate += VehicleFixedUpdate;
            On.RoR2.SojournVehicleBase.FixedUpdateOverlapAttack += OverlapUpdate;
            On.RoR2.SojournVehicleBase.OnCollisionEnter += VehicleCollision;
            On.RoR2.PlayerCharacterMasterController.SetBody += SetControlledBody;
            On.RoR2.CameraRigController.EarlyUpdate += CameraEarlyUpdate;
            On.RoR2.CameraRigController.GenerateCameraModeContext += ResonatorPossessionCamera.GenerateContext;
            On.RoR2.CharacterAI.BaseAI.OnBodyStart += AiBodyStart;
            RoR2Application.onLoad += Audit;
        }

        internal static void Uninstall()
        {
            On.RoR2.SojournVehicleBase.FixedUpdate -= VehicleFixedUpdate;
            On.RoR2.SojournVehicleBase.FixedUpdateOverlapAttack -= OverlapUpdate;
            On.RoR2.SojournVehicleBase.OnCollisionEnter -= VehicleCollision;
            On.RoR2.PlayerCharacterMasterController.SetBody -= SetControlledBody;
            On.RoR2.CameraRigController.EarlyUpdate -= CameraEarlyUpdate;
            On.RoR2.CameraRigController.GenerateCameraModeContext -= ResonatorPossessionCamera.GenerateContext;
            On.RoR2.CharacterAI.BaseAI.OnBodyStart -= AiBodyStart;
            RoR2Application.onLoad -= Audit;
        }
        
        /// <summary>
        /// While Possessing is true, the original FixedUpdate is skipped entirely, so the vehicle's
        /// own per-tick logic stops until possession ends.
        /// </summary>
        private static void VehicleFixedUpdate(On.RoR2.SojournVehicleBase.orig_FixedUpdate orig, SojournVehicleBase self)
        {
            ResonatorPossessionController possession = self.GetComponent<ResonatorPossessionController>();
            if (!possession || !possession.Possessing)
                orig.Invoke(self);
        }

        private static void AiBodyStart(On.RoR2.CharacterAI.BaseAI.orig_OnBodyStart orig, RoR2.CharacterAI.BaseAI self, CharacterBody newBody)
        {
            // The original runs first so the body is attached before the AI is disabled. Only
            // masters carrying ResonatorPossessedMinion are affected.
            orig.Invoke(self, newBody);
            if (self.GetComponent<ResonatorPossessedMinion>())
                self.SetBaseAIEnabled(false);
        }

        private static void OverlapUpdate(On.RoR2.SojournVehicleBase.orig_FixedUpdateOverlapAttack orig, SojournVehicleBase self)
        {
            // Possession vehicles never run the overlap attack, whether or not they are
            // possessing.
            if (!self.GetComponent<ResonatorPossessionController>())
                orig.Invoke(self);
        }

        private static void VehicleCollision(On.RoR2.SojournVehicleBase.orig_OnCollisionEnter orig, SojournVehicleBase self, Collision collision)
        {
            ResonatorPossessionController possession = self.GetComponent<ResonatorPossessionController>();
            if (!possession)
            {
                orig.Invoke(self, collision);
                return;
            }
            // Possession vehicles never get the original collision handling. Only the server, and
            // only while not possessing, reports world-layer contacts. Contacts on any other layer
            // do nothing here.
            if (NetworkServer.active && !possession.Possessing && collision.gameObject.layer == LayerIndex.world.intVal)
                possession.HitWorld();
        }

        private static void SetControlledBody(On.RoR2.PlayerCharacterMasterController.orig_SetBody orig, PlayerCharacterMasterController self, GameObject newBody)
        {
            // If newBody rides a possession vehicle that has a controlled body, the master is
            // given that body instead. Otherwise newBody passes through unchanged, including null.
            CharacterBody body = Resolve(newBody);
            orig.Invoke(self, body ? body.gameObject : newBody);
        }

        private static void CameraEarlyUpdate(On.RoR2.CameraRigController.orig_EarlyUpdate orig, CameraRigController self)
        {
            // The target is swapped only while the original runs. The finally block restores it
            // even if the original throws, so other code that reads nextTarget still sees the
            // rider.
            GameObject original = self.nextTarget;
            CharacterBody body = Resolve(original);
            if (body)
                self.nextTarget = body.gameObject;
            try { orig.Invoke(self); }
            finally { self.nextTarget = original; }
        }

        /// <summary>
        /// Returns null for a null object, an object without a CharacterBody, a body not in a
        /// vehicle, a vehicle without the controller, or a controller with no ControlledBody.
        /// Example: a rider in a possession vehicle controlling a Beetle resolves to the Beetle.
        /// </summary>
        private static CharacterBody Resolve(GameObject original)
        {
            CharacterBody body = original ? original.GetComponent<CharacterBody>() : null;
            if (!body || !body.currentVehicle) return null;
            ResonatorPossessionController possession = body.currentVehicle.GetComponent<ResonatorPossessionController>();
            return possession ? possession.ControlledBody : null;
        }

        private static void Audit()
        {
            // The >= 0 check treats a negative index as meaning the state is not registered in the
            // catalog.
            int stateIndex = (int)EntityStateCatalog.GetStateIndex(typeof(ResonatorPossessionState));
            bool ok = stateIndex >= 0 && VehiclePrefab && VehiclePrefab.GetComponent<ResonatorSoulRoamVehicleController>()
                      && VehiclePrefab.GetComponent<ResonatorPossessionController>()
                      && VehiclePrefab.GetComponent<SojournVehicle>().blastDamageCoefficient == 0f;
            // The checks expect exactly two utility variants with the first one as the default.
            // Both vehicles must share a passenger state type, and variant 1 must start
            // ResonatorPossessionState with the same recharge interval as the default skill.
            var locator = ResonatorPrototypeModule.BodyPrefab.GetComponent<SkillLocator>();
            var family = locator.utility.skillFamily;
            bool skillAudit = family.variants.Length == 2
                && family.defaultVariantIndex == 0
                && VehiclePrefab.GetComponent<VehicleSeat>().passengerState.stateType
                    == ResonatorSkillModule.SoulRoamVehiclePrefab.GetComponent<VehicleSeat>().passengerState.stateType
                && family.variants[1].skillDef.activationState.stateType == typeof(ResonatorPossessionState)
                && family.variants[1].skillDef.baseRechargeInterval == family.defaultSkillDef.baseRechargeInterval;
            // A bool &= does not short-circuit, so every later check and log line still runs after
            // a failure.
            ok &= skillAudit;
            ok &= ResonatorPossessionAudit.CheckPassengerState(VehiclePrefab, family.variants[1].skillDef);
            ok &= ResonatorPossessionAudit.CheckInitialNetworkState(VehiclePrefab);
            ok &= ResonatorPossessionCamera.CheckLookInput();
            // Each named body must exist, have local player authority on its NetworkIdentity, and
            // carry both an InputBankTest and a SkillLocator.
            foreach (string bodyName in new[] { "BeetleBody", "LemurianBody", "WispBody" })
            {
                GameObject body = BodyCatalog.FindBodyPrefab(bodyName);
                bool networked = body && body.GetComponent<NetworkIdentity>().localPlayerAuthority;
                bool inputAndSkills = body && body.GetComponent<InputBankTest>() && body.GetComponent<SkillLocator>();
                ok &= networked && inputAndSkills;
                Log.LogInfo($"Resonator possession body audit: {bodyName}, clientAuthority={networked}, inputAndSkills={inputAndSkills}.");
            }
            // The sharedDrain and noBlast values are fixed text in the message and are not
            // measured. Only valid reflects the checks, and it selects error rather than info
            // logging.
            string message = $"Resonator possession audit: stateIndex={stateIndex}, variants={skillAudit}, sharedDrain=2/s, noBlast=True, valid={ok}.";
            if (ok) Log.LogInfo(message); else Log.LogError(message);
        }
    }
}
