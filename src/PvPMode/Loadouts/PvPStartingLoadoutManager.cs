/*
 * Lets each player pick starting items and equipment per category, within budgets set by the host,
 * before a PvP run, and grants the picks when the player's body spawns. Clients never edit the
 * authoritative state: they send request messages, the server applies them to LobbySelections
 * keyed by NetworkUser, and it replies with a state message. The client copies that message into
 * ClientSelection and ClientBudgets and raises ClientStateChanged. On the host the same steps run
 * directly, and CopyServerStateToClient fills the mirror without any messages. Every write is
 * clamped to the server's config budgets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using PvPMode.Config;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace PvPMode.Loadouts;

internal static class PvPStartingLoadoutManager
{
    /// <summary>
    /// Message ids for requests and replies. Client and server must register and send using these
    /// same two values.
    /// </summary>
    private const short RequestMessageType = 19734;
    private const short StateMessageType = 19735;
    /// <summary>
    /// Caps the entries in a replace request, both when the message is written or read and when the
    /// server merges it.
    /// </summary>
    private const int MaxReplacementEntries = 1024;
    /// <summary>
    /// Authoritative selections held on the server: one map per user, from choice to copy count.
    /// </summary>
    private static readonly Dictionary<NetworkUser, Dictionary<StartingLoadoutChoice, int>> LobbySelections = new();
    /// <summary>
    /// This machine's mirror of its own selection, rebuilt in full from each state message or host
    /// copy.
    /// </summary>
    private static readonly Dictionary<StartingLoadoutChoice, int> ClientSelection = new();
    /// <summary>
    /// Masters that already received their loadout this run, so a respawned body is not granted
    /// again.
    /// </summary>
    private static readonly HashSet<CharacterMaster> GrantedMasters = new();
    /// <summary>
    /// Budgets as this client last saw them, indexed by category number.
    /// </summary>
    private static readonly int[] ClientBudgets = new int[(int)StartingLoadoutCategory.Count];
    private static bool installed;

    internal static event Action? ClientStateChanged;

    /// <summary>
    /// Subscribes to network, run and body events once. It registers message handlers straight away
    /// when the server or client is already running, because those start events will not fire
    /// again. It also seeds ClientBudgets from local config so budget values exist before the first
    /// state message arrives.
    /// </summary>
    internal static void Install()
    {
        if (installed)
        {
            return;
        }

        installed = true;
        PvPLoadoutPresetStore.Bind(Plugin.Instance.Config);
        NetworkManagerSystem.onStartServerGlobal += OnStartServer;
        NetworkManagerSystem.onStartClientGlobal += OnStartClient;
        NetworkUser.onNetworkUserLost += OnNetworkUserLost;
        Run.onRunStartGlobal += OnRunStart;
        Run.onRunDestroyGlobal += OnRunDestroy;
        CharacterBody.onBodyStartGlobal += OnBodyStart;

        if (NetworkServer.active)
        {
            OnStartServer();
        }

        NetworkClient? client = NetworkManagerSystem.singleton
            ? NetworkManagerSystem.singleton.client
            : null;

        if (client is not null)
        {
            OnStartClient(client);
        }

        CopyServerBudgetsToClient();
    }

    internal static void Uninstall()
    {
        if (!installed)
        {
            return;
        }

        installed = false;
        NetworkManagerSystem.onStartServerGlobal -= OnStartServer;
        NetworkManagerSystem.onStartClientGlobal -= OnStartClient;
        NetworkUser.onNetworkUserLost -= OnNetworkUserLost;
        Run.onRunStartGlobal -= OnRunStart;
        Run.onRunDestroyGlobal -= OnRunDestroy;
        CharacterBody.onBodyStartGlobal -= OnBodyStart;
        LobbySelections.Clear();
        ClientSelection.Clear();
        GrantedMasters.Clear();
    }

    private static void OnStartServer()
    {
        NetworkServer.RegisterHandler(RequestMessageType, ServerHandleRequest);
    }

    private static void OnStartClient(NetworkClient client)
    {
        client.RegisterHandler(StateMessageType, ClientHandleState);
    }

    /// <summary>
    /// Server entry point for client requests. A request is ignored when its connection has no live
    /// NetworkUser or when the PvP game mode is not selected in the lobby. Every accepted operation
    /// is answered with the user's full state, which keeps the client's mirror in step.
    /// </summary>
    private static void ServerHandleRequest(NetworkMessage networkMessage)
    {
        LoadoutRequestMessage request = networkMessage.ReadMessage<LoadoutRequestMessage>();
        NetworkUser? user = FindUser(networkMessage.conn);
        if (user is null || !user || !IsPvPLobbySelected())
        {
            return;
        }

        if (request.Operation == LoadoutRequestMessage.SyncOperation)
        {
            SendState(networkMessage.conn, user);
            return;
        }

        if (request.Operation == LoadoutRequestMessage.ReplaceOperation)
        {
            ReplaceSelection(user, request.Entries);
            SendState(networkMessage.conn, user);
            return;
        }

        if (request.Operation == LoadoutRequestMessage.ClearCategoryOperation)
        {
            // This also rejects values above the nine real categories, including the Count
            // marker.
            if (request.Category < StartingLoadoutCategory.Count)
            {
                ClearServerCategory(user, request.Category);
                SendState(networkMessage.conn, user);
            }
            return;
        }

        // A change must name a real category and a step of exactly +1 or -1, and anything else is
        // dropped. This includes operation 255, which Deserialize sets on a rejected message.
        if (request.Operation != LoadoutRequestMessage.ChangeOperation
            || !Enum.IsDefined(typeof(StartingLoadoutCategory), request.Category)
            || request.Category == StartingLoadoutCategory.Count
            || request.Delta is not (1 or -1))
        {
            return;
        }

        TryChangeSelection(user, request.Category, request.DefinitionIndex, request.IsEquipment, request.Delta);
        SendState(networkMessage.conn, user);
    }

    /// <summary>
    /// Replaces the client mirror with the server's message. Budgets missing from a short array
    /// stay at 0 and extra budgets are ignored. Entries with a non-positive count or an
    /// out-of-range category are skipped, and a later entry for the same choice overwrites an
    /// earlier one.
    /// </summary>
    private static void ClientHandleState(NetworkMessage networkMessage)
    {
        LoadoutStateMessage state = networkMessage.ReadMessage<LoadoutStateMessage>();
        Array.Clear(ClientBudgets, 0, ClientBudgets.Length);
        for (int index = 0; index < Math.Min(ClientBudgets.Length, state.Budgets.Length); index++)
        {
            ClientBudgets[index] = state.Budgets[index];
        }

        ClientSelection.Clear();
        foreach (LoadoutStateEntry entry in state.Entries)
        {
            if (entry.Count > 0 && entry.Category < StartingLoadoutCategory.Count)
            {
                ClientSelection[new StartingLoadoutChoice(entry.Category, entry.DefinitionIndex, entry.IsEquipment)] = entry.Count;
            }
        }

        ClientStateChanged?.Invoke();
    }

    /// <summary>
    /// On the host this reads the server state directly. On a client it only asks the server, and
    /// the answer arrives later through ClientHandleState.
    /// </summary>
    internal static void RequestSync()
    {
        if (NetworkServer.active)
        {
            NetworkUser? localUser = GetLocalNetworkUser();
            if (localUser is not null && localUser)
            {
                CopyServerStateToClient(localUser);
            }
            return;
        }

        SendRequest(new LoadoutRequestMessage { Operation = LoadoutRequestMessage.SyncOperation });
    }

    /// <summary>
    /// Adds or removes one copy. The host applies the change at once, but a client only sends a
    /// request and its mirror updates when the server replies. Callers on a client should therefore
    /// wait for ClientStateChanged rather than read counts straight after the call.
    /// </summary>
    internal static void RequestSelectionChange(
        StartingLoadoutCategory category,
        int definitionIndex,
        bool isEquipment,
        int delta)
    {
        NetworkUser? localUser = GetLocalNetworkUser();
        if (localUser is null || !localUser || !IsPvPLobbySelected())
        {
            return;
        }

        if (NetworkServer.active)
        {
            TryChangeSelection(localUser, category, definitionIndex, isEquipment, delta);
            CopyServerStateToClient(localUser);
            return;
        }

        SendRequest(new LoadoutRequestMessage
        {
            Operation = LoadoutRequestMessage.ChangeOperation,
            Category = category,
            DefinitionIndex = definitionIndex,
            IsEquipment = isEquipment,
            Delta = delta
        });
    }

    /// <summary>
    /// Replaces the whole selection, for example from a loaded preset. The request is first
    /// normalized against the client's budgets, and that normalized total is what the method
    /// returns. The server normalizes again against its own budgets, so the stored total can be
    /// lower when the two sets of budgets differ.
    /// </summary>
    internal static int RequestSelectionReplacement(
        IReadOnlyDictionary<StartingLoadoutChoice, int> requestedSelection)
    {
        NetworkUser? localUser = GetLocalNetworkUser();
        if (localUser is null || !localUser || !IsPvPLobbySelected())
        {
            return 0;
        }

        Dictionary<StartingLoadoutChoice, int> normalized = NormalizeSelection(requestedSelection,
            category => GetClientBudget(category));
        if (NetworkServer.active)
        {
            ReplaceSelection(localUser, normalized.Select(pair => new LoadoutStateEntry
            {
                Category = pair.Key.Category,
                DefinitionIndex = pair.Key.DefinitionIndex,
                IsEquipment = pair.Key.IsEquipment,
                Count = pair.Value
            }));
            CopyServerStateToClient(localUser);
        }
        else
        {
            SendRequest(new LoadoutRequestMessage
            {
                Operation = LoadoutRequestMessage.ReplaceOperation,
                Entries = normalized.Select(pair => new LoadoutStateEntry
                {
                    Category = pair.Key.Category,
                    DefinitionIndex = pair.Key.DefinitionIndex,
                    IsEquipment = pair.Key.IsEquipment,
                    Count = pair.Value
                }).ToArray()
            });
        }

        return normalized.Values.Sum();
    }

    /// <summary>
    /// Removes every choice in one category. Unlike the other requests it does not check locally
    /// that the PvP mode is selected; the server still checks this for a client's request.
    /// </summary>
    internal static void ClearCategory(StartingLoadoutCategory category)
    {
        NetworkUser? localUser = GetLocalNetworkUser();
        if (localUser is null || !localUser)
        {
            return;
        }

        if (NetworkServer.active)
        {
            ClearServerCategory(localUser, category);
            CopyServerStateToClient(localUser);
            return;
        }

        SendRequest(new LoadoutRequestMessage
        {
            Operation = LoadoutRequestMessage.ClearCategoryOperation,
            Category = category
        });
    }

    /// <summary>
    /// Keys are copied to an array first, because removing entries from a dictionary while
    /// enumerating its Keys would throw.
    /// </summary>
    private static void ClearServerCategory(NetworkUser user, StartingLoadoutCategory category)
    {
        if (!LobbySelections.TryGetValue(user, out Dictionary<StartingLoadoutChoice, int>? selection))
        {
            return;
        }

        foreach (StartingLoadoutChoice key in selection.Keys.Where(key => key.Category == category).ToArray())
        {
            selection.Remove(key);
        }
    }

    /// <summary>
    /// Does nothing when there is no connected client.
    /// </summary>
    private static void SendRequest(LoadoutRequestMessage request)
    {
        NetworkClient? client = NetworkManagerSystem.singleton
            ? NetworkManagerSystem.singleton.client
            : null;
        if (client is not null && client.isConnected)
        {
            client.Send(RequestMessageType, request);
        }
    }

    /// <summary>
    /// Applies a +1 or -1 step to one server-side choice. A decrement that reaches zero removes the
    /// key, so stored counts stay positive. An increment is refused once the category total reaches
    /// its budget: with budget 3, two copies of A and one of B block any further pick in that
    /// category. Returns false when nothing changed or the definition is not currently offered.
    /// </summary>
    private static bool TryChangeSelection(
        NetworkUser user,
        StartingLoadoutCategory category,
        int definitionIndex,
        bool isEquipment,
        int delta)
    {
        if (!IsValidDefinition(category, definitionIndex, isEquipment))
        {
            return false;
        }

        Dictionary<StartingLoadoutChoice, int> selection = GetOrCreateSelection(user);
        StartingLoadoutChoice key = new(category, definitionIndex, isEquipment);
        selection.TryGetValue(key, out int current);
        if (delta < 0)
        {
            if (current <= 0)
            {
                return false;
            }

            if (current == 1)
            {
                selection.Remove(key);
            }
            else
            {
                selection[key] = current - 1;
            }
            return true;
        }

        int budget = GetServerBudget(category);
        int categoryTotal = selection
            .Where(pair => pair.Key.Category == category)
            .Sum(pair => pair.Value);
        if (categoryTotal >= budget)
        {
            return false;
        }

        selection[key] = current + 1;
        return true;
    }

    /// <summary>
    /// Merges duplicate entries and caps each choice at 99, adding in long arithmetic so very large
    /// counts cannot overflow. It then normalizes against the server budgets and replaces the
    /// user's whole selection. Only the first 1024 entries are read.
    /// </summary>
    private static void ReplaceSelection(NetworkUser user, IEnumerable<LoadoutStateEntry> entries)
    {
        Dictionary<StartingLoadoutChoice, int> merged = new();
        foreach (LoadoutStateEntry entry in entries.Take(MaxReplacementEntries))
        {
            if (entry.Count <= 0 || entry.Category >= StartingLoadoutCategory.Count)
            {
                continue;
            }

            StartingLoadoutChoice key = new(entry.Category, entry.DefinitionIndex, entry.IsEquipment);
            merged.TryGetValue(key, out int existing);
            merged[key] = (int)Math.Min(99L,
                (long)existing + entry.Count);
        }

        LobbySelections[user] = NormalizeSelection(merged, GetServerBudget);
    }

    /// <summary>
    /// Produces a selection that fits the budgets. Entries are taken in a fixed order (category,
    /// then items before equipment, then definition index), and each is capped at 99 and at its
    /// category's remaining budget. Unknown choices and non-positive counts are dropped, and a
    /// negative budget acts as 0. Example: with budget 5 and requests A=3, B=4, where A has the
    /// lower index, the result is A=3, B=2.
    /// </summary>
    private static Dictionary<StartingLoadoutChoice, int> NormalizeSelection(
        IEnumerable<KeyValuePair<StartingLoadoutChoice, int>> requested,
        Func<StartingLoadoutCategory, int> getBudget)
    {
        Dictionary<StartingLoadoutChoice, int> normalized = new();
        // Rebuilt on every call, so validity follows the current catalogs.
        HashSet<StartingLoadoutChoice> validChoices = BuildValidChoiceSet();
        int[] remainingByCategory = new int[(int)StartingLoadoutCategory.Count];
        for (int index = 0; index < remainingByCategory.Length; index++)
        {
            remainingByCategory[index] = Math.Max(0, getBudget((StartingLoadoutCategory)index));
        }

        foreach (KeyValuePair<StartingLoadoutChoice, int> pair in requested
            .OrderBy(pair => pair.Key.Category)
            .ThenBy(pair => pair.Key.IsEquipment)
            .ThenBy(pair => pair.Key.DefinitionIndex))
        {
            StartingLoadoutChoice choice = pair.Key;
            int requestedCount = pair.Value;
            if (choice.Category >= StartingLoadoutCategory.Count
                || requestedCount <= 0
                || !validChoices.Contains(choice))
            {
                continue;
            }

            int categoryIndex = (byte)choice.Category;
            int accepted = Math.Min(Math.Min(requestedCount, 99), remainingByCategory[categoryIndex]);
            if (accepted <= 0)
            {
                continue;
            }

            normalized[choice] = accepted;
            remainingByCategory[categoryIndex] -= accepted;
        }

        return normalized;
    }

    private static HashSet<StartingLoadoutChoice> BuildValidChoiceSet()
    {
        HashSet<StartingLoadoutChoice> validChoices = new();
        for (int categoryIndex = 0; categoryIndex < (int)StartingLoadoutCategory.Count; categoryIndex++)
        {
            StartingLoadoutCategory category = (StartingLoadoutCategory)categoryIndex;
            foreach (StartingLoadoutOption option in GetAvailableDefinitions(category))
            {
                validChoices.Add(new StartingLoadoutChoice(category, option.DefinitionIndex, option.IsEquipment));
            }
        }
        return validChoices;
    }

    /// <summary>
    /// Call this on the host after a budget config value changes. It trims stored picks to the new
    /// limits, refreshes the host's own budget mirror, then sends every connected user their
    /// updated state.
    /// </summary>
    internal static void NotifyHostBudgetsChanged()
    {
        if (!NetworkServer.active)
        {
            return;
        }

        TrimAllSelections();
        CopyServerBudgetsToClient();
        BroadcastStates();
    }

    /// <summary>
    /// Walks each category's choices in ascending definition index and keeps copies until the
    /// budget is used up, cutting down or removing the later choices. Example: with budget 2, A=1
    /// and B=3 become A=1, B=1. Within a category this orders items and equipment together by index
    /// alone, unlike NormalizeSelection.
    /// </summary>
    private static void TrimAllSelections()
    {
        foreach (Dictionary<StartingLoadoutChoice, int> selection in LobbySelections.Values)
        {
            foreach (StartingLoadoutCategory category in Enum.GetValues(typeof(StartingLoadoutCategory)))
            {
                if (category == StartingLoadoutCategory.Count)
                {
                    continue;
                }

                int remaining = GetServerBudget(category);
                foreach (StartingLoadoutChoice key in selection.Keys
                    .Where(key => key.Category == category)
                    .OrderBy(key => key.DefinitionIndex)
                    .ToArray())
                {
                    int accepted = Math.Min(selection[key], remaining);
                    if (accepted <= 0)
                    {
                        selection.Remove(key);
                    }
                    else
                    {
                        selection[key] = accepted;
                    }
                    remaining -= accepted;
                }
            }
        }
    }

    private static void BroadcastStates()
    {
        // Connections that have no live NetworkUser receive no message.
        foreach (NetworkConnection connection in NetworkServer.connections)
        {
            if (connection is null)
            {
                continue;
            }

            NetworkUser? user = FindUser(connection);
            if (user is not null && user)
            {
                SendState(connection, user);
            }
        }
    }

    /// <summary>
    /// Building a reply creates an empty selection for a user who has none, so every user that
    /// syncs gets an entry in LobbySelections.
    /// </summary>
    private static void SendState(NetworkConnection connection, NetworkUser user)
    {
        Dictionary<StartingLoadoutChoice, int> selection = GetOrCreateSelection(user);
        LoadoutStateMessage state = new()
        {
            Budgets = GetServerBudgets(),
            Entries = selection.Select(pair => new LoadoutStateEntry
            {
                Category = pair.Key.Category,
                DefinitionIndex = pair.Key.DefinitionIndex,
                IsEquipment = pair.Key.IsEquipment,
                Count = pair.Value
            }).ToArray()
        };
        connection.Send(StateMessageType, state);
    }

    /// <summary>
    /// Host path: mirrors the server selection into ClientSelection and raises ClientStateChanged,
    /// just as a state message does on a client.
    /// </summary>
    private static void CopyServerStateToClient(NetworkUser user)
    {
        CopyServerBudgetsToClient();
        ClientSelection.Clear();
        foreach (KeyValuePair<StartingLoadoutChoice, int> pair in GetOrCreateSelection(user))
        {
            ClientSelection[pair.Key] = pair.Value;
        }
        ClientStateChanged?.Invoke();
    }

    private static void CopyServerBudgetsToClient()
    {
        int[] serverBudgets = GetServerBudgets();
        Array.Copy(serverBudgets, ClientBudgets, serverBudgets.Length);
    }

    /// <summary>
    /// Only real categories are valid here; the Count marker or any higher value indexes past the
    /// end of the array.
    /// </summary>
    internal static int GetClientBudget(StartingLoadoutCategory category)
    {
        return ClientBudgets[(byte)category];
    }

    internal static int GetClientSelectedCount(StartingLoadoutCategory category)
    {
        return ClientSelection
            .Where(pair => pair.Key.Category == category)
            .Sum(pair => pair.Value);
    }

    internal static int GetClientChoiceCount(
        StartingLoadoutCategory category,
        int definitionIndex,
        bool isEquipment)
    {
        return ClientSelection.TryGetValue(new StartingLoadoutChoice(category, definitionIndex, isEquipment), out int count)
            ? count
            : 0;
    }

    /// <summary>
    /// Reads the budget straight from config. GetBudgetEntry throws ArgumentOutOfRangeException for
    /// the Count marker.
    /// </summary>
    internal static int GetServerBudget(StartingLoadoutCategory category)
    {
        return GetBudgetEntry(category).Value;
    }

    internal static ConfigEntry<int> GetBudgetEntry(StartingLoadoutCategory category)
    {
        return category switch
        {
            StartingLoadoutCategory.White => PvPConfig.StartingWhiteItems,
            StartingLoadoutCategory.Green => PvPConfig.StartingGreenItems,
            StartingLoadoutCategory.Yellow => PvPConfig.StartingYellowItems,
            StartingLoadoutCategory.Orange => PvPConfig.StartingOrangeEquipment,
            StartingLoadoutCategory.Red => PvPConfig.StartingRedItems,
            StartingLoadoutCategory.Blue => PvPConfig.StartingBlueItems,
            StartingLoadoutCategory.VoidWhite => PvPConfig.StartingVoidWhiteItems,
            StartingLoadoutCategory.VoidGreen => PvPConfig.StartingVoidGreenItems,
            StartingLoadoutCategory.VoidRed => PvPConfig.StartingVoidRedItems,
            _ => throw new ArgumentOutOfRangeException(nameof(category))
        };
    }

    internal static int GetMaximumBudget(StartingLoadoutCategory category)
    {
        return 99;
    }

    private static int[] GetServerBudgets()
    {
        int[] budgets = new int[(int)StartingLoadoutCategory.Count];
        for (int index = 0; index < budgets.Length; index++)
        {
            budgets[index] = GetServerBudget((StartingLoadoutCategory)index);
        }
        return budgets;
    }

    /// <summary>
    /// Lists the definitions a player may pick in a category, sorted case-insensitively by
    /// localized name. Orange holds droppable multiplayer equipment that is neither lunar nor boss.
    /// Every other category holds visible, non-consumed items of its mapped tier, and Blue also
    /// adds droppable lunar equipment. The list is rebuilt from the catalogs on every call, and the
    /// validity checks elsewhere depend on it.
    /// </summary>
    internal static IReadOnlyList<StartingLoadoutOption> GetAvailableDefinitions(StartingLoadoutCategory category)
    {
        if (category == StartingLoadoutCategory.Orange)
        {
            return EquipmentCatalog.allEquipment
                .Select(EquipmentCatalog.GetEquipmentDef)
                .Where(def => def && def.canDrop && def.appearsInMultiPlayer && !def.isLunar && !def.isBoss)
                .Select(def => new StartingLoadoutOption((int)def.equipmentIndex, true))
                .OrderBy(option => GetDefinitionName(category, option.DefinitionIndex, option.IsEquipment), StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
        }

        ItemTier requestedTier = GetItemTier(category);
        IEnumerable<StartingLoadoutOption> options = ItemCatalog.allItemDefs
            .Where(def => def && !def.hidden && !def.isConsumed && def.tier == requestedTier)
            .Select(def => new StartingLoadoutOption((int)def.itemIndex, false));

        if (category == StartingLoadoutCategory.Blue)
        {
            IEnumerable<StartingLoadoutOption> lunarEquipment = EquipmentCatalog.allEquipment
                .Select(EquipmentCatalog.GetEquipmentDef)
                .Where(def => def && def.canDrop && def.appearsInMultiPlayer && def.isLunar)
                .Select(def => new StartingLoadoutOption((int)def.equipmentIndex, true));
            options = options.Concat(lunarEquipment);
        }

        return options
            .OrderBy(option => GetDefinitionName(category, option.DefinitionIndex, option.IsEquipment), StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    internal static string GetDefinitionName(StartingLoadoutCategory category, int definitionIndex, bool isEquipment)
    {
        if (!isEquipment)
        {
            ItemDef? itemDef = ItemCatalog.GetItemDef((ItemIndex)definitionIndex);
            return Language.GetString(itemDef?.nameToken ?? string.Empty);
        }

        EquipmentDef? equipmentDef = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)definitionIndex);
        return Language.GetString(equipmentDef?.nameToken ?? string.Empty);
    }

    internal static Sprite? GetDefinitionIcon(StartingLoadoutCategory category, int definitionIndex, bool isEquipment)
    {
        return isEquipment
            ? EquipmentCatalog.GetEquipmentDef((EquipmentIndex)definitionIndex)?.pickupIconSprite
            : ItemCatalog.GetItemDef((ItemIndex)definitionIndex)?.pickupIconSprite;
    }

    /// <summary>
    /// Checks against the currently offered list, so an index from another category or a
    /// filtered-out definition fails.
    /// </summary>
    private static bool IsValidDefinition(
        StartingLoadoutCategory category,
        int definitionIndex,
        bool isEquipment)
    {
        return GetAvailableDefinitions(category).Any(option =>
            option.DefinitionIndex == definitionIndex && option.IsEquipment == isEquipment);
    }

    /// <summary>
    /// Orange, and any category without an item tier, maps to NoTier. GetAvailableDefinitions
    /// returns for Orange before this method is reached.
    /// </summary>
    private static ItemTier GetItemTier(StartingLoadoutCategory category)
    {
        return category switch
        {
            StartingLoadoutCategory.White => ItemTier.Tier1,
            StartingLoadoutCategory.Green => ItemTier.Tier2,
            StartingLoadoutCategory.Yellow => ItemTier.Boss,
            StartingLoadoutCategory.Red => ItemTier.Tier3,
            StartingLoadoutCategory.Blue => ItemTier.Lunar,
            StartingLoadoutCategory.VoidWhite => ItemTier.VoidTier1,
            StartingLoadoutCategory.VoidGreen => ItemTier.VoidTier2,
            StartingLoadoutCategory.VoidRed => ItemTier.VoidTier3,
            _ => ItemTier.NoTier
        };
    }

    private static void OnRunStart(Run run)
    {
        GrantedMasters.Clear();
    }

    /// <summary>
    /// Server-only hook: every player body that spawns in PvP mode attempts a grant, and TryGrant
    /// limits the grant to once per master per run.
    /// </summary>
    private static void OnBodyStart(CharacterBody body)
    {
        if (!Plugin.IsPvPModeActive
            || !NetworkServer.active
            || !body
            || !body.master
            || !body.isPlayerControlled)
        {
            return;
        }

        PlayerCharacterMasterController? controller = body.master.playerCharacterMasterController;
        if (!controller || !controller.networkUser)
        {
            return;
        }

        TryGrant(controller.networkUser, body);
    }

    /// <summary>
    /// Gives the lobby selection to a player once per run. The master is marked as granted before
    /// the selection is looked up, so a player with no picks is not checked again. Items go
    /// straight into the inventory as permanent stacks. Equipment is expanded to one entry per
    /// copy, ordered Blue first and then by index; the first entry fills equipment slot 0 and the
    /// rest are dropped around the body.
    /// </summary>
    private static void TryGrant(NetworkUser user, CharacterBody body)
    {
        CharacterMaster? master = user.master;
        if (!master || !master.inventory || !GrantedMasters.Add(master))
        {
            return;
        }

        if (!LobbySelections.TryGetValue(user, out Dictionary<StartingLoadoutChoice, int>? selection))
        {
            return;
        }

        foreach (KeyValuePair<StartingLoadoutChoice, int> pair in selection)
        {
            StartingLoadoutChoice choice = pair.Key;
            int count = pair.Value;
            // Each choice is rechecked against the current offer list, so only definitions that
            // are still offered get granted.
            if (count <= 0 || choice.IsEquipment || !IsValidDefinition(choice.Category, choice.DefinitionIndex, false))
            {
                continue;
            }

            master.inventory.GiveItemPermanent((ItemIndex)choice.DefinitionIndex, count);
        }

        List<EquipmentIndex> equipment = selection
            .Where(pair => pair.Key.IsEquipment && pair.Value > 0
                && IsValidDefinition(pair.Key.Category, pair.Key.DefinitionIndex, true))
            .OrderBy(pair => pair.Key.Category == StartingLoadoutCategory.Blue ? 0 : 1)
            .ThenBy(pair => pair.Key.DefinitionIndex)
            .SelectMany(pair => Enumerable.Repeat((EquipmentIndex)pair.Key.DefinitionIndex, pair.Value))
            .ToList();

        // Example: two copies of one piece of equipment give placed=1, so the first copy fills the
        // slot and the second becomes drop 0.
        int placed = Math.Min(1, equipment.Count);
        if (placed > 0)
        {
            master.inventory.SetEquipmentIndexForSlot(equipment[0], 0u, 0u);
        }

        for (int index = placed; index < equipment.Count; index++)
        {
            SpawnEquipmentNearPlayer(equipment[index], body.corePosition, index - placed);
        }

        Plugin.Log.LogInfo(
            $"Granted {selection.Values.Sum()} configured starting selections to {user.userName}: " +
            $"{placed} equipment placed in the first slot, {equipment.Count - placed} dropped nearby.");
    }

    /// <summary>
    /// Spreads dropped equipment around the player. Each drop turns by a fixed angle from the one
    /// before, and the radius starts at 2.5 and grows by 1.5 every eight drops, so drop 9 sits in
    /// ring 1 at distance 4.0. Droplets start 1.2 units up and are thrown outward and upward, and
    /// equipment without a pickup is skipped.
    /// </summary>
    private static void SpawnEquipmentNearPlayer(
        EquipmentIndex equipmentIndex,
        Vector3 origin,
        int dropIndex)
    {
        PickupIndex pickupIndex = PickupCatalog.FindPickupIndex(equipmentIndex);
        if (pickupIndex == PickupIndex.none)
        {
            return;
        }

        int ring = dropIndex / 8;
        float angle = dropIndex * 2.3999631f;
        float distance = 2.5f + ring * 1.5f;
        Vector3 direction = new(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
        Vector3 position = origin + direction * distance + Vector3.up * 1.2f;
        Vector3 velocity = direction * 3.5f + Vector3.up * 6f;
        PickupDropletController.CreatePickupDroplet(new UniquePickup(pickupIndex), position, velocity, false);
    }

    /// <summary>
    /// Lobby picks last only until the run ends, so the next lobby starts with empty selections.
    /// </summary>
    private static void OnRunDestroy(Run run)
    {
        LobbySelections.Clear();
        ClientSelection.Clear();
        GrantedMasters.Clear();
    }

    /// <summary>
    /// Only the server's selection map is cleared here; GrantedMasters keeps the master until the
    /// run ends.
    /// </summary>
    private static void OnNetworkUserLost(NetworkUser user)
    {
        LobbySelections.Remove(user);
    }

    private static Dictionary<StartingLoadoutChoice, int> GetOrCreateSelection(NetworkUser user)
    {
        if (!LobbySelections.TryGetValue(user, out Dictionary<StartingLoadoutChoice, int>? selection))
        {
            selection = new Dictionary<StartingLoadoutChoice, int>();
            LobbySelections[user] = selection;
        }
        return selection;
    }

    /// <summary>
    /// Scans the live users and returns null when none of them owns the connection.
    /// </summary>
    private static NetworkUser? FindUser(NetworkConnection connection)
    {
        return NetworkUser.readOnlyInstancesList.FirstOrDefault(
            user => user && user.connectionToClient == connection);
    }

    /// <summary>
    /// Only the first local user is used, so further local players on the same machine have no
    /// loadout handled here.
    /// </summary>
    private static NetworkUser? GetLocalNetworkUser()
    {
        return LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
    }

    /// <summary>
    /// True only while the pre-game controller exists and its selected game mode prefab carries the
    /// PvP run's fixed object name.
    /// </summary>
    private static bool IsPvPLobbySelected()
    {
        PreGameController? controller = PreGameController.instance;
        if (!controller)
        {
            return false;
        }

        Run? run = GameModeCatalog.GetGameModePrefabComponent(controller.gameModeIndex);
        return run && run.gameObject.name == "PritaNorPvPModeRun";
    }

    /// <summary>
    /// Wire format: operation, category byte, definition index, equipment flag, delta, then a
    /// ushort count followed by that many entries. Every field is sent for every operation, and the
    /// server ignores the ones an operation does not use.
    /// </summary>
    private sealed class LoadoutRequestMessage : MessageBase
    {
        internal const byte SyncOperation = 0;
        internal const byte ChangeOperation = 1;
        internal const byte ReplaceOperation = 2;
        internal const byte ClearCategoryOperation = 3;
        internal byte Operation;
        internal StartingLoadoutCategory Category;
        internal int DefinitionIndex;
        internal bool IsEquipment;
        internal int Delta;
        internal LoadoutStateEntry[] Entries = Array.Empty<LoadoutStateEntry>();

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(Operation);
            writer.Write((byte)Category);
            writer.Write(DefinitionIndex);
            writer.Write(IsEquipment);
            writer.Write(Delta);
            int count = Math.Min(Entries.Length, MaxReplacementEntries);
            writer.Write((ushort)count);
            for (int index = 0; index < count; index++)
            {
                LoadoutStateEntry entry = Entries[index];
                writer.Write((byte)entry.Category);
                writer.Write(entry.DefinitionIndex);
                writer.Write(entry.IsEquipment);
                writer.Write(entry.Count);
            }
        }

        public override void Deserialize(NetworkReader reader)
        {
            Operation = reader.ReadByte();
            Category = (StartingLoadoutCategory)reader.ReadByte();
            DefinitionIndex = reader.ReadInt32();
            IsEquipment = reader.ReadBoolean();
            Delta = reader.ReadInt32();
            // An oversized count turns the message into operation 255, which ServerHandleRequest
            // drops, and no entries are allocated.
            int count = reader.ReadUInt16();
            if (count > MaxReplacementEntries)
            {
                Operation = byte.MaxValue;
                Entries = Array.Empty<LoadoutStateEntry>();
                return;
            }
            Entries = new LoadoutStateEntry[count];
            for (int index = 0; index < count; index++)
            {
                Entries[index] = new LoadoutStateEntry
                {
                    Category = (StartingLoadoutCategory)reader.ReadByte(),
                    DefinitionIndex = reader.ReadInt32(),
                    IsEquipment = reader.ReadBoolean(),
                    Count = reader.ReadInt32()
                };
            }
        }
    }

    /// <summary>
    /// Server reply carrying all budgets and the user's entries. Lengths are written as a byte and
    /// a ushort, so the counts must stay below 256 budgets and 65536 entries.
    /// </summary>
    private sealed class LoadoutStateMessage : MessageBase
    {
        internal int[] Budgets = Array.Empty<int>();
        internal LoadoutStateEntry[] Entries = Array.Empty<LoadoutStateEntry>();

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write((byte)Budgets.Length);
            foreach (int budget in Budgets)
            {
                writer.Write(budget);
            }

            writer.Write((ushort)Entries.Length);
            foreach (LoadoutStateEntry entry in Entries)
            {
                writer.Write((byte)entry.Category);
                writer.Write(entry.DefinitionIndex);
                writer.Write(entry.IsEquipment);
                writer.Write(entry.Count);
            }
        }

        public override void Deserialize(NetworkReader reader)
        {
            Budgets = new int[reader.ReadByte()];
            for (int index = 0; index < Budgets.Length; index++)
            {
                Budgets[index] = reader.ReadInt32();
            }

            Entries = new LoadoutStateEntry[reader.ReadUInt16()];
            for (int index = 0; index < Entries.Length; index++)
            {
                Entries[index] = new LoadoutStateEntry
                {
                    Category = (StartingLoadoutCategory)reader.ReadByte(),
                    DefinitionIndex = reader.ReadInt32(),
                    IsEquipment = reader.ReadBoolean(),
                    Count = reader.ReadInt32()
                };
            }
        }
    }

    /// <summary>
    /// Transfer form of one choice together with its count, used both in messages and inside this
    /// class.
    /// </summary>
    private struct LoadoutStateEntry
    {
        internal StartingLoadoutCategory Category;
        internal int DefinitionIndex;
        internal bool IsEquipment;
        internal int Count;
    }
}
