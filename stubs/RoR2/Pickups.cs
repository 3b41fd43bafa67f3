// Stand-in for the game's RoR2 assembly (pickups, purchases, shrines), written from this plugin's calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public struct PickupIndex : IEquatable<PickupIndex>, IComparable<PickupIndex>
    {
        public static readonly PickupIndex none = new PickupIndex(-1);

        public readonly int value;

        public PickupIndex(int value) { this.value = value < 0 ? -1 : value; }

        public bool isValid => value >= 0 && value < PickupCatalog.pickupCount;

        public PickupDef pickupDef => PickupCatalog.GetPickupDef(this);

        public ItemIndex itemIndex => pickupDef?.itemIndex ?? ItemIndex.None;

        public EquipmentIndex equipmentIndex => pickupDef?.equipmentIndex ?? EquipmentIndex.None;

        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public static bool operator <(PickupIndex a, PickupIndex b) => a.value < b.value;
        public static bool operator >(PickupIndex a, PickupIndex b) => a.value > b.value;
        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object obj) => obj is PickupIndex other && Equals(other);
        public override int GetHashCode() => value;
        public int CompareTo(PickupIndex other) => value.CompareTo(other.value);
        public override string ToString() => pickupDef?.internalName ?? "PickupIndex.none";
    }

    public struct UniquePickup : IEquatable<UniquePickup>
    {
        public static readonly UniquePickup none = new UniquePickup(PickupIndex.none);

        public PickupIndex pickupIndex;
        public float decayValue;
        public int upgradeValue;

        public UniquePickup(PickupIndex pickupIndex)
        {
            this.pickupIndex = pickupIndex;
            decayValue = 0f;
            upgradeValue = 0;
        }

        public bool isValid => pickupIndex.isValid;

        public bool isTempItem => decayValue > 0f;

        public UniquePickup WithPickupIndex(PickupIndex newPickupIndex)
        {
            UniquePickup copy = this;
            copy.pickupIndex = newPickupIndex;
            return copy;
        }

        public bool Equals(UniquePickup other) => pickupIndex == other.pickupIndex && decayValue == other.decayValue && upgradeValue == other.upgradeValue;
        public override bool Equals(object obj) => obj is UniquePickup other && Equals(other);
        public override int GetHashCode() => (pickupIndex.value, decayValue, upgradeValue).GetHashCode();
        public static bool operator ==(UniquePickup a, UniquePickup b) => a.Equals(b);
        public static bool operator !=(UniquePickup a, UniquePickup b) => !a.Equals(b);
    }

    public enum MiscPickupIndex
    {
        None = -1
    }

    public class MiscPickupDef : ScriptableObject
    {
        public MiscPickupIndex miscPickupIndex = MiscPickupIndex.None;
    }

    public class PickupDef
    {
        public string internalName;
        public PickupIndex pickupIndex = PickupIndex.none;
        public GameObject displayPrefab;
        public string nameToken = "???";
        public Color baseColor;
        public Color darkColor;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public DroneIndex droneIndex = DroneIndex.None;
        public MiscPickupIndex miscPickupIndex = MiscPickupIndex.None;
        public ItemTier itemTier = ItemTier.NoTier;
        public bool isLunar;
        public bool isBoss;
        public Texture iconTexture;
        public Sprite iconSprite;
    }

    // Holds one pickup per item, equipment, drone and misc pickup that the game's catalogs hold,
    // plus whatever modifyPickups adds; indices are handed out in the order the pickups are added.
    public static class PickupCatalog
    {
        private static readonly List<PickupDef> entries = new List<PickupDef>();
        private static readonly Dictionary<string, PickupIndex> byName = new Dictionary<string, PickupIndex>();
        private static readonly Dictionary<ItemIndex, PickupIndex> byItem = new Dictionary<ItemIndex, PickupIndex>();
        private static readonly Dictionary<EquipmentIndex, PickupIndex> byEquipment = new Dictionary<EquipmentIndex, PickupIndex>();
        private static readonly Dictionary<DroneIndex, PickupIndex> byDrone = new Dictionary<DroneIndex, PickupIndex>();
        private static readonly Dictionary<MiscPickupIndex, PickupIndex> byMisc = new Dictionary<MiscPickupIndex, PickupIndex>();

        public static event Action<List<PickupDef>> modifyPickups;

        public static int pickupCount => entries.Count;

        public static IEnumerable<PickupIndex> allPickupIndices
        {
            get { for (int i = 0; i < entries.Count; i++) yield return new PickupIndex(i); }
        }

        // Rebuilds the catalog from the item, equipment and drone catalogs, letting modifyPickups add to it.
        public static void Init()
        {
            // No misc pickups are made here, so byMisc stays empty unless modifyPickups adds some;
            // the game also makes one pickup for each misc pickup, such as lunar coins.
            List<PickupDef> pickups = new List<PickupDef>();
            for (int i = 0; i < ItemCatalog.itemCount; i++) pickups.Add(CreateItemPickup((ItemIndex)i));
            foreach (EquipmentDef equipment in EquipmentCatalog.equipmentDefs)
                pickups.Add(CreateEquipmentPickup(equipment.equipmentIndex));
            for (int i = 0; i < DroneCatalog.droneCount; i++) pickups.Add(CreateDronePickup((DroneIndex)i));
            modifyPickups?.Invoke(pickups);
            SetEntries(pickups);
        }

        public static void SetEntries(List<PickupDef> pickupDefs)
        {
            entries.Clear();
            byName.Clear();
            byItem.Clear();
            byEquipment.Clear();
            byDrone.Clear();
            byMisc.Clear();
            foreach (PickupDef def in pickupDefs) Add(def);
        }

        private static PickupIndex Add(PickupDef def)
        {
            PickupIndex index = new PickupIndex(entries.Count);
            def.pickupIndex = index;
            entries.Add(def);
            if (def.internalName != null) byName[def.internalName] = index;
            if (def.itemIndex != ItemIndex.None) byItem[def.itemIndex] = index;
            if (def.equipmentIndex != EquipmentIndex.None) byEquipment[def.equipmentIndex] = index;
            if (def.droneIndex != DroneIndex.None) byDrone[def.droneIndex] = index;
            if (def.miscPickupIndex != MiscPickupIndex.None) byMisc[def.miscPickupIndex] = index;
            return index;
        }

        private static PickupDef CreateItemPickup(ItemIndex itemIndex)
        {
            ItemDef item = ItemCatalog.GetItemDef(itemIndex);
            return new PickupDef
            {
                internalName = "ItemIndex." + (item ? item.name : ((int)itemIndex).ToString()),
                itemIndex = itemIndex,
                itemTier = item ? item.tier : ItemTier.NoTier,
                nameToken = item ? item.nameToken : "???",
                iconSprite = item ? item.pickupIconSprite : null,
                iconTexture = item && item.pickupIconSprite ? item.pickupIconSprite.texture : null,
                displayPrefab = item ? item.pickupModelPrefab : null,
                isLunar = item && item.tier == ItemTier.Lunar,
                isBoss = item && item.tier == ItemTier.Boss
            };
        }

        private static PickupDef CreateEquipmentPickup(EquipmentIndex equipmentIndex)
        {
            EquipmentDef equipment = EquipmentCatalog.GetEquipmentDef(equipmentIndex);
            return new PickupDef
            {
                internalName = "EquipmentIndex." + (equipment ? equipment.name : ((int)equipmentIndex).ToString()),
                equipmentIndex = equipmentIndex,
                nameToken = equipment ? equipment.nameToken : "???",
                iconSprite = equipment ? equipment.pickupIconSprite : null,
                iconTexture = equipment && equipment.pickupIconSprite ? equipment.pickupIconSprite.texture : null,
                displayPrefab = equipment ? equipment.pickupModelPrefab : null,
                isLunar = equipment && equipment.isLunar
            };
        }

        private static PickupDef CreateDronePickup(DroneIndex droneIndex)
        {
            DroneDef drone = DroneCatalog.GetDroneDef(droneIndex);
            return new PickupDef
            {
                internalName = "DroneIndex." + (drone ? drone.name : ((int)droneIndex).ToString()),
                droneIndex = droneIndex,
                nameToken = drone ? drone.nameToken : "???"
            };
        }

        public static PickupDef GetPickupDef(PickupIndex pickupIndex) =>
            pickupIndex.value >= 0 && pickupIndex.value < entries.Count ? entries[pickupIndex.value] : null;

        public static PickupIndex FindPickupIndex(string pickupName) =>
            pickupName != null && byName.TryGetValue(pickupName, out PickupIndex index) ? index : PickupIndex.none;

        // A pickup that the catalog does not hold yet is added on first request, so every item,
        // equipment and drone of the live catalogs has a pickup.
        public static PickupIndex FindPickupIndex(ItemIndex itemIndex)
        {
            if (itemIndex == ItemIndex.None || (int)itemIndex < 0) return PickupIndex.none;
            // The game only reads its fixed table, so an index it lacks gives PickupIndex.none
            // there, not a new entry.
            return byItem.TryGetValue(itemIndex, out PickupIndex index) ? index : Add(CreateItemPickup(itemIndex));
        }

        public static PickupIndex FindPickupIndex(EquipmentIndex equipmentIndex)
        {
            if (equipmentIndex == EquipmentIndex.None || (int)equipmentIndex < 0) return PickupIndex.none;
            return byEquipment.TryGetValue(equipmentIndex, out PickupIndex index) ? index : Add(CreateEquipmentPickup(equipmentIndex));
        }

        public static PickupIndex FindPickupIndex(DroneIndex droneIndex)
        {
            if (droneIndex == DroneIndex.None || (int)droneIndex < 0) return PickupIndex.none;
            return byDrone.TryGetValue(droneIndex, out PickupIndex index) ? index : Add(CreateDronePickup(droneIndex));
        }

        public static PickupIndex FindPickupIndex(MiscPickupIndex miscIndex) =>
            byMisc.TryGetValue(miscIndex, out PickupIndex index) ? index : PickupIndex.none;
    }

    public abstract class PickupDropTable : ScriptableObject
    {
        public bool canDropBeReplaced = true;

        /// <summary>
        /// canDropBeReplaced is ignored here and the pickup comes back as generated; the game may
        /// then swap it, as for a lunar replacement.
        /// </summary>
        public UniquePickup GeneratePickup(Xoroshiro128Plus rng) => GeneratePickupPreReplacement(rng);

        public PickupIndex GenerateDrop(Xoroshiro128Plus rng) => GeneratePickup(rng).pickupIndex;

        public void GenerateDistinctPickups(List<UniquePickup> dest, int desiredCount, Xoroshiro128Plus rng, bool allowLoop = true) =>
            GenerateDistinctPickupsPreReplacement(dest, desiredCount, rng, allowLoop);

        public virtual int GetPickupCount() => 0;

        protected abstract UniquePickup GeneratePickupPreReplacement(Xoroshiro128Plus rng);

        protected virtual void GenerateDistinctPickupsPreReplacement(List<UniquePickup> dest, int desiredCount, Xoroshiro128Plus rng, bool allowLoop)
        {
            for (int i = 0; i < desiredCount; i++)
            {
                UniquePickup pickup = GeneratePickupPreReplacement(rng);
                if (!allowLoop && dest.Contains(pickup)) break;
                dest.Add(pickup);
            }
        }
    }

    public class PickupDropletController : NetworkBehaviour
    {
        private GenericPickupController.CreatePickupInfo createPickupInfo;

        public PickupIndex pickupIndex = PickupIndex.none;
        public bool alive = true;

        public static void CreatePickupDroplet(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity)
        {
            // A bare object with a rigidbody is made and is not spawned on the network; the game
            // clones its droplet prefab and spawns it to clients.
            GameObject droplet = new GameObject("PickupDroplet");
            droplet.transform.position = position;
            PickupDropletController controller = droplet.AddComponent<PickupDropletController>();
            controller.createPickupInfo = pickupInfo;
            controller.pickupIndex = pickupInfo.pickup.pickupIndex;
            Rigidbody body = droplet.AddComponent<Rigidbody>();
            body.velocity = velocity;
        }

        public static void CreatePickupDroplet(PickupIndex pickupIndex, Vector3 position, Vector3 velocity) =>
            CreatePickupDroplet(new UniquePickup(pickupIndex), position, velocity);

        public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity) =>
            CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = pickup, position = position, rotation = Quaternion.identity }, position, velocity);

        public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity, bool isDuplicated) =>
            CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = pickup, position = position, rotation = Quaternion.identity, duplicated = isDuplicated }, position, velocity);

        /// <summary>
        /// Nothing in this stub calls CreatePickup when the droplet lands; the game does so when
        /// the droplet collides with the ground.
        /// </summary>
        public void CreatePickup() =>
            global::On.RoR2.PickupDropletController.CreatePickup_Hooks.Wrap(self => self.CreatePickupAtDroplet())(this);

        private void CreatePickupAtDroplet()
        {
            GenericPickupController.CreatePickupInfo info = createPickupInfo;
            info.position = transform.position;
            GenericPickupController.CreatePickup(in info);
            alive = false;
        }
    }

    public class PickupPickerController : NetworkBehaviour
    {
        public struct Option
        {
            public UniquePickup pickup;
            public bool available;
        }

        [Serializable]
        public class PickupIndexUnityEvent : UnityEngine.Events.UnityEvent<int> { }

        [Serializable]
        public class UniquePickupUnityEvent : UnityEngine.Events.UnityEvent<UniquePickup> { }

        public string contextString = "";
        public float cutoffDistance = 10f;
        public PickupIndexUnityEvent onPickupSelected = new PickupIndexUnityEvent();
        public UniquePickupUnityEvent onUniquePickupSelected = new UniquePickupUnityEvent();
        public ChestBehavior chestGeneratedFrom;
        public PickupDropTable excludedItemsDropTable;
        public bool available = true;
        public GameObject panelPrefab;
        public Option[] options = Array.Empty<Option>();

        public NetworkUIPromptController networkUIPromptController { get; private set; }

        private void Awake() => networkUIPromptController = GetComponent<NetworkUIPromptController>();

        public void SetOptionsServer(Option[] newOptions) => options = newOptions ?? Array.Empty<Option>();

        public void SetAvailable(bool newAvailable) => available = newAvailable;

        public void OnInteractionBegin(Interactor activator)
        {
            if (!available || !networkUIPromptController) return;
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            networkUIPromptController.SetParticipantMaster(body ? body.master : null);
        }

        public void SubmitChoice(int choiceIndex)
        {
            if (choiceIndex < 0 || choiceIndex >= options.Length || !options[choiceIndex].available) return;
            onPickupSelected?.Invoke(options[choiceIndex].pickup.pickupIndex.value);
            onUniquePickupSelected?.Invoke(options[choiceIndex].pickup);
        }

        public string GetContextString(Interactor activator) =>
            global::On.RoR2.PickupPickerController.GetContextString_Hooks.Wrap((self, a) => Language.GetString(self.contextString))(this, activator);

        // The menu closes for a participant whose body's aim origin is farther away than the cutoff.
        private void FixedUpdateServer() =>
            global::On.RoR2.PickupPickerController.FixedUpdateServer_Hooks.Wrap(self =>
            {
                CharacterMaster master = self.networkUIPromptController ? self.networkUIPromptController.currentParticipantMaster : null;
                CharacterBody body = master ? master.GetBody() : null;
                if (master && (!body || Vector3.Distance(body.aimOrigin, self.transform.position) > self.cutoffDistance))
                    self.networkUIPromptController.SetParticipantMaster(null);
            })(this);

        private void FixedUpdate() { if (NetworkServer.active) FixedUpdateServer(); }

        // The Command artifact turns a dropped pickup into a choice among its group.
        public void SetOptionsFromPickupForCommandArtifact(UniquePickup pickup) => SetOptionsServer(GetOptionsFromPickupState(pickup));

        /// <summary>
        /// Here the group is every visible item of the same tier, or every equipment with the same
        /// lunar flag; the game takes the group from its pickup transmutation tables.
        /// </summary>
        private static Option[] GetOptionsFromPickupState(UniquePickup pickup) =>
            global::On.RoR2.PickupPickerController.GetOptionsFromPickupState_Hooks.Wrap(p =>
            {
                PickupDef def = PickupCatalog.GetPickupDef(p.pickupIndex);
                if (def == null) return Array.Empty<Option>();
                List<Option> result = new List<Option>();
                if (def.itemIndex != ItemIndex.None)
                {
                    ItemDef item = ItemCatalog.GetItemDef(def.itemIndex);
                    foreach (ItemDef other in ItemCatalog.allItemDefs)
                        if (item && other && other.tier == item.tier && !other.hidden)
                            result.Add(new Option { pickup = new UniquePickup(PickupCatalog.FindPickupIndex(other.itemIndex)), available = true });
                }
                else if (def.equipmentIndex != EquipmentIndex.None)
                {
                    EquipmentDef equipment = EquipmentCatalog.GetEquipmentDef(def.equipmentIndex);
                    foreach (EquipmentDef other in EquipmentCatalog.equipmentDefs)
                        if (equipment && other && other.isLunar == equipment.isLunar)
                            result.Add(new Option { pickup = new UniquePickup(PickupCatalog.FindPickupIndex(other.equipmentIndex)), available = true });
                }
                if (result.Count == 0) result.Add(new Option { pickup = p, available = true });
                return result.ToArray();
            })(pickup);

        public static Option[] GenerateOptionsFromDropTable(int numOptions, PickupDropTable dropTable, Xoroshiro128Plus rng)
        {
            List<UniquePickup> pickups = new List<UniquePickup>();
            if (dropTable) dropTable.GenerateDistinctPickups(pickups, numOptions, rng, false);
            Option[] result = new Option[pickups.Count];
            for (int i = 0; i < pickups.Count; i++) result[i] = new Option { pickup = pickups[i], available = true };
            return result;
        }
    }

    public class PickupIndexNetworker : NetworkBehaviour
    {
        private UniquePickup _pickupState = UniquePickup.none;
        public PickupDisplay pickupDisplay;

        public UniquePickup NetworkpickupState
        {
            get => _pickupState;
            set { _pickupState = value; if (pickupDisplay) pickupDisplay.SetPickup(value); }
        }

        public UniquePickup pickupState => _pickupState;
    }

    public class PickupDisplay : MonoBehaviour
    {
        public PickupIndex pickupIndex = PickupIndex.none;
        public bool hidden;
        public Highlight highlight;
        public GameObject tier1ParticleEffect;
        public GameObject tier2ParticleEffect;
        public GameObject tier3ParticleEffect;
        public GameObject bossParticleEffect;
        public GameObject lunarParticleEffect;
        public GameObject voidParticleEffect;
        public GameObject equipmentParticleEffect;
        public GameObject foodParticleEffect;
        public GameObject temporaryItemIndicator;

        /// <summary>
        /// Only stores the values here; the game also rebuilds the shown model and the tier effect.
        /// </summary>
        public void SetPickupIndex(PickupIndex newPickupIndex, bool newHidden = false)
        {
            pickupIndex = newPickupIndex;
            hidden = newHidden;
        }

        public void SetPickup(in UniquePickup newPickup, bool newHidden = false) => SetPickupIndex(newPickup.pickupIndex, newHidden);
    }

    public class PurchaseInteraction : NetworkBehaviour
    {
        public string displayNameToken = "";
        public string contextToken = "";
        public CostTypeIndex costType;
        public bool available = true;
        public int cost;
        public int solitudeCost;
        public bool automaticallyScaleCostWithDifficulty;
        public bool allowRemoteOpInteraction;
        public MeridianEventState meridianEventState;

        public PurchaseEvent onPurchase = new PurchaseEvent();

        [Serializable]
        public class PurchaseEvent : UnityEngine.Events.UnityEvent<Interactor> { }

        public int Networkcost { get => cost; set => cost = value; }

        private void Awake()
        {
            if (automaticallyScaleCostWithDifficulty && Run.instance)
                Networkcost = Run.instance.GetDifficultyScaledCost(cost);
        }

        public string GetContextString(Interactor activator) =>
            global::On.RoR2.PurchaseInteraction.GetContextString_Hooks.Wrap((self, a) => Language.GetString(self.contextToken))(this, activator);

        public Interactability GetInteractability(Interactor activator)
        {
            if (!available) return Interactability.Disabled;
            if (activator && activator.isRemoteOp && !allowRemoteOpInteraction) return Interactability.Disabled;
            return CanBeAffordedByInteractor(activator) ? Interactability.Available : Interactability.ConditionsNotMet;
        }

        public bool CanBeAffordedByInteractor(Interactor activator) =>
            global::On.RoR2.PurchaseInteraction.CanBeAffordedByInteractor_Hooks.Wrap((self, a) =>
            {
                CostTypeDef def = CostTypeCatalog.GetCostTypeDef(self.costType);
                return def == null || def.IsAffordable(self.cost, a);
            })(this, activator);

        public void OnInteractionBegin(Interactor activator) =>
            global::On.RoR2.PurchaseInteraction.OnInteractionBegin_Hooks.Wrap((self, a) =>
            {
                if (!self.CanBeAffordedByInteractor(a)) return;
                CharacterBody body = a ? a.GetComponent<CharacterBody>() : null;
                CostTypeCatalog.GetCostTypeDef(self.costType)?.PayCost(new CostTypeDef.PayCostContext
                {
                    activator = a, activatorBody = body, activatorMaster = body ? body.master : null,
                    cost = self.cost, purchasedObject = self.gameObject
                }, new CostTypeDef.PayCostResults());
                self.onPurchase?.Invoke(a);
            })(this, activator);

        /// <summary>
        /// Empty here, so the hologram shows nothing; in the game it writes the cost into the
        /// hologram content.
        /// </summary>
        public void UpdateHologramContent(GameObject hologramContentObject, Transform viewer) =>
            global::On.RoR2.PurchaseInteraction.UpdateHologramContent_Hooks.Wrap((self, content, v) => { })(this, hologramContentObject, viewer);

        public void SetAvailable(bool newAvailable) => available = newAvailable;
    }

    public class MoneyPickup : MonoBehaviour
    {
        /// <summary>
        /// Empty here, so touching the money grants nothing; in the game a player inside the
        /// trigger collects it for the team.
        /// </summary>
        private void OnTriggerStay(Collider other) =>
            global::On.RoR2.MoneyPickup.OnTriggerStay_Hooks.Wrap((self, collider) => { })(this, other);
    }

    public class ShrineChanceBehavior : NetworkBehaviour
    {
        public PickupDropTable dropTable;
        public PickupDropTable chanceDollDropTable;
        public int successfulPurchaseCount;

        /// <summary>
        /// Every call counts as a success here; the game first rolls for success, drops an item
        /// only on success and only then raises the count.
        /// </summary>
        public void AddShrineStack(Interactor activator) =>
            global::On.RoR2.ShrineChanceBehavior.AddShrineStack_Hooks.Wrap((self, buyer) => { self.successfulPurchaseCount++; })(this, activator);
    }

    public class ShrineCleanseBehavior : MonoBehaviour
    {    }

    public class ShrineRebirthController : NetworkBehaviour
    {
        public string displayNameToken = "";

        public string GetDisplayName() =>
            global::On.RoR2.ShrineRebirthController.GetDisplayName_Hooks.Wrap(self => Language.GetString(self.displayNameToken))(this);
    }

    public class PortalStatueBehavior : NetworkBehaviour
    {
        public enum PortalType
        {
            Shop,
            Goldshores
        }

        public PortalType portalType;
    }

    public class PrintController : MonoBehaviour
    {
        public float printTime;
    }

    public class SolusVendorShrineController : NetworkBehaviour
    {
        private Interactor interactor;

        public PickupPickerController pickupPickerController;
        public SolusVendorShrineSpeechDriver solusVendorShrineSpeechDriver;
        public PickupDropTable keyItemBlacklist;
        public EntityStateMachine computationalExchangeStateMachine;
        public EntityStateMachine esm;

        public void StartInteractionServer(Interactor newInteractor) =>
            global::On.RoR2.SolusVendorShrineController.StartInteractionServer_Hooks.Wrap((self, i) => { self.interactor = i; })(this, newInteractor);

        public bool HasKeyItem() =>
            global::On.RoR2.SolusVendorShrineController.HasKeyItem_Hooks.Wrap(self => false)(this);

        public void HandleGivenItem(int pickup) =>
            global::On.RoR2.SolusVendorShrineController.HandleGivenItem_Hooks.Wrap((self, p) => { })(this, pickup);
    }

    public class SeerStationController : NetworkBehaviour
    {
        public SceneDef targetScene;
        public SceneExitController explicitTargetSceneExitController;
        public bool fallBackToFirstActiveExitController;

        public int ReturnTargetSceneDefIndex() => targetScene ? (int)targetScene.sceneDefIndex : -1;

        public void SetRunNextStageToTarget() =>
            global::On.RoR2.SeerStationController.SetRunNextStageToTarget_Hooks.Wrap(self =>
            {
                if (Run.instance && self.targetScene) Run.instance.nextStageScene = self.targetScene;
            })(this);
    }

    public class SolusVendorShrineSpeechDriver : MonoBehaviour
    {
        public void SayResponseWhenDecryptedItemDropped() { }
    }
}
