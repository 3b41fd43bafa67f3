// Stand-in for the game's asset bundles: the assets behind the game's own content definitions, written from this plugin's calls.
using System;
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace StandIn
{
    public static partial class AssetTable
    {
        // What the plugin reads from particular content definitions of the game (RoR2Content,
        // DLC*Content), by definition name.
        private static readonly Dictionary<string, Action<ScriptableObject>> NativeParts = new Dictionary<string, Action<ScriptableObject>>
        {
            // Rebirth's extra rule-choice UI: a prefab with the tooltip controller and its inspect panel.
            ["Rebirth"] = def =>
            {
                GameObject ui = Prefab("RebirthExtraUIDisplay");
                GameObject panel = Child(ui, "InspectPanel");
                Child(ui, "Tooltip").AddComponent<ArtifactOfRebirthTooltipController>().inspectPanelController = panel.AddComponent<InspectPanelController>();
                ((ArtifactDef)def).extraUIDisplayPrefab = ui;
            },
            // The lunar pickups the plugin's artifacts tell apart by tier.
            ["LunarDagger"] = def => ((ItemDef)def).tier = ItemTier.Lunar,
            ["LunarTrinket"] = def => ((ItemDef)def).tier = ItemTier.Lunar,
            ["LunarSun"] = def => ((ItemDef)def).tier = ItemTier.Lunar,
            ["Tonic"] = def => ((EquipmentDef)def).isLunar = true,
        };

        // The game's own definition named so in its content classes (RoR2Content.Items.X,
        // DLC3Content.Items.X ...), or null: an address of a game item hands back that same object.
        internal static T NativeContent<T>(string name) where T : UnityEngine.Object
        {
            foreach (Type content in typeof(ItemDef).Assembly.GetTypes())
                if (content.Namespace == "RoR2" && content.IsAbstract && content.IsSealed && content.Name.EndsWith("Content", StringComparison.Ordinal))
                    foreach (Type group in content.GetNestedTypes())
                    {
                        FieldInfo field = group.GetField(name, BindingFlags.Public | BindingFlags.Static);
                        if (field != null && typeof(T).IsAssignableFrom(field.FieldType)) return (T)field.GetValue(null);
                    }
            return null;
        }

        // The game's bodies that the plugin looks up by name in BodyCatalog (they are in the game's
        // catalog whether or not an address of theirs was loaded), then every other body built here.
        private static readonly string[] NativeBodyNames =
        {
            "BeetleBody", "BeetleQueen2Body", "BrotherBody", "BrotherHurtBody", "CaptainBody", "ClayBossBody", "CommandoBody",
            "Drone1Body", "ElectricWormBody", "EngiBody", "EquipmentDroneBody", "FalseSonBody", "FalseSonBossBody",
            "GrandParentBody", "GravekeeperBody", "HalcyoniteBody", "HereticBody", "HuntressBody", "ImpBossBody", "LemurianBody",
            "LoaderBody", "LunarExploderBody", "LunarGolemBody", "LunarWispBody", "MegaConstructBody", "RailgunnerBody",
            "RoboBallBossBody", "ShopkeeperBody", "SolusHeartBody", "SuperRoboBallBossBody", "TitanBody", "TitanGoldBody",
            "VagrantBody", "WispBody",
        };

        private static readonly List<GameObject> builtBodies = new List<GameObject>();

        public static IEnumerable<GameObject> NativeBodies
        {
            get
            {
                foreach (string name in NativeBodyNames) Body(name);
                return builtBodies.ToArray();
            }
        }

        // The game's survivors (in its SurvivorCatalog whether or not an address of theirs was
        // loaded): one per body built as a survivor's, i.e. a body that interacts.
        private static readonly List<SurvivorDef> nativeSurvivors = new List<SurvivorDef>();

        public static IEnumerable<SurvivorDef> NativeSurvivors
        {
            get
            {
                if (nativeSurvivors.Count == 0)
                    foreach (KeyValuePair<string, CharacterSpec> character in Characters)
                        if (character.Value.Components == Survivor && character.Key.EndsWith("Body", StringComparison.Ordinal))
                        {
                            var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
                            survivor.cachedName = BaseNameOf(character.Key);
                            survivor.bodyPrefab = Body(character.Key);
                            nativeSurvivors.Add(survivor);
                        }
                return nativeSurvivors.ToArray();
            }
        }

        // ---- entity state configurations ----
        // The game's load applies an EntityStateConfiguration to each state type: every asset field
        // of the state (SkillDef, prefab, pattern ...) then holds its asset.
        private static bool statesConfigured;

        public static void ConfigureGameStates()
        {
            if (statesConfigured) return;
            statesConfigured = true;
            foreach (Type type in typeof(EntityStates.EntityState).Assembly.GetTypes())
                if (typeof(EntityStates.EntityState).IsAssignableFrom(type))
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly))
                        if (typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType) && !field.IsInitOnly && !(UnityEngine.Object)field.GetValue(null))
                            field.SetValue(null, StateFieldValue(type, field));
        }

        // After that load, a new state of one of the game's own types (as its constructor does in
        // the game) gets its configuration's asset in each serialized asset-typed instance field,
        // inherited ones included; a state type of a plugin has no configuration.
        public static void ConfigureState(EntityStates.EntityState state)
        {
            Type type = state.GetType();
            if (!statesConfigured || type.Assembly != typeof(EntityStates.EntityState).Assembly) return;
            for (Type t = type; t != null && t != typeof(EntityStates.EntityState); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType) && field.IsDefined(typeof(SerializeField), true)
                        && !(UnityEngine.Object)field.GetValue(state))
                        field.SetValue(state, StateFieldValue(type, field));
        }

        // "EntityStates.TitanMonster.RechargeRocks" -> its configuration: the target type and one
        // serialized field per asset field of that type (a type the stand-in lacks keeps its name only).
        internal static EntityStateConfiguration StateConfiguration(string name) => Shared(name, n =>
        {
            var configuration = Asset<EntityStateConfiguration>(n);
            Type type = typeof(EntityStates.EntityState).Assembly.GetType(n, false);
            configuration.targetType = type != null ? new HG.SerializableSystemType(type) : new HG.SerializableSystemType { typeName = n };
            var fields = new List<HG.GeneralSerializer.SerializedField>();
            if (type != null)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType))
                        fields.Add(new HG.GeneralSerializer.SerializedField
                        {
                            fieldName = field.Name,
                            fieldValue = new HG.GeneralSerializer.SerializedValue { objectValue = StateFieldValue(type, field) },
                        });
            configuration.serializedFieldsCollection = new HG.GeneralSerializer.SerializedFieldCollection { serializedFields = fields.ToArray() };
            return configuration;
        });

        // The asset one field of a state holds, shared between the configuration and the static.
        private static UnityEngine.Object StateFieldValue(Type state, FieldInfo field)
        {
            string name = state.Name + "." + field.Name;
            Type type = field.FieldType;
            if (type == typeof(GameObject))
                return field.Name.IndexOf("projectile", StringComparison.OrdinalIgnoreCase) >= 0 ? Projectile(null)(name) : Effect(name);
            return Shared(name, n => (UnityEngine.Object)Blank(n, type));
        }

        // Fills in the assets of one of the game's content definitions as it is made.
        public static void Native(ScriptableObject def)
        {
            switch (def)
            {
                case ItemDef item:
                    item.pickupIconSprite = Sprite("tex" + item.name + "Icon");
                    item.pickupModelPrefab = PickupModel("Pickup" + item.name);
                    break;
                case EquipmentDef equipment:
                    equipment.pickupIconSprite = Sprite("tex" + equipment.name + "Icon");
                    equipment.pickupModelPrefab = PickupModel("Pickup" + equipment.name);
                    break;
            }
            if (NativeParts.TryGetValue(def.name, out Action<ScriptableObject> parts)) parts(def);
        }
    }
}
