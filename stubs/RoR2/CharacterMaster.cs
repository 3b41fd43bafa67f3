// Stand-in for the game (CharacterMaster, Inventory and notifications), written from this plugin's calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterMaster : NetworkBehaviour
    {
        public struct SpawnBodyArgs
        {
            public Vector3 position;
            public Quaternion rotation;
            public bool wasRevivedMidStage;
        }

        private static readonly List<CharacterMaster> instancesList = new List<CharacterMaster>();
        public static readonly ReadOnlyCollection<CharacterMaster> readOnlyInstancesList = instancesList.AsReadOnly();
        public static event Action<CharacterMaster> onStartGlobal;

        public GameObject bodyPrefab;
        public GameObject originalBodyPrefab;
        public bool spawnOnStart;
        public bool destroyOnBodyDeath = true;
        public bool isBoss;
        public bool preventGameOver = true;
        public bool lostBodyToDeath { get; set; }
        public bool killedByUnsafeArea { get; set; }
        public uint money { get; set; }
        public float luck { get; set; }
        public ulong beadExperience { get; set; }
        public float currentLifeStopwatch { get; set; }
        private TeamIndex _teamIndex = TeamIndex.None;
        public TeamIndex teamIndex { get => _teamIndex; set => _teamIndex = value; }

        public UnityEvent onBodyDeath = new UnityEvent();
        public event Action<CharacterBody> onBodyStart;
        public event Action<CharacterBody> onBodyDestroyed;

        private Inventory _inventory;
        public Inventory inventory => _inventory ? _inventory : _inventory = GetComponent<Inventory>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public RoR2.Stats.PlayerStatsComponent playerStatsComponent => GetComponent<RoR2.Stats.PlayerStatsComponent>();
        public NetworkIdentity networkIdentity => GetComponent<NetworkIdentity>();

        private GameObject bodyInstanceObject;
        public bool hasBody => bodyInstanceObject;
        public BodyHandlingConfig currentBodyHandlingConfig { get; private set; }
        private readonly List<DeployableInfo> deployablesList = new List<DeployableInfo>();

        public void Awake() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        public void Start() => onStartGlobal?.Invoke(this);

        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
        public GameObject GetBodyObject() => bodyInstanceObject;

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation) =>
            SpawnBody(new SpawnBodyArgs { position = position, rotation = rotation });

        // Plain: a live copy of bodyPrefab joined to this master, spawned on the network by the server.
        public CharacterBody SpawnBody(SpawnBodyArgs args) => On.RoR2.CharacterMaster.SpawnBody_SpawnBodyArgs_Hooks.Wrap((self, a) =>
        {
            if (!self.bodyPrefab) return null;
            GameObject instance = UnityEngine.Object.Instantiate(self.bodyPrefab, a.position, a.rotation);
            CharacterBody body = instance.GetComponent<CharacterBody>();
            if (body)
            {
                body.master = self;
                body.inventory = self.inventory;
                if (body.teamComponent) body.teamComponent.teamIndex = self.teamIndex;
            }
            self.bodyInstanceObject = instance;
            instance.SetActive(true);
            NetworkServer.Spawn(instance);
            if (body) self.OnBodyStart(body);
            return body;
        })(this, args);

        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevivedMidStage = false)
        {
            DestroyBody();
            return SpawnBody(new SpawnBodyArgs { position = footPosition, rotation = rotation, wasRevivedMidStage = wasRevivedMidStage });
        }

        public void DestroyBody()
        {
            if (!bodyInstanceObject) return;
            UnityEngine.Object.Destroy(bodyInstanceObject);
            bodyInstanceObject = null;
        }

        public void OnBodyStart(CharacterBody body) => On.RoR2.CharacterMaster.OnBodyStart_Hooks.Wrap((self, b) =>
        {
            if (b) self.bodyInstanceObject = b.gameObject;
            self.lostBodyToDeath = false;
            self.onBodyStart?.Invoke(b);
        })(this, body);

        public void OnBodyDeath(CharacterBody body) => On.RoR2.CharacterMaster.OnBodyDeath_Hooks.Wrap((self, b) =>
        {
            if (self.TryReviveOnBodyDeath(b)) return;
            self.lostBodyToDeath = true;
            self.onBodyDeath?.Invoke();
        })(this, body);

        public void OnBodyDestroyed(CharacterBody body) => onBodyDestroyed?.Invoke(body);

        /// <summary>
        /// Always false in this stub, so OnBodyDeath never revives a body; the game checks for
        /// revive items such as Dio's Best Friend at this point.
        /// </summary>
        private bool TryReviveOnBodyDeath(CharacterBody body) => false;

        public void OnDestroy() => On.RoR2.CharacterMaster.OnDestroy_Hooks.Wrap(self => instancesList.Remove(self))(this);

        public void TrueKill() => TrueKill(null, null, default);

        public void TrueKill(GameObject killerOverride, GameObject inflictorOverride, DamageTypeCombo damageType)
        {
            CharacterBody body = GetBody();
            if (body && body.healthComponent) body.healthComponent.Suicide(killerOverride, inflictorOverride, damageType);
            lostBodyToDeath = true;
            DestroyBody();
        }

        public void GiveMoney(uint amount) => GiveMoney(amount, false);

        public void GiveMoney(uint amount, bool bypassStatManager) =>
            On.RoR2.CharacterMaster.GiveMoney_uint_bool_Hooks.Wrap((self, a, bypass) => self.money += a)(this, amount, bypassStatManager);

        public void GiveExperience(ulong amount) =>
            On.RoR2.CharacterMaster.GiveExperience_Hooks.Wrap((self, a) => TeamManager.instance?.GiveTeamExperience(self.teamIndex, a))(this, amount);

        public void TrackBeadExperience(ulong amount) => beadExperience += amount;

        public bool GetInRemoteOp() => On.RoR2.CharacterMaster.GetInRemoteOp_Hooks.Wrap(self =>
        {
            CharacterBody body = self.GetBody();
            return body && body.isRemoteOp;
        })(this);

        public void SpawnRemoteOperationDrone(string droneBodyToSpawn, uint moneyToUse) =>
            On.RoR2.CharacterMaster.SpawnRemoteOperationDrone_Hooks.Wrap((self, name, money) => { })(this, droneBodyToSpawn, moneyToUse);

        public void PushBodyHandlingConfig(BodyHandlingConfig config, GameObject bodyPrefabForConfig, bool forceApply) =>
            currentBodyHandlingConfig = config;

        public void RestoreOriginalBodyPrefab()
        {
            if (originalBodyPrefab) bodyPrefab = originalBodyPrefab;
        }

        public int GetDeployableCount(DeployableSlot slot) => deployablesList.Count(d => d.slot == slot && d.deployable);

        public List<DeployableInfo> GetDeployables() => deployablesList;

        public void AddDeployable(Deployable deployable, DeployableSlot slot)
        {
            if (!deployable) return;
            deployable.ownerMaster = this;
            // Unlike the game, which undeploys the oldest deployable once a slot reaches its
            // limit, this stub keeps appending with no per-slot limit.
            deployablesList.Add(new DeployableInfo { deployable = deployable, slot = slot });
        }

        // Plain: the master's next body is the named body prefab; a living body is replaced at its position.
        public void TransformBody(string bodyName)
        {
            GameObject prefab = BodyCatalog.FindBodyPrefab(bodyName);
            if (!prefab) return;
            bodyPrefab = prefab;
            CharacterBody body = GetBody();
            if (body) Respawn(body.footPosition, body.transform.rotation);
        }
    }

    public enum DeployableSlot { KarmaSpire }

    public struct DeployableInfo
    {
        public Deployable deployable;
        public DeployableSlot slot;
    }

    public class Deployable : MonoBehaviour
    {
        public CharacterMaster ownerMaster;
        public UnityEvent onUndeploy = new UnityEvent();
    }

    public enum BodyHandlingOption { SeekTarget, CanBeTargetted, CanBeDamaged, CanBeHealed }

    public enum BodyHandlingPresetIndex { AlliedDefault }

    public class BodyHandlingConfig
    {
        private readonly Dictionary<BodyHandlingOption, bool> options = new Dictionary<BodyHandlingOption, bool>();

        public BodyHandlingConfig(BodyIndex bodyIndex, BodyHandlingPresetIndex preset)
        {
            this.bodyIndex = bodyIndex;
            this.preset = preset;
            if (preset == BodyHandlingPresetIndex.AlliedDefault) options[BodyHandlingOption.SeekTarget] = true;
        }

        public BodyIndex bodyIndex { get; }
        public BodyHandlingPresetIndex preset { get; }

        public bool this[BodyHandlingOption option]
        {
            get => options.TryGetValue(option, out bool value) && value;
            set => options[option] = value;
        }
    }

    // ---- Inventory ----
    public struct ItemStackValues
    {
        public int permanentStacks;
        public float temporaryStacksValue;
        public int totalStacks;
    }

    public struct EquipmentState : IEquatable<EquipmentState>
    {
        public static readonly EquipmentState empty = new EquipmentState(EquipmentIndex.None, Run.FixedTimeStamp.negativeInfinity, 0, false);

        public readonly EquipmentIndex equipmentIndex;
        public readonly Run.FixedTimeStamp chargeFinishTime;
        public readonly byte charges;
        public readonly bool isDisabled;

        public EquipmentState(EquipmentIndex equipmentIndex, Run.FixedTimeStamp chargeFinishTime, byte charges, bool isDisabled)
        {
            this.equipmentIndex = equipmentIndex;
            this.chargeFinishTime = chargeFinishTime;
            this.charges = charges;
            this.isDisabled = isDisabled;
        }

        public EquipmentDef equipmentDef => EquipmentCatalog.GetEquipmentDef(equipmentIndex);
        public bool Equals(EquipmentState other) => equipmentIndex == other.equipmentIndex && charges == other.charges && isDisabled == other.isDisabled;
    }

    public class Inventory : NetworkBehaviour
    {
        // One item and the stacks of it that an inventory holds.
        public struct ItemAndStackValues
        {
            public ItemIndex itemIndex;
            public ItemStackValues stackValues;
        }

        public struct TryTransformRandomItemArgs
        {
            public Func<ItemAndStackValues, ItemIndex> filter;
            public ItemTransformationTypeIndex transformationType;
            public bool allowWhenDisabled;
        }

        public struct TryTransformRandomItemsResult
        {
            public ItemTransformation.TryTransformResult transformResult;
        }

        public struct ItemTransformation
        {
            public ItemIndex originalItemIndex;
            public ItemIndex newItemIndex;
            public int minToTransform;
            public int maxToTransform;
            public ItemTransformationTypeIndex transformationType;
            public bool allowWhenDisabled;

            public struct CanTakeResult
            {
                public Inventory inventory;
                public ItemAndStackValues takenItem;

                // Removes the stacks from the inventory.
                public TakeResult PerformTake()
                {
                    if (inventory)
                    {
                        inventory.RemoveItemPermanent(takenItem.itemIndex, takenItem.stackValues.permanentStacks);
                        inventory.RemoveItemTemp(takenItem.itemIndex, takenItem.stackValues.temporaryStacksValue);
                    }
                    return new TakeResult { inventory = inventory, takenItem = takenItem };
                }
            }

            public struct TakeResult
            {
                public Inventory inventory;
                public ItemAndStackValues takenItem;

                // Gives the new item with the stacks that were taken.
                public TryTransformResult GiveTakenItem(Inventory destination, ItemIndex newItemIndex)
                {
                    TryTransformResult result = TryTransformResult.Create();
                    result.inventory = destination;
                    result.takenItem = takenItem;
                    result.givenItem = new ItemAndStackValues { itemIndex = newItemIndex, stackValues = takenItem.stackValues };
                    if (destination && newItemIndex != ItemIndex.None)
                    {
                        destination.GiveItemPermanent(newItemIndex, takenItem.stackValues.permanentStacks);
                        destination.GiveItemTemp(newItemIndex, takenItem.stackValues.temporaryStacksValue);
                    }
                    result.totalTransformed = takenItem.stackValues.totalStacks;
                    return result;
                }
            }

            public struct TryTransformResult
            {
                public Inventory inventory;
                public ItemAndStackValues takenItem;
                public ItemAndStackValues givenItem;
                public ItemTransformationTypeIndex transformationType;
                public int totalTransformed;

                public static TryTransformResult Create() =>
                    new TryTransformResult
                    {
                        takenItem = new ItemAndStackValues { itemIndex = ItemIndex.None },
                        givenItem = new ItemAndStackValues { itemIndex = ItemIndex.None },
                        transformationType = ItemTransformationTypeIndex.None
                    };
            }

            public bool CanTake(Inventory inventory, out CanTakeResult result)
            {
                result = new CanTakeResult { inventory = inventory, takenItem = new ItemAndStackValues { itemIndex = originalItemIndex } };
                if (!inventory || originalItemIndex == ItemIndex.None) return false;
                int permanent = inventory.GetItemCountPermanent(originalItemIndex);
                float temporary = inventory.GetItemCountTempValue(originalItemIndex);
                int total = permanent + (int)Math.Ceiling(temporary);
                if (total <= 0 || total < minToTransform) return false;
                int take = Math.Min(total, maxToTransform <= 0 ? int.MaxValue : maxToTransform);
                int takePermanent = Math.Min(permanent, take);
                float takeTemporary = Math.Min(temporary, take - takePermanent);
                result.takenItem.stackValues = new ItemStackValues
                {
                    permanentStacks = takePermanent,
                    temporaryStacksValue = takeTemporary,
                    totalStacks = takePermanent + (int)Math.Ceiling(takeTemporary)
                };
                return true;
            }

            public bool TryTransform(Inventory inventory, out TryTransformResult result)
            {
                On.RoR2.Inventory.ItemTransformation.orig_TryTransform body =
                    (ref ItemTransformation self, Inventory inv, out TryTransformResult res) =>
                    {
                        res = TryTransformResult.Create();
                        if (!self.CanTake(inv, out CanTakeResult candidate)) return false;
                        res = candidate.PerformTake().GiveTakenItem(inv, self.newItemIndex);
                        res.transformationType = self.transformationType;
                        return true;
                    };
                return On.RoR2.Inventory.ItemTransformation.TryTransform_Hooks.Wrap(body)(ref this, inventory, out result);
            }
        }

        public static event Action<Inventory> onInventoryChangedGlobal;
        public event Action onInventoryChanged;
        public event Action onEquipmentExternalRestockServer;

        private int[] permanentStacks = Array.Empty<int>();
        private float[] temporaryStacks = Array.Empty<float>();
        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();
        private EquipmentState[][] equipmentStateSlots = Array.Empty<EquipmentState[]>();
        public byte activeEquipmentSlot { get; set; }
        public byte[] activeEquipmentSet { get; private set; } = Array.Empty<byte>();
        public uint infusionBonus { get; private set; }
        public bool equipmentDisabled { get; set; }

        private void Changed()
        {
            onInventoryChanged?.Invoke();
            CharacterMaster master = GetComponent<CharacterMaster>();
            CharacterBody body = master ? master.GetBody() : null;
            if (body) body.OnInventoryChanged();
            onInventoryChangedGlobal?.Invoke(this);
        }

        private void Ensure(int index)
        {
            if (index < permanentStacks.Length) return;
            int size = Math.Max(index + 1, ItemCatalog.itemCount);
            Array.Resize(ref permanentStacks, size);
            Array.Resize(ref temporaryStacks, size);
        }

        // ---- Items ----
        public int GetItemCountPermanent(ItemIndex itemIndex) =>
            (int)itemIndex >= 0 && (int)itemIndex < permanentStacks.Length ? permanentStacks[(int)itemIndex] : 0;
        public int GetItemCountPermanent(ItemDef itemDef) => itemDef ? GetItemCountPermanent(itemDef.itemIndex) : 0;
        public float GetItemCountTempValue(ItemIndex itemIndex) =>
            (int)itemIndex >= 0 && (int)itemIndex < temporaryStacks.Length ? temporaryStacks[(int)itemIndex] : 0f;
        public int GetItemCountTemp(ItemIndex itemIndex) => (int)Math.Ceiling(Math.Max(0f, GetItemCountTempValue(itemIndex)));
        public int CalculateEffectiveItemStacks(ItemIndex itemIndex) => GetItemCountPermanent(itemIndex) + GetItemCountTemp(itemIndex);
        public int GetItemCountEffective(ItemIndex itemIndex) => CalculateEffectiveItemStacks(itemIndex);
        public int GetItemCountEffective(ItemDef itemDef) => itemDef ? GetItemCountEffective(itemDef.itemIndex) : 0;
        public int GetItemCount(ItemIndex itemIndex) => GetItemCountEffective(itemIndex);
        public int GetItemCount(ItemDef itemDef) => GetItemCountEffective(itemDef);

        public void GiveItemPermanent(ItemIndex itemIndex, int count = 1)
        {
            if (itemIndex == ItemIndex.None || count <= 0) return;
            Ensure((int)itemIndex);
            if (permanentStacks[(int)itemIndex] == 0 && temporaryStacks[(int)itemIndex] <= 0f) itemAcquisitionOrder.Add(itemIndex);
            permanentStacks[(int)itemIndex] += count;
            Changed();
        }
        public void GiveItemPermanent(ItemDef itemDef, int count = 1) { if (itemDef) GiveItemPermanent(itemDef.itemIndex, count); }
        public void GiveItem(ItemIndex itemIndex, int count = 1) => GiveItemPermanent(itemIndex, count);
        public void GiveItem(ItemDef itemDef, int count = 1) => GiveItemPermanent(itemDef, count);

        public void GiveItemTemp(ItemIndex itemIndex, float count = 1f)
        {
            if (itemIndex == ItemIndex.None || count <= 0f) return;
            Ensure((int)itemIndex);
            if (permanentStacks[(int)itemIndex] == 0 && temporaryStacks[(int)itemIndex] <= 0f) itemAcquisitionOrder.Add(itemIndex);
            temporaryStacks[(int)itemIndex] += count;
            Changed();
        }

        public void RemoveItemPermanent(ItemIndex itemIndex, int count = 1)
        {
            if (itemIndex == ItemIndex.None || count <= 0) return;
            Ensure((int)itemIndex);
            permanentStacks[(int)itemIndex] = Math.Max(0, permanentStacks[(int)itemIndex] - count);
            Forget(itemIndex);
            Changed();
        }
        public void RemoveItemPermanent(ItemDef itemDef, int count = 1) { if (itemDef) RemoveItemPermanent(itemDef.itemIndex, count); }
        public void RemoveItem(ItemIndex itemIndex, int count = 1) => RemoveItemPermanent(itemIndex, count);
        public void RemoveItem(ItemDef itemDef, int count = 1) => RemoveItemPermanent(itemDef, count);

        public void RemoveItemTemp(ItemIndex itemIndex, float count = 1f)
        {
            if (itemIndex == ItemIndex.None || count <= 0f) return;
            Ensure((int)itemIndex);
            temporaryStacks[(int)itemIndex] = Math.Max(0f, temporaryStacks[(int)itemIndex] - count);
            Forget(itemIndex);
            Changed();
        }

        public void ResetItemPermanent(ItemIndex itemIndex) => RemoveItemPermanent(itemIndex, GetItemCountPermanent(itemIndex));
        public void ResetItemPermanent(ItemDef itemDef) { if (itemDef) ResetItemPermanent(itemDef.itemIndex); }

        private void Forget(ItemIndex itemIndex)
        {
            if (GetItemCountPermanent(itemIndex) == 0 && GetItemCountTempValue(itemIndex) <= 0f) itemAcquisitionOrder.Remove(itemIndex);
        }

        public void CopyItemsFrom(Inventory other) => CopyItemsFrom(other, _ => true);

        public void CopyItemsFrom(Inventory other, Func<ItemIndex, bool> filter)
        {
            if (!other) return;
            permanentStacks = new int[other.permanentStacks.Length];
            temporaryStacks = new float[other.temporaryStacks.Length];
            itemAcquisitionOrder.Clear();
            foreach (ItemIndex index in other.itemAcquisitionOrder)
            {
                if (filter != null && !filter(index)) continue;
                permanentStacks[(int)index] = other.permanentStacks[(int)index];
                temporaryStacks[(int)index] = other.temporaryStacks[(int)index];
                itemAcquisitionOrder.Add(index);
            }
            Changed();
        }

        public void CleanInventory()
        {
            permanentStacks = Array.Empty<int>();
            temporaryStacks = Array.Empty<float>();
            itemAcquisitionOrder.Clear();
            equipmentStateSlots = Array.Empty<EquipmentState[]>();
            activeEquipmentSet = Array.Empty<byte>();
            Changed();
        }

        // Plain: the filter picks what the first item it accepts turns into.
        public bool TryTransformRandomItem(TryTransformRandomItemArgs args, out TryTransformRandomItemsResult result)
        {
            On.RoR2.Inventory.orig_TryTransformRandomItem body =
                (Inventory self, TryTransformRandomItemArgs a, out TryTransformRandomItemsResult res) =>
                {
                    res = new TryTransformRandomItemsResult { transformResult = ItemTransformation.TryTransformResult.Create() };
                    if (a.filter == null) return false;
                    // This stub tries items in acquisition order, so the outcome is deterministic;
                    // the game picks among the inventory's items at random.
                    foreach (ItemIndex index in self.itemAcquisitionOrder.ToArray())
                    {
                        ItemAndStackValues candidate = new ItemAndStackValues
                        {
                            itemIndex = index,
                            stackValues = new ItemStackValues
                            {
                                permanentStacks = self.GetItemCountPermanent(index),
                                temporaryStacksValue = self.GetItemCountTempValue(index),
                                totalStacks = self.GetItemCountEffective(index)
                            }
                        };
                        ItemIndex target = a.filter(candidate);
                        if (target == ItemIndex.None) continue;
                        ItemTransformation transformation = new ItemTransformation
                        {
                            originalItemIndex = index, newItemIndex = target, minToTransform = 1, maxToTransform = 1,
                            transformationType = a.transformationType, allowWhenDisabled = a.allowWhenDisabled
                        };
                        if (transformation.TryTransform(self, out res.transformResult)) return true;
                    }
                    return false;
                };
            return On.RoR2.Inventory.TryTransformRandomItem_Hooks.Wrap(body)(this, args, out result);
        }

        // ---- Equipment ----
        public int GetEquipmentSlotCount() => equipmentStateSlots.Length;
        public int GetEquipmentSetCount(uint slot) => slot < equipmentStateSlots.Length ? equipmentStateSlots[slot].Length : 0;

        public EquipmentState GetEquipment(uint slot, uint set) =>
            slot < equipmentStateSlots.Length && set < equipmentStateSlots[slot].Length ? equipmentStateSlots[slot][set] : EquipmentState.empty;
        public EquipmentState GetEquipment(uint slot) => GetEquipment(slot, slot < activeEquipmentSet.Length ? activeEquipmentSet[slot] : 0u);

        public EquipmentState currentEquipmentState => GetEquipment(activeEquipmentSlot);
        public EquipmentIndex currentEquipmentIndex => currentEquipmentState.equipmentIndex;
        public EquipmentIndex GetEquipmentIndex() => currentEquipmentIndex;
        public bool GetEquipmentDisabled() => equipmentDisabled;

        public void SetEquipment(EquipmentState equipmentState, uint slot, uint set)
        {
            if (slot >= equipmentStateSlots.Length)
            {
                Array.Resize(ref equipmentStateSlots, (int)slot + 1);
                byte[] sets = activeEquipmentSet;
                Array.Resize(ref sets, (int)slot + 1);
                activeEquipmentSet = sets;
            }
            EquipmentState[] slotSets = equipmentStateSlots[slot] ?? Array.Empty<EquipmentState>();
            if (set >= slotSets.Length)
            {
                int old = slotSets.Length;
                Array.Resize(ref slotSets, (int)set + 1);
                for (int i = old; i < slotSets.Length; i++) slotSets[i] = EquipmentState.empty;
            }
            slotSets[set] = equipmentState;
            equipmentStateSlots[slot] = slotSets;
            Changed();
        }
        public void SetEquipment(EquipmentState equipmentState, uint slot) => SetEquipment(equipmentState, slot, slot < activeEquipmentSet.Length ? activeEquipmentSet[slot] : 0u);

        public void SetEquipmentIndexForSlot(EquipmentIndex newEquipmentIndex, uint slot, uint set)
        {
            EquipmentState old = GetEquipment(slot, set);
            SetEquipment(new EquipmentState(newEquipmentIndex, old.chargeFinishTime, (byte)Math.Max((int)old.charges, 1), old.isDisabled), slot, set);
        }
        public void SetEquipmentIndexForSlot(EquipmentIndex newEquipmentIndex, uint slot) =>
            SetEquipmentIndexForSlot(newEquipmentIndex, slot, slot < activeEquipmentSet.Length ? activeEquipmentSet[slot] : 0u);
        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex) => SetEquipmentIndexForSlot(newEquipmentIndex, activeEquipmentSlot);
        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex, bool isRemovingEquipment) => SetEquipmentIndex(newEquipmentIndex);

        public void CopyEquipmentFrom(Inventory other) => CopyEquipmentFrom(other, false);

        public void CopyEquipmentFrom(Inventory other, bool copyAllSets)
        {
            if (!other) return;
            equipmentStateSlots = other.equipmentStateSlots.Select(s => copyAllSets ? (EquipmentState[])s.Clone() : s.Take(1).ToArray()).ToArray();
            activeEquipmentSet = new byte[equipmentStateSlots.Length];
            activeEquipmentSlot = other.activeEquipmentSlot;
            Changed();
        }
    }

    public class ItemStealController : NetworkBehaviour
    {
        public static bool BrotherItemFilter(ItemIndex itemIndex)
        {
            ItemDef def = ItemCatalog.GetItemDef(itemIndex);
            return def && def.canRemove && !def.hidden;
        }

        public GameObject owner;
        public GameObject Networkowner { get => owner; set => owner = value; }
        public Inventory lendeeInventory;
        public float stealInterval = 0.2f;
        public Func<ItemIndex, bool> itemStealFilter;
        public bool inItemSteal { get; private set; }
        public bool hasStolen { get; private set; }

        /// <summary>
        /// The filter is ignored and only inItemSteal is set; the game starts taking items from the
        /// masters that the filter accepts.
        /// </summary>
        public void StartSteal(Func<CharacterMaster, bool> filter) =>
            On.RoR2.ItemStealController.StartSteal_Hooks.Wrap((self, f) => self.inItemSteal = true)(this, filter);

        /// <summary>
        /// This only clears the flag; the game gives the stolen items back to their owners.
        /// </summary>
        public void ReclaimAllItems() => inItemSteal = false;
        /// <summary>
        /// Empty in this stub; the game hands the held items to the lendee inventory.
        /// </summary>
        public void LendImmediately(Inventory inventory) { }
    }

    public class CharacterMasterNotificationQueue : MonoBehaviour
    {
        public enum TransformationType { Default, ContagiousVoid }

        public class CustomOverrideInfo
        {
            public string titleText;
            public string descriptionText;
            public Sprite iconOverride;
        }

        public class NotificationInfo
        {
            public NotificationInfo(object data, TransformationInfo transformation = null)
            {
                this.data = data;
                this.transformation = transformation;
            }

            public object data;
            public TransformationInfo transformation;
            public CustomOverrideInfo overrides;
        }

        public class TransformationInfo
        {
            public TransformationInfo(TransformationType transformationType, object previousData)
            {
                this.transformationType = transformationType;
                this.previousData = previousData;
            }

            public TransformationType transformationType;
            public object previousData;
        }

        private class TimedNotificationInfo
        {
            public NotificationInfo notification;
            public float startTime;
            public float duration;
        }

        public const float firstNotificationLengthSeconds = 6f;
        public const float repeatNotificationLengthSeconds = 6f;

        public static event Action<CharacterMasterNotificationQueue> onCurrentNotificationChanged;

        public CharacterMaster master { get; private set; }
        /// <summary>
        /// Entries are only ever added here, because this stub has no per-frame update; in the
        /// game, notifications are removed once their duration has run out.
        /// </summary>
        private readonly List<TimedNotificationInfo> notifications = new List<TimedNotificationInfo>();

        public void Awake() => master = GetComponent<CharacterMaster>();

        public int GetPendingNotificationCount() => notifications.Count;
        public NotificationInfo GetCurrentNotification() => notifications.Count > 0 ? notifications[0].notification : null;

        public static CharacterMasterNotificationQueue GetNotificationQueueForMaster(CharacterMaster master)
        {
            if (!master) return null;
            CharacterMasterNotificationQueue queue = master.GetComponent<CharacterMasterNotificationQueue>();
            return queue ? queue : master.gameObject.AddComponent<CharacterMasterNotificationQueue>();
        }

        public static void PushItemNotification(CharacterMaster master, ItemIndex itemIndex)
        {
            CharacterMasterNotificationQueue queue = GetNotificationQueueForMaster(master);
            if (queue) queue.PushNotification(new NotificationInfo(ItemCatalog.GetItemDef(itemIndex)), firstNotificationLengthSeconds);
        }

        public static void PushItemNotificationCustom(CharacterMaster master, ItemIndex item, CustomOverrideInfo info) =>
            On.RoR2.CharacterMasterNotificationQueue.PushItemNotificationCustom_Hooks.Wrap((m, i, o) =>
            {
                CharacterMasterNotificationQueue queue = GetNotificationQueueForMaster(m);
                if (queue) queue.PushNotification(new NotificationInfo(ItemCatalog.GetItemDef(i)) { overrides = o }, firstNotificationLengthSeconds);
            })(master, item, info);

        public static void SendCustomNotification(CharacterMaster master, ItemIndex item, CustomOverrideInfo info) =>
            PushItemNotificationCustom(master, item, info);

        public static void SendTransformNotification(CharacterMaster master, ItemIndex oldIndex, ItemIndex newIndex, TransformationType transformationType)
        {
            CharacterMasterNotificationQueue queue = GetNotificationQueueForMaster(master);
            if (queue)
                queue.PushNotification(new NotificationInfo(ItemCatalog.GetItemDef(newIndex),
                    new TransformationInfo(transformationType, ItemCatalog.GetItemDef(oldIndex))), firstNotificationLengthSeconds);
        }

        public void PushNotification(NotificationInfo info, float duration) =>
            On.RoR2.CharacterMasterNotificationQueue.PushNotification_Hooks.Wrap((self, i, d) =>
            {
                self.notifications.Add(new TimedNotificationInfo { notification = i, startTime = Time.time, duration = d });
                if (self.notifications.Count == 1) onCurrentNotificationChanged?.Invoke(self);
            })(this, info, duration);
    }
}
