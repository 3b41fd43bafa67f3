/*
 * Under the Eminence artifact, picks one elite type per stage on the server and restricts the
 * combat director so that elite spawns use only that type. The choice is made at stage start, or
 * lazily from ShouldFilter, and is stored together with the stage it belongs to. PrepareWave and
 * ResetEliteType set the shared filtering flag around the original director call. While the flag
 * is set, CanSelectTier rejects tiers holding only other elites and SelectElite returns the chosen
 * one. Each hook saves and restores the previous flag value, so nested calls leave it as they
 * found it.
 */
namespace HurricaneDifficulty;

using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

internal static class EminenceArtifactModule {
    /// <summary>
    /// Read by reflection. If the value is not an EliteTierDef array, selection and filtering both
    /// return early.
    /// </summary>
    private static readonly FieldInfo EliteTiersField = typeof(CombatDirector).GetField("eliteTiers",
        BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
    private static readonly FieldInfo MonsterCardField = typeof(CombatDirector).GetField("currentMonsterCard",
        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

    private static ManualLogSource log = null;
    /// <summary>
    /// Pairs the choice with its stage, so an elite chosen on an earlier stage is never applied to
    /// the current one.
    /// </summary>
    private static Stage selectedStage;
    private static EliteDef selectedElite;
    /// <summary>
    /// True only during a director call that ShouldFilter approved; the two elite tier hooks read
    /// it.
    /// </summary>
    private static bool filtering;

    internal static void Install(ManualLogSource logger) {
        log = logger;
        Stage.onServerStageBegin += OnStageBegin;
        Run.onRunDestroyGlobal += OnRunDestroyed;
        On.RoR2.CombatDirector.PrepareNewMonsterWave += PrepareWave;
        On.RoR2.CombatDirector.ResetEliteType += ResetEliteType;
        On.RoR2.CombatDirector.EliteTierDef.CanSelect += CanSelectTier;
        On.RoR2.CombatDirector.EliteTierDef.GetRandomAvailableEliteDef += SelectElite;
    }

    internal static void Uninstall() {
        Stage.onServerStageBegin -= OnStageBegin;
        Run.onRunDestroyGlobal -= OnRunDestroyed;
        On.RoR2.CombatDirector.PrepareNewMonsterWave -= PrepareWave;
        On.RoR2.CombatDirector.ResetEliteType -= ResetEliteType;
        On.RoR2.CombatDirector.EliteTierDef.CanSelect -= CanSelectTier;
        On.RoR2.CombatDirector.EliteTierDef.GetRandomAvailableEliteDef -= SelectElite;
        Clear();
    }

    private static void OnRunDestroyed(Run run) => Clear();

    private static void Clear() {
        selectedStage = null;
        selectedElite = null;
        filtering = false;
    }

    private static void OnStageBegin(Stage stage) => EnsureSelection(stage);

    /// <summary>
    /// Runs once per stage: it returns early off the server, with Eminence off, or when a selection
    /// already exists for this stage.
    /// </summary>
    private static void EnsureSelection(Stage stage) {
        Run run = Run.instance;
        if(!NetworkServer.active||!stage||!run||!ArtifactRegistry.IsEnabled(ArtifactRegistry.Eminence)||
           selectedStage==stage) return;
        if(!(EliteTiersField.GetValue(null) is CombatDirector.EliteTierDef[] tiers))return;
        List<EliteDef> eligible=new List<EliteDef>();
        // Filtering is switched off while gathering so the CanSelect hook cannot hide tiers from
        // the candidate list; the old value is restored afterwards.
        bool previousFiltering=filtering; filtering=false;
        try {
            foreach(CombatDirector.EliteTierDef tier in tiers) {
                // Tiers are tested against Default rules, and an elite listed in several tiers is
                // added once so it is not weighted more. Example: tiers [A,B] and [B,C] give
                // [A,B,C], each chosen with probability one third.
                if(tier==null||tier.eliteTypes==null||!tier.CanSelect(SpawnCard.EliteRules.Default))continue;
                foreach(EliteDef elite in tier.eliteTypes)
                    if(elite&&elite.IsAvailable()&&!eligible.Contains(elite))eligible.Add(elite);
            }
        } finally { filtering=previousFiltering; }
        selectedStage=stage;
        // With no eligible elite the result is null and filtering is skipped, but the stage is
        // still marked so the scan is not repeated.
        selectedElite=eligible.Count>0?run.stageRng.NextElementUniform(eligible):null;
        log.LogInfo($"Eminence stage elite: {selectedElite?.name??"none"}; eligible={eligible.Count}.");
    }

    /// <summary>
    /// Filters only character spawn cards with no active elite override. Default-rule cards are
    /// filtered whenever a valid selection exists; cards with other rules are filtered only if a
    /// tier containing the selected elite allows those rules, so the restriction never applies
    /// where that elite could not spawn.
    /// </summary>
    private static bool ShouldFilter(CombatDirector director,DirectorCard card) {
        if(!NetworkServer.active||!ArtifactRegistry.IsEnabled(ArtifactRegistry.Eminence)||
           director.ActiveEliteDefOverride||!(card?.GetSpawnCard() is CharacterSpawnCard spawn))return false;
        EnsureSelection(Stage.instance);
        if(selectedStage!=Stage.instance||!selectedElite||!selectedElite.IsAvailable())return false;
        if(spawn.eliteRules==SpawnCard.EliteRules.Default)return true;
        if(!(EliteTiersField.GetValue(null) is CombatDirector.EliteTierDef[] tiers))return false;
        foreach(CombatDirector.EliteTierDef tier in tiers)
            if(tier!=null&&tier.eliteTypes!=null&&Array.IndexOf(tier.eliteTypes,selectedElite)>=0&&tier.CanSelect(spawn.eliteRules))
                return true;
        return false;
    }

    private static void PrepareWave(On.RoR2.CombatDirector.orig_PrepareNewMonsterWave orig,
                                    CombatDirector self, DirectorCard monsterCard) {
        bool previous=filtering; filtering=ShouldFilter(self,monsterCard);
        try { orig(self,monsterCard); } finally { filtering=previous; }
    }

    private static void ResetEliteType(On.RoR2.CombatDirector.orig_ResetEliteType orig,CombatDirector self) {
        bool previous=filtering;
        // The current monster card is read by reflection because the original method takes no card
        // argument.
        filtering=NetworkServer.active&&ArtifactRegistry.IsEnabled(ArtifactRegistry.Eminence)&&
                  ShouldFilter(self,MonsterCardField.GetValue(self) as DirectorCard);
        try { orig(self); } finally { filtering=previous; }
    }

    private static bool CanSelectTier(On.RoR2.CombatDirector.EliteTierDef.orig_CanSelect orig,
                                      CombatDirector.EliteTierDef self,SpawnCard.EliteRules rules) {
        if(!orig(self,rules))return false;
        if(!filtering||!selectedElite)return true;
        // Example with selected elite X: tier [X,Y] passes, tier [Y] fails, and a tier whose
        // entries are all null passes.
        if(Array.IndexOf(self.eliteTypes,selectedElite)>=0)return true;
        foreach(EliteDef elite in self.eliteTypes)
            if(elite) return false;
        return true; // preserve no-affix spawn rolls while excluding all non-selected affixes
    }

    private static EliteDef SelectElite(On.RoR2.CombatDirector.EliteTierDef.orig_GetRandomAvailableEliteDef orig,
                                        CombatDirector.EliteTierDef self,Xoroshiro128Plus rng) {
        // Within a tier that contains it, the chosen elite is returned without rolling; any other
        // tier uses the game's random pick.
        if(filtering&&selectedElite&&Array.IndexOf(self.eliteTypes,selectedElite)>=0)
            return selectedElite;
        return orig(self,rng);
    }
}
