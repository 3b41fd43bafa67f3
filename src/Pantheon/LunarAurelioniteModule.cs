/*
 * Turns the gold titan that appears during the New Son encounter's third phase into a blue-tinted
 * variant, and can spawn a second copy beside it. Install subscribes hooks to the gold-titan
 * summon event, body start, the titan attack states, rocks and projectiles; Uninstall removes them
 * and clears the shared caches. On the server, the summon event sets a pending flag, and the next
 * matching body start consumes it to spawn the second titan. Each matching body gets a
 * LunarAurelioniteVisualController, and every later hook tests for that component. Effect variants
 * are cloned once at install and swapped in by prefab instance id only around the original calls.
 */
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using EntityStates.TitanMonster;
using R2API;
using System.Collections;
using System.Collections.Generic;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace HurricaneDifficulty.Pantheon
{
    // Final Son's second form: full Perfected Aurelionite with moon presentation.
    internal static partial class LunarAurelioniteModule
    {
        /// <summary>
        /// Assigned to baseNameToken of every body that passes the candidate check in OnBodyStart.
        /// </summary>
        internal const string NameToken = "RESONATORS_PANTHEON_LUNAR_AURELIONITE_NAME";
        private const string AllySpawnCardPath =
            "SpawnCards/CharacterSpawnCards/cscTitanGoldAlly";
        /// <summary>
        /// State configuration assets whose serialized GameObject fields seed the recursive effect
        /// scan. An address that cannot be located or loaded is logged and skipped.
        /// </summary>
        private static readonly string[] GoldTitanStateConfigurationAddresses = new[]
        {
            "RoR2/Base/Titan/EntityStates.TitanMonster.ChargeGoldMegaLaser.asset",
            "RoR2/Base/Titan/EntityStates.TitanMonster.FireGoldFist.asset",
            "RoR2/Base/Titan/EntityStates.TitanMonster.FireGoldMegaLaser.asset",
            "RoR2/Base/Titan/EntityStates.TitanMonster.RechargeRocks.asset",
        };
        /// <summary>
        /// Maps a source prefab's GetInstanceID to its tinted clone. GetEffectVariant returns the
        /// source unchanged when there is no entry.
        /// </summary>
        private static readonly Dictionary<int, GameObject> EffectVariants = new Dictionary<int, GameObject>();
        /// <summary>
        /// Prefab instance ids already walked by InspectPrefab, so prefabs that reference each
        /// other or themselves end the recursion instead of looping.
        /// </summary>
        private static readonly HashSet<int> InspectedPrefabs = new HashSet<int>();
        /// <summary>
        /// Derived body materials keyed by source material instance id, so ApplyBodyTint reuses one
        /// material per source across repeated calls.
        /// </summary>
        private static readonly Dictionary<int, Material> BodyMaterialVariants = new Dictionary<int, Material>();
        private static bool installed;
        /// <summary>
        /// Set by the summon event on the server and consumed by the next candidate body start, so
        /// one event yields at most one extra titan.
        /// </summary>
        private static bool additionalSummonPending;
        /// <summary>
        /// Loaded in Install; when it is null, SpawnSecondLunarAurelionite logs an error and spawns
        /// nothing.
        /// </summary>
        private static CharacterSpawnCard allySpawnCard;

        internal static void Install()
        {
            // Without this guard a second Install would subscribe every hook again and each
            // handler would run twice.
            if (installed)
                return;

            installed = true;
            LunarAurelioniteArmor.Install();
            allySpawnCard = LegacyResourcesAPI.Load<CharacterSpawnCard>(AllySpawnCardPath);
            // Variants must exist before the state hooks fire, because GetEffectVariant only reads
            // the dictionary and never builds entries.
            RegisterEffectVariants();
            GoldTitanManager.onGoldTitanSpawned += GoldTitanManagerOnGoldTitanSpawned;
            On.RoR2.GoldTitanManager.CalcTitanPowerAndBestTeam += GoldTitanManagerCalcTitanPowerAndBestTeam;
            On.RoR2.ItemStealController.StartSteal += ItemStealControllerStartSteal;
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            On.EntityStates.TitanMonster.ChargeMegaLaser.OnEnter += ChargeMegaLaserOnEnter;
            On.EntityStates.TitanMonster.FireFist.OnEnter += FireFistOnEnter;
            On.EntityStates.TitanMonster.FireMegaLaser.OnEnter += FireMegaLaserOnEnter;
            On.EntityStates.TitanMonster.RechargeRocks.OnEnter += RechargeRocksOnEnter;
            On.RoR2.TitanRockController.Start += TitanRockControllerStart;
            On.RoR2.Projectile.ProjectileController.Start += ProjectileControllerStart;
            On.RoR2.Projectile.ProjectileImpactExplosion.OnProjectileImpact += ProjectileImpactExplosionOnProjectileImpact;
        }

        internal static void Uninstall()
        {
            // Mirrors Install in reverse, so calling it when not installed does nothing.
            if (!installed)
                return;

            installed = false;
            LunarAurelioniteArmor.Uninstall();
            GoldTitanManager.onGoldTitanSpawned -= GoldTitanManagerOnGoldTitanSpawned;
            On.RoR2.Projectile.ProjectileImpactExplosion.OnProjectileImpact -= ProjectileImpactExplosionOnProjectileImpact;
            On.RoR2.Projectile.ProjectileController.Start -= ProjectileControllerStart;
            On.RoR2.TitanRockController.Start -= TitanRockControllerStart;
            On.EntityStates.TitanMonster.RechargeRocks.OnEnter -= RechargeRocksOnEnter;
            On.EntityStates.TitanMonster.FireMegaLaser.OnEnter -= FireMegaLaserOnEnter;
            On.EntityStates.TitanMonster.FireFist.OnEnter -= FireFistOnEnter;
            On.EntityStates.TitanMonster.ChargeMegaLaser.OnEnter -= ChargeMegaLaserOnEnter;
            CharacterBody.onBodyStartGlobal -= OnBodyStart;
            On.RoR2.ItemStealController.StartSteal -= ItemStealControllerStartSteal;
            On.RoR2.GoldTitanManager.CalcTitanPowerAndBestTeam -= GoldTitanManagerCalcTitanPowerAndBestTeam;
            // Dropping the caches means a later Install rebuilds the variants and body materials
            // from scratch.
            EffectVariants.Clear();
            InspectedPrefabs.Clear();
            BodyMaterialVariants.Clear();
            // A flag left set here would make the first candidate titan after a reinstall spawn an
            // unrequested extra copy.
            additionalSummonPending = false;
            allySpawnCard = null;
        }

        private static void GoldTitanManagerOnGoldTitanSpawned()
        {
            // Only the server queues the summon, so clients never spawn the second titan.
            if (NetworkServer.active && IsNewSonPhaseThreeActive())
            {
                additionalSummonPending = true;
                PantheonModule.Log.LogInfo("New Son phase three queued a second Lunar Aurelionite summon.");
            }
        }

        /// <summary>
        /// Calls the original with the same out parameters and changes nothing.
        /// </summary>
        private static void GoldTitanManagerCalcTitanPowerAndBestTeam(On.RoR2.GoldTitanManager.orig_CalcTitanPowerAndBestTeam orig, out int totalItemCount, out TeamIndex teamIndex)
        {
            orig(out totalItemCount, out teamIndex);
        }

        private static void ItemStealControllerStartSteal(On.RoR2.ItemStealController.orig_StartSteal orig, ItemStealController self, System.Func<CharacterMaster, bool> filter)
        {
            // self may be null, in which case both checks fail and the original runs.
            CharacterMaster master = self ? self.GetComponent<CharacterMaster>() : null;
            // The name test covers a gold ally master during phase three even before its body has
            // the visual controller. When either test matches, the original is never called and
            // the filter goes unused.
            if (IsLunarAurelionite(master ? master.GetBody() : null)
                || (IsNewSonPhaseThreeActive() && master && master.name.StartsWith("TitanGoldAllyMaster", System.StringComparison.Ordinal)))
            {
                PantheonModule.Log.LogInfo("Lunar Aurelionite skipped the original Halcyon Seed steal operation.");
                return;
            }

            orig(self, filter);
        }

        private static void OnBodyStart(CharacterBody body)
        {
            // Requires phase three, a body name starting with TitanGoldBody, and the Monster team.
            if (!IsLunarAurelioniteCandidate(body))
                return;

            body.baseNameToken = NameToken;
            // The guard keeps a single controller per body if body start is raised again for it.
            if (!body.GetComponent<LunarAurelioniteVisualController>())
                body.gameObject.AddComponent<LunarAurelioniteVisualController>();
            if (NetworkServer.active)
            {
                // Server-authoritative innate stat replacement, while visuals are local.
                ApplyInnatePerfectedAffix(body);
                // The second titan's own body start also passes the candidate check, but the flag
                // is already false by then, so it cannot chain into a third summon.
                if (additionalSummonPending)
                {
                    // Cleared before spawning, so the spawned body finds it false whenever its
                    // start runs.
                    additionalSummonPending = false;
                    LunarAurelioniteArmor.RegisterSummon(body.master);
                    SpawnSecondLunarAurelionite(body);
                }
            }
            PantheonModule.Log.LogInfo("Lunar Aurelionite body observed on " + NetworkRole() + "; applying moon-blue presentation.");
        }

        private static void SpawnSecondLunarAurelionite(CharacterBody firstBody)
        {
            Run run = Run.instance;
            // Any missing piece aborts the summon with an error; the first titan is unaffected.
            if (!run || !allySpawnCard || !DirectorCore.instance)
            {
                PantheonModule.Log.LogError("New Son could not summon its second Lunar Aurelionite because the original spawn content was unavailable.");
                return;
            }

            // Falls back to the object's transform when the body has no characterDirection.
            Vector3 facing = firstBody.characterDirection
                ? firstBody.characterDirection.forward
                : firstBody.gameObject.transform.forward;
            // Flattened onto the ground plane. A facing that was nearly vertical has a horizontal
            // length under 0.1 and is replaced by world forward, so the cross product below is
            // never degenerate.
            facing.y = 0f;
            if (facing.sqrMagnitude < 0.01f)
                facing = Vector3.forward;
            facing.Normalize();
            // Cross(up, facing) is the body's horizontal right. For facing (0,0,1) it gives
            // (1,0,0), so the target point is the first titan's feet plus (18,0,0).
            Vector3 right = Vector3.Cross(Vector3.up, facing).normalized;
            Vector3 position = firstBody.footPosition + (right * 18f);

            DirectorPlacementRule placementRule = new DirectorPlacementRule
            {
                placementMode = DirectorPlacementRule.PlacementMode.ApproximateSimple,
                position = position,
                preventOverhead = true,
            };
            // The Monster team override keeps the copy hostile like the first, and
            // ignoreTeamMemberLimit lets the spawn through a full monster team.
            DirectorSpawnRequest spawnRequest = new DirectorSpawnRequest(allySpawnCard, placementRule, run.spawnRng)
            {
                teamIndexOverride = TeamIndex.Monster,
                ignoreTeamMemberLimit = true,
            };

            GameObject summonedObject = DirectorCore.instance.TrySpawnObject(spawnRequest);
            CharacterMaster summonedMaster = summonedObject ? summonedObject.GetComponent<CharacterMaster>() : null;
            CharacterMaster originalMaster = firstBody.master;
            if (!summonedMaster)
            {
                PantheonModule.Log.LogError("New Son's second Lunar Aurelionite failed to spawn near the original summon.");
                return;
            }

            // Boosts are copied now and again by LunarAurelionitePhaseLifetime after half a
            // second, which tops up any difference that appears in between.
            CopyBoostItem(originalMaster, summonedMaster, RoR2Content.Items.BoostHp);
            LunarAurelioniteArmor.RegisterSummon(summonedMaster);
            CopyBoostItem(originalMaster, summonedMaster, RoR2Content.Items.BoostDamage);
            // Ties the copy to phase three: the component kills it once the phase ends.
            summonedObject.AddComponent<LunarAurelionitePhaseLifetime>().Initialize(originalMaster);
            summonedMaster.GetBody()?.RecalculateStats();
            PantheonModule.Log.LogInfo(string.Format("New Son summoned a second Lunar Aurelionite near {0}.", position));
        }

        /// <summary>
        /// Only raises the destination to the source's effective count and never removes items.
        /// With source 30 and target 10 it gives 20; with source 10 and target 30 it gives nothing.
        /// </summary>
        internal static void CopyBoostItem(CharacterMaster source, CharacterMaster destination, ItemDef item)
        {
            Inventory sourceInventory = source ? source.inventory : null;
            Inventory targetInventory = destination ? destination.inventory : null;
            if (!sourceInventory || !targetInventory || !item)
                return;

            int sourceCount = sourceInventory.GetItemCountEffective(item.itemIndex);
            int targetCount = targetInventory.GetItemCountEffective(item.itemIndex);
            int missingCount = sourceCount - targetCount;
            if (missingCount > 0)
                targetInventory.GiveItemPermanent(item.itemIndex, missingCount);
        }

        /// <summary>
        /// Puts the Perfected equipment straight into the master's inventory rather than spawning
        /// the titan as an elite. RecalculateStats makes the change apply immediately.
        /// </summary>
        private static void ApplyInnatePerfectedAffix(CharacterBody body)
        {
            EquipmentDef affixLunar = RoR2Content.Equipment.AffixLunar;
            Inventory inventory = body.master ? body.master.inventory : null;
            if (!affixLunar || !inventory)
            {
                PantheonModule.Log.LogWarning("Lunar Aurelionite could not receive its innate Perfected affix.");
                return;
            }

            inventory.SetEquipmentIndex(affixLunar.equipmentIndex, false);
            body.RecalculateStats();
            PantheonModule.Log.LogInfo("Lunar Aurelionite received its innate Perfected affix without elite-mode stat scaling.");
        }

        /// <summary>
        /// The variants are written to this state instance's fields before the original reads them,
        /// so other titans keep their normal effects.
        /// </summary>
        private static void ChargeMegaLaserOnEnter(On.EntityStates.TitanMonster.ChargeMegaLaser.orig_OnEnter orig, ChargeMegaLaser self)
        {
            if (IsLunarAurelionite(GetStateBody(self.outer)))
            {
                // Use Aurelionite's exact geometry and pacing; only the charging surface/beam presentation changes.
                self.effectPrefab = GetEffectVariant(self.effectPrefab);
                self.laserPrefab = GetEffectVariant(self.laserPrefab);
            }

            orig(self);
        }

        private static void FireFistOnEnter(On.EntityStates.TitanMonster.FireFist.orig_OnEnter orig, FireFist self)
        {
            if (IsLunarAurelionite(GetStateBody(self.outer)))
            {
                self.chargeEffectPrefab = GetEffectVariant(self.chargeEffectPrefab);
                self.fistEffectPrefab = GetEffectVariant(self.fistEffectPrefab);
                self.fireEffectPrefab = GetEffectVariant(self.fireEffectPrefab);
            }

            orig(self);
        }

        private static void FireMegaLaserOnEnter(On.EntityStates.TitanMonster.FireMegaLaser.orig_OnEnter orig, FireMegaLaser self)
        {
            if (IsLunarAurelionite(GetStateBody(self.outer)))
            {
                self.effectPrefab = GetEffectVariant(self.effectPrefab);
                self.hitEffectPrefab = GetEffectVariant(self.hitEffectPrefab);
                self.laserPrefab = GetEffectVariant(self.laserPrefab);
            }

            orig(self);
        }

        private static void RechargeRocksOnEnter(On.EntityStates.TitanMonster.RechargeRocks.orig_OnEnter orig, RechargeRocks self)
        {
            // Non-matching bodies run the original with the shared static prefab untouched.
            if (!IsLunarAurelionite(GetStateBody(self.outer)))
            {
                orig(self);
                return;
            }

            // RechargeRocks.effectPrefab is static and shared by every titan. The finally block
            // restores it even if the original throws.
            GameObject previous = RechargeRocks.effectPrefab;
            try
            {
                // The effect prefab is static, so the variant is only installed for the duration of the original call.
                RechargeRocks.effectPrefab = GetEffectVariant(previous);
                orig(self);
            }
            finally
            {
                RechargeRocks.effectPrefab = previous;
            }
        }

        /// <summary>
        /// The owner is read only after the original Start has run.
        /// </summary>
        private static void TitanRockControllerStart(On.RoR2.TitanRockController.orig_Start orig, TitanRockController self)
        {
            orig(self);
            if (IsLunarAurelioniteObject(self.Networkowner))
                ApplyFullMoonTint(self.gameObject);
        }

        /// <summary>
        /// Tints both the projectile and, when present, its ghost object.
        /// </summary>
        private static void ProjectileControllerStart(On.RoR2.Projectile.ProjectileController.orig_Start orig, ProjectileController self)
        {
            orig(self);
            if (!IsLunarAurelioniteObject(self.owner))
                return;

            ApplyFullMoonTint(self.gameObject);
            if (self.ghost)
                ApplyFullMoonTint(self.ghost.gameObject);
        }

        /// <summary>
        /// Projectiles without a controller or not owned by a marked body take the original path
        /// unchanged.
        /// </summary>
        private static void ProjectileImpactExplosionOnProjectileImpact(On.RoR2.Projectile.ProjectileImpactExplosion.orig_OnProjectileImpact orig, ProjectileImpactExplosion self, ProjectileImpactInfo impactInfo)
        {
            ProjectileController controller = self ? self.GetComponent<ProjectileController>() : null;
            if (!controller || !IsLunarAurelioniteObject(controller.owner))
            {
                orig(self, impactInfo);
                return;
            }

            // These fields live on the projectile component, so they are swapped only for this
            // call and restored in finally.
            GameObject previousImpactEffect = self.impactEffect;
            GameObject previousExplosionEffect = self.explosionEffect;
            try
            {
                self.impactEffect = GetEffectVariant(previousImpactEffect);
                self.explosionEffect = GetEffectVariant(previousExplosionEffect);
                orig(self, impactInfo);
            }
            finally
            {
                self.impactEffect = previousImpactEffect;
                self.explosionEffect = previousExplosionEffect;
            }
        }

        /// <summary>
        /// True only while the New Son encounter is active and the Meridian interaction exists and
        /// reports Phase3.
        /// </summary>
        internal static bool IsNewSonPhaseThreeActive()
        {
            MeridianEventTriggerInteraction interaction = MeridianEventTriggerInteraction.instance;
            return PantheonModule.IsNewSonEncounterActive()
                && interaction
                // MeridianEventTriggerInteraction owns phase-three state.
                && interaction.meridianEventState == MeridianEventState.Phase3;
        }

        private static bool IsLunarAurelioniteCandidate(CharacterBody body)
        {
            return IsNewSonPhaseThreeActive()
                && body
                && body.name.StartsWith("TitanGoldBody", System.StringComparison.Ordinal)
                && body.teamComponent
                && body.teamComponent.teamIndex == TeamIndex.Monster;
        }

        /// <summary>
        /// The visual controller is the marker for a converted body; any body without it is treated
        /// as an ordinary titan.
        /// </summary>
        internal static bool IsLunarAurelionite(CharacterBody body)
        {
            return body && body.GetComponent<LunarAurelioniteVisualController>();
        }

        private static bool IsLunarAurelioniteObject(GameObject ownerObject)
        {
            return IsLunarAurelionite(ownerObject ? ownerObject.GetComponent<CharacterBody>() : null);
        }

        /// <summary>
        /// The state machine's CharacterBody is looked up on the same GameObject; a null machine
        /// gives null, which every IsLunarAurelionite call treats as not converted.
        /// </summary>
        private static CharacterBody GetStateBody(EntityStateMachine stateMachine)
        {
            if (!stateMachine)
                return null;

            return stateMachine.GetComponent<CharacterBody>();
        }

        /// <summary>
        /// For each address, checks that a location exists before loading so a missing asset does
        /// not throw. It then loads the configuration, resolves its state type, reflects each
        /// serialized field's value and walks every GameObject found. Exceptions are caught per
        /// address so one bad asset does not stop the rest.
        /// </summary>
        private static void RegisterEffectVariants()
        {
            int before = EffectVariants.Count;
            foreach (string stateAddress in GoldTitanStateConfigurationAddresses)
            {
                try
                {
                    // Tolerate RoR2 revisions that split this shared configuration or lose its field.
                    AsyncOperationHandle<System.Collections.Generic.IList<UnityEngine.ResourceManagement.ResourceLocations.IResourceLocation>> handle =
                        Addressables.LoadResourceLocationsAsync(stateAddress, typeof(RoR2.EntityStateConfiguration));
                    System.Collections.Generic.IList<UnityEngine.ResourceManagement.ResourceLocations.IResourceLocation> locations = handle.WaitForCompletion();
                    bool exists = locations != null && locations.Count > 0;
                    // The location handle is released as soon as the count has been read.
                    Addressables.Release(handle);
                    if (!exists)
                    {
                        PantheonModule.Log.LogWarning("Lunar Aurelionite could not locate state configuration " + stateAddress + ".");
                        continue;
                    }

                    EntityStateConfiguration configuration = Addressables.LoadAssetAsync<EntityStateConfiguration>(stateAddress)
                        .WaitForCompletion();
                    if (!configuration)
                    {
                        PantheonModule.Log.LogWarning("Lunar Aurelionite could not load state configuration " + stateAddress + ".");
                        continue;
                    }

                    System.Type stateType = (System.Type)configuration.targetType;
                    if (stateType == null)
                        continue;

                    foreach (HG.GeneralSerializer.SerializedField serialized in configuration.serializedFieldsCollection.serializedFields)
                    {
                        System.Reflection.FieldInfo field = stateType.GetField(serialized.fieldName,
                            System.Reflection.BindingFlags.Public
                            | System.Reflection.BindingFlags.NonPublic
                            | System.Reflection.BindingFlags.Instance
                            | System.Reflection.BindingFlags.Static);
                        // An unknown field name leaves value null, so no effect is found for it.
                        object value = field != null ? serialized.fieldValue.GetValue(field) : null;
                        // Values wrapped as EntityStateGameObject are unwrapped to their
                        // GameObject; any other value is used only if it is a GameObject itself.
                        GameObject effect = value is RoR2.AsyncManagement.EntityStateGameObject assetReference
                            ? assetReference.gameObject
                            : value as GameObject;
                        if (effect)
                            InspectPrefab(effect);
                    }
                }
                catch (System.Exception ex)
                {
                    PantheonModule.Log.LogWarning("Lunar Aurelionite visual setup skipped " + stateAddress + ": " + ex.Message);
                }
            }

            // Reports only the variants added by this call, the count after minus the count
            // before.
            PantheonModule.Log.LogInfo(string.Format("Prepared {0} moon-blue Aurelionite effect variants.", EffectVariants.Count - before));
        }

        /// <summary>
        /// Depth-first walk over the GameObject-typed instance fields of every component on the
        /// prefab, so effects referenced by a projectile or rock also get variants.
        /// </summary>
        private static void InspectPrefab(GameObject prefab)
        {
            int prefabId = prefab.GetInstanceID();
            // Add returns false for an id already seen, which ends recursion at repeats.
            if (!InspectedPrefabs.Add(prefabId))
                return;

            // Only pure visual effects belong in R2API's effect catalog. Projectiles and rocks are tinted
            // at runtime because their presentation needs an owner lookup rather than raw prefab IDs.
            if (!prefab.GetComponent<ProjectileController>() && !prefab.GetComponent<TitanRockController>())
                RegisterEffectVariant(prefab);

            // Projectiles and rocks are not cloned themselves, but the walk still descends into
            // them.
            foreach (Component component in prefab.GetComponents<Component>())
            {
                if (!component)
                    continue;

                System.Reflection.FieldInfo[] fields = component.GetType().GetFields(
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic);
                foreach (System.Reflection.FieldInfo field in fields)
                {
                    // Only fields declared exactly as GameObject are followed; arrays and lists of
                    // GameObject are not.
                    if (field.FieldType != typeof(GameObject))
                        continue;

                    GameObject nested;
                    try
                    {
                        // A field whose read throws is skipped instead of aborting the whole scan.
                        nested = field.GetValue(component) as GameObject;
                    }
                    catch
                    {
                        continue;
                    }

                    if (nested)
                        InspectPrefab(nested);
                }
            }
        }

        /// <summary>
        /// Clones the prefab, tints the clone and caches it under the source id. Only clones
        /// carrying an EffectComponent are submitted to ContentAddition.AddEffect; a rejected clone
        /// is destroyed and not cached.
        /// </summary>
        private static void RegisterEffectVariant(GameObject source)
        {
            int sourceId = source.GetInstanceID();
            if (EffectVariants.ContainsKey(sourceId))
                return;

            // The third argument is false, so the clone is not registered for networking.
            GameObject variant = PrefabAPI.InstantiateClone(source, source.name + "_LunarAurelionite", false);
            ApplyFullMoonTint(variant);
            if (variant.GetComponent<EffectComponent>() && !ContentAddition.AddEffect(variant))
            {
                Object.Destroy(variant);
                PantheonModule.Log.LogWarning("R2API rejected Lunar Aurelionite effect variant " + source.name + ".");
                return;
            }

            EffectVariants[sourceId] = variant;
        }

        /// <summary>
        /// Returns the source when it is null, has no entry, or its cached variant has been
        /// destroyed.
        /// </summary>
        private static GameObject GetEffectVariant(GameObject source)
        {
            if (!source)
                return source;

            GameObject variant;
            return EffectVariants.TryGetValue(source.GetInstanceID(), out variant) && variant ? variant : source;
        }

        /// <summary>
        /// Creates a fresh material per non-null slot on every call, so each projectile or effect
        /// root gets its own copies.
        /// </summary>
        private static void ApplyFullMoonTint(GameObject root)
        {
            // Presentation reads as full moon. Material replacement leaves shared sources untouched.
            Color moonBlue = new Color(0.34f, 0.72f, 1.35f, 1.0f);
            Color eventBlue = new Color(0.68f, 0.9f, 1.45f, 1.0f);

            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // The sharedMaterials getter returns an array copy, so the edited array has to be
                // assigned back below for the change to take effect.
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (!materials[i])
                        continue;

                    Material tinted = new Material(materials[i]);
                    tinted.name = materials[i].name + "_LunarAurelioniteEffect";
                    SetColorPreservingAlpha(tinted, "_Color", moonBlue);
                    SetColorPreservingAlpha(tinted, "_TintColor", moonBlue);
                    SetColorPreservingAlpha(tinted, "_EmissionColor", eventBlue);
                    SetColorPreservingAlpha(tinted, "_EmColor", eventBlue);
                    materials[i] = tinted;
                }
                renderer.sharedMaterials = materials;
            }

            foreach (ParticleSystem particle in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = particle.main;
                // Particles start at a random color between the two blues.
                main.startColor = new ParticleSystem.MinMaxGradient(moonBlue, eventBlue);
            }

            foreach (Light light in root.GetComponentsInChildren<Light>(true))
                light.color = eventBlue;

            foreach (Projector projector in root.GetComponentsInChildren<Projector>(true))
            {
                if (!projector.material)
                    continue;

                // Projectors get a copied material as well, so the shared projector material is
                // left unchanged.
                Material tinted = new Material(projector.material);
                SetColorPreservingAlpha(tinted, "_Color", moonBlue);
                SetColorPreservingAlpha(tinted, "_TintColor", moonBlue);
                SetColorPreservingAlpha(tinted, "_EmissionColor", eventBlue);
                projector.material = tinted;
            }
        }

        /// <summary>
        /// Replaces the CharacterModel's default materials and every child renderer's materials
        /// with cached derived variants, then recolors particles, lights, lines and trails.
        /// Repeated calls reuse the same variants.
        /// </summary>
        internal static void ApplyBodyTint(GameObject root)
        {
            // Asset prefabs are read-only. Use derived materials rather than mutating shared Titan assets.
            Color moonSurface = new Color(0.13f, 0.28f, 0.62f, 1f);
            Color lunarEdge = new Color(0.42f, 0.72f, 1.35f, 1f);

            CharacterModel characterModel = root.GetComponent<CharacterModel>();
            if (characterModel)
            {
                CharacterModel.RendererInfo[] rendererInfos = characterModel.baseRendererInfos;
                for (int i = 0; i < rendererInfos.Length; i++)
                {
                    Material source = rendererInfos[i].defaultMaterial;
                    if (!source)
                        continue;

                    rendererInfos[i].defaultMaterial = GetBodyMaterialVariant(source, moonSurface, lunarEdge);
                    // The address is cleared so only the derived material remains recorded for
                    // this renderer slot.
                    rendererInfos[i].defaultMaterialAddress = null;
                }

                characterModel.baseRendererInfos = rendererInfos;
                // Sets forceUpdate on the CharacterModel after the edited renderer infos are
                // assigned back.
                characterModel.forceUpdate = true;
            }

            // Child renderers are also tinted directly, covering any that are not listed in
            // baseRendererInfos.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material source = materials[i];
                    if (!source)
                        continue;

                    materials[i] = GetBodyMaterialVariant(source, moonSurface, lunarEdge);
                }

                renderer.sharedMaterials = materials;
            }

            foreach (ParticleSystem particle in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = particle.main;
                main.startColor = new ParticleSystem.MinMaxGradient(moonSurface, lunarEdge);
            }

            foreach (Light light in root.GetComponentsInChildren<Light>(true))
                light.color = lunarEdge;

            foreach (LineRenderer line in root.GetComponentsInChildren<LineRenderer>(true))
            {
                line.startColor = lunarEdge;
                line.endColor = moonSurface;
            }

            foreach (TrailRenderer trail in root.GetComponentsInChildren<TrailRenderer>(true))
            {
                trail.startColor = lunarEdge;
                trail.endColor = moonSurface;
            }
        }

        /// <summary>
        /// The suffix check makes tinting idempotent. A material X gets the variant
        /// X_LunarAurelioniteBody, and passing that variant back returns it unchanged instead of
        /// deriving another from it.
        /// </summary>
        private static Material GetBodyMaterialVariant(Material source, Color surface, Color edge)
        {
            if (source.name.EndsWith("_LunarAurelioniteBody", System.StringComparison.Ordinal))
                return source;

            int sourceId = source.GetInstanceID();
            Material variant;
            // A cached variant that has been destroyed fails the check and is rebuilt under the
            // same id.
            if (BodyMaterialVariants.TryGetValue(sourceId, out variant) && variant)
                return variant;

            variant = new Material(source);
            variant.name = source.name + "_LunarAurelioniteBody";
            SetColorPreservingAlpha(variant, "_Color", surface);
            SetColorPreservingAlpha(variant, "_TintColor", surface);
            SetColorPreservingAlpha(variant, "_MainColor", surface);
            SetColorPreservingAlpha(variant, "_FresnelColor", edge);
            SetColorPreservingAlpha(variant, "_SpecularColor", edge);
            BodyMaterialVariants[sourceId] = variant;
            return variant;
        }

        /// <summary>
        /// Properties the shader lacks are skipped. Otherwise the RGB is replaced and the existing
        /// alpha kept, so an alpha of 0.5 stays 0.5.
        /// </summary>
        private static void SetColorPreservingAlpha(Material material, string property, Color color)
        {
            if (!material.HasProperty(property))
                return;

            color.a = material.GetColor(property).a;
            material.SetColor(property, color);
        }

        private static string NetworkRole()
        {
            return NetworkServer.active ? "server" : "client";
        }
    }

    /// <summary>
    /// Server-side component on the second titan's master. After 0.5 seconds it tops up the boost
    /// items once from the first titan's master, and on the first fixed update after phase three
    /// ends it kills its master.
    /// </summary>
    internal sealed class LunarAurelionitePhaseLifetime : MonoBehaviour
    {
        private CharacterMaster master;
        private CharacterMaster boostSource;
        private bool boostsSynchronized;
        /// <summary>
        /// Countdown in seconds before the one-time boost top-up.
        /// </summary>
        private float boostSyncTimer = 0.5f;

        private void Awake()
        {
            master = GetComponent<CharacterMaster>();
        }

        internal void Initialize(CharacterMaster source)
        {
            boostSource = source;
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active)
                return;

            if (!boostsSynchronized)
            {
                boostSyncTimer -= Time.fixedDeltaTime;
                if (boostSyncTimer <= 0f)
                {
                    // Set before copying, so the top-up runs only once.
                    boostsSynchronized = true;
                    LunarAurelioniteModule.CopyBoostItem(boostSource, master, RoR2Content.Items.BoostHp);
                    LunarAurelioniteModule.CopyBoostItem(boostSource, master, RoR2Content.Items.BoostDamage);
                    master.GetBody()?.RecalculateStats();
                }
            }

            // The phase check runs every fixed update, including the one that performs the top-up.
            if (LunarAurelioniteModule.IsNewSonPhaseThreeActive())
                return;

            // Disabled first so the kill is issued only once.
            enabled = false;
            if (master)
                master.TrueKill();
        }
    }

    /// <summary>
    /// Marks a body as converted and keeps its model tinted, including after the skin is reapplied.
    /// </summary>
    internal sealed class LunarAurelioniteVisualController : MonoBehaviour
    {
        private CharacterBody body;
        private Transform modelTransform;
        private ModelSkinController skinController;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        /// <summary>
        /// Polls for up to 300 frames until the model exists and the skin controller is absent or
        /// reports a non-negative skin index. If the model never appears, nothing is tinted; if the
        /// index stays negative, tinting proceeds after the last frame anyway.
        /// </summary>
        private IEnumerator Start()
        {
            // Skin materialization completes some frames after body Awake.
            for (int frame = 0; frame < 300; frame++)
            {
                if (body && body.modelLocator && body.modelLocator.modelTransform)
                {
                    modelTransform = body.modelLocator.modelTransform;
                    skinController = modelTransform.GetComponent<ModelSkinController>();
                    // Clients can observe a negative index while their local skin controller is still initializing.
                    if (!skinController || skinController.currentSkinIndex >= 0)
                        break;
                }
                yield return null;
            }

            if (!modelTransform)
                yield break;

            // Subscribing to skin changes means a later skin application is tinted again.
            if (skinController)
                skinController.onSkinApplied += OnSkinApplied;
            ApplyVisuals();
            // Tints once now and once more a frame later.
            yield return null;
            ApplyVisuals();
        }

        /// <summary>
        /// Unsubscribes so the skin controller keeps no reference to this destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            if (skinController)
                skinController.onSkinApplied -= OnSkinApplied;
        }

        private void OnSkinApplied(int skinIndex)
        {
            ApplyVisuals();
        }

        private void ApplyVisuals()
        {
            if (modelTransform)
                LunarAurelioniteModule.ApplyBodyTint(modelTransform.gameObject);
        }
    }
}
