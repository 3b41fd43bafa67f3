/*
 * Makes vanilla game code that assumes a single player team treat every registered PvP team as
 * part of that team while PvP mode is on. Install attaches On hooks that widen Player queries
 * (member lists, team masks, item counts) to include the PvP teams, and that move player-owned
 * blasts onto the attacker's PvP team. Run start and destroy events then add or remove a large set
 * of IL manipulators. Most manipulators find a spot where vanilla code compares a team with the
 * constant 1 it treats as TeamIndex.Player, and either map PvP teams to Player before the compare
 * or swap the constant for the caller's own team. Shared state is the two install flags and a
 * per-frame cache of the merged Player member list, which team changes invalidate.
 */
namespace PvPMode.Compatibility
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using Mono.Cecil.Cil;
    using MonoMod.Cil;
    using RoR2;
    using UnityEngine;
    using Object = UnityEngine.Object;

    // Restores the vanilla player team model while PvP mode is active.
    internal static class VanillaPlayerTeamCompatibility
    {
        /// <summary>
        /// Guards Install and Uninstall so that repeated calls add or remove each hook at most
        /// once.
        /// </summary>
        private static bool installed;
        /// <summary>
        /// Tracks whether the IL manipulators are attached; SetCompatibilityIlPatches compares
        /// against it, so a repeated request with the same value does nothing.
        /// </summary>
        private static bool compatibilityIlPatchesInstalled;
        /// <summary>
        /// Merged Player and PvP member list, reused for every Player query within one frame; all
        /// callers in that frame receive the same read-only instance.
        /// </summary>
        private static ReadOnlyCollection<TeamComponent> cachedVirtualPlayerMembers = new List<TeamComponent>().AsReadOnly();
        /// <summary>
        /// Frame number the cache was built on; -1 never equals Time.frameCount, so this value
        /// forces a rebuild on the next Player query.
        /// </summary>
        private static int cachedVirtualPlayerMembersFrame = -1;

        internal static void Install()
        {
            // A second Install without an Uninstall returns here, so no handler is subscribed
            // twice.
            if (installed)
            {
                return;
            }

            installed = true;

            On.RoR2.TeamComponent.GetTeamMembers += TeamComponentGetTeamMembers;
            On.RoR2.TeamComponent.OnChangeTeam += TeamComponentOnChangeTeam;
            On.RoR2.TeamMask.AddTeam += TeamMaskAddTeam;
            On.RoR2.Util.GetItemCountForTeam += UtilGetItemCountForTeam;
            On.RoR2.BlastAttack.Fire += BlastAttackFire;
            On.RoR2.BlastAttack.FireNoDamage += BlastAttackFireNoDamage;
            Run.onRunStartGlobal += RunOnRunStartGlobal;
            Run.onRunDestroyGlobal += RunOnRunDestroyGlobal;
            // IL patches follow the PvP state at install time; after that, the run start and
            // destroy handlers switch them.
            SetCompatibilityIlPatches(Plugin.IsPvPModeActive);
        }

        internal static void Uninstall()
        {
            if (!installed)
            {
                return;
            }

            installed = false;

            On.RoR2.TeamComponent.GetTeamMembers -= TeamComponentGetTeamMembers;
            On.RoR2.TeamComponent.OnChangeTeam -= TeamComponentOnChangeTeam;
            On.RoR2.TeamMask.AddTeam -= TeamMaskAddTeam;
            On.RoR2.Util.GetItemCountForTeam -= UtilGetItemCountForTeam;
            On.RoR2.BlastAttack.Fire -= BlastAttackFire;
            On.RoR2.BlastAttack.FireNoDamage -= BlastAttackFireNoDamage;
            Run.onRunStartGlobal -= RunOnRunStartGlobal;
            Run.onRunDestroyGlobal -= RunOnRunDestroyGlobal;
            // Removing the manipulators and clearing the cache leaves no PvP rewrite or stale
            // member list behind after uninstall.
            SetCompatibilityIlPatches(false);
            cachedVirtualPlayerMembers = new List<TeamComponent>().AsReadOnly();
            cachedVirtualPlayerMembersFrame = -1;
        }

        private static void RunOnRunStartGlobal(Run run)
        {
            // Patches go on only when a run exists, the resonator config enables PvP and the run
            // carries a PvPModeRunMarker component; otherwise this call removes them, so a non-PvP
            // run that starts after a PvP one gets the vanilla methods back.
            SetCompatibilityIlPatches(
                run
                && HurricaneDifficulty.Config.ResonatorModules.PvPActive
                && run.GetComponent<PvPModeRunMarker>());
        }

        private static void RunOnRunDestroyGlobal(Run run)
        {
            // Always detaches at run end, so the rewrites never outlive the run that turned them
            // on.
            SetCompatibilityIlPatches(false);
        }

        private static void SetCompatibilityIlPatches(bool shouldInstall)
        {
            // Attaching the same manipulators twice would rewrite each target twice, so a request
            // that matches the current state returns early.
            if (compatibilityIlPatchesInstalled == shouldInstall)
            {
                return;
            }

            if (shouldInstall)
            {
                // Each handler below rewrites one vanilla method; the else branch must remove
                // exactly the same set, so a new entry here needs a matching removal there.
                IL.RoR2.MapZone.TryZoneStart           += PatchMapZone;
                IL.RoR2.CharacterBody.RecalculateStats += PatchCharacterBodyStats;
                IL.RoR2.CharacterBody.IsCullable       += PatchCharacterBodyCulling;
                IL.RoR2.CharacterMaster.OnBodyStart    += PatchCharacterMasterBodyStart;
                IL.RoR2.HealthComponent.Heal           += PatchHealthComponentHeal;
                IL.RoR2.HealthComponent.TakeDamageProcess += PatchHealthComponentDamage;
                IL.RoR2.GlobalEventManager.OnCharacterHitGroundServer += PatchGroundImpact;
                IL.RoR2.AffixBeadAttachment.FireProjectile += PatchAffixBeadDamage;
                IL.RoR2.TeamManager.GiveTeamExperience += PatchTeamExperience;
                IL.RoR2.UnlockPickup.OnTriggerStay += PatchUnlockPickup;
                IL.RoR2.Artifacts.DoppelgangerInvasionManager.PerformInvasion +=
                    PatchDoppelgangerInvasion;
                IL.RoR2.Artifacts.SwarmsArtifactManager.OnSpawnCardOnSpawnedServerGlobal +=
                    PatchSwarmsArtifact;
                IL.RoR2.GoldTitanManager.TryStartChannelingTitansServer += PatchGoldTitanTeam;
                IL.RoR2.HoldoutZoneController.OnCollectObjectiveSources += PatchHoldoutObjective;
                IL.RoR2.EscapeSequenceExtractionZone.ReportObjectives += PatchExtractionObjective;
                IL.EntityStates.SolusHeart.Death.SolusHeartFinaleSequence.OfferingAccepted.
                    AddOverlayToNewMember += PatchSolusOverlayJoin;
                IL.EntityStates.SolusHeart.Death.SolusHeartFinaleSequence.OfferingAccepted.
                    FreezeNewMember += PatchSolusFreezeJoin;
                IL.RoR2.SeekerController.CmdTriggerHealPulse += PatchSeekerHealingPulse;
                IL.RoR2.SeekerController.UnlockGateEffects += PatchSeekerReviveTeamFilter;
                IL.EntityStates.FalseSon.MeridiansWillAim.OnEnter += PatchMeridiansWillTargeting;
                IL.RoR2.BarrageOnBossBehaviour.OnEnable += PatchWarBondsTargeting;
                IL.DroneTechSurvivorUIController.UpdateTarget += PatchDroneTechTargetReticle;
                IL.EntityStates.FlyingVermin.Weapon.Spit.FireProjectile += PatchFlyingVerminPlayerTarget;
                IL.EntityStates.Bell.BellWeapon.ChargeTrioBomb.FixedUpdate += PatchBellPlayerTarget;
                IL.RoR2.AmmoPickup.OnTriggerStay += PatchAmmoPickup;
                IL.RoR2.BuffPickup.OnTriggerStay += PatchBuffPickup;
                IL.RoR2.HealthPickup.OnTriggerStay += PatchHealthPickup;
                IL.RoR2.MoneyPickup.OnTriggerStay += PatchMoneyPickup;
                IL.RoR2.ElusiveAntlersPickup.OnTriggerStay += PatchElusiveAntlersPickup;
                IL.RoR2.GravitatePickup.StartGravitate += PatchGravitatePickup;
                IL.JunkPickup.OnTriggerStay += PatchJunkPickup;
            }
            else
            {
                IL.RoR2.MapZone.TryZoneStart           -= PatchMapZone;
                IL.RoR2.CharacterBody.RecalculateStats -= PatchCharacterBodyStats;
                IL.RoR2.CharacterBody.IsCullable       -= PatchCharacterBodyCulling;
                IL.RoR2.CharacterMaster.OnBodyStart    -= PatchCharacterMasterBodyStart;
                IL.RoR2.HealthComponent.Heal           -= PatchHealthComponentHeal;
                IL.RoR2.HealthComponent.TakeDamageProcess -= PatchHealthComponentDamage;
                IL.RoR2.GlobalEventManager.OnCharacterHitGroundServer -= PatchGroundImpact;
                IL.RoR2.AffixBeadAttachment.FireProjectile -= PatchAffixBeadDamage;
                IL.RoR2.TeamManager.GiveTeamExperience -= PatchTeamExperience;
                IL.RoR2.UnlockPickup.OnTriggerStay -= PatchUnlockPickup;
                IL.RoR2.Artifacts.DoppelgangerInvasionManager.PerformInvasion -=
                    PatchDoppelgangerInvasion;
                IL.RoR2.Artifacts.SwarmsArtifactManager.OnSpawnCardOnSpawnedServerGlobal -=
                    PatchSwarmsArtifact;
                IL.RoR2.GoldTitanManager.TryStartChannelingTitansServer -= PatchGoldTitanTeam;
                IL.RoR2.HoldoutZoneController.OnCollectObjectiveSources -= PatchHoldoutObjective;
                IL.RoR2.EscapeSequenceExtractionZone.ReportObjectives -= PatchExtractionObjective;
                IL.EntityStates.SolusHeart.Death.SolusHeartFinaleSequence.OfferingAccepted.
                    AddOverlayToNewMember -= PatchSolusOverlayJoin;
                IL.EntityStates.SolusHeart.Death.SolusHeartFinaleSequence.OfferingAccepted.
                    FreezeNewMember -= PatchSolusFreezeJoin;
                IL.RoR2.SeekerController.CmdTriggerHealPulse -= PatchSeekerHealingPulse;
                IL.RoR2.SeekerController.UnlockGateEffects -= PatchSeekerReviveTeamFilter;
                IL.EntityStates.FalseSon.MeridiansWillAim.OnEnter -= PatchMeridiansWillTargeting;
                IL.RoR2.BarrageOnBossBehaviour.OnEnable -= PatchWarBondsTargeting;
                IL.DroneTechSurvivorUIController.UpdateTarget -= PatchDroneTechTargetReticle;
                IL.EntityStates.FlyingVermin.Weapon.Spit.FireProjectile -= PatchFlyingVerminPlayerTarget;
                IL.EntityStates.Bell.BellWeapon.ChargeTrioBomb.FixedUpdate -= PatchBellPlayerTarget;
                IL.RoR2.AmmoPickup.OnTriggerStay -= PatchAmmoPickup;
                IL.RoR2.BuffPickup.OnTriggerStay -= PatchBuffPickup;
                IL.RoR2.HealthPickup.OnTriggerStay -= PatchHealthPickup;
                IL.RoR2.MoneyPickup.OnTriggerStay -= PatchMoneyPickup;
                IL.RoR2.ElusiveAntlersPickup.OnTriggerStay -= PatchElusiveAntlersPickup;
                IL.RoR2.GravitatePickup.StartGravitate -= PatchGravitatePickup;
                IL.JunkPickup.OnTriggerStay -= PatchJunkPickup;
            }

            // Set only after every subscription, so the flag reflects a completed switch.
            compatibilityIlPatchesInstalled = shouldInstall;
        }

        /// <summary>
        /// While PvP is active, a request for the Player team returns the vanilla Player members
        /// joined with the members of every registered PvP team; other teams, and every request
        /// while PvP is off, go straight to the original. With two PvP teams, a rebuild calls the
        /// original three times, and later Player queries in the same frame return the cached list
        /// without calling it.
        /// </summary>
        private static ReadOnlyCollection<TeamComponent> TeamComponentGetTeamMembers(
            On.RoR2.TeamComponent.orig_GetTeamMembers orig,
            TeamIndex teamIndex)
        {
            if (!Plugin.IsPvPModeActive || teamIndex != TeamIndex.Player)
            {
                return orig(teamIndex);
            }

            // Cache hit: same frame, and no team change since the list was built.
            if (cachedVirtualPlayerMembersFrame == Time.frameCount)
            {
                return cachedVirtualPlayerMembers;
            }

            // Player members are added first, so they come before PvP team members in the result.
            List<TeamComponent> members = new List<TeamComponent>();
            AddMembers(members, orig(TeamIndex.Player));
            for (int index = 0; index < PvPMode.Teams.PvPTeamRegistry.Count; index++)
            {
                AddMembers(
                    members,
                    orig(PvPMode.Teams.PvPTeamRegistry.GetTeamIndex(index)));
            }

            cachedVirtualPlayerMembers = members.AsReadOnly();
            cachedVirtualPlayerMembersFrame = Time.frameCount;
            return cachedVirtualPlayerMembers;
        }

        /// <summary>
        /// Appends each source member that is neither null nor destroyed and not already present,
        /// so a component returned under two teams appears once. Contains scans the list, so the
        /// cost grows with the square of the member count.
        /// </summary>
        private static void AddMembers(
            List<TeamComponent> destination,
            ReadOnlyCollection<TeamComponent> source)
        {
            for (int index = 0; index < source.Count; index++)
            {
                TeamComponent member = source[index];
                if (member && !destination.Contains(member))
                {
                    destination.Add(member);
                }
            }
        }

        private static void TeamComponentOnChangeTeam(
            On.RoR2.TeamComponent.orig_OnChangeTeam orig,
            TeamComponent self,
            TeamIndex newTeamIndex)
        {
            // Invalidating after the original runs lets the next GetTeamMembers call in the same
            // frame see the change instead of the stale list; this happens whether or not PvP is
            // active.
            orig(self, newTeamIndex);
            cachedVirtualPlayerMembersFrame = -1;
        }

        /// <summary>
        /// Whenever Player is added to a mask while PvP is active, every PvP team is added too, so
        /// masks built for players also cover the PvP teams. The extra adds call orig directly and
        /// do not re-enter this hook, and because the mask is passed by ref the caller's own mask
        /// is updated.
        /// </summary>
        private static void TeamMaskAddTeam(
            On.RoR2.TeamMask.orig_AddTeam orig,
            ref TeamMask self,
            TeamIndex teamIndex)
        {
            orig(ref self, teamIndex);

            if (!Plugin.IsPvPModeActive || teamIndex != TeamIndex.Player)
            {
                return;
            }

            for (int index = 0; index < PvPMode.Teams.PvPTeamRegistry.Count; index++)
            {
                orig(ref self, PvPMode.Teams.PvPTeamRegistry.GetTeamIndex(index));
            }
        }

        /// <summary>
        /// Adds the Player count to the count for each PvP team, with the same alive and connected
        /// filters; for example, 1 on Player plus 2 and 3 on two PvP teams gives 6. Other teams get
        /// the original count unchanged.
        /// </summary>
        private static int UtilGetItemCountForTeam(
            On.RoR2.Util.orig_GetItemCountForTeam orig,
            TeamIndex teamIndex,
            ItemIndex itemIndex,
            bool requiresAlive,
            bool requiresConnected)
        {
            int count = orig(teamIndex, itemIndex, requiresAlive, requiresConnected);
            if (!Plugin.IsPvPModeActive || teamIndex != TeamIndex.Player)
            {
                return count;
            }

            for (int index = 0; index < PvPMode.Teams.PvPTeamRegistry.Count; index++)
            {
                count += orig(
                    PvPMode.Teams.PvPTeamRegistry.GetTeamIndex(index),
                    itemIndex,
                    requiresAlive,
                    requiresConnected);
            }

            return count;
        }

        private static BlastAttack.Result BlastAttackFire(
            On.RoR2.BlastAttack.orig_Fire orig,
            BlastAttack self)
        {
            // Both fire paths correct the team first, so the original sees the corrected team.
            CorrectPlayerOwnedBlastTeam(self);
            return orig(self);
        }

        private static BlastAttack.Result BlastAttackFireNoDamage(
            On.RoR2.BlastAttack.orig_FireNoDamage orig,
            BlastAttack self)
        {
            CorrectPlayerOwnedBlastTeam(self);
            return orig(self);
        }

        /// <summary>
        /// A blast fired as Player with a set attacker is moved to that attacker's PvP team, so it
        /// is not treated as coming from the merged Player side. The change is written onto the
        /// BlastAttack object and stays after the call; when the attacker cannot be resolved or its
        /// team is not a PvP team, the blast keeps Player.
        /// </summary>
        private static void CorrectPlayerOwnedBlastTeam(BlastAttack blastAttack)
        {
            if (!Plugin.IsPvPModeActive
                || blastAttack.teamIndex != TeamIndex.Player
                || !blastAttack.attacker)
            {
                return;
            }

            if (PvPMode.Teams.PvPRelationService.TryResolve(
                    blastAttack.attacker,
                    out PvPMode.Teams.PvPRelationService.Combatant combatant)
                && PvPMode.Teams.PvPTeamRegistry.IsPvPTeam(combatant.TeamIndex))
            {
                blastAttack.teamIndex = combatant.TeamIndex;
            }
        }

        /// <summary>
        /// Inserted into vanilla IL just before a compare against Player: any PvP team becomes
        /// Player so the vanilla test passes, while other teams, and every team when PvP is off,
        /// pass through unchanged.
        /// </summary>
        private static TeamIndex NormalizePvPTeamAsPlayer(TeamIndex teamIndex)
        {
            return Plugin.IsPvPModeActive
                   && PvPMode.Teams.PvPTeamRegistry.IsPvPTeam(teamIndex)
                ? TeamIndex.Player
                : teamIndex;
        }

        /// <summary>
        /// Returns the body's own PvP team, and falls back to Player when PvP is off, when the body
        /// is null or destroyed, when it has no team component, or when its team is not a PvP team.
        /// The two null checks cover both a C# null and a destroyed Unity object.
        /// </summary>
        private static TeamIndex GetBodyTeamOrPlayer(CharacterBody body)
        {
            if (!Plugin.IsPvPModeActive || body is null || !body)
            {
                return TeamIndex.Player;
            }

            TeamComponent component = body.teamComponent;
            if (component && PvPMode.Teams.PvPTeamRegistry.IsPvPTeam(component.teamIndex))
            {
                return component.teamIndex;
            }

            return TeamIndex.Player;
        }

        /// <summary>
        /// True for an exact match, or when the filter is Player and the object is on any PvP team.
        /// The test runs one way only: a PvP-team filter does not accept a Player-team object.
        /// </summary>
        private static bool MatchesLegacyPlayerFilter(
            TeamIndex objectTeam,
            TeamIndex filterTeam)
        {
            return objectTeam == filterTeam
                   || (Plugin.IsPvPModeActive
                       && filterTeam == TeamIndex.Player
                       && PvPMode.Teams.PvPTeamRegistry.IsPvPTeam(objectTeam));
        }

        private static void PatchMapZone(ILContext il)
        {
            // The last argument is the number of sites the rewrite expects to change; a different
            // count is logged, but every site that did match stays patched.
            PatchTeamComponentPlayerComparisons(il, "MapZone.TryZoneStart", 2);
        }

        private static void PatchCharacterBodyStats(ILContext il)
        {
            PatchTeamComponentPlayerComparisons(
                il,
                "CharacterBody.RecalculateStats",
                5);
        }

        private static void PatchCharacterBodyCulling(ILContext il)
        {
            PatchTeamComponentPlayerComparisons(
                il,
                "CharacterBody.IsCullable",
                1);
        }

        private static void PatchHealthComponentHeal(ILContext il)
        {
            PatchTeamComponentPlayerComparisons(
                il,
                "HealthComponent.Heal",
                1);
        }

        private static void PatchHealthComponentDamage(ILContext il)
        {
            PatchTeamComponentPlayerComparisons(
                il,
                "HealthComponent.TakeDamageProcess",
                1);
        }

        private static void PatchGroundImpact(ILContext il)
        {
            PatchTeamComponentPlayerComparisons(
                il,
                "GlobalEventManager.OnCharacterHitGroundServer",
                1);
        }

        private static void PatchUnlockPickup(ILContext il)
        {
            PatchTeamComponentPlayerComparisons(
                il,
                "UnlockPickup.OnTriggerStay",
                1);
        }

        private static void PatchCharacterMasterBodyStart(ILContext il)
        {
            // Same rewrite as the TeamComponent helper, but it matches the team getter on
            // CharacterMaster.
            PatchTeamIndexGetterPlayerComparisons<CharacterMaster>(
                il,
                "CharacterMaster.OnBodyStart",
                1);
        }

        private static void PatchDoppelgangerInvasion(ILContext il)
        {
            PatchTeamIndexGetterPlayerComparisons<CharacterMaster>(
                il,
                "DoppelgangerInvasionManager.PerformInvasion",
                1);
        }

        /// <summary>
        /// After each GetValueOrDefault call on a nullable team, the result is mapped so that a PvP
        /// team counts as Player for the code that uses it next.
        /// </summary>
        private static void PatchSwarmsArtifact(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            int count = 0;
            while (cursor.TryGotoNext(
                       MoveType.After,
                       instruction => instruction.Operand is Mono.Cecil.MethodReference method
                                      && method.Name == "GetValueOrDefault"
                                      && method.DeclaringType.FullName.Contains(
                                          "System.Nullable`1<RoR2.TeamIndex>")))
            {
                // MoveType.After leaves the cursor past the call, so the delegate takes the
                // produced team from the stack and pushes the mapped one in its place.
                cursor.EmitDelegate<Func<TeamIndex, TeamIndex>>(NormalizePvPTeamAsPlayer);
                count++;
            }

            ReportPatchCount("SwarmsArtifactManager.OnSpawnCardOnSpawnedServerGlobal", count, 1);
        }

        /// <summary>
        /// Replaces the constant 1 used to build the spawn request's nullable team override with
        /// the method's first TeamIndex local, so the override carries that local's value instead
        /// of the constant.
        /// </summary>
        private static void PatchGoldTitanTeam(ILContext il)
        {
            VariableDefinition requestedTeam = null;
            for (int index = 0; index < il.Body.Variables.Count; index++)
            {
                VariableDefinition variable = il.Body.Variables[index];
                if (variable.VariableType.FullName == typeof(TeamIndex).FullName)
                {
                    requestedTeam = variable;
                    break;
                }
            }

            // Without such a local nothing is changed, and a count of zero is logged against the
            // expected one.
            if (requestedTeam is null)
            {
                ReportPatchCount("GoldTitanManager.TryStartChannelingTitansServer", 0, 1);
                return;
            }

            ILCursor cursor = new ILCursor(il);
            int count = 0;
            while (cursor.TryGotoNext(
                       MoveType.Before,
                       instruction => instruction.MatchLdcI4(1),
                       instruction => instruction.Operand is Mono.Cecil.MethodReference method
                                      && method.Name == ".ctor"
                                      && method.DeclaringType.FullName.Contains(
                                          "System.Nullable`1<RoR2.TeamIndex>"),
                       instruction => instruction.MatchStfld(
                           typeof(DirectorSpawnRequest),
                           nameof(DirectorSpawnRequest.teamIndexOverride))))
            {
                // The pattern starts at the constant, so Remove drops it and the local load takes
                // its place directly before the nullable constructor, which leaves the stack shape
                // unchanged.
                cursor.Remove();
                cursor.Emit(OpCodes.Ldloc, requestedTeam);
                count++;
            }

            ReportPatchCount("GoldTitanManager.TryStartChannelingTitansServer", count, 1);
        }

        /// <summary>
        /// Replaces the branch after a master's team read with MatchesLegacyPlayerFilter. The value
        /// pushed earlier acts as the filter and the master's team as the object, so masters on a
        /// PvP team pass a Player filter.
        /// </summary>
        private static void PatchHoldoutObjective(ILContext il)
        {
            PatchTeamEqualityBranch(
                il,
                instruction => instruction.Operand is Mono.Cecil.MethodReference method
                               && method.Name == "get_teamIndex"
                               && method.DeclaringType.FullName
                               == typeof(CharacterMaster).FullName,
                (filterTeam, objectTeam) => MatchesLegacyPlayerFilter(objectTeam, filterTeam),
                "HoldoutZoneController.OnCollectObjectiveSources");
        }

        /// <summary>
        /// Here the zone's team field is read second and acts as the filter, while the earlier
        /// value is the object team; this matches MatchesLegacyPlayerFilter's own parameter order,
        /// so no reordering lambda is needed.
        /// </summary>
        private static void PatchExtractionObjective(ILContext il)
        {
            PatchTeamEqualityBranch(
                il,
                instruction => instruction.Operand is Mono.Cecil.FieldReference field
                               && field.Name == "teamIndex"
                               && field.DeclaringType.FullName
                               == typeof(EscapeSequenceExtractionZone).FullName,
                MatchesLegacyPlayerFilter,
                "EscapeSequenceExtractionZone.ReportObjectives");
        }

        private static void PatchSolusOverlayJoin(ILContext il)
        {
            // The index follows ldarg numbering, in which an instance method's this is slot 0.
            PatchArgumentPlayerComparisons(
                il,
                2,
                "SolusHeartFinaleSequence.AddOverlayToNewMember",
                1);
        }

        private static void PatchSolusFreezeJoin(ILContext il)
        {
            PatchArgumentPlayerComparisons(
                il,
                2,
                "SolusHeartFinaleSequence.FreezeNewMember",
                1);
        }

        private static void PatchAffixBeadDamage(ILContext il)
        {
            PatchFieldPlayerComparisons<AffixBeadAttachment>(
                il,
                "teamIndex",
                "AffixBeadAttachment.FireProjectile",
                1);
        }

        private static void PatchTeamExperience(ILContext il)
        {
            PatchArgumentPlayerComparisons(
                il,
                1,
                "TeamManager.GiveTeamExperience",
                1);
        }

        private static void PatchTeamComponentPlayerComparisons(
            ILContext il,
            string patchName,
            int expectedCount)
        {
            PatchTeamIndexGetterPlayerComparisons<TeamComponent>(
                il,
                patchName,
                expectedCount);
        }

        /// <summary>
        /// Finds every T.get_teamIndex call whose result is followed directly by the constant 1,
        /// and inserts NormalizePvPTeamAsPlayer between them so that a PvP team compares equal to
        /// Player. Getter calls compared with anything else, or compared with a constant loaded
        /// before the call, are left alone. For example, a body on a PvP team reads its team, the
        /// delegate turns it into Player, and the vanilla equality check then succeeds.
        /// </summary>
        private static void PatchTeamIndexGetterPlayerComparisons<T>(
            ILContext il,
            string patchName,
            int expectedCount)
        {
            ILCursor cursor = new ILCursor(il);
            int count = 0;

            while (cursor.TryGotoNext(
                       MoveType.After,
                       instruction => instruction.MatchCallOrCallvirt<T>("get_teamIndex")))
            {
                // cursor.Next is the instruction right after the call, and it is null at the end
                // of the body.
                if (cursor.Next is not null && cursor.Next.MatchLdcI4(1))
                {
                    cursor.EmitDelegate<Func<TeamIndex, TeamIndex>>(NormalizePvPTeamAsPlayer);
                    count++;
                }
            }

            ReportPatchCount(patchName, count, expectedCount);
        }

        /// <summary>
        /// Same rule as the getter helper, but the team comes from reading the named field of T.
        /// </summary>
        private static void PatchFieldPlayerComparisons<T>(
            ILContext il,
            string fieldName,
            string patchName,
            int expectedCount)
        {
            ILCursor cursor = new ILCursor(il);
            int count = 0;

            while (cursor.TryGotoNext(
                       MoveType.After,
                       instruction => instruction.MatchLdfld<T>(fieldName)))
            {
                if (cursor.Next is not null && cursor.Next.MatchLdcI4(1))
                {
                    cursor.EmitDelegate<Func<TeamIndex, TeamIndex>>(NormalizePvPTeamAsPlayer);
                    count++;
                }
            }

            ReportPatchCount(patchName, count, expectedCount);
        }

        /// <summary>
        /// Same rule, for a team passed in as a method argument and loaded with ldarg.
        /// </summary>
        private static void PatchArgumentPlayerComparisons(
            ILContext il,
            int argumentIndex,
            string patchName,
            int expectedCount)
        {
            ILCursor cursor = new ILCursor(il);
            int count = 0;

            while (cursor.TryGotoNext(
                       MoveType.After,
                       instruction => instruction.MatchLdarg(argumentIndex)))
            {
                if (cursor.Next is not null && cursor.Next.MatchLdcI4(1))
                {
                    cursor.EmitDelegate<Func<TeamIndex, TeamIndex>>(NormalizePvPTeamAsPlayer);
                    count++;
                }
            }

            ReportPatchCount(patchName, count, expectedCount);
        }

        /// <summary>
        /// Where the heal pulse's team field is set from the constant 1, the constant is replaced
        /// with the team of this controller's body, so the pulse is tagged with the seeker's own
        /// PvP side rather than Player.
        /// </summary>
        private static void PatchSeekerHealingPulse(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            int count = 0;

            while (cursor.TryGotoNext(
                       MoveType.Before,
                       instruction => instruction.MatchLdcI4(1),
                       instruction => instruction.MatchStfld<HealingPulse>(nameof(HealingPulse.teamIndex))))
            {
                cursor.Remove();
                // Ldarg_0 loads the controller, and the delegate turns it into a team; a destroyed
                // controller gives a null body and so Player.
                cursor.Emit(OpCodes.Ldarg_0);
                cursor.EmitDelegate<Func<SeekerController, TeamIndex>>(controller => GetBodyTeamOrPlayer(
                    controller ? controller.GetComponent<CharacterBody>() : null));
                count++;
            }

            ReportPatchCount("SeekerController.CmdTriggerHealPulse", count, 1);
        }

        /// <summary>
        /// Adds a per-master team gate to the revive loop and a limited-life hook before each
        /// revive. If either local or the loop's MoveNext cannot be found, nothing is changed and a
        /// count of zero is logged.
        /// </summary>
        private static void PatchSeekerReviveTeamFilter(ILContext il)
        {
            // Find the player enumerator and the candidate master locals by type.
            VariableDefinition playerEnumerator = null;
            VariableDefinition targetMaster = null;
            for (int index = 0; index < il.Body.Variables.Count; index++)
            {
                VariableDefinition candidate = il.Body.Variables[index];
                // There is no break, so when several locals match, the last one of each type is
                // kept.
                if (candidate.VariableType.FullName.Contains(
                        "IEnumerator`1<RoR2.PlayerCharacterMasterController>"))
                {
                    playerEnumerator = candidate;
                }
                else if (candidate.VariableType.FullName == typeof(CharacterMaster).FullName)
                {
                    targetMaster = candidate;
                }
            }

            if (playerEnumerator is null || targetMaster is null)
            {
                ReportPatchCount("SeekerController.UnlockGateEffects", 0, 1);
                return;
            }

            // Locate the loop's MoveNext so skipped masters branch straight to the next iteration.
            ILCursor findMoveNextCursor = new ILCursor(il);
            if (!findMoveNextCursor.TryGotoNext(
                    MoveType.Before,
                    instruction => instruction.MatchLdloc(playerEnumerator.Index),
                    instruction => instruction.Operand is Mono.Cecil.MethodReference method
                                   && method.Name == "MoveNext"))
            {
                ReportPatchCount("SeekerController.UnlockGateEffects", 0, 1);
                return;
            }

            // The branch target is the enumerator load that starts the MoveNext call, so a
            // rejected master jumps straight to the loop's next-iteration test.
            Instruction moveNextTarget = findMoveNextCursor.Next;

            ILCursor gateCursor = new ILCursor(il);
            int count = 0;
            // Right after the master is stored, the gate loads this and the master, calls
            // CanSeekerAffectMaster and branches to the loop test on false, so nothing later in
            // that iteration runs for a rejected master. Only the first such store is patched.
            if (gateCursor.TryGotoNext(
                    MoveType.After,
                    instruction => instruction.MatchCallOrCallvirt<PlayerCharacterMasterController>(
                        "get_master"),
                    instruction => instruction.MatchStloc(targetMaster.Index)))
            {
                gateCursor.Emit(OpCodes.Ldarg_0);
                gateCursor.Emit(OpCodes.Ldloc, targetMaster);
                gateCursor.EmitDelegate<Func<SeekerController, CharacterMaster, bool>>(
                    CanSeekerAffectMaster);
                gateCursor.Emit(OpCodes.Brfalse, moveNextTarget);
                count++;
            }

            // Arm limited-life tracking before any master seeker-revive path runs.
            ILCursor reviveCursor = new ILCursor(il);
            int reviveCount = 0;
            // Inserted before the master is flagged as revived, so PrepareSeekerRevive receives
            // the master first; the original loads remain in place after the inserted call.
            if (reviveCursor.TryGotoNext(
                    MoveType.Before,
                    instruction => instruction.MatchLdloc(targetMaster.Index),
                    instruction => instruction.MatchLdcI4(1),
                    instruction => instruction.Operand is Mono.Cecil.MethodReference method
                                   && method.Name == "set_seekerRevivedOnce"))
            {
                reviveCursor.Emit(OpCodes.Ldloc, targetMaster);
                reviveCursor.EmitDelegate<Action<CharacterMaster>>(
                    PvPMode.Match.PvPMatchManager.PrepareSeekerRevive);
                reviveCount++;
            }

            // The gate and the limited-life hook are reported separately, so a failure in one does
            // not hide the state of the other.
            ReportPatchCount("SeekerController.UnlockGateEffects", count, 1);
            ReportPatchCount(
                "SeekerController.UnlockGateEffects.PrepareLimitedLife",
                reviveCount,
                1);
        }

        /// <summary>
        /// Decides, per master, whether a seeker's revive may act on it. With PvP off every master
        /// passes, which keeps vanilla behavior. Otherwise a null controller, target or requesting
        /// master rejects it, a master on another side is rejected, and so is a target whose body
        /// is still alive.
        /// </summary>
        private static bool CanSeekerAffectMaster(
            SeekerController controller,
            CharacterMaster targetMaster)
        {
            if (!Plugin.IsPvPModeActive)
            {
                return true;
            }

            if (!controller || !targetMaster)
            {
                return false;
            }

            CharacterBody body = controller.GetComponent<CharacterBody>();
            // The ternary gives a plain C# null when the body or its master is null or destroyed,
            // so the is-null test below covers both cases.
            CharacterMaster requestingMaster = body && body.master ? body.master : null;
            if (requestingMaster is null)
            {
                return false;
            }

            // Same PvP side only; fall back to the vanilla team index when
            // either master has no PvP team id.
            bool requestingInSameTeam;
            // Example: PvP team ids 2 and 2 pass, while 2 and 3 fail even if both masters share
            // TeamIndex.Player. If only one master has an id, TeamIndex decides.
            if (PvPMode.Teams.PvPTeamManager.TryGetTeamId(requestingMaster, out int myTeamId)
                && PvPMode.Teams.PvPTeamManager.TryGetTeamId(targetMaster, out int theirTeamId))
            {
                requestingInSameTeam = myTeamId == theirTeamId;
            }
            else
            {
                requestingInSameTeam = requestingMaster.teamIndex == targetMaster.teamIndex;
            }

            if (!requestingInSameTeam)
            {
                return false;
            }

            // Skip targets that are already alive.
            {
                CharacterBody targetBody = targetMaster.GetBody();
                // A target with no body, or whose body or health component is gone, counts as dead
                // and may be revived.
                if (targetBody is not null
                    && targetBody
                    && targetBody.healthComponent
                    && targetBody.healthComponent.alive)
                {
                    return false;
                }
            }

            return true;
        }

        private static void PatchMeridiansWillTargeting(ILContext il)
        {
            // The targeting mask drops the caster's own team instead of Player, so the other PvP
            // teams stay in the mask.
            PatchRemovePlayerTeamArgument<EntityStates.FalseSon.MeridiansWillAim>(
                il,
                state => GetBodyTeamOrPlayer(state?.outer
                                             ? state.outer.GetComponent<CharacterBody>()
                                             : null),
                "MeridiansWillAim.OnEnter");
        }

        private static void PatchWarBondsTargeting(ILContext il)
        {
            // Same swap, using the behaviour's body; a null behaviour or body falls back to
            // Player.
            PatchRemovePlayerTeamArgument<BarrageOnBossBehaviour>(
                il,
                behavior => GetBodyTeamOrPlayer(behavior?.body),
                "BarrageOnBossBehaviour.OnEnable");
        }

        /// <summary>
        /// Each constant 1 directly before a not-equal branch is replaced with the drone tech's own
        /// team, so the reticle compare tests against that side instead of Player; one such site is
        /// expected.
        /// </summary>
        private static void PatchDroneTechTargetReticle(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            int count = 0;
            while (cursor.TryGotoNext(
                       MoveType.Before,
                       instruction => instruction.MatchLdcI4(1),
                       instruction => instruction.OpCode == OpCodes.Bne_Un
                                      || instruction.OpCode == OpCodes.Bne_Un_S))
            {
                cursor.Remove();
                cursor.Emit(OpCodes.Ldarg_0);
                cursor.EmitDelegate<Func<DroneTechSurvivorUIController, TeamIndex>>(
                    controller => GetBodyTeamOrPlayer(controller
                        ? controller.GetComponent<CharacterBody>()
                        : null));
                count++;
            }

            ReportPatchCount("DroneTechSurvivorUIController.UpdateTarget", count, 1);
        }

        private static void PatchFlyingVerminPlayerTarget(ILContext il)
        {
            PatchTeamComponentPlayerComparisons(
                il,
                "FlyingVermin.Spit.FireProjectile",
                1);
        }

        private static void PatchBellPlayerTarget(ILContext il)
        {
            PatchTeamComponentPlayerComparisons(
                il,
                "Bell.ChargeTrioBomb.FixedUpdate",
                1);
        }

        /// <summary>
        /// Swaps a constant 1 passed to TeamMask.RemoveTeam for the team that getTeam computes from
        /// this, so the team removed is the caller's own. Ldarg_0 has to be an instance of T, which
        /// holds when the patched method is an instance method of T.
        /// </summary>
        private static void PatchRemovePlayerTeamArgument<T>(
            ILContext il,
            Func<T, TeamIndex> getTeam,
            string patchName)
        {
            ILCursor cursor = new ILCursor(il);
            int count = 0;
            while (cursor.TryGotoNext(
                       MoveType.Before,
                       instruction => instruction.MatchLdcI4(1),
                       instruction => instruction.MatchCallOrCallvirt<RoR2.TeamMask>("RemoveTeam")))
            {
                cursor.Remove();
                cursor.Emit(OpCodes.Ldarg_0);
                cursor.EmitDelegate(getTeam);
                count++;
            }

            ReportPatchCount(patchName, count, 1);
        }

        private static void PatchAmmoPickup(ILContext il)
        {
            PatchTeamFilterComparison(il, "AmmoPickup.OnTriggerStay");
        }

        private static void PatchBuffPickup(ILContext il)
        {
            PatchTeamFilterComparison(il, "BuffPickup.OnTriggerStay");
        }

        private static void PatchHealthPickup(ILContext il)
        {
            PatchTeamFilterComparison(il, "HealthPickup.OnTriggerStay");
        }

        private static void PatchMoneyPickup(ILContext il)
        {
            PatchTeamFilterComparison(il, "MoneyPickup.OnTriggerStay");
        }

        private static void PatchElusiveAntlersPickup(ILContext il)
        {
            PatchTeamFilterComparison(il, "ElusiveAntlersPickup.OnTriggerStay");
        }

        private static void PatchGravitatePickup(ILContext il)
        {
            PatchTeamFilterComparison(il, "GravitatePickup.StartGravitate");
        }

        private static void PatchJunkPickup(ILContext il)
        {
            PatchTeamFilterComparison(il, "JunkPickup.OnTriggerStay");
        }

        /// <summary>
        /// Rewrites a pickup's team check. Right after TeamFilter.get_teamIndex, a beq or bne.un
        /// branch becomes a MatchesLegacyPlayerFilter call followed by brtrue or brfalse. The
        /// earlier value is the object team and the filter's team is the filter, so a pickup
        /// filtered to Player also accepts PvP teams. The branch keeps its target because the same
        /// instruction is changed in place.
        /// </summary>
        private static void PatchTeamFilterComparison(ILContext il, string patchName)
        {
            ILCursor cursor = new ILCursor(il);
            int count = 0;
            while (cursor.TryGotoNext(
                       MoveType.After,
                       instruction => instruction.Operand is Mono.Cecil.MethodReference method
                       && method.Name == "get_teamIndex"
                       && method.DeclaringType.FullName == typeof(RoR2.TeamFilter).FullName))
            {
                Instruction branch = cursor.Next;
                if (branch is null)
                {
                    continue;
                }

                bool isEqualBranch = branch.OpCode == OpCodes.Beq || branch.OpCode == OpCodes.Beq_S;
                bool isNotEqualBranch = branch.OpCode == OpCodes.Bne_Un || branch.OpCode == OpCodes.Bne_Un_S;
                // Reads followed by anything other than an equality branch are skipped and not
                // counted.
                if (!isEqualBranch && !isNotEqualBranch)
                {
                    continue;
                }

                cursor.EmitDelegate<Func<RoR2.TeamIndex, RoR2.TeamIndex, bool>>(
                    MatchesLegacyPlayerFilter);
                // beq jumped on equal, so it becomes brtrue on a match; bne.un jumped on unequal,
                // so it becomes brfalse on a mismatch.
                branch.OpCode = isEqualBranch ? OpCodes.Brtrue : OpCodes.Brfalse;
                count++;
            }

            ReportPatchCount(patchName, count, 1);
        }

        /// <summary>
        /// General form of the pickup rewrite: secondTeamProducer picks the instruction that pushes
        /// the second team, and comparison receives the earlier value first and that team second.
        /// </summary>
        private static void PatchTeamEqualityBranch(
            ILContext il,
            Func<Instruction, bool> secondTeamProducer,
            Func<TeamIndex, TeamIndex, bool> comparison,
            string patchName)
        {
            ILCursor cursor = new ILCursor(il);
            int count = 0;

            while (cursor.TryGotoNext(
                       MoveType.After,
                       instruction => secondTeamProducer(instruction)))
            {
                Instruction branch = cursor.Next;
                if (branch is null)
                {
                    continue;
                }

                bool isEqualBranch = branch.OpCode == OpCodes.Beq
                                     || branch.OpCode == OpCodes.Beq_S;
                bool isNotEqualBranch = branch.OpCode == OpCodes.Bne_Un
                                        || branch.OpCode == OpCodes.Bne_Un_S;
                if (!isEqualBranch && !isNotEqualBranch)
                {
                    continue;
                }

                cursor.EmitDelegate<Func<TeamIndex, TeamIndex, bool>>(comparison);
                branch.OpCode = isEqualBranch ? OpCodes.Brtrue : OpCodes.Brfalse;
                count++;
            }

            ReportPatchCount(patchName, count, 1);
        }

        /// <summary>
        /// Logs an error when a rewrite matched a different number of sites than expected; nothing
        /// is undone, so the sites that did match keep their patches.
        /// </summary>
        private static void ReportPatchCount(
            string patchName,
            int actualCount,
            int expectedCount)
        {
            if (actualCount == expectedCount)
            {
                return;
            }

            Plugin.Log.LogError(
                $"Compatibility patch {patchName} changed {actualCount} locations; expected {expectedCount}.");
        }
    }
}
