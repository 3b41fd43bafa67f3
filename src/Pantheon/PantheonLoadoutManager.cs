/*
 * Runs the loadout shop that opens between encounters in pantheon and duel runs. Each
 * participating player spends a point budget, helped by free per-category shares, on items,
 * equipment and drones, and the server applies the picks when the rest closes. Clients send small
 * request messages (sync, change, clear, ready). The server checks each one against catalog
 * selectability, suppressions and pricing, keeps per-user selections and ready flags, and answers
 * with state messages that clients copy into the Client* properties. BeginRest must run before
 * ApplySelectionsAndCloseRest, because it captures the item baselines and cooldown snapshots that
 * the close step relies on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using R2API;
using RoR2;
using RoR2.Items;
using RoR2.Skills;
using RoR2.Networking;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace HurricaneDifficulty.Pantheon
{
    internal static class PantheonLoadoutManager
    {
        /// <summary>
        /// Number of equipment picks per player that cost nothing. CalculateUsedPoints treats it
        /// like the item shares, and TryChangeSelection uses it as the slot capacity when a user
        /// has no inventory.
        /// </summary>
        internal const int FreeEquipmentShares = 1;
        /// <summary>
        /// Message ids for client-to-server requests and server-to-client state. Install registers
        /// a handler for each, so both peers must use the same values.
        /// </summary>
        private const short RequestMessageType = 19814, StateMessageType = 19815;
        /// <summary>
        /// Cap on the number of selection entries written to or read from one state message.
        /// </summary>
        private const int MaxEntries = 256;

        /// <summary>
        /// Guards Install and Uninstall so the event handlers are subscribed at most once.
        /// </summary>
        private static bool installed;
        /// <summary>
        /// Server-side rest settings stored by BeginRest. Share counts are clamped to zero or more,
        /// and all of these are sent to every client in state messages.
        /// </summary>
        private static int serverBudget, serverWhiteItemShares, serverGreenItemShares, serverBossItemShares, serverRedItemShares;
        /// <summary>
        /// Server-side picks per user, mapping a choice to its stack count. A choice stays in the
        /// dictionary only while its count is at least 1.
        /// </summary>
        private static readonly Dictionary<NetworkUser, Dictionary<PantheonLoadoutChoice, int>> Selections = new();
        private static readonly Dictionary<NetworkUser, bool> ReadyStates = new();
        /// <summary>
        /// Permanent item counts in categorised tiers, per master. Each is captured once and then
        /// reused by every later ApplySelection until ResetState clears it.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, Dictionary<ItemIndex, int>> BaselineItems = new();
        /// <summary>
        /// Drones summoned for each user's loadout, kept so they can be destroyed before the next
        /// rest or apply.
        /// </summary>
        private static readonly Dictionary<NetworkUser, List<CharacterMaster>> LoadoutDrones = new();
        /// <summary>
        /// Skill and equipment cooldown state captured when a rest opens. It is used to freeze
        /// cooldowns during the rest and to restore them when the rest closes.
        /// </summary>
        private static readonly Dictionary<NetworkUser, PlayerCooldownSnapshot> CooldownSnapshots = new();
        /// <summary>
        /// The local user's picks as last received from the server. Only entries with a positive
        /// count are stored.
        /// </summary>
        private static readonly Dictionary<PantheonLoadoutChoice, int> ClientSelection = new();

        /// <summary>
        /// Raised on a client after each state message has been copied into the Client* properties.
        /// </summary>
        internal static event Action ClientStateChanged;
        /// <summary>
        /// Raised on the server whenever ready flags or the set of participants may have changed,
        /// so listeners can re-check AreAllParticipatingPlayersReady.
        /// </summary>
        internal static event Action ServerReadinessChanged;

        /// <summary>
        /// The Client* properties mirror the last state message received from the server, and
        /// ResetState zeroes them.
        /// </summary>
        internal static bool ClientResting { get; private set; }
        internal static bool ClientReady { get; private set; }
        internal static int ClientBudget { get; private set; }
        internal static int ClientWhiteItemShares { get; private set; }
        internal static int ClientGreenItemShares { get; private set; }
        internal static int ClientBossItemShares { get; private set; }
        internal static int ClientRedItemShares { get; private set; }
        internal static SoulSuppression ClientSuppressions { get; private set; }
        internal static int ClientEncounterIndex { get; private set; }
        internal static int ClientReadyCount { get; private set; }
        internal static int ClientPlayerCount { get; private set; }
        /// <summary>
        /// Recounted from the live network user list on every read.
        /// </summary>
        internal static int ParticipatingPlayerCount => ParticipatingUsers().Count();

        internal static void Install()
        {
            if (installed) return;
            installed = true;

            // The server handler is registered on server start and the client handler on client
            // start, because each needs a live network object.
            NetworkManagerSystem.onStartServerGlobal += OnStartServer;
            NetworkManagerSystem.onStartClientGlobal += OnStartClient;
            NetworkUser.onNetworkUserLost += OnNetworkUserLost;
            Run.onRunDestroyGlobal += OnRunDestroy;
            RoR2Application.onLoad += AuditGiftPricing;
            // When the server or client started before Install ran, their start events have
            // already fired, so the handlers are registered directly here.
            if (NetworkServer.active) OnStartServer();
            var client = NetworkManagerSystem.singleton ? NetworkManagerSystem.singleton.client : null;
            if (client is not null) OnStartClient(client);
        }

        internal static void Uninstall()
        {
            if (!installed) return;
            installed = false;

            // Unsubscribes in the reverse order of Install, then wipes all state, including any
            // summoned drones.
            RoR2Application.onLoad -= AuditGiftPricing;
            Run.onRunDestroyGlobal -= OnRunDestroy;
            NetworkUser.onNetworkUserLost -= OnNetworkUserLost;
            NetworkManagerSystem.onStartClientGlobal -= OnStartClient;
            NetworkManagerSystem.onStartServerGlobal -= OnStartServer;
            ResetState();
        }

        /// <summary>
        /// Opens a rest on the server and does nothing on clients. For each participant it
        /// snapshots cooldowns, removes drones from earlier picks, clears the ready flag and prunes
        /// the saved selection. Picks carry over between rests, so any choice the current
        /// suppressions forbid is dropped, and the rest is trimmed to fit the user's budget. The
        /// budget itself is stored as given and is not clamped.
        /// </summary>
        internal static void BeginRest(int encounterIndex, int budget, int greenItemShares, int bossItemShares, int redItemShares,
            int whiteItemShares = 0)
        {
            if (!NetworkServer.active) return;

            serverBudget = budget;
            serverWhiteItemShares = Math.Max(0, whiteItemShares);
            serverGreenItemShares = Math.Max(0, greenItemShares);
            serverBossItemShares = Math.Max(0, bossItemShares);
            serverRedItemShares = Math.Max(0, redItemShares);
            // Baselines are taken before any selection is applied in this rest. A master that
            // already has a baseline keeps it.
            CaptureBaselines();

            foreach (var user in ParticipatingUsers())
            {
                CaptureCooldowns(user);
                DestroyLoadoutDrones(user);
                ReadyStates[user] = false;
                var selection = GetOrCreateSelection(user);
                RemoveSuppressionRestrictedSelections(selection);
                TrimSelectionToBudget(selection, BudgetFor(user));
            }

            // Sends every connection its refreshed state (phase, budget, shares, ready counts and
            // its own picks).
            BroadcastStates();
            ServerReadinessChanged?.Invoke();
        }

        /// <summary>
        /// Ends the rest on the server. ApplySelection must run before RestoreCooldowns: it
        /// rebuilds the equipment slots, and the restore matches snapshots against whatever
        /// equipment is in the slots afterwards.
        /// </summary>
        internal static void ApplySelectionsAndCloseRest()
        {
            if (!NetworkServer.active) return;
            foreach (var user in ParticipatingUsers())
            {
                ApplySelection(user);
                RestoreCooldowns(user);
            }
            BroadcastStates();
        }
        /// <summary>
        /// Re-pins every snapshotted body to its captured skill and equipment state without
        /// consuming the snapshot, so repeated calls during a rest stop cooldowns from progressing.
        /// Users whose current body is not the one captured are skipped.
        /// </summary>
        internal static void MaintainFrozenCooldowns()
        {
            if (!NetworkServer.active) return;
            foreach (var entry in CooldownSnapshots)
            {
                var user = entry.Key;
                var snapshot = entry.Value;
                var body = user ? user.GetCurrentBody() : null;
                var inventory = body ? body.inventory : null;
                if (!body || !inventory || body != snapshot.Body) continue;

                foreach (var skillSnapshot in snapshot.Skills)
                {
                    var skill = skillSnapshot.Skill;
                    if (!skill || skill.characterBody != body) continue;
                    // Stock is clamped to the skill's current maximum. With no skill definition,
                    // the captured stock itself is the ceiling, and the ceiling is never below 1.
                    var maxStock = skill.skillDef ? Mathf.Max(1, skill.skillDef.GetMaxStock(skill)) : Mathf.Max(1, skillSnapshot.Stock);
                    skill.stock = Mathf.Clamp(skillSnapshot.Stock, 0, maxStock);
                    skill.rechargeStopwatch = skillSnapshot.RechargeStopwatch;
                    skill.SetBlockedCooldownSkillState(skillSnapshot.CooldownBlocked);
                }

                // The k-th occurrence of an equipment index, in slot and set order, takes the k-th
                // snapshot for that index. For example, two slots holding the same equipment use
                // the first and second queued snapshots, and a third copy with no snapshot left is
                // not touched.
                var consumedByEquipment = new Dictionary<EquipmentIndex, int>();
                int slotCount = inventory.GetEquipmentSlotCount();
                for (uint slot = 0; slot < slotCount; slot++)
                {
                    int setCount = inventory.GetEquipmentSetCount(slot);
                    for (uint index = 0; index < setCount; index++)
                    {
                        var equipment = inventory.GetEquipment(slot, index);
                        // Equipment with no snapshot, such as equipment gained after the capture,
                        // is left alone.
                        if (equipment.equipmentIndex == EquipmentIndex.None || !snapshot.Equipment.TryGetValue(equipment.equipmentIndex, out var queue)) continue;
                        consumedByEquipment.TryGetValue(equipment.equipmentIndex, out var consumedCount);
                        consumedByEquipment[equipment.equipmentIndex] = consumedCount + 1;
                        if (consumedCount >= queue.Count) continue;
                        var equipmentSnapshot = queue.ElementAt(consumedCount);
                        // The remaining time is re-based on the current time, so each call keeps
                        // the finish time the same distance from now. Infinite stamps are restored
                        // as infinite stamps.
                        var finishTime = equipmentSnapshot.PositiveInfinity ? Run.FixedTimeStamp.positiveInfinity
                            : equipmentSnapshot.NegativeInfinity ? Run.FixedTimeStamp.negativeInfinity
                            : Run.FixedTimeStamp.now + equipmentSnapshot.TimeUntil;
                        inventory.SetEquipment(new EquipmentState(equipment.equipmentIndex, finishTime,
                                equipmentSnapshot.Charges, equipment.isDisabled),
                            slot, index);
                    }
                }
            }
        }


        /// <summary>
        /// Lets other code push a state refresh to all clients, for example after a phase change.
        /// It does nothing on a client.
        /// </summary>
        internal static void BroadcastPhase()
        {
            if (NetworkServer.active) BroadcastStates();
        }

        /// <summary>
        /// Returns false when there are no participants, so an empty lobby never counts as ready. A
        /// user with no ready entry counts as not ready.
        /// </summary>
        internal static bool AreAllParticipatingPlayersReady()
        {
            var users = ParticipatingUsers().ToArray();
            return users.Length > 0 && users.All(user => ReadyStates.TryGetValue(user, out var ready) && ready);
        }

        /// <summary>
        /// Builds the client's shop list for one category, using the suppressions from the last
        /// state message. Lunar lists both lunar items and lunar equipment, Equipment lists only
        /// non-lunar equipment, and drone categories list drones of the matching tier. Results are
        /// sorted by localised name ignoring case. A forbidden category returns an empty array.
        /// </summary>
        internal static IReadOnlyList<PantheonLoadoutOption> GetAvailableDefinitions(PantheonLoadoutCategory category)
        {
            if (!IsCategoryAllowed(category, ClientSuppressions)) return Array.Empty<PantheonLoadoutOption>();
            if (IsDroneCategory(category))
            {
                var droneTier = GetDroneTier(category);
                return DroneCatalog.orderedDroneDefs.Where(def => IsSelectableDrone(def, droneTier))
                    .Select(def => new PantheonLoadoutOption(category, (int)def.droneIndex, PantheonLoadoutDefinitionKind.Drone))
                    .OrderBy(GetDefinitionName, StringComparer.CurrentCultureIgnoreCase).ToArray();
            }
            // Lunar equipment is excluded here by passing false, because it is sold under Lunar
            // instead.
            if (category == PantheonLoadoutCategory.Equipment)
                return EquipmentCatalog.allEquipment.Select(EquipmentCatalog.GetEquipmentDef).Where(def => IsSelectableEquipment(def, false))
                    .Select(def => new PantheonLoadoutOption(category, (int)def.equipmentIndex, PantheonLoadoutDefinitionKind.Equipment))
                    .OrderBy(GetDefinitionName, StringComparer.CurrentCultureIgnoreCase).ToArray();

            var tier = GetItemTier(category);
            IEnumerable<PantheonLoadoutOption> options = ItemCatalog.allItemDefs.Where(def => IsSelectableItem(def, tier))
                .Select(def => new PantheonLoadoutOption(category, (int)def.itemIndex, PantheonLoadoutDefinitionKind.Item));
            if (category == PantheonLoadoutCategory.Lunar)
                options = options.Concat(EquipmentCatalog.allEquipment.Select(EquipmentCatalog.GetEquipmentDef)
                    .Where(def => IsSelectableEquipment(def, true)).Select(def =>
                        new PantheonLoadoutOption(category, (int)def.equipmentIndex, PantheonLoadoutDefinitionKind.Equipment)));
            return options.OrderBy(GetDefinitionName, StringComparer.CurrentCultureIgnoreCase).ToArray();
        }

        /// <summary>
        /// Base points per copy. GetCategoryPointCost adds stepped or linear surcharges on top of
        /// this. An unknown category returns int.MaxValue.
        /// </summary>
        internal static int GetPointCost(PantheonLoadoutCategory category) => category switch {
            PantheonLoadoutCategory.White => 1, PantheonLoadoutCategory.Green => 3, PantheonLoadoutCategory.Lunar => 5,
            PantheonLoadoutCategory.Equipment => 7, PantheonLoadoutCategory.Boss => 7, PantheonLoadoutCategory.Red => 10, PantheonLoadoutCategory.VoidWhite => 2,
            PantheonLoadoutCategory.VoidGreen => 4, PantheonLoadoutCategory.VoidRed => 11, PantheonLoadoutCategory.DroneWhite => 3,
            PantheonLoadoutCategory.DroneGreen => 5, PantheonLoadoutCategory.DroneRed => 10, _ => int.MaxValue,
        };

        /// <summary>
        /// Display label for each category. Unknown values give an empty string.
        /// </summary>
        internal static string GetCategoryName(PantheonLoadoutCategory category) => category switch {
            PantheonLoadoutCategory.White => "白色 · 1+", PantheonLoadoutCategory.Green => "绿色 · 3+", PantheonLoadoutCategory.Lunar => "月球 · 5+",
            PantheonLoadoutCategory.Equipment => "装备 · 7", PantheonLoadoutCategory.Boss => "首领 · 7", PantheonLoadoutCategory.Red => "红色 · 10", PantheonLoadoutCategory.VoidWhite => "虚空白 · 2+",
            PantheonLoadoutCategory.VoidGreen => "虚空绿 · 4+", PantheonLoadoutCategory.VoidRed => "虚空红 · 禁用", PantheonLoadoutCategory.DroneWhite => "白机 · 3+",
            PantheonLoadoutCategory.DroneGreen => "绿机 · 5+", PantheonLoadoutCategory.DroneRed => "红机 · 10+", _ => string.Empty,
        };

        /// <summary>
        /// A definition missing from its catalog passes an empty token to the language lookup
        /// instead of failing.
        /// </summary>
        internal static string GetDefinitionName(PantheonLoadoutOption option)
        {
            if (option.IsDrone) return Language.GetString(DroneCatalog.GetDroneDef((DroneIndex)option.DefinitionIndex)?.nameToken ?? string.Empty);
            if (option.IsEquipment) return Language.GetString(EquipmentCatalog.GetEquipmentDef((EquipmentIndex)option.DefinitionIndex)?.nameToken ?? string.Empty);
            return Language.GetString(ItemCatalog.GetItemDef((ItemIndex)option.DefinitionIndex)?.nameToken ?? string.Empty);
        }

        internal static Sprite GetDefinitionIcon(PantheonLoadoutOption option)
        {
            if (option.IsDrone) return NativeAssets.Icon(DroneCatalog.GetDroneDef((DroneIndex)option.DefinitionIndex));
            if (option.IsEquipment) return NativeAssets.Icon(EquipmentCatalog.GetEquipmentDef((EquipmentIndex)option.DefinitionIndex));
            return NativeAssets.Icon(ItemCatalog.GetItemDef((ItemIndex)option.DefinitionIndex));
        }

        /// <summary>
        /// Looks the option up by definition index and kind only, so the option's category does not
        /// affect the count.
        /// </summary>
        internal static int GetClientCount(PantheonLoadoutOption option) =>
            ClientSelection.TryGetValue(new PantheonLoadoutChoice(option.DefinitionIndex, option.Kind), out var count) ? count : 0;

        /// <summary>
        /// Prices the local selection with the share counts from the last state message, using the
        /// same calculation as the server.
        /// </summary>
        internal static int GetClientUsedPoints() => GetUsedPoints(ClientSelection, ClientWhiteItemShares, ClientGreenItemShares, ClientBossItemShares, ClientRedItemShares);
        /// <summary>
        /// Marginal cost of one more copy in the option's category. For example, with no white
        /// shares and ten whites picked, the eleventh costs 2: ten cost 10 and eleven cost 12.
        /// </summary>
        internal static int GetClientNextPointCost(PantheonLoadoutOption option) =>
            GetNextPointCost(ClientSelection, option.Category, ClientWhiteItemShares, ClientGreenItemShares, ClientBossItemShares, ClientRedItemShares);
        /// <summary>
        /// Free shares actually in use. With 3 white shares and 5 whites picked this gives 3; with
        /// 1 white picked it gives 1.
        /// </summary>
        internal static int GetClientUsedWhiteItemShares() => Math.Min(ClientWhiteItemShares, GetCategoryCount(ClientSelection, PantheonLoadoutCategory.White));
        internal static int GetClientUsedGreenItemShares() => Math.Min(ClientGreenItemShares, GetCategoryCount(ClientSelection, PantheonLoadoutCategory.Green));
        internal static int GetClientUsedBossItemShares() => Math.Min(ClientBossItemShares, GetCategoryCount(ClientSelection, PantheonLoadoutCategory.Boss));
        internal static int GetClientUsedRedItemShares() => Math.Min(ClientRedItemShares, GetCategoryCount(ClientSelection, PantheonLoadoutCategory.Red));
        internal static int GetClientUsedEquipmentShares() => Math.Min(FreeEquipmentShares,
            GetCategoryCount(ClientSelection, PantheonLoadoutCategory.Equipment));

        /// <summary>
        /// A valid request gets a state reply: Sync only to the sender, every other operation to
        /// every connection.
        /// </summary>
        internal static void RequestSync() => SendRequest(new LoadoutRequestMessage { Operation = LoadoutRequestMessage.Sync });

        /// <summary>
        /// The server rejects any delta other than 1 or -1.
        /// </summary>
        internal static void RequestChange(PantheonLoadoutOption option, int delta) =>
            SendRequest(new LoadoutRequestMessage { Operation = LoadoutRequestMessage.Change, DefinitionIndex = option.DefinitionIndex, Kind = option.Kind, Delta = delta });

        internal static void RequestClear() => SendRequest(new LoadoutRequestMessage { Operation = LoadoutRequestMessage.Clear });

        internal static void RequestReady(bool ready) => SendRequest(new LoadoutRequestMessage { Operation = LoadoutRequestMessage.ReadyOperation, Ready = ready });

        /// <summary>
        /// Registration for the incoming message types. It runs from the start events or directly
        /// from Install.
        /// </summary>
        private static void OnStartServer() => NetworkServer.RegisterHandler(RequestMessageType, ServerHandleRequest);

        private static void OnStartClient(NetworkClient client) => client.RegisterHandler(StateMessageType, ClientHandleState);

        /// <summary>
        /// Server entry point for client requests. The sender must map to a live participating user
        /// and the phase must be Resting; otherwise the request is ignored and nothing is sent
        /// back.
        /// </summary>
        private static void ServerHandleRequest(NetworkMessage message)
        {
            var request = message.ReadMessage<LoadoutRequestMessage>();
            var user = FindUser(message.conn);
            if (user is null || !user || CurrentPhase != PantheonPhase.Resting || !ParticipatingUsers().Contains(user)) return;

            switch (request.Operation)
            {
                // Sync replies only to the sender and does not raise ServerReadinessChanged.
                case LoadoutRequestMessage.Sync: SendState(message.conn, user); return;
                // Every change attempt clears the user's ready flag, even one that
                // TryChangeSelection rejects.
                case LoadoutRequestMessage.Change:
                    TryChangeSelection(user, request.DefinitionIndex, request.Kind, request.Delta);
                    ReadyStates[user] = false;
                    break;
                case LoadoutRequestMessage.Clear:
                    GetOrCreateSelection(user).Clear();
                    ReadyStates[user] = false;
                    break;
                case LoadoutRequestMessage.ReadyOperation:
                    ReadyStates[user] = request.Ready;
                    break;
                // Unknown operation bytes are dropped without a broadcast.
                default: return;
            }
            BroadcastStates();
            ServerReadinessChanged?.Invoke();
        }

        /// <summary>
        /// Client entry point. It replaces the whole mirrored state with the message, forwards the
        /// run configuration to the run controller when one exists, and rebuilds ClientSelection
        /// from the entries.
        /// </summary>
        private static void ClientHandleState(NetworkMessage message)
        {
            var state = message.ReadMessage<LoadoutStateMessage>();
            // Logs only when the resting flag flips during a duel, not on every message.
            if (HurricaneDifficulty.DuelPantheon.DuelModule.IsActive && ClientResting != (state.Phase == PantheonPhase.Resting))
                HurricaneDifficulty.DuelPantheon.DuelModule.Log.LogInfo(
                    $"Duel loadout received: phase={state.Phase}, budget={state.Budget}, players={state.PlayerCount}.");
            ClientResting = state.Phase == PantheonPhase.Resting;
            ClientReady = state.Ready;
            ClientBudget = state.Budget;
            ClientWhiteItemShares = state.WhiteItemShares;
            ClientGreenItemShares = state.GreenItemShares;
            ClientBossItemShares = state.BossItemShares;
            ClientRedItemShares = state.RedItemShares;
            ClientSuppressions = state.Suppressions;
            ClientEncounterIndex = state.EncounterIndex;
            ClientReadyCount = state.ReadyCount;
            ClientPlayerCount = state.PlayerCount;
            PantheonRunController.Instance?.ApplyNetworkConfiguration(
                state.Challenge, state.GameVariant, state.Suppressions, state.IsPractice, state.EncounterIndex);
            ClientSelection.Clear();
            foreach (var entry in state.Entries)
                if (entry.Count > 0) ClientSelection[new PantheonLoadoutChoice(entry.DefinitionIndex, entry.Kind)] = entry.Count;
            ClientStateChanged?.Invoke();
        }

        /// <summary>
        /// Server-side check for a single +1 or -1 step. It rejects unknown kinds, definitions
        /// without a selectable category, forbidden categories and any other delta, and it needs
        /// either a run controller or an active duel. Removing a copy never checks the budget.
        /// Adding one must fit the budget and, for equipment, the slot capacity.
        /// </summary>
        private static bool TryChangeSelection(NetworkUser user, int definitionIndex, PantheonLoadoutDefinitionKind kind, int delta)
        {
            var choice = new PantheonLoadoutChoice(definitionIndex, kind);
            var category = FindCategory(choice);
            var controller = PantheonRunController.Instance;
            if (kind is not (PantheonLoadoutDefinitionKind.Item or PantheonLoadoutDefinitionKind.Equipment or PantheonLoadoutDefinitionKind.Drone)
                || category is null || (!controller && !HurricaneDifficulty.DuelPantheon.DuelModule.IsActive)
                || !IsCategoryAllowed(category.Value, controller ? controller.Suppressions : SoulSuppression.None) || delta is not 1 and not -1) return false;

            var selection = GetOrCreateSelection(user);
            selection.TryGetValue(choice, out var current);
            if (delta < 0)
            {
                // Decrementing an absent choice fails. Removing the last copy deletes the key, so
                // selections only hold positive counts.
                if (current <= 0) return false;
                if (current == 1) selection.Remove(choice); else selection[choice] = current - 1;
                return true;
            }

            // The add must fit as current points plus the marginal cost of one more copy in this
            // category. For example, with budget 12, no shares and 11 whites (12 points), a
            // twelfth white costs 2, and 14 exceeds 12, so it is refused.
            if (GetUsedPoints(selection, serverWhiteItemShares, serverGreenItemShares, serverBossItemShares, serverRedItemShares)
                + GetNextPointCost(selection, category.Value, serverWhiteItemShares, serverGreenItemShares,
                    serverBossItemShares, serverRedItemShares) > BudgetFor(user)) return false;
            if (choice.IsEquipment)
            {
                // Lunar equipment also counts here, because the check uses the kind rather than
                // the category. Without a master inventory, the cap falls back to
                // FreeEquipmentShares.
                int slotCapacity = user.master && user.master.inventory
                    ? Math.Max(1, user.master.inventory.GetEquipmentSlotCount()) : FreeEquipmentShares;
                int equipmentCount = selection.Where(pair => pair.Key.IsEquipment).Sum(pair => pair.Value);
                if (equipmentCount >= slotCapacity) return false;
            }
            else if (!choice.IsDrone)
            {
                // An item and its void counterpart exclude each other, so adding one removes every
                // copy of the other. This only runs after the first budget check has passed, so a
                // refused add leaves the selection unchanged.
                RemoveVoidConflict(selection, (ItemIndex)definitionIndex);
                // The budget is checked again with the counterpart's points already removed.
                if (GetUsedPoints(selection, serverWhiteItemShares, serverGreenItemShares, serverBossItemShares, serverRedItemShares)
                    + GetNextPointCost(selection, category.Value, serverWhiteItemShares, serverGreenItemShares,
                        serverBossItemShares, serverRedItemShares) > BudgetFor(user)) return false;
            }

            selection[choice] = current + 1;
            return true;
        }

        /// <summary>
        /// Looks up the void mapping in both directions, so this works whether itemIndex is the
        /// original or the void item. None results are skipped.
        /// </summary>
        private static void RemoveVoidConflict(Dictionary<PantheonLoadoutChoice, int> selection, ItemIndex itemIndex)
        {
            var transformed = ContagiousItemManager.GetTransformedItemIndex(itemIndex);
            var original = ContagiousItemManager.GetOriginalItemIndex(itemIndex);
            if (transformed != ItemIndex.None) selection.Remove(new PantheonLoadoutChoice((int)transformed, PantheonLoadoutDefinitionKind.Item));
            if (original != ItemIndex.None) selection.Remove(new PantheonLoadoutChoice((int)original, PantheonLoadoutDefinitionKind.Item));
        }

        /// <summary>
        /// Rebuilds a user's inventory from the baseline plus the picks. It removes every permanent
        /// item in categorised tiers, gives back the baseline counts, and empties set 0 of each
        /// equipment slot. It then gives the picked items, fills equipment slots in selection order
        /// and summons drones. Because the baseline is reused, applying the same picks again yields
        /// the same inventory rather than stacking them.
        /// </summary>
        private static void ApplySelection(NetworkUser user)
        {
            DestroyLoadoutDrones(user);
            var master = user ? user.master : null;
            var inventory = master ? master.inventory : null;
            if (!master || !inventory) return;

            // Gives a master that first appeared after BeginRest a baseline before its items are
            // cleared.
            CaptureBaseline(master);
            foreach (var itemDef in ItemCatalog.allItemDefs)
                if (itemDef && GetCategory(itemDef.tier) is not null)
                    inventory.ResetItemPermanent(itemDef.itemIndex);
            if (BaselineItems.TryGetValue(master, out var baseline))
                foreach (var (itemIndex, count) in baseline)
                    if (count > 0)
                        inventory.GiveItemPermanent(itemIndex, count);

            // At least one slot is cleared even if the inventory reports zero slots.
            int slotCount = Math.Max(1, inventory.GetEquipmentSlotCount());
            for (uint slot = 0; slot < slotCount; slot++) inventory.SetEquipmentIndexForSlot(EquipmentIndex.None, slot, 0);
            if (!Selections.TryGetValue(user, out var selection)) return;

            var equipment = new List<EquipmentIndex>();
            var drones = new List<DroneIndex>();
            // Prunes again in case the suppressions changed since the last request.
            RemoveSuppressionRestrictedSelections(selection);
            foreach (var (choice, count) in selection)
            {
                if (choice.IsEquipment) for (int i = 0; i < count; i++) equipment.Add((EquipmentIndex)choice.DefinitionIndex);
                else if (choice.IsDrone) for (int i = 0; i < count; i++) drones.Add((DroneIndex)choice.DefinitionIndex);
                else inventory.GiveItemPermanent((ItemIndex)choice.DefinitionIndex, count);
            }
            // The Infusion bonus is set to 100 per effective Infusion stack, so 3 stacks give 300.
            // A negative product is clamped to 0 before the unsigned cast.
            int infusionBonusHp = inventory.GetItemCountEffective(RoR2Content.Items.Infusion) * 100;
            PantheonRunAccess.SetInfusionBonus(inventory, (uint)Math.Max(0, infusionBonusHp));
            // Equipment picks beyond the slot count are not placed. Placement order follows the
            // selection's enumeration order.
            for (uint index = 0; index < equipment.Count && index < slotCount; index++)
                inventory.SetEquipmentIndexForSlot(equipment[(int)index], index, 0);
            SpawnLoadoutDrones(user, master, drones);
        }

        /// <summary>
        /// Summons each drone evenly spaced on a ring 3 units around the owner's feet and 1.5 units
        /// up, each facing the owner. With four drones the angles are 0, 90, 180 and 270 degrees. A
        /// drone that is no longer selectable or has no master prefab is skipped, but it still
        /// keeps its angle.
        /// </summary>
        private static void SpawnLoadoutDrones(NetworkUser user, CharacterMaster ownerMaster, IReadOnlyList<DroneIndex> drones)
        {
            var ownerBody = ownerMaster.GetBody();
            // With no body, nothing is spawned and nothing is recorded.
            if (!ownerBody || drones.Count == 0) return;

            var summonedMasters = new List<CharacterMaster>();
            for (int index = 0; index < drones.Count; index++)
            {
                var droneDef = DroneCatalog.GetDroneDef(drones[index]);
                // Passes the def's own tier as the expected tier, so this only checks the other
                // selectability rules.
                if (!IsSelectableDrone(droneDef, droneDef ? droneDef.tier : ItemTier.NoTier) || !droneDef.masterPrefab) continue;
                float angle = 360f * index / Math.Max(1, drones.Count);
                var offset = Quaternion.Euler(0f, angle, 0f) * Vector3.forward * 3f;
                var position = ownerBody.footPosition + offset + Vector3.up * 1.5f;
                var summon = new MasterSummon
                {
                    masterPrefab = droneDef.masterPrefab,
                    position = position,
                    rotation = Quaternion.LookRotation(-offset.normalized, Vector3.up),
                    summonerBodyObject = ownerBody.gameObject,
                    ignoreTeamMemberLimit = true,
                    useAmbientLevel = true,
                    enablePrintController = true
                };
                var summoned = summon.Perform();
                if (summoned) summonedMasters.Add(summoned);
            }
            // The list is stored only when at least one drone spawned, and DestroyLoadoutDrones
            // reads it.
            if (summonedMasters.Count > 0) LoadoutDrones[user] = summonedMasters;
        }

        /// <summary>
        /// Destroys the user's recorded drone masters across the network and forgets them. Masters
        /// that are already gone are skipped.
        /// </summary>
        private static void DestroyLoadoutDrones(NetworkUser user)
        {
            if (!LoadoutDrones.TryGetValue(user, out var drones)) return;
            foreach (var drone in drones)
                if (drone) NetworkServer.Destroy(drone.gameObject);
            LoadoutDrones.Remove(user);
        }

        /// <summary>
        /// On a client, only the bookkeeping is cleared and no objects are destroyed.
        /// </summary>
        private static void DestroyAllLoadoutDrones()
        {
            if (NetworkServer.active) foreach (var user in LoadoutDrones.Keys.ToArray()) DestroyLoadoutDrones(user);
            else LoadoutDrones.Clear();
        }

        /// <summary>
        /// Snapshots the master of every participant that has no baseline yet.
        /// </summary>
        private static void CaptureBaselines()
        {
            foreach (var user in ParticipatingUsers())
            {
                var master = user ? user.master : null;
                if (master) CaptureBaseline(master);
            }
        }

        /// <summary>
        /// Records permanent counts of every item whose tier maps to a category, including items
        /// the shop does not offer. Zero counts are left out, and an existing baseline is never
        /// overwritten.
        /// </summary>
        private static void CaptureBaseline(CharacterMaster master)
        {
            if (BaselineItems.ContainsKey(master) || !master.inventory) return;
            var items = new Dictionary<ItemIndex, int>();
            foreach (var itemDef in ItemCatalog.allItemDefs)
                if (itemDef && GetCategory(itemDef.tier) is not null)
                {
                    int count = master.inventory.GetItemCountPermanent(itemDef.itemIndex);
                    if (count > 0) items[itemDef.itemIndex] = count;
                }
            BaselineItems[master] = items;
        }


        /// <summary>
        /// Captures the user's current body: stock, recharge timer and blocked flag for each
        /// GenericSkill, plus each equipment state grouped by equipment index in slot and set
        /// order. A user with no body or no inventory loses any earlier snapshot.
        /// </summary>
        private static void CaptureCooldowns(NetworkUser user)
        {
            var body = user ? user.GetCurrentBody() : null;
            var inventory = body ? body.inventory : null;
            if (!body || !inventory)
            {
                CooldownSnapshots.Remove(user);
                return;
            }

            var skills = body.GetComponents<GenericSkill>().Select(skill =>
                new SkillCooldownSnapshot(skill, skill.stock, skill.rechargeStopwatch, skill.isCooldownBlockedUntilManuallyReset)).ToArray();
            var equipment = new Dictionary<EquipmentIndex, Queue<EquipmentCooldownSnapshot>>();
            int slotCount = inventory.GetEquipmentSlotCount();
            for (uint slot = 0; slot < slotCount; slot++)
            {
                int setCount = inventory.GetEquipmentSetCount(slot);
                for (uint index = 0; index < setCount; index++)
                {
                    var state = inventory.GetEquipment(slot, index);
                    if (state.equipmentIndex == EquipmentIndex.None) continue;
                    if (!equipment.TryGetValue(state.equipmentIndex, out var states))
                    {
                        states = new Queue<EquipmentCooldownSnapshot>();
                        equipment[state.equipmentIndex] = states;
                    }
                    states.Enqueue(new EquipmentCooldownSnapshot(state));
                }
            }
            // Replaces any earlier snapshot for this user.
            CooldownSnapshots[user] = new PlayerCooldownSnapshot(body, skills, equipment);
        }

        /// <summary>
        /// One-shot restore when the rest closes. The snapshot is removed first, so it is gone even
        /// when the body has changed and nothing gets restored.
        /// </summary>
        private static void RestoreCooldowns(NetworkUser user)
        {
            if (!CooldownSnapshots.TryGetValue(user, out var snapshot)) return;
            CooldownSnapshots.Remove(user);

            var body = user ? user.GetCurrentBody() : null;
            var inventory = body ? body.inventory : null;
            if (!body || !inventory || body != snapshot.Body) return;

            foreach (var skillSnapshot in snapshot.Skills)
            {
                var skill = skillSnapshot.Skill;
                if (!skill || skill.characterBody != body) continue;
                var maxStock = skill.skillDef ? Mathf.Max(1, skill.skillDef.GetMaxStock(skill)) : Mathf.Max(1, skillSnapshot.Stock);
                skill.stock = Mathf.Clamp(skillSnapshot.Stock, 0, maxStock);
                skill.rechargeStopwatch = skillSnapshot.RechargeStopwatch;
                skill.SetBlockedCooldownSkillState(skillSnapshot.CooldownBlocked);
            }

            // Restored charges are capped at 1 plus the effective EquipmentMagazine stacks, within
            // 1 to 255. For example, two magazines allow up to 3 charges.
            int maxStacks = Mathf.Clamp(1 + inventory.GetItemCountEffective(RoR2Content.Items.EquipmentMagazine), 1, byte.MaxValue);
            int slotCount = inventory.GetEquipmentSlotCount();
            for (uint slot = 0; slot < slotCount; slot++)
            {
                int setCount = inventory.GetEquipmentSetCount(slot);
                for (uint index = 0; index < setCount; index++)
                {
                    var state = inventory.GetEquipment(slot, index);
                    if (state.equipmentIndex == EquipmentIndex.None || !snapshot.Equipment.TryGetValue(state.equipmentIndex, out var states) ||
                        states.Count == 0) continue;
                    // Each match dequeues, so later copies of the same equipment take the next
                    // captured state.
                    var equipmentSnapshot = states.Dequeue();
                    var finishTime = equipmentSnapshot.PositiveInfinity ? Run.FixedTimeStamp.positiveInfinity : equipmentSnapshot.NegativeInfinity
                        ? Run.FixedTimeStamp.negativeInfinity : Run.FixedTimeStamp.now + equipmentSnapshot.TimeUntil;
                    byte charges = (byte)Mathf.Clamp(equipmentSnapshot.Charges, 0, maxStacks);
                    inventory.SetEquipment(new EquipmentState(state.equipmentIndex, finishTime, charges, state.isDisabled), slot, index);
                }
            }
        }

        /// <summary>
        /// One skill's captured state. The skill reference is kept so the restore can confirm the
        /// skill still belongs to the same body.
        /// </summary>
        private readonly struct SkillCooldownSnapshot
        {
            internal SkillCooldownSnapshot(GenericSkill skill, int stock, float rechargeStopwatch, bool cooldownBlocked)
            {
                Skill = skill;
                Stock = stock;
                RechargeStopwatch = rechargeStopwatch;
                CooldownBlocked = cooldownBlocked;
            }

            internal GenericSkill Skill { get; }
            internal int Stock { get; }
            internal float RechargeStopwatch { get; }
            internal bool CooldownBlocked { get; }
        }

        /// <summary>
        /// Stores the time remaining instead of the absolute stamp, so it can be re-based on the
        /// current time when written back.
        /// </summary>
        private readonly struct EquipmentCooldownSnapshot
        {
            internal EquipmentCooldownSnapshot(EquipmentState state)
            {
                Charges = state.charges;
                PositiveInfinity = state.chargeFinishTime.isPositiveInfinity;
                NegativeInfinity = state.chargeFinishTime.isNegativeInfinity;
                TimeUntil = state.chargeFinishTime.timeUntil;
            }

            internal byte Charges { get; }
            internal float TimeUntil { get; }
            internal bool PositiveInfinity { get; }
            internal bool NegativeInfinity { get; }
        }

        /// <summary>
        /// Holds the body the snapshot came from, plus its skill and equipment states. Restores are
        /// skipped when the user's current body is a different one.
        /// </summary>
        private sealed class PlayerCooldownSnapshot
        {
            internal PlayerCooldownSnapshot(CharacterBody body, SkillCooldownSnapshot[] skills,
                Dictionary<EquipmentIndex, Queue<EquipmentCooldownSnapshot>> equipment)
            {
                Body = body;
                Skills = skills;
                Equipment = equipment;
            }

            internal CharacterBody Body { get; }
            internal SkillCooldownSnapshot[] Skills { get; }
            internal Dictionary<EquipmentIndex, Queue<EquipmentCooldownSnapshot>> Equipment { get; }
        }
        /// <summary>
        /// Removes one copy at a time from the key that enumerates last, until the priced total
        /// fits or the selection is empty. For example, with budget 10, no white shares and 11
        /// whites (12 points), one white is removed, leaving 10 points, and the loop stops.
        /// </summary>
        private static void TrimSelectionToBudget(Dictionary<PantheonLoadoutChoice, int> selection, int budget)
        {
            while (GetUsedPoints(selection, serverWhiteItemShares, serverGreenItemShares, serverBossItemShares, serverRedItemShares) > budget && selection.Count > 0)
            {
                var choice = selection.Keys.Last();
                if (selection[choice] <= 1) selection.Remove(choice);
                else selection[choice]--;
            }
        }

        /// <summary>
        /// Drops choices whose definition no longer resolves to a selectable category, and choices
        /// whose category the current run's suppressions forbid.
        /// </summary>
        private static void RemoveSuppressionRestrictedSelections(Dictionary<PantheonLoadoutChoice, int> selection)
        {
            var suppressions = PantheonRunController.Instance ? PantheonRunController.Instance.Suppressions : SoulSuppression.None;
            foreach (var choice in selection.Keys.ToArray())
            {
                var category = FindCategory(choice);
                if (category is null || !IsCategoryAllowed(category.Value, suppressions)) selection.Remove(choice);
            }
        }

        /// <summary>
        /// VoidRed is always forbidden. Lunar is forbidden while the Armament suppression bit is
        /// set.
        /// </summary>
        internal static bool IsCategoryAllowed(PantheonLoadoutCategory category, SoulSuppression suppressions) =>
            category != PantheonLoadoutCategory.VoidRed &&
            (category != PantheonLoadoutCategory.Lunar || (suppressions & SoulSuppression.Armament) == 0);

        /// <summary>
        /// Total points for a selection after free shares.
        /// </summary>
        private static int GetUsedPoints(Dictionary<PantheonLoadoutChoice, int> selection, int whiteItemShares,
            int greenItemShares, int bossItemShares, int redItemShares)
        {
            return CalculateUsedPoints(GetCategoryCounts(selection), whiteItemShares, greenItemShares,
                bossItemShares, redItemShares);
        }

        /// <summary>
        /// Sums stack counts per category, indexed by the category's byte value across 12 slots.
        /// Choices without a category are ignored.
        /// </summary>
        private static int[] GetCategoryCounts(Dictionary<PantheonLoadoutChoice, int> selection)
        {
            var counts = new int[12];
            foreach (var (choice, count) in selection)
            {
                var category = FindCategory(choice);
                if (category is not null) counts[(byte)category.Value] += count;
            }
            return counts;
        }

        /// <summary>
        /// Prices each category on its own. The first N copies are free, where N is that category's
        /// share count (negative counts as 0), and the rest go through GetCategoryPointCost. For
        /// example, with 2 green shares and 5 greens, 3 greens are priced at 3 each, giving 9.
        /// Void, lunar and drone categories have no free shares.
        /// </summary>
        private static int CalculateUsedPoints(int[] categoryCounts, int whiteItemShares, int greenItemShares,
            int bossItemShares, int redItemShares)
        {
            int points = 0;
            for (int index = 0; index < categoryCounts.Length; index++)
            {
                var category = (PantheonLoadoutCategory)index;
                int freeShareCount = category switch
                {
                    PantheonLoadoutCategory.White => whiteItemShares, PantheonLoadoutCategory.Green => greenItemShares,
                    PantheonLoadoutCategory.Boss => bossItemShares, PantheonLoadoutCategory.Red => redItemShares,
                    PantheonLoadoutCategory.Equipment => FreeEquipmentShares, _ => 0,
                };
                var pricedCount = Math.Max(0, categoryCounts[index] - Math.Max(0, freeShareCount));
                points += GetCategoryPointCost(category, pricedCount);
            }
            return points;
        }

        /// <summary>
        /// Prices the selection twice, once as it is and once with one more copy in the category,
        /// and returns the difference, never below 0. While free shares remain in that category,
        /// the result is 0.
        /// </summary>
        private static int GetNextPointCost(Dictionary<PantheonLoadoutChoice, int> selection,
            PantheonLoadoutCategory category, int whiteItemShares, int greenItemShares, int bossItemShares, int redItemShares)
        {
            var currentCounts = GetCategoryCounts(selection);
            int currentPoints = CalculateUsedPoints(currentCounts, whiteItemShares, greenItemShares,
                bossItemShares, redItemShares);
            currentCounts[(byte)category]++;
            int futurePoints = CalculateUsedPoints(currentCounts, whiteItemShares, greenItemShares,
                bossItemShares, redItemShares);
            return Math.Max(0, futurePoints - currentPoints);
        }

        /// <summary>
        /// Rebuilds the whole count array for a single lookup.
        /// </summary>
        private static int GetCategoryCount(Dictionary<PantheonLoadoutChoice, int> selection, PantheonLoadoutCategory category) =>
            GetCategoryCounts(selection)[(byte)category];

        /// <summary>
        /// Self-check run at application load for each pantheon definition. Exactly the free shares
        /// must cost 0, ten extra whites 10, an eleventh white 12, six extra greens 30 and a
        /// seventh green 34. A state message must also survive a serialise and deserialise round
        /// trip. The result is only logged; no state changes.
        /// </summary>
        private static void AuditGiftPricing()
        {
            bool passed = true;
            foreach (var definition in PantheonModule.Pantheons)
            {
                var counts = new int[12];
                int Cost() => CalculateUsedPoints(counts, definition.WhiteItemShares, definition.GreenItemShares,
                    definition.BossItemShares, definition.RedItemShares);
                counts[(byte)PantheonLoadoutCategory.White] = definition.WhiteItemShares;
                counts[(byte)PantheonLoadoutCategory.Green] = definition.GreenItemShares;
                counts[(byte)PantheonLoadoutCategory.Boss] = definition.BossItemShares;
                counts[(byte)PantheonLoadoutCategory.Red] = definition.RedItemShares;
                counts[(byte)PantheonLoadoutCategory.Equipment] = FreeEquipmentShares;
                passed &= Cost() == 0;
                counts[(byte)PantheonLoadoutCategory.White] += 10;
                passed &= Cost() == 10;
                counts[(byte)PantheonLoadoutCategory.White]++;
                passed &= Cost() == 12;
                // Six priced greens at 3 points each add 18. The seventh adds 4, because 7 greens
                // cost 21 plus a surcharge of 1, which brings the total to 34.
                counts[(byte)PantheonLoadoutCategory.Green] += 6;
                passed &= Cost() == 30;
                counts[(byte)PantheonLoadoutCategory.Green]++;
                passed &= Cost() == 34;

                var writer = new NetworkWriter();
                var state = new LoadoutStateMessage
                {
                    WhiteItemShares = definition.WhiteItemShares, GreenItemShares = definition.GreenItemShares,
                    Budget = 50, Entries = new[] { new LoadoutStateEntry { DefinitionIndex = 7, Count = 11 } },
                };
                state.Serialize(writer);
                var received = new LoadoutStateMessage();
                received.Deserialize(new NetworkReader(writer.ToArray()));
                passed &= received.WhiteItemShares == definition.WhiteItemShares &&
                    received.GreenItemShares == definition.GreenItemShares && received.Budget == 50 &&
                    received.Entries.Length == 1 && received.Entries[0].Count == 11;
            }
            PantheonModule.Log.LogInfo($"Pantheon gift pricing audit: passed={passed}, pantheons={PantheonModule.Pantheons.Length}, includesWireRoundTrip=True.");
        }

        private static int GetCategoryPointCost(PantheonLoadoutCategory category, int count)
        {
            if (count <= 0) return 0;
            int baseCost = GetPointCost(category);
            int stepThreshold = GetPointStepThreshold(category);
            if (stepThreshold > 0)
            {
                // Stepped pricing: every full block of stepThreshold copies adds one extra point
                // per copy after it. For White (base 1, threshold 10), 11 copies give one full
                // step and a remainder of 1, so the cost is 1*11 + 10*1*0/2 + 1*1 = 12. Twenty
                // copies give 20 + 10*2*1/2 + 0 = 30.
                int fullStepCount = count / stepThreshold;
                int remainder = count % stepThreshold;
                int stepSurcharge = stepThreshold * fullStepCount * (fullStepCount - 1) / 2 +
                    fullStepCount * remainder;
                return baseCost * count + stepSurcharge;
            }

            // Linear pricing: each further copy costs increment points more than the one before.
            // For example, 3 Lunar copies (base 5, increment 2) cost 15 + 2*3*2/2 = 21. Categories
            // with increment 0, such as Red, cost base times count.
            int increment = GetPointIncrement(category);
            return baseCost * count + increment * count * (count - 1) / 2;
        }

        /// <summary>
        /// Copies per price step in stepped categories. A value of 0 selects linear pricing
        /// instead.
        /// </summary>
        private static int GetPointStepThreshold(PantheonLoadoutCategory category) => category switch
        {
            PantheonLoadoutCategory.White or PantheonLoadoutCategory.VoidWhite => 10,
            PantheonLoadoutCategory.Green or PantheonLoadoutCategory.VoidGreen => 6,
            _ => 0,
        };

        /// <summary>
        /// Per-copy increase for linear categories. A value of 0 keeps the price flat.
        /// </summary>
        private static int GetPointIncrement(PantheonLoadoutCategory category) => category switch
        {
            PantheonLoadoutCategory.Lunar => 2,
            PantheonLoadoutCategory.DroneWhite => 1,
            PantheonLoadoutCategory.DroneGreen => 2,
            PantheonLoadoutCategory.DroneRed => 3,
            _ => 0,
        };

        /// <summary>
        /// Maps a choice to its shop category after confirming that the catalog entry exists and is
        /// selectable. Lunar equipment maps to Lunar and other equipment to Equipment. A null
        /// result marks a choice the server refuses and prunes.
        /// </summary>
        private static PantheonLoadoutCategory? FindCategory(PantheonLoadoutChoice choice)
        {
            if (choice.IsDrone)
            {
                var def = DroneCatalog.GetDroneDef((DroneIndex)choice.DefinitionIndex);
                return def && IsSelectableDrone(def, def.tier) ? GetDroneCategory(def.tier) : null;
            }
            if (choice.IsEquipment)
            {
                var def = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)choice.DefinitionIndex);
                return def && IsSelectableEquipment(def, def.isLunar)
                    ? (def.isLunar ? PantheonLoadoutCategory.Lunar : PantheonLoadoutCategory.Equipment) : null;
            }
            var item = ItemCatalog.GetItemDef((ItemIndex)choice.DefinitionIndex);
            return item && IsSelectableItem(item, item.tier) ? GetCategory(item.tier) : null;
        }

        /// <summary>
        /// Item filter. The item's tier must equal the expected tier and map to a category other
        /// than VoidRed, and the item must be visible, unconsumed and removable. It must also not
        /// be one of the listed items, a tag-restricted boss item, or an item whose name contains
        /// any of the listed substrings.
        /// </summary>
        private static bool IsSelectableItem(ItemDef itemDef, ItemTier expectedTier) =>
            itemDef && !itemDef.hidden && !itemDef.isConsumed && itemDef.canRemove && expectedTier != ItemTier.VoidTier3 &&
            itemDef.tier == expectedTier && GetCategory(expectedTier) is not null &&
            (expectedTier != ItemTier.Boss || !IsRestrictedBossItem(itemDef)) &&
            itemDef != RoR2Content.Items.BossDamageBonus && itemDef != RoR2Content.Items.Crowbar &&
            itemDef != RoR2Content.Items.Firework && itemDef != RoR2Content.Items.Squid &&
            itemDef != RoR2Content.Items.ExecuteLowHealthElite &&
            itemDef.name.IndexOf("Scrap", StringComparison.OrdinalIgnoreCase) < 0 &&
            itemDef.name.IndexOf("ArtifactKey", StringComparison.OrdinalIgnoreCase) < 0 &&
            itemDef.name.IndexOf("TitanGoldDuringTP", StringComparison.OrdinalIgnoreCase) < 0;

        /// <summary>
        /// Boss items carrying any of these four tags are kept out of the Boss category.
        /// </summary>
        private static bool IsRestrictedBossItem(ItemDef itemDef) =>
            itemDef.ContainsTag(ItemTag.Damage) || itemDef.ContainsTag(ItemTag.Healing) ||
            itemDef.ContainsTag(ItemTag.Utility) || itemDef.ContainsTag(ItemTag.OnStageBeginEffect);

        /// <summary>
        /// Equipment filter. The equipment must be droppable, unconsumed, available in multiplayer
        /// and not boss equipment. Its lunar flag must match the requested one, and it must not be
        /// one of the listed definitions or have a listed name substring.
        /// </summary>
        private static bool IsSelectableEquipment(EquipmentDef equipmentDef, bool lunar) =>
            equipmentDef && equipmentDef.canDrop && !equipmentDef.isConsumed && equipmentDef.appearsInMultiPlayer &&
            !equipmentDef.isBoss && equipmentDef.isLunar == lunar && equipmentDef != DLC1Content.Equipment.BossHunter &&
            equipmentDef != DLC1Content.Equipment.BossHunterConsumed && equipmentDef != RoR2Content.Equipment.Lightning &&
            equipmentDef != RoR2Content.Equipment.BFG && equipmentDef != RoR2Content.Equipment.CommandMissile &&
            equipmentDef != RoR2Content.Equipment.DeathProjectile && equipmentDef != RoR2Content.Equipment.Saw &&
            equipmentDef.name.IndexOf("BossHunter", StringComparison.OrdinalIgnoreCase) < 0 &&
            equipmentDef.name.IndexOf("Quest", StringComparison.OrdinalIgnoreCase) < 0;

        /// <summary>
        /// A drone needs a droppable definition of the expected tier, a master prefab to summon and
        /// an icon to display.
        /// </summary>
        private static bool IsSelectableDrone(DroneDef droneDef, ItemTier expectedTier) =>
            droneDef && droneDef.canDrop && droneDef.tier == expectedTier && GetDroneCategory(expectedTier) is not null &&
            droneDef.masterPrefab && NativeAssets.Icon(droneDef);

        private static bool IsDroneCategory(PantheonLoadoutCategory category) =>
            category is PantheonLoadoutCategory.DroneWhite or PantheonLoadoutCategory.DroneGreen or PantheonLoadoutCategory.DroneRed;

        /// <summary>
        /// Only the white, green and red tiers have drone categories.
        /// </summary>
        private static PantheonLoadoutCategory? GetDroneCategory(ItemTier tier) => tier switch
        {
            ItemTier.Tier1 => PantheonLoadoutCategory.DroneWhite, ItemTier.Tier2 => PantheonLoadoutCategory.DroneGreen,
            ItemTier.Tier3 => PantheonLoadoutCategory.DroneRed, _ => null,
        };

        /// <summary>
        /// Non-drone categories map to NoTier, which matches no drone category.
        /// </summary>
        private static ItemTier GetDroneTier(PantheonLoadoutCategory category) => category switch
        {
            PantheonLoadoutCategory.DroneWhite => ItemTier.Tier1, PantheonLoadoutCategory.DroneGreen => ItemTier.Tier2,
            PantheonLoadoutCategory.DroneRed => ItemTier.Tier3, _ => ItemTier.NoTier,
        };

        /// <summary>
        /// Tiers without a category, such as NoTier, give null. Items in those tiers are left out
        /// of baselines, resets and the shop.
        /// </summary>
        private static PantheonLoadoutCategory? GetCategory(ItemTier tier) => tier switch
        {
            ItemTier.Tier1 => PantheonLoadoutCategory.White, ItemTier.Tier2 => PantheonLoadoutCategory.Green,
            ItemTier.Lunar => PantheonLoadoutCategory.Lunar, ItemTier.Boss => PantheonLoadoutCategory.Boss,
            ItemTier.Tier3 => PantheonLoadoutCategory.Red, ItemTier.VoidTier1 => PantheonLoadoutCategory.VoidWhite,
            ItemTier.VoidTier2 => PantheonLoadoutCategory.VoidGreen, ItemTier.VoidTier3 => PantheonLoadoutCategory.VoidRed, _ => null,
        };

        private static ItemTier GetItemTier(PantheonLoadoutCategory category) => category switch
        {
            PantheonLoadoutCategory.White => ItemTier.Tier1, PantheonLoadoutCategory.Green => ItemTier.Tier2,
            PantheonLoadoutCategory.Lunar => ItemTier.Lunar, PantheonLoadoutCategory.Boss => ItemTier.Boss,
            PantheonLoadoutCategory.Red => ItemTier.Tier3, PantheonLoadoutCategory.VoidWhite => ItemTier.VoidTier1,
            PantheonLoadoutCategory.VoidGreen => ItemTier.VoidTier2, PantheonLoadoutCategory.VoidRed => ItemTier.VoidTier3,
            _ => ItemTier.NoTier,
        };

        /// <summary>
        /// Participants are live users flagged as participating. During a duel, the duel controller
        /// must also accept them.
        /// </summary>
        private static IEnumerable<NetworkUser> ParticipatingUsers() => NetworkUser.readOnlyInstancesList.Where(user =>
            user && user.isParticipating && (!HurricaneDifficulty.DuelPantheon.DuelRunController.Instance ||
                HurricaneDifficulty.DuelPantheon.DuelRunController.Instance.Participates(user)));

        /// <summary>
        /// A duel controller, when present, decides the phase. Otherwise the pantheon controller
        /// does, and with neither the phase is Loading.
        /// </summary>
        private static PantheonPhase CurrentPhase => !HurricaneDifficulty.DuelPantheon.DuelRunController.Instance
            ? (!PantheonRunController.Instance ? PantheonPhase.Loading : PantheonRunController.Instance.Phase)
            : HurricaneDifficulty.DuelPantheon.DuelRunController.Instance.Phase;

        /// <summary>
        /// In a duel each user has their own budget. Otherwise every user shares the single budget
        /// set by BeginRest.
        /// </summary>
        private static int BudgetFor(NetworkUser user) => !HurricaneDifficulty.DuelPantheon.DuelRunController.Instance ? serverBudget
            : HurricaneDifficulty.DuelPantheon.DuelRunController.Instance.Budget(user);

        /// <summary>
        /// Creates and stores an empty selection on first use, so callers can add to it directly.
        /// </summary>
        private static Dictionary<PantheonLoadoutChoice, int> GetOrCreateSelection(NetworkUser user)
        {
            if (!Selections.TryGetValue(user, out var selection)) Selections[user] = selection = new Dictionary<PantheonLoadoutChoice, int>();
            return selection;
        }

        /// <summary>
        /// Sends each connection the state of the user who owns it, so each client sees only its
        /// own picks. Connections with no live user are skipped.
        /// </summary>
        private static void BroadcastStates()
        {
            foreach (var connection in NetworkServer.connections)
            {
                if (connection is null) continue;
                var user = FindUser(connection);
                if (user is not null && user) SendState(connection, user);
            }
        }

        /// <summary>
        /// Non-participants are told the phase is Loading, so they stay out of the shop. Without a
        /// controller, the defaults are Gold, Attunement, no suppressions, not practice and
        /// encounter 0. ReadyCount and PlayerCount count participants only.
        /// </summary>
        private static void SendState(NetworkConnection connection, NetworkUser user)
        {
            var controller = PantheonRunController.Instance;
            var selection = GetOrCreateSelection(user);
            var participants = ParticipatingUsers().ToArray();
            var state = new LoadoutStateMessage
            {
                Phase = participants.Contains(user) ? CurrentPhase : PantheonPhase.Loading,
                Challenge = controller ? controller.Challenge : PantheonChallenge.Gold,
                GameVariant = controller ? controller.GameVariant : PantheonGameVariant.Attunement,
                Suppressions = controller ? controller.Suppressions : SoulSuppression.None,
                IsPractice = controller && controller.IsPractice, Budget = BudgetFor(user),
                WhiteItemShares = serverWhiteItemShares,
                GreenItemShares = serverGreenItemShares,
                BossItemShares = serverBossItemShares,
                RedItemShares = serverRedItemShares,
                EncounterIndex = controller ? controller.CurrentEncounterIndex : 0,
                Ready = ReadyStates.TryGetValue(user, out var ready) && ready,
                ReadyCount = participants.Count(participant => ReadyStates.TryGetValue(participant, out var value) && value),
                PlayerCount = participants.Length,
                Entries = selection.Select(pair => new LoadoutStateEntry
                {
                    DefinitionIndex = pair.Key.DefinitionIndex,
                    Kind = pair.Key.Kind,
                    Count = pair.Value
                }).ToArray()
            };
            connection.Send(StateMessageType, state);
            if (HurricaneDifficulty.DuelPantheon.DuelModule.IsActive)
                HurricaneDifficulty.DuelPantheon.DuelModule.Log.LogDebug(
                    $"Duel loadout sent: user={user.userName}, phase={state.Phase}, budget={state.Budget}, players={state.PlayerCount}.");
        }

        /// <summary>
        /// Sends only when a connected client exists; otherwise the request is dropped without
        /// notice.
        /// </summary>
        private static void SendRequest(LoadoutRequestMessage request)
        {
            var client = NetworkManagerSystem.singleton ? NetworkManagerSystem.singleton.client : null;
            if (client is not null && client.isConnected) client.Send(RequestMessageType, request);
        }

        /// <summary>
        /// Linear search for the user whose server-side connection matches. Returns null when there
        /// is none.
        /// </summary>
        private static NetworkUser FindUser(NetworkConnection connection) =>
            NetworkUser.readOnlyInstancesList.FirstOrDefault(user => user && user.connectionToClient == connection);

        /// <summary>
        /// Forgets everything held for a departed user. Drones are destroyed only on the server,
        /// which then rebroadcasts so that ready counts and player counts drop.
        /// </summary>
        private static void OnNetworkUserLost(NetworkUser user)
        {
            if (NetworkServer.active) DestroyLoadoutDrones(user);
            Selections.Remove(user);
            ReadyStates.Remove(user);
            CooldownSnapshots.Remove(user);
            if (NetworkServer.active)
            {
                BroadcastStates();
                ServerReadinessChanged?.Invoke();
            }
        }

        /// <summary>
        /// Resets only for runs that carry a pantheon or duel controller; other runs leave the
        /// state alone.
        /// </summary>
        private static void OnRunDestroy(Run run)
        {
            if (run && (run.GetComponent<PantheonRunController>() ||
                run.GetComponent<HurricaneDifficulty.DuelPantheon.DuelRunController>())) ResetState();
        }

        /// <summary>
        /// Clears server-side and client-side state together. On a client, the drone list is only
        /// forgotten.
        /// </summary>
        private static void ResetState()
        {
            DestroyAllLoadoutDrones();
            Selections.Clear();
            ReadyStates.Clear();
            BaselineItems.Clear();
            CooldownSnapshots.Clear();
            ClientSelection.Clear();
            ClientResting = false;
            ClientReady = false;
            ClientBudget = 0;
            ClientWhiteItemShares = ClientGreenItemShares = ClientBossItemShares = ClientRedItemShares = 0;
            ClientSuppressions = SoulSuppression.None;
            ClientEncounterIndex = ClientReadyCount = ClientPlayerCount = 0;
        }

        /// <summary>
        /// Client-to-server request. The wire layout is an operation byte, an int definition index,
        /// a kind byte, an int delta and a ready bool, and every field is written whatever the
        /// operation.
        /// </summary>
        private sealed class LoadoutRequestMessage : MessageBase
        {
            internal const byte Sync = 0;
            internal const byte Change = 1;
            internal const byte Clear = 2;
            internal const byte ReadyOperation = 3;
            internal byte Operation;
            internal int DefinitionIndex;
            internal PantheonLoadoutDefinitionKind Kind;
            internal int Delta;
            internal bool Ready;

            /// <summary>
            /// Field order must match Deserialize exactly.
            /// </summary>
            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(Operation);
                writer.Write(DefinitionIndex);
                writer.Write((byte)Kind);
                writer.Write(Delta);
                writer.Write(Ready);
            }

            public override void Deserialize(NetworkReader reader)
            {
                Operation = reader.ReadByte();
                DefinitionIndex = reader.ReadInt32();
                Kind = (PantheonLoadoutDefinitionKind)reader.ReadByte();
                Delta = reader.ReadInt32();
                Ready = reader.ReadBoolean();
            }
        }

        /// <summary>
        /// Server-to-client state. Enums are written as single bytes. The entry list is prefixed
        /// with a ushort count capped at MaxEntries, and each entry is an int index, a kind byte
        /// and an int count.
        /// </summary>
        private sealed class LoadoutStateMessage : MessageBase
        {
            internal PantheonPhase Phase;
            internal PantheonChallenge Challenge;
            internal PantheonGameVariant GameVariant;
            internal SoulSuppression Suppressions;
            internal bool IsPractice;
            internal int Budget;
            internal int WhiteItemShares;
            internal int GreenItemShares;
            internal int BossItemShares;
            internal int RedItemShares;
            internal int EncounterIndex;
            internal bool Ready;
            internal int ReadyCount;
            internal int PlayerCount;
            internal LoadoutStateEntry[] Entries = Array.Empty<LoadoutStateEntry>();

            public override void Serialize(NetworkWriter writer)
            {
                writer.Write((byte)Phase);
                writer.Write((byte)Challenge);
                writer.Write((byte)GameVariant);
                writer.Write((byte)Suppressions);
                writer.Write(IsPractice);
                writer.Write(Budget);
                writer.Write(WhiteItemShares);
                writer.Write(GreenItemShares);
                writer.Write(BossItemShares);
                writer.Write(RedItemShares);
                writer.Write(EncounterIndex);
                writer.Write(Ready);
                writer.Write(ReadyCount);
                writer.Write(PlayerCount);
                // Entries beyond MaxEntries are not written, so a client receives at most 256 of
                // them.
                int count = Math.Min(MaxEntries, Entries.Length);
                writer.Write((ushort)count);
                for (int index = 0; index < count; index++)
                {
                    writer.Write(Entries[index].DefinitionIndex);
                    writer.Write((byte)Entries[index].Kind);
                    writer.Write(Entries[index].Count);
                }
            }

            public override void Deserialize(NetworkReader reader)
            {
                Phase = (PantheonPhase)reader.ReadByte();
                Challenge = (PantheonChallenge)reader.ReadByte();
                GameVariant = (PantheonGameVariant)reader.ReadByte();
                // Suppression bits outside SoulSuppression.All are discarded on read.
                Suppressions = (SoulSuppression)reader.ReadByte() & SoulSuppression.All;
                IsPractice = reader.ReadBoolean();
                Budget = reader.ReadInt32();
                WhiteItemShares = reader.ReadInt32();
                GreenItemShares = reader.ReadInt32();
                BossItemShares = reader.ReadInt32();
                RedItemShares = reader.ReadInt32();
                EncounterIndex = reader.ReadInt32();
                Ready = reader.ReadBoolean();
                ReadyCount = reader.ReadInt32();
                PlayerCount = reader.ReadInt32();
                // The read side applies the same cap as the write side.
                int count = Math.Min(MaxEntries, (int)reader.ReadUInt16());
                Entries = new LoadoutStateEntry[count];
                for (int index = 0; index < count; index++)
                    Entries[index] = new LoadoutStateEntry
                    {
                        DefinitionIndex = reader.ReadInt32(),
                        Kind = (PantheonLoadoutDefinitionKind)reader.ReadByte(),
                        Count = reader.ReadInt32()
                    };
            }
        }

        /// <summary>
        /// One selection entry as carried in a state message.
        /// </summary>
        private struct LoadoutStateEntry
        {
            internal int DefinitionIndex;
            internal PantheonLoadoutDefinitionKind Kind;
            internal int Count;
        }
    }
}
