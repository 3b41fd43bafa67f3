/*
 * Changes server-side damage and crowd-control rules between PvP teams. Same-team hits are dropped
 * unless friendly fire is on. Cross-team damage is multiplied just before the one-shot-protection
 * gate, by a factor chosen from whether each side is a direct player. PvP players no longer count
 * as frozen in health code, and their stun, freeze, shock, immobilize and red-shock durations are
 * scaled by a config multiplier clamped to 0..5. The server sends that multiplier to clients in a
 * custom message, so paths that run off-server read clientControlDurationMultiplier instead of the
 * config.
 */
using System;
using EntityStates;
using MonoMod.Cil;
using Mono.Cecil;
using Mono.Cecil.Cil;
using PvPMode.Config;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace PvPMode.Combat {
    internal static class PvPDamageController {
        /// <summary>
        /// Carries only the sanitized duration multiplier. Serialize and Deserialize must write and
        /// read the same single float in the same order.
        /// </summary>
        private sealed class ControlDurationStateMessage : MessageBase {
            internal float Multiplier;

            public override void Serialize(NetworkWriter writer) => writer.Write(Multiplier);
            public override void Deserialize(NetworkReader reader) => Multiplier =
                reader.ReadSingle();
        }

        /// <summary>
        /// Makes Install and Uninstall idempotent. Without it, a second Install would attach every
        /// hook twice and scale durations twice.
        /// </summary>
        private static bool installed;
        /// <summary>
        /// Client copy of the server multiplier, read by GetControlDurationMultiplier whenever this
        /// peer is not the server.
        /// </summary>
        private static float clientControlDurationMultiplier = 1f;
        /// <summary>
        /// Message id shared by RegisterHandler on clients and Send on the server, so both sides
        /// must agree on it.
        /// </summary>
        private const short ControlDurationStateMessageType = 19737;

        internal static void Install() {
            if (installed) return;
            installed = true;

            On.RoR2.HealthComponent.TakeDamage += HealthComponentTakeDamage;
            On.RoR2.SetStateOnHurt.SetImmobilize += SetStateOnHurtSetImmobilize;
            On.RoR2.SetStateOnHurt.SetStun += SetStateOnHurtSetStun;
            On.RoR2.SetStateOnHurt.OverrideStun += SetStateOnHurtOverrideStun;
            On.RoR2.SetStateOnHurt.SetFrozen += SetStateOnHurtSetFrozen;
            On.RoR2.SetStateOnHurt.SetShock += SetStateOnHurtSetShock;
            On.RoR2.SetStateOnHurt.SetCustomState += SetStateOnHurtSetCustomState;
            // Two separate IL manipulators attach to TakeDamageProcess, and each searches for its
            // own anchor.
            IL.RoR2.HealthComponent.TakeDamageProcess += PatchFinalDamageBeforeOneShotProtection;
            IL.RoR2.HealthComponent.TakeDamageProcess += PatchFrozenExecuteCheck;
            IL.RoR2.HealthComponent.GetHealthBarValues += PatchFrozenExecuteCheck;
            IL.RoR2.SetStateOnHurt.SetCustomStateInternal += PatchCustomControlStateDuration;
            IL.EntityStates.ImmobilizeState.FixedUpdate += PatchImmobilizeGiveupDuration;
            CharacterBody.onBodyStartGlobal += EnableExplicitControlEffectsForPvPPlayer;
            NetworkManagerSystem.onStartClientGlobal += OnStartClient;
            NetworkUser.onPostNetworkUserStart += OnPostNetworkUserStart;
            Run.onRunStartGlobal += OnRunStart;
            PvPConfig.PlayerControlDurationMultiplier.SettingChanged +=
                OnControlDurationSettingChanged;

            // If a client already exists at install time, its start event has already fired, so
            // the handler is registered directly here.
            var client = NetworkManagerSystem.singleton
                ? NetworkManagerSystem.singleton.client
                : null;
            if (client != null) OnStartClient(client);
        }

        internal static void Uninstall() {
            if (!installed) return;
            installed = false;

            On.RoR2.HealthComponent.TakeDamage -= HealthComponentTakeDamage;
            On.RoR2.SetStateOnHurt.SetImmobilize -= SetStateOnHurtSetImmobilize;
            On.RoR2.SetStateOnHurt.SetStun -= SetStateOnHurtSetStun;
            On.RoR2.SetStateOnHurt.OverrideStun -= SetStateOnHurtOverrideStun;
            On.RoR2.SetStateOnHurt.SetFrozen -= SetStateOnHurtSetFrozen;
            On.RoR2.SetStateOnHurt.SetShock -= SetStateOnHurtSetShock;
            On.RoR2.SetStateOnHurt.SetCustomState -= SetStateOnHurtSetCustomState;
            IL.RoR2.HealthComponent.TakeDamageProcess -= PatchFinalDamageBeforeOneShotProtection;
            IL.RoR2.HealthComponent.TakeDamageProcess -= PatchFrozenExecuteCheck;
            IL.RoR2.HealthComponent.GetHealthBarValues -= PatchFrozenExecuteCheck;
            IL.RoR2.SetStateOnHurt.SetCustomStateInternal -= PatchCustomControlStateDuration;
            IL.EntityStates.ImmobilizeState.FixedUpdate -= PatchImmobilizeGiveupDuration;
            CharacterBody.onBodyStartGlobal -= EnableExplicitControlEffectsForPvPPlayer;
            NetworkManagerSystem.onStartClientGlobal -= OnStartClient;
            NetworkUser.onPostNetworkUserStart -= OnPostNetworkUserStart;
            Run.onRunStartGlobal -= OnRunStart;
            PvPConfig.PlayerControlDurationMultiplier.SettingChanged -=
                OnControlDurationSettingChanged;
            // Resets scaling to neutral so no value from an earlier session survives after the
            // hooks are gone.
            clientControlDurationMultiplier = 1f;
        }

        /// <summary>
        /// Server-only and applied at body start. Only player-controlled bodies whose master has a
        /// PvP team id are changed: hit stun is turned off, and stun and freeze are turned on.
        /// </summary>
        private static void EnableExplicitControlEffectsForPvPPlayer(CharacterBody body) {
            if (!Plugin.IsPvPModeActive || !NetworkServer.active || !body || !body.master ||
                !body.isPlayerControlled ||
                !Teams.PvPTeamManager.TryGetTeamId(body.master, out _)) return;

            var setStateOnHurt = body.GetComponent<SetStateOnHurt>();
            if (!setStateOnHurt) return;

            setStateOnHurt.canBeHitStunned = false;
            setStateOnHurt.canBeStunned = true;
            setStateOnHurt.canBeFrozen = true;
        }

        /// <summary>
        /// Immobilize takes no duration here, so a zero multiplier is handled by skipping the call.
        /// Nonzero multipliers scale the timeout through PatchImmobilizeGiveupDuration instead.
        /// </summary>
        private static void SetStateOnHurtSetImmobilize(
            On.RoR2.SetStateOnHurt.orig_SetImmobilize orig, SetStateOnHurt self,
            GameObject attacker, GameObject inflictor) {
            // A zero slider disables mechanical control without mutating its latched duration.
            if (IsPvPPlayerControlTarget(self) && GetControlDurationMultiplier() <= 0f) return;
            orig(self, attacker, inflictor);
        }

        /// <summary>
        /// For PvP players, non-positive input is dropped and a scaled result of zero (multiplier
        /// 0) skips the stun. For example, 2 s at multiplier 0.5 becomes 1 s. Other targets pass
        /// through unchanged.
        /// </summary>
        private static void SetStateOnHurtSetStun(
            On.RoR2.SetStateOnHurt.orig_SetStun orig, SetStateOnHurt self, float duration) {
            if (!IsPvPPlayerControlTarget(self)) { orig(self, duration); return; }
            if (duration <= 0f) return;
            float scaledDuration = duration * GetControlDurationMultiplier();
            if (scaledDuration > 0f) orig(self, scaledDuration);
        }

        /// <summary>
        /// Unlike SetStun, this always calls orig, so with multiplier 0 an override of duration 0
        /// is still applied. Non-positive input passes through unscaled.
        /// </summary>
        private static void SetStateOnHurtOverrideStun(
            On.RoR2.SetStateOnHurt.orig_OverrideStun orig, SetStateOnHurt self, float duration) {
            if (IsPvPPlayerControlTarget(self) && duration > 0f)
                duration *= GetControlDurationMultiplier();
            orig(self, duration);
        }

        /// <summary>
        /// Same gating as SetStun: a 3 s freeze at multiplier 2 becomes 6 s, and multiplier 0 skips
        /// the freeze entirely.
        /// </summary>
        private static void SetStateOnHurtSetFrozen(
            On.RoR2.SetStateOnHurt.orig_SetFrozen orig, SetStateOnHurt self, float duration) {
            if (!IsPvPPlayerControlTarget(self)) { orig(self, duration); return; }
            if (duration <= 0f) return;
            float scaledDuration = duration * GetControlDurationMultiplier();
            if (scaledDuration > 0f) orig(self, scaledDuration);
        }

        /// <summary>
        /// Same gating as SetStun and SetFrozen, applied to shock.
        /// </summary>
        private static void SetStateOnHurtSetShock(
            On.RoR2.SetStateOnHurt.orig_SetShock orig, SetStateOnHurt self, float duration) {
            if (!IsPvPPlayerControlTarget(self)) { orig(self, duration); return; }
            if (duration <= 0f) return;
            float scaledDuration = duration * GetControlDurationMultiplier();
            if (scaledDuration > 0f) orig(self, scaledDuration);
        }

        /// <summary>
        /// Only red shock on a PvP player is blocked, and only at multiplier 0. Other custom
        /// states, and red shock at nonzero multipliers, go through. Red-shock duration is then
        /// scaled inside SetCustomStateInternal by ScaleCustomControlState.
        /// </summary>
        private static void SetStateOnHurtSetCustomState(On.RoR2.SetStateOnHurt.orig_SetCustomState orig,
            SetStateOnHurt self, EntityStateIndex stateIndex,
            InterruptPriority interruptPriority, SetStateOnHurt.CustomStateInfo info) {
            if (IsPvPPlayerControlTarget(self) && stateIndex ==
                EntityStateCatalog.GetStateIndex(typeof(ShockStateRed)) &&
                GetControlDurationMultiplier() <= 0f) return;
            orig(self, stateIndex, interruptPriority, info);
        }

        /// <summary>
        /// Requires the server, because the Set* hooks change what the server applies.
        /// </summary>
        private static bool IsPvPPlayerControlTarget(SetStateOnHurt setStateOnHurt) =>
            Plugin.IsPvPModeActive &&
            NetworkServer.active &&
            setStateOnHurt &&
            IsDirectPvPPlayer(setStateOnHurt.GetComponent<CharacterBody>());

        /// <summary>
        /// Same test without the NetworkServer.active requirement, so it also matches on a client,
        /// where the multiplier comes from the last received message.
        /// </summary>
        private static bool IsPvPPlayerControlTargetOnThisPeer(SetStateOnHurt setStateOnHurt) =>
            Plugin.IsPvPModeActive &&
            setStateOnHurt &&
            IsDirectPvPPlayer(setStateOnHurt.GetComponent<CharacterBody>());

        /// <summary>
        /// A body counts only if it is player-controlled and its team index is a registered PvP
        /// team. Non-player bodies on PvP teams don't match.
        /// </summary>
        private static bool IsDirectPvPPlayer(CharacterBody body) =>
            body && body.isPlayerControlled && body.teamComponent &&
            Teams.PvPTeamRegistry.IsPvPTeam(body.teamComponent.teamIndex);

        /// <summary>
        /// The server reads the live config value. NaN or infinity fall back to 1 and everything
        /// else is clamped to 0..5; for example, 7 becomes 5 and -1 becomes 0.
        /// </summary>
        private static float GetControlDurationMultiplier() {
            float multiplier = NetworkServer.active
                ? PvPConfig.PlayerControlDurationMultiplier.Value
                : clientControlDurationMultiplier;

            if (float.IsNaN(multiplier) || float.IsInfinity(multiplier)) return 1f;
            return Mathf.Clamp(multiplier, 0f, 5f);
        }

        /// <summary>
        /// Finds the first load of ImmobilizeState.GiveupDuration in FixedUpdate and inserts a call
        /// after it, so that read yields the scaled value. Only the first match is patched.
        /// </summary>
        private static void PatchImmobilizeGiveupDuration(ILContext il) {
            var cursor = new ILCursor(il);

            if (!cursor.TryGotoNext(MoveType.After,
                instruction => instruction.OpCode.Code == Code.Ldsfld &&
                    instruction.Operand is FieldReference field &&
                    field.DeclaringType.FullName == typeof(ImmobilizeState).FullName &&
                    field.Name == "GiveupDuration")) {
                Plugin.Log.LogError(
                    "Could not locate ImmobilizeState.GiveupDuration; PvP immobilize timeout scaling was not installed.");
                return;
            }

            // The stack holds the loaded duration. Pushing this supplies the ImmobilizeState
            // argument, and the delegate's return value takes the duration's place.
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate<Func<float, ImmobilizeState, float>>(ScaleImmobilizeGiveupDuration);
        }

        /// <summary>
        /// Patches the first EntityStateCatalog.InstantiateState(EntityStateIndex) call in
        /// SetCustomStateInternal. The new state and this are passed to ScaleCustomControlState,
        /// which returns the same object, so the following code sees an unchanged stack.
        /// </summary>
        private static void PatchCustomControlStateDuration(ILContext il) {
            var cursor = new ILCursor(il);

            if (!cursor.TryGotoNext(MoveType.After,
                instruction => (instruction.OpCode.Code == Code.Call ||
                        instruction.OpCode.Code == Code.Callvirt) &&
                    instruction.Operand is MethodReference method &&
                    method.DeclaringType.FullName == typeof(EntityStateCatalog).FullName &&
                    method.Name == "InstantiateState" && method.Parameters.Count == 1 &&
                    method.Parameters[0].ParameterType.FullName == typeof(EntityStateIndex).FullName)) {
                Plugin.Log.LogError(
                    "Could not locate custom-state creation; PvP red-shock duration scaling was not installed.");
                return;
            }

            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate<Func<EntityState, SetStateOnHurt, EntityState>>(
                ScaleCustomControlState);
        }

        /// <summary>
        /// Only ShockStateRed on a PvP player is changed. Its shockDuration is multiplied in place,
        /// so 4 s at multiplier 0.25 becomes 1 s.
        /// </summary>
        private static EntityState ScaleCustomControlState(EntityState state, SetStateOnHurt setStateOnHurt) {
            if (state is ShockStateRed shockStateRed &&
                IsPvPPlayerControlTargetOnThisPeer(setStateOnHurt))
                shockStateRed.shockDuration *= GetControlDurationMultiplier();
            return state;
        }

        /// <summary>
        /// If outer is missing, null reaches IsDirectPvPPlayer and the vanilla timeout is kept.
        /// There is no server check, so a client scales with the multiplier it last received.
        /// </summary>
        private static float ScaleImmobilizeGiveupDuration(float vanillaDuration,
            ImmobilizeState state) {
            if (!Plugin.IsPvPModeActive || state == null ||
                !IsDirectPvPPlayer(state.outer ? state.outer.GetComponent<CharacterBody>() : null))
                return vanillaDuration;
            return vanillaDuration * GetControlDurationMultiplier();
        }

        /// <summary>
        /// Resets to 1 before registering, so a new connection runs unscaled until the server's
        /// first message arrives.
        /// </summary>
        private static void OnStartClient(NetworkClient client) {
            clientControlDurationMultiplier = 1f;
            client.RegisterHandler(ControlDurationStateMessageType,
                ClientHandleControlDurationState);
        }

        /// <summary>
        /// Sanitizes again on receipt, so a NaN or out-of-range value from the wire ends up as 1 or
        /// clamped.
        /// </summary>
        private static void ClientHandleControlDurationState(NetworkMessage networkMessage) {
            var message = networkMessage.ReadMessage<ControlDurationStateMessage>();
            clientControlDurationMultiplier =
                SanitizeControlDurationMultiplier(message.Multiplier);
        }

        /// <summary>
        /// Sends the current value to each user's connection as it starts, so clients that join
        /// late get it without waiting for a broadcast. Users without a client connection are
        /// skipped.
        /// </summary>
        private static void OnPostNetworkUserStart(NetworkUser user) {
            if (!NetworkServer.active || !user || user.connectionToClient == null) return;
            SendControlDurationState(user.connectionToClient);
        }

        /// <summary>
        /// Together with the setting-changed handler below, keeps connected clients in step with
        /// the server config at run start and after every edit.
        /// </summary>
        private static void OnRunStart(Run run) {
            if (NetworkServer.active) BroadcastControlDurationState();
        }

        private static void OnControlDurationSettingChanged(
            object sender, EventArgs eventArgs) {
            if (NetworkServer.active) BroadcastControlDurationState();
        }

        private static void BroadcastControlDurationState() {
            // Null connection slots are skipped.
            foreach (var connection in NetworkServer.connections)
                if (connection != null) SendControlDurationState(connection);
        }

        private static void SendControlDurationState(NetworkConnection connection) =>
            connection.Send(ControlDurationStateMessageType, new ControlDurationStateMessage {
                Multiplier = SanitizeControlDurationMultiplier(
                    PvPConfig.PlayerControlDurationMultiplier.Value)
            });

        private static float SanitizeControlDurationMultiplier(float multiplier) =>
            float.IsNaN(multiplier) || float.IsInfinity(multiplier)
                ? 1f : Mathf.Clamp(multiplier, 0f, 5f);

        /// <summary>
        /// Applied to TakeDamageProcess and GetHealthBarValues. Each isInFrozenState result is
        /// passed through AllowFrozenExecute along with this, so code in those methods that uses
        /// the flag treats PvP players as not frozen. Exactly one occurrence per method is
        /// expected; any other count is logged, but the inserted calls stay.
        /// </summary>
        private static void PatchFrozenExecuteCheck(ILContext il) {
            var cursor = new ILCursor(il);
            int replacements = 0;

            while (cursor.TryGotoNext(MoveType.After,
                instruction => (instruction.OpCode.Code == Code.Call ||
                        instruction.OpCode.Code == Code.Callvirt) &&
                    instruction.Operand is MethodReference method &&
                    method.DeclaringType.FullName == typeof(HealthComponent).FullName &&
                    method.Name == "get_isInFrozenState")) {
                cursor.Emit(OpCodes.Ldarg_0);
                cursor.EmitDelegate<Func<bool, HealthComponent, bool>>(AllowFrozenExecute);
                replacements++;
            }

            if (replacements != 1)
                Plugin.Log.LogError(
                    $"Frozen-execute compatibility patch changed {replacements} locations in {il.Method.FullName}; expected 1.");
        }

        /// <summary>
        /// Frozen non-PvP body gives true, frozen PvP player gives false, and not frozen always
        /// gives false.
        /// </summary>
        private static bool AllowFrozenExecute(bool isFrozen, HealthComponent healthComponent) =>
            isFrozen && (!Plugin.IsPvPModeActive || !healthComponent ||
                !IsDirectPvPPlayer(healthComponent.body));

        /// <summary>
        /// Hits run vanilla when PvP mode is off, this peer is not the server, there is no
        /// attacker, or either side fails to resolve to a PvP-team combatant. Same-team PvP hits
        /// with friendly fire off return without calling orig, so no damage is processed at all.
        /// Cross-team scaling happens later, in the IL patch.
        /// </summary>
        private static void HealthComponentTakeDamage(
            On.RoR2.HealthComponent.orig_TakeDamage orig,
            HealthComponent self,
            DamageInfo damageInfo) {
            if (!Plugin.IsPvPModeActive || !NetworkServer.active || !self || !self.body ||
                !damageInfo.attacker) {
                orig(self, damageInfo);
                return;
            }

            if (!Teams.PvPRelationService.TryResolve(
                    damageInfo.attacker, out var attacker) ||
                !Teams.PvPRelationService.TryResolve(
                    self.body.gameObject, out var victim) ||
                !Teams.PvPTeamRegistry.IsPvPTeam(attacker.TeamIndex) ||
                !Teams.PvPTeamRegistry.IsPvPTeam(victim.TeamIndex)) {
                orig(self, damageInfo);
                return;
            }

            if (attacker.TeamIndex == victim.TeamIndex &&
                !PvPConfig.FriendlyFire.Value) {
                if (PvPConfig.VerboseDamage.Value)
                    Plugin.Log.LogInfo(
                        $"Rejected same-team PvP damage on {self.body.name} from {damageInfo.attacker.name}.");
                return;
            }

            orig(self, damageInfo);
        }

        /// <summary>
        /// Keeps the first damageInfo field of type DamageInfo and the last
        /// get_hasOneShotProtection call in the method. Right after that getter, the bool is parked
        /// in a new local, the final damage local is rewritten through
        /// ApplyFinalPvPDamageMultiplier, and the bool is reloaded so the original branch sees the
        /// same value.
        /// </summary>
        private static void PatchFinalDamageBeforeOneShotProtection(ILContext il) {
            FieldReference damageInfoField = null;
            Instruction oneShotProtectionCall = null;

            foreach (var instruction in il.Body.Instructions) {
                if (damageInfoField == null &&
                    instruction.Operand is FieldReference field &&
                    field.Name == "damageInfo" &&
                    field.FieldType.FullName == typeof(DamageInfo).FullName)
                    damageInfoField = field;

                // No null check here, so each later match overwrites the earlier one and the last
                // getter call is used.
                if (instruction.Operand is MethodReference method && method.DeclaringType.FullName ==
                        typeof(CharacterBody).FullName &&
                    method.Name == "get_hasOneShotProtection")
                    oneShotProtectionCall = instruction;
            }

            if (damageInfoField == null || oneShotProtectionCall == null) {
                Plugin.Log.LogError(
                    "Failed to locate DamageInfo or the one-shot-protection gate in HealthComponent.TakeDamageProcess; the final PvP damage multiplier was not installed.");
                return;
            }

            var finalDamageLocal = FindFinalDamageLocal(il, oneShotProtectionCall);
            if (finalDamageLocal == null) {
                Plugin.Log.LogError(
                    "Failed to locate the final damage local before one-shot protection in HealthComponent.TakeDamageProcess; the final PvP damage multiplier was not installed.");
                return;
            }

            // Holds the getter's bool off the stack while the delegate's arguments are pushed and
            // its result is stored.
            var gateResult = new VariableDefinition(il.Method.Module.ImportReference(typeof(bool)));
            il.Body.Variables.Add(gateResult);
            il.Body.InitLocals = true;

            var cursor = new ILCursor(il);
            if (!cursor.TryGotoNext(MoveType.After,
                    instruction => instruction == oneShotProtectionCall)) {
                Plugin.Log.LogError(
                    "Failed to position the final PvP damage multiplier before one-shot protection.");
                return;
            }

            cursor.Emit(OpCodes.Stloc, gateResult);
            // Relies on local 0 holding the object that declares damageInfoField.
            cursor.Emit(OpCodes.Ldloc_0);
            cursor.Emit(OpCodes.Ldfld, damageInfoField);
            // Argument 0 is the victim's HealthComponent.
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.Emit(OpCodes.Ldloc, finalDamageLocal);
            cursor.EmitDelegate<Func<DamageInfo, HealthComponent, float, float>>(
                ApplyFinalPvPDamageMultiplier);
            cursor.Emit(OpCodes.Stloc, finalDamageLocal);
            // Puts the getter's bool back on the stack, where the following branch expects it.
            cursor.Emit(OpCodes.Ldloc, gateResult);
            Plugin.Log.LogDebug(
                $"Installed final PvP damage multiplier immediately before OSP using damage local V_{finalDamageLocal.Index}.");
        }

        /// <summary>
        /// Scans at most 48 instructions after the one-shot-protection getter for the first
        /// Mathf.Min call. Returns null if none is found or if the next instruction is not a local
        /// store.
        /// </summary>
        private static VariableDefinition FindFinalDamageLocal(
            ILContext il,
            Instruction oneShotProtectionCall) {
            var instruction = oneShotProtectionCall.Next;
            for (int inspected = 0; instruction != null && inspected < 48;
                 inspected++, instruction = instruction.Next) {
                if (instruction.Operand is not MethodReference method ||
                    method.DeclaringType.FullName != typeof(Mathf).FullName ||
                    method.Name != "Min")
                    continue;

                // The stloc.* right after Mathf.Min holds the final gross damage before OSP.
                return GetStoredLocal(instruction.Next, il.Body);
            }

            return null;
        }

        /// <summary>
        /// Maps stloc.0 to stloc.3 to the body's variable list and reads the operand for stloc.s
        /// and stloc. Any other opcode gives null.
        /// </summary>
        private static VariableDefinition GetStoredLocal(
            Instruction instruction,
            MethodBody body) {
            if (instruction == null) return null;
            return instruction.OpCode.Code switch {
                Code.Stloc_0 => body.Variables[0],
                Code.Stloc_1 => body.Variables[1],
                Code.Stloc_2 => body.Variables[2],
                Code.Stloc_3 => body.Variables[3],
                Code.Stloc_S or Code.Stloc => instruction.Operand as VariableDefinition,
                _ => null
            };
        }

        /// <summary>
        /// Scales only positive server-side damage between different PvP teams. Same-team hits come
        /// back unchanged, so with friendly fire on they keep full damage. For example, 120 damage
        /// at a player-to-player multiplier of 0.5 becomes 60. There is no clamp, so config values
        /// are applied as they are.
        /// </summary>
        private static float ApplyFinalPvPDamageMultiplier(
            DamageInfo damageInfo,
            HealthComponent victimHealth,
            float finalDamage) {
            if (!Plugin.IsPvPModeActive || !NetworkServer.active || finalDamage <= 0f ||
                !victimHealth || !victimHealth.body || damageInfo == null ||
                !damageInfo.attacker)
                return finalDamage;

            if (!Teams.PvPRelationService.TryResolve(
                    damageInfo.attacker, out var attacker) ||
                !Teams.PvPRelationService.TryResolve(
                    victimHealth.body.gameObject, out var victim) ||
                !Teams.PvPTeamRegistry.IsPvPTeam(attacker.TeamIndex) ||
                !Teams.PvPTeamRegistry.IsPvPTeam(victim.TeamIndex) ||
                attacker.TeamIndex == victim.TeamIndex)
                return finalDamage;

            float multiplier = SelectMultiplier(attacker, victim);
            float adjustedDamage = finalDamage * multiplier;
            if (PvPConfig.VerboseDamage.Value)
                Plugin.Log.LogInfo(
                    $"Applied final PvP damage multiplier x{multiplier:0.###} before OSP: " +
                    $"{finalDamage:0.###} -> {adjustedDamage:0.###}, " +
                    $"{attacker.TeamIndex} -> {victim.TeamIndex}.");
            return adjustedDamage;
        }

        /// <summary>
        /// Picks one of four config values by direct-player status: both players; non-player to
        /// player; player to non-player; otherwise, two non-players.
        /// </summary>
        private static float SelectMultiplier(
            Teams.PvPRelationService.Combatant attacker,
            Teams.PvPRelationService.Combatant victim) {
            bool attackerIsPlayer = attacker.IsDirectPlayer;
            bool victimIsPlayer = victim.IsDirectPlayer;

            if (attackerIsPlayer && victimIsPlayer)
                return PvPConfig.PlayerToPlayerDamage.Value;
            if (!attackerIsPlayer && victimIsPlayer)
                return PvPConfig.MinionToPlayerDamage.Value;
            if (attackerIsPlayer)
                return PvPConfig.PlayerToMinionDamage.Value;
            return PvPConfig.MinionToMinionDamage.Value;
        }
    }
}
