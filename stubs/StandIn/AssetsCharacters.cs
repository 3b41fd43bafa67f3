// Stand-in for the game's asset bundles: character bodies, masters, displays, skins and spawn cards, written from this plugin's calls.
using System;
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace StandIn
{
    public static partial class AssetTable
    {
        private static readonly string[] SlotNames = { "Primary", "Secondary", "Utility", "Special" };

        // What the plugin reads from a particular body or display beyond the common parts: the
        // SkillDef type and activation state per slot, skill slots found by family name, extra
        // components, the initial state of the weapon machine, parts of the model.
        private sealed class CharacterSpec
        {
            public Type[] Skills = new Type[4];
            public Type[] States = new Type[4];
            public string[] ExtraSlots = Array.Empty<string>();
            public Type[] Components = Type.EmptyTypes;
            public Type BodyInitialState;
            public Type WeaponInitialState;
            public string[] Children = Array.Empty<string>();
            public Action<GameObject> Model;
            public Action<GameObject> Prefab;
        }

        // Seeker's prefabs carry an inactive child with the expansion requirement (the plugin strips it from its clones).
        private static void RequiresExpansion(GameObject prefab)
        {
            GameObject requirement = Child(prefab, "ExpansionRequirement");
            requirement.SetActive(false);
            requirement.AddComponent<RoR2.ExpansionManagement.ExpansionRequirementComponent>();
        }

        // A survivor's body interacts: the plugin reads Commando's reach from its Interactor.
        private static readonly Type[] Survivor = { typeof(Interactor), typeof(InteractionDriver) };

        private static readonly Dictionary<string, CharacterSpec> Characters = new Dictionary<string, CharacterSpec>
        {
            ["CommandoBody"] = new CharacterSpec
            {
                Skills = new[] { typeof(SteppedSkillDef), null, null, null },
                // Commando's primary fires its pistols; Loader's utility charges its fist.
                States = new[] { typeof(EntityStates.Commando.CommandoWeapon.FirePistol2), null, null, null },
                Components = Survivor,
                // The plugin lends Commando's camera settings to player bodies without their own.
                Prefab = prefab => prefab.AddComponent<CameraTargetParams>().cameraParams = Shared("ccpStandard", Asset<CharacterCameraParams>),
            },
            ["HuntressBody"] = new CharacterSpec { Components = Survivor },
            ["ToolbotBody"] = new CharacterSpec { Components = Survivor },
            // Railgunner's secondary scope is a RailgunSkillDef; the plugin copies it.
            ["RailgunnerBody"] = new CharacterSpec
            {
                Skills = new[] { null, typeof(RailgunSkillDef), null, null },
                Components = Survivor,
            },
            ["LoaderBody"] = new CharacterSpec
            {
                States = new[] { null, null, typeof(EntityStates.Loader.ChargeFist), null },
                Components = Survivor,
                Model = model => { HitBoxGroup(model, "Punch"); HitBoxGroup(model, "PunchLollypop"); },
            },
            ["SeekerBody"] = new CharacterSpec
            {
                Components = Survivor,
                Prefab = RequiresExpansion,
                // Spirit Punch and Sojourn: the states the plugin's Resonator keeps from Seeker's primary and utility.
                States = new[] { typeof(EntityStates.Seeker.SpiritPunch), null, typeof(EntityStates.Seeker.Sojourn), null },
                ExtraSlots = new[] { "Passive" },
                WeaponInitialState = typeof(EntityStates.Seeker.SeekerInitialWeaponState),
            },
            ["BrotherBody"] = new CharacterSpec
            {
                States = new[] { null, null, null, typeof(EntityStates.BrotherMonster.EnterSkyLeap) },
                BodyInitialState = typeof(EntityStates.BrotherMonster.SkySpawnState),
                Children = new[] { "MuzzleUlt" },
            },
            ["BrotherHurtBody"] = new CharacterSpec
            {
                States = new[] { typeof(EntityStates.BrotherMonster.Weapon.FireLunarShardsHurt), null, null, typeof(EntityStates.BrotherMonster.FistSlam) },
                Components = new[] { typeof(ReturnStolenItemsOnGettingHit) },
            },
            ["SolusHeartBody"] = new CharacterSpec
            {
                Model = model =>
                {
                    model.AddComponent<RoR2.SolusWeb.ChipAnimator>();
                    foreach (string name in new[] { "silhouette_giant", "silhouette_rattled", "silhouette_default" })
                    {
                        GameObject silhouette = Child(model, name);
                        silhouette.AddComponent<RoR2.SolusWeb.ChipSilhouette>().projectileMuzzleTransforms = new[] { Child(silhouette, "Muzzle").transform };
                    }
                },
            },
            // Mithrix's AI also drives his ultimate (UltEnterState), held back until he is hurt.
            ["BrotherMaster"] = new CharacterSpec
            {
                Prefab = master =>
                {
                    var ult = master.AddComponent<AISkillDriver>();
                    ult.customName = "CastUlt";
                    ult.skillSlot = SkillSlot.Special;
                    ult.requiredSkill = DefaultSkill("BrotherBody", "Ult", null, typeof(EntityStates.BrotherMonster.UltEnterState));
                    ult.maxUserHealthFraction = 0.5f;
                },
            },
            ["SeekerDisplay"] = new CharacterSpec { Prefab = RequiresExpansion },
            ["SeekerMonsterMaster"] = new CharacterSpec { Prefab = RequiresExpansion },
            ["VoidSurvivorDisplay"] = new CharacterSpec { Model = model => MeshPart(model, "VoidSurvivorChargeCrabCannon") },
        };

        private static readonly CharacterSpec Plain = new CharacterSpec();
        private static CharacterSpec SpecOf(string name) => Characters.TryGetValue(name, out CharacterSpec spec) ? spec : Plain;

        // The clips the plugin looks up by name in an animator controller.
        private static readonly Dictionary<string, string[]> AnimationClips = new Dictionary<string, string[]>
        {
            ["animSeeker"] = new[] { "SeekerArmature|Idle" },
        };

        internal static HitBoxGroup HitBoxGroup(GameObject model, string groupName)
        {
            var group = model.AddComponent<HitBoxGroup>();
            group.groupName = groupName;
            group.hitBoxes = new[] { Child(model, groupName + "HitBox").AddComponent<HitBox>() };
            return group;
        }

        // "CommandoMonsterMaster" -> "CommandoBody", "ScavLunar1Master" -> "ScavLunar1Body".
        internal static string BodyNameOf(string masterName) =>
            masterName.Contains("MonsterMaster") ? masterName.Replace("MonsterMaster", "Body") : masterName.Replace("Master", "Body");

        internal static string BaseNameOf(string bodyName) =>
            bodyName.EndsWith("Body", StringComparison.Ordinal) ? bodyName.Substring(0, bodyName.Length - 4) : bodyName;

        // ---- skills ----
        internal static SkillDef DefaultSkill(string bodyName, string slotName, Type type, Type state)
        {
            var skill = (SkillDef)ScriptableObject.CreateInstance(type ?? typeof(SkillDef));
            if (state != null) skill.activationState = new EntityStates.SerializableEntityStateType(state);
            // Every skill built here runs on the Weapon machine, whereas in the game each skill
            // names its own machine, and movement skills such as Commando's dodge run on Body.
            skill.activationStateMachineName = "Weapon";
            string baseName = BaseNameOf(bodyName);
            skill.name = bodyName + slotName;
            skill.skillName = slotName;
            skill.skillNameToken = baseName.ToUpperInvariant() + "_" + slotName.ToUpperInvariant() + "_NAME";
            skill.skillDescriptionToken = baseName.ToUpperInvariant() + "_" + slotName.ToUpperInvariant() + "_DESCRIPTION";
            skill.icon = Sprite("tex" + baseName + slotName + "Icon");
            return skill;
        }

        // "SeekerBody", "Passive" -> the family "SeekerBodyPassiveFamily" with one default skill.
        internal static GenericSkill Slot(GameObject body, string slotName, Type skillType, Type state)
        {
            var family = Asset<SkillFamily>(body.name + slotName + "Family");
            family.variants = new[] { new SkillFamily.Variant { skillDef = DefaultSkill(body.name, slotName, skillType, state) } };
            var slot = body.AddComponent<GenericSkill>();
            slot.skillName = slotName;
            slot.skillFamily = family;
            return slot;
        }

        // ---- models ----
        // A character model: CharacterModel, ChildLocator (with the named children), ModelSkinController
        // with the default skin, Animator and one skinned renderer with a material.
        internal static GameObject CharacterModelObject(GameObject parent, string baseName, CharacterBody body, string[] children)
        {
            GameObject model = Child(parent, "mdl" + baseName);
            GameObject meshObject = Child(model, baseName + "Mesh");
            var renderer = meshObject.AddComponent<SkinnedMeshRenderer>();
            // This stub gives each model one tiny tetrahedron mesh and a blank Standard material.
            // The game's models carry their own meshes and materials, often across several
            // renderers.
            renderer.sharedMesh = Mesh(baseName + "Mesh");
            renderer.sharedMaterial = Material("mat" + baseName);

            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;
            characterModel.baseRendererInfos = new[]
            {
                new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = renderer.sharedMaterial },
            };
            var pairs = new List<ChildLocator.NameTransformPair>();
            foreach (string childName in children)
                pairs.Add(new ChildLocator.NameTransformPair { name = childName, transform = Child(model, childName).transform });
            model.AddComponent<ChildLocator>().transformPairs = pairs.ToArray();
            var skins = model.AddComponent<ModelSkinController>();
            skins.characterModel = characterModel;
            SkinDef skin = Shared("skin" + baseName + "Default", Skin);
            if (!skin.rootObject) skin.rootObject = model;
            skins.skins = new[] { skin };
            model.AddComponent<Animator>().runtimeAnimatorController = Shared("anim" + baseName, AnimatorController);
            return model;
        }

        internal static SkinDef Skin(string name)
        {
            var skin = Asset<SkinDef>(name);
            skin.nameToken = name.ToUpperInvariant() + "_NAME";
            skin.icon = Sprite("tex" + name + "Icon");
            skin.skinDefParams = Asset<SkinDefParams>(name + "Params");
            return skin;
        }

        internal static RuntimeAnimatorController AnimatorController(string name)
        {
            var controller = Named(new RuntimeAnimatorController(), name);
            if (AnimationClips.TryGetValue(name, out string[] clips))
                controller.animationClips = Array.ConvertAll(clips, clip => Named(new AnimationClip { length = 1f }, clip));
            return controller;
        }

        // ---- bodies ----
        internal static GameObject Body(string name) => Shared(name, n =>
        {
            GameObject body = BuildBody(n);
            builtBodies.Add(body);
            return body;
        });

        private static GameObject BuildBody(string name)
        {
            string baseName = BaseNameOf(name);
            CharacterSpec spec = SpecOf(name);
            GameObject prefab = Prefab(name);
            prefab.AddComponent<NetworkIdentity>().localPlayerAuthority = true;
            var body = prefab.AddComponent<CharacterBody>();
            body.aimOriginTransform = Child(prefab, "AimOrigin").transform;
            body.coreTransform = Child(prefab, "Core").transform;
            body.baseNameToken = baseName.ToUpperInvariant() + "_BODY_NAME";
            body.subtitleNameToken = baseName.ToUpperInvariant() + "_BODY_SUBTITLE";
            body.portraitIcon = Texture("tex" + baseName + "Icon");
            prefab.AddComponent<TeamComponent>();
            prefab.AddComponent<HealthComponent>();
            prefab.AddComponent<InputBankTest>();
            // The motor drives its body through the kinematic motor beside it.
            var kinematic = (prefab.AddComponent<CharacterMotor>().Motor = prefab.AddComponent<KinematicCharacterController.KinematicCharacterMotor>());
            prefab.AddComponent<CharacterDirection>();
            // As the prefab is saved: the kinematic motor holds the body's capsule, sized to its own values.
            kinematic.Capsule = prefab.AddComponent<CapsuleCollider>();
            kinematic.SetCapsuleDimensions(kinematic.CapsuleRadius, kinematic.CapsuleHeight, kinematic.CapsuleYOffset);
            foreach (Type type in spec.Components) prefab.AddComponent(type);

            EntityStateMachine bodyMachine = Machine(prefab, "Body", spec.BodyInitialState);
            EntityStateMachine weaponMachine = Machine(prefab, "Weapon", spec.WeaponInitialState);
            var network = prefab.AddComponent<NetworkStateMachine>();
            typeof(NetworkStateMachine).GetField("stateMachines", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(network, new[] { bodyMachine, weaponMachine });
            var death = prefab.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = bodyMachine;
            death.idleStateMachine = new[] { weaponMachine };

            var locator = prefab.AddComponent<SkillLocator>();
            var slots = new GenericSkill[4];
            // Every body here gets all four slots, each with a one-variant family holding a
            // generated default skill. The game's bodies carry their own families, with alternate
            // variants for survivors and fewer slots on some monsters.
            for (int i = 0; i < 4; i++) slots[i] = Slot(prefab, SlotNames[i], spec.Skills[i], spec.States[i]);
            foreach (string slotName in spec.ExtraSlots) Slot(prefab, slotName, null, null);
            locator.primary = slots[0];
            locator.secondary = slots[1];
            locator.utility = slots[2];
            locator.special = slots[3];

            GameObject modelBase = Child(prefab, "ModelBase");
            GameObject model = CharacterModelObject(modelBase, baseName, body, spec.Children);
            prefab.AddComponent<ModelLocator>().modelTransform = model.transform;
            body.hurtBoxGroup = HurtBoxes(model, prefab.GetComponent<HealthComponent>());
            body.mainHurtBox = body.hurtBoxGroup.mainHurtBox;
            spec.Model?.Invoke(model);
            spec.Prefab?.Invoke(prefab);
            return prefab;
        }

        // One bullseye hurt box with a collider, in the model's HurtBoxGroup.
        private static HurtBoxGroup HurtBoxes(GameObject model, HealthComponent health)
        {
            var group = model.AddComponent<HurtBoxGroup>();
            var hurtBox = Child(model, "MainHurtBox").AddComponent<HurtBox>();
            hurtBox.healthComponent = health;
            hurtBox.hurtBoxGroup = group;
            hurtBox.indexInGroup = 0;
            hurtBox.isBullseye = true;
            hurtBox.collider = hurtBox.gameObject.AddComponent<CapsuleCollider>();
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
            group.bullseyeCount = 1;
            return group;
        }

        // A state machine that starts in (initial ?? Idle) and returns to Idle.
        private static EntityStateMachine Machine(GameObject prefab, string customName, Type initial)
        {
            var machine = prefab.AddComponent<EntityStateMachine>();
            machine.customName = customName;
            machine.initialStateType = new EntityStates.SerializableEntityStateType(initial ?? typeof(EntityStates.Idle));
            // Both machines fall back to Idle in this stub, unlike the game, where a character's
            // Body machine returns to a character-main state such as GenericCharacterMain.
            machine.mainStateType = new EntityStates.SerializableEntityStateType(typeof(EntityStates.Idle));
            return machine;
        }

        // ---- survivor displays ----
        internal static GameObject Display(string name) => Shared(name, n =>
        {
            GameObject prefab = Prefab(n);
            string baseName = n.EndsWith("Display", StringComparison.Ordinal) ? n.Substring(0, n.Length - 7) : n;
            CharacterSpec spec = SpecOf(n);
            GameObject model = CharacterModelObject(prefab, baseName, null, spec.Children);
            spec.Model?.Invoke(model);
            spec.Prefab?.Invoke(prefab);
            return prefab;
        });

        // ---- masters ----
        internal static GameObject Master(string name) => Shared(name, n =>
        {
            GameObject prefab = Prefab(n);
            prefab.AddComponent<NetworkIdentity>();
            var master = prefab.AddComponent<CharacterMaster>();
            prefab.AddComponent<Inventory>();
            master.bodyPrefab = Body(BodyNameOf(n));
            prefab.AddComponent<BaseAI>();
            SkillLocator skills = master.bodyPrefab.GetComponent<SkillLocator>();
            for (int i = 0; i < 4; i++)
            {
                // Each master here gets exactly one AISkillDriver per slot, named after the slot,
                // with default targeting and movement settings. The game's masters carry their own
                // driver lists, tuned per monster.
                var driver = prefab.AddComponent<AISkillDriver>();
                driver.customName = SlotNames[i];
                driver.skillSlot = (SkillSlot)i;
                driver.requiredSkill = skills.GetSkill((SkillSlot)i).skillFamily.defaultSkillDef;
            }
            SpecOf(n).Prefab?.Invoke(prefab);
            return prefab;
        });

        // The master that spawns this body: one the plugin added, or for one of the game's bodies
        // built here, the game's "<Name>Master".
        internal static GameObject MasterFor(GameObject bodyPrefab)
        {
            foreach (GameObject master in R2API.ContentAddition.MasterPrefabs)
                if (master && master.GetComponent<CharacterMaster>() is CharacterMaster m && m && m.bodyPrefab == bodyPrefab) return master;
            return builtBodies.Contains(bodyPrefab) ? Master(BaseNameOf(bodyPrefab.name) + "Master") : null;
        }

        // ---- spawn cards ----
        // "cscBrother" -> a CharacterSpawnCard whose prefab is the master "BrotherMaster".
        internal static CharacterSpawnCard CharacterCard(string name) => Shared(name, n =>
        {
            var card = Asset<CharacterSpawnCard>(n);
            card.prefab = Master(n.Substring(3) + "Master");
            return card;
        });
    }
}
