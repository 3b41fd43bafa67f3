/*
 * Registers a custom survivor cloned from the Commando body and turns any body spawned for a
 * player who picked it into a mixed build: a chosen base body plus up to four skills taken from
 * other survivors. Each player's choice lives in config entries and is sent to the server on every
 * edit and every two seconds. The server keeps lobby choices per network user and broadcasts
 * snapshots of them. At run start it freezes each user's build, keyed by both net id and user id,
 * so the build does not change mid-run and a returning user gets it back. Clients mirror the
 * snapshots and reconfigure bodies from them, and a skill that fails can be turned off through a
 * per-slot bitmask that is shared with everyone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HurricaneDifficulty.Debugging;
using HurricaneDifficulty.DuelPantheon;
using R2API;
using RoR2;
using RoR2.Networking;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    /// <summary>
    /// Owns survivor registration and the per-body hook that attaches a ChimeraLoadout to bodies
    /// belonging to an active selection.
    /// </summary>
    internal static class ChimeraModule
    {
        /// <summary>
        /// Assigned by Register and also used by ChimeraNetwork.Audit and ChimeraRecovery, so those
        /// must not run before Register.
        /// </summary>
        internal static ManualLogSource Log;
        internal static SurvivorDef Survivor { get; private set; }
        internal static Texture2D Portrait { get; private set; }

        /// <summary>
        /// The order matters: the placeholder skill families are put on the cloned SkillLocator
        /// before AddBody, and the catalog is only built later in Prepare, at onLoad. A missing
        /// portrait or any refused registration throws, which aborts the whole setup.
        /// </summary>
        internal static void Register(ManualLogSource log, ConfigFile config)
        {
            Log = log;
            LanguageAPI.Add("RESONATORS_CHIMERA_NAME", "Chimera", "en");
            LanguageAPI.Add("RESONATORS_CHIMERA_NAME", "奇美拉", "zh-CN");
            LanguageAPI.Add("RESONATORS_CHIMERA_DESCRIPTION",
                "A survivor assembled from many possibilities.\n\nChoose a base survivor and four independent skills in <style=cIsUtility>Resonators of the Soul settings → Chimera</style>. Retains the base survivor's stats, movement and innate mechanics. Cross-body skills are experimental; some require their original body's systems.", "en");
            LanguageAPI.Add("RESONATORS_CHIMERA_DESCRIPTION",
                "由无数可能拼合而成的幸存者。\n\n在<style=cIsUtility>Resonators of the Soul 设置 → 奇美拉</style>中选择基底与四个独立技能，继承基底的属性、移动方式和原生被动。\n\n跨角色技能移植仍属实验功能，部分技能依赖原角色的专属机制。", "zh-CN");
            LanguageAPI.Add("RESONATORS_CHIMERA_OUTRO", "...and so they left, a possibility without a name.", "en");
            LanguageAPI.Add("RESONATORS_CHIMERA_OUTRO", "……于是它离开了，成为一种无名的可能。", "zh-CN");
            // The true flag asks PrefabAPI to network-register the clone, since it is a player
            // body; the display clone below passes false.
            GameObject body = PrefabAPI.InstantiateClone(EchoSurvivorModule.Load<GameObject>("RoR2/Base/Commando/CommandoBody.prefab"),
                "ResonatorsChimeraBody", true);
            body.GetComponent<CharacterBody>().baseNameToken = "RESONATORS_CHIMERA_NAME";
            Portrait = (Plugin.LoadEmbeddedSprite("HurricaneDifficulty.Assets.Survivors.chimera_portrait.png", "texChimeraPortrait")
                        ?? throw new InvalidOperationException("Missing Chimera portrait.")).texture;
            Portrait.filterMode = FilterMode.Bilinear;
            body.GetComponent<CharacterBody>().portraitIcon = Portrait;
            RegisterPlaceholderSkills(body.GetComponent<SkillLocator>());

            Survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            Survivor.cachedName = "ResonatorsChimera";
            Survivor.bodyPrefab = body;
            Survivor.displayPrefab = PrefabAPI.InstantiateClone(EchoSurvivorModule.Load<GameObject>("RoR2/Base/Commando/CommandoDisplay.prefab"),
                "ResonatorsChimeraDisplay", false);
            Survivor.displayNameToken = "RESONATORS_CHIMERA_NAME";
            Survivor.descriptionToken = "RESONATORS_CHIMERA_DESCRIPTION";
            Survivor.outroFlavorToken = "RESONATORS_CHIMERA_OUTRO";
            Survivor.mainEndingEscapeFailureFlavorToken = "RESONATORS_CHIMERA_OUTRO";
            Survivor.primaryColor = new Color(0.68f, 0.52f, 0.93f);
            // Reads EchoSurvivorModule.Survivor, so that module must be registered first; the
            // added 0.1 sorts Chimera right after it.
            Survivor.desiredSortPosition = EchoSurvivorModule.Survivor.desiredSortPosition + 0.1f;
            // Short-circuits, so if AddBody fails the SurvivorDef is never added.
            if (!ContentAddition.AddBody(body) || !ContentAddition.AddSurvivorDef(Survivor))
            {
                throw new InvalidOperationException("Could not register Chimera.");
            }
            ChimeraNetwork.Install(config);
            ChimeraSkillBridge.Install();
            RoR2Application.onLoad += Prepare;
            On.RoR2.CharacterBody.Start += BodyStart;
        }

        /// <summary>
        /// Removes the hooks and then the network layer, whose Uninstall also clears every
        /// selection map.
        /// </summary>
        internal static void Uninstall()
        {
            RoR2Application.onLoad -= Prepare;
            On.RoR2.CharacterBody.Start -= BodyStart;
            ChimeraSkillBridge.Uninstall();
            ChimeraNetwork.Uninstall();
        }

        /// <summary>
        /// Builds the catalog first, because the prefab preparation, both log counts and the
        /// audit's first four catalog skills all read it.
        /// </summary>
        private static void Prepare()
        {
            ChimeraCatalog.Build();
            ChimeraSkillBridge.PreparePrefabs();
            Log.LogInfo($"Chimera catalog: bases={ChimeraCatalog.Bodies.Length}, skills={ChimeraCatalog.Skills.Length}.");
            ChimeraNetwork.Audit();
            Log.LogInfo($"Chimera input audit: allSlotMappings={ChimeraLoadout.AuditInputMappings()}.");
        }

        /// <summary>
        /// For each of the four slots, copies the clone's current default SkillDef, gives it a
        /// "Custom &lt;slot&gt;" token and puts it alone in a new family. The lobby loadout then
        /// shows one neutral entry per slot instead of Commando's variants.
        /// </summary>
        private static void RegisterPlaceholderSkills(SkillLocator locator)
        {
            // If the private field is not found, field is null and the SetValue call below throws.
            var field = typeof(GenericSkill).GetField("_skillFamily", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            for (int i = 0; i < 4; i++)
            {
                string token = "RESONATORS_CHIMERA_SLOT_" + i;
                LanguageAPI.Add(token, "Custom " + ChimeraCatalog.SlotNames[i], "en");
                LanguageAPI.Add(token, "自选 " + ChimeraCatalog.SlotNames[i], "zh-CN");
                LanguageAPI.Add(token + "_DESCRIPTION", "Choose this slot in <style=cIsUtility>Resonators of the Soul settings → Chimera</style>. An empty choice uses the base survivor's skill.", "en");
                LanguageAPI.Add(token + "_DESCRIPTION", "在<style=cIsUtility>Resonators of the Soul 设置 → 奇美拉</style>中选择此槽的技能。留空则沿用基底的原生技能。", "zh-CN");
                GenericSkill slot = ChimeraCatalog.GetSlot(locator, i);
                // Instantiate makes a copy, so the renaming below touches only the copy and not
                // the original default def.
                SkillDef def = UnityEngine.Object.Instantiate(slot.skillFamily.defaultSkillDef);
                def.name = def.skillName = "ResonatorsChimeraSlot" + i;
                def.skillNameToken = token;
                def.skillDescriptionToken = token + "_DESCRIPTION";
                SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
                family.name = "ResonatorsChimeraSlot" + i + "Family";
                family.variants = new[] { new SkillFamily.Variant { skillDef = def } };
                if (!ContentAddition.AddSkillDef(def) || !ContentAddition.AddSkillFamily(family))
                {
                    throw new InvalidOperationException("Could not register Chimera loadout placeholder.");
                }
                // Written through the private backing field of the clone's GenericSkill; only the
                // clone's slot gets the new family.
                field.SetValue(slot, family);
            }
        }

        /// <summary>
        /// Returns false, leaving bodyPrefab unchanged, when the master has no active selection or
        /// the base body name does not resolve. Otherwise the master spawns as whatever
        /// DebugRemoteOperation.SelectSpawnPrefab returns for the base prefab.
        /// </summary>
        internal static bool SelectSpawn(CharacterMaster master)
        {
            var selection = ChimeraNetwork.ForMaster(master);
            if (selection is null || !selection.Active) return false;
            var prefab = ChimeraCatalog.FindBody(selection.Body);
            if (!prefab) return false;
            master.bodyPrefab = DebugRemoteOperation.SelectSpawnPrefab(master, prefab);
            return true;
        }

        /// <summary>
        /// Matches by body index against the selected base body, not against the Chimera clone. For
        /// example, an active selection with Body "HuntressBody" qualifies only that master's
        /// Huntress bodies. Death drones and duel bosses are always excluded.
        /// </summary>
        internal static bool IsSelectedBody(CharacterBody body)
        {
            if (!body || !body.master || DebugRemoteOperation.IsDeathDrone(body)) return false;
            if (DuelRunController.Instance && DuelRunController.Instance.IsBoss(body.master)) return false;
            var selection = ChimeraNetwork.ForMaster(body.master);
            return selection != null && selection.Active && body.bodyIndex == BodyCatalog.FindBodyIndex(selection.Body);
        }

        /// <summary>
        /// orig runs first so the body is fully started before Configure. A non-host client with
        /// authority then calls RequestSync; during a run the server answers that with a full
        /// snapshot back to this client.
        /// </summary>
        private static void BodyStart(On.RoR2.CharacterBody.orig_Start orig, CharacterBody body)
        {
            orig(body);
            Configure(body);
            if (!NetworkServer.active && body.hasEffectiveAuthority && body.isPlayerControlled) ChimeraNetwork.RequestSync();
        }

        /// <summary>
        /// Reuses an existing ChimeraLoadout, so the repeated calls from ReceiveState and Disable
        /// re-apply the selection instead of adding components.
        /// </summary>
        internal static void Configure(CharacterBody body)
        {
            if (!IsSelectedBody(body)) return;
            body.portraitIcon = Portrait;
            (body.GetComponent<ChimeraLoadout>() ?? body.gameObject.AddComponent<ChimeraLoadout>()).Apply(ChimeraNetwork.ForMaster(body.master));
        }
    }

    internal static class ChimeraNetwork
    {
        /// <summary>
        /// Status text shown to the player; it is set by edits and received state and reset to ""
        /// by Clear.
        /// </summary>
        internal static string Feedback { get; private set; } = "";
        /// <summary>
        /// Pre-run choices keyed by net id; on the server their Active flag and disabled bits are
        /// always reset before they are stored.
        /// </summary>
        private static readonly Dictionary<NetworkInstanceId, ChimeraSelection> Lobby = new();
        private static readonly Dictionary<NetworkInstanceId, ChimeraSelection> Frozen = new();
        /// <summary>
        /// Holds the same selection objects as Frozen but keyed by the user id string, which lasts
        /// across reconnects while the net id does not.
        /// </summary>
        private static readonly Dictionary<string, ChimeraSelection> FrozenUsers = new(StringComparer.Ordinal);
        private static ConfigEntry<string> baseBody;
        private static readonly ConfigEntry<string>[] skillChoices = new ConfigEntry<string>[4];
        private static float nextSync;
        /// <summary>
        /// Message ids used by both sides: the client sends RequestType and the server answers with
        /// StateType.
        /// </summary>
        private const short RequestType = 19841, StateType = 19842;

        /// <summary>
        /// Rebuilt from config on every read, with fresh arrays. Before the catalog exists the raw
        /// values are returned; after that an unknown body falls back to "CommandoBody" and an
        /// unknown skill key to "", meaning keep the base skill.
        /// </summary>
        internal static ChimeraSelection Local
        {
            get
            {
                var selection = new ChimeraSelection { Body = baseBody.Value, Skills = skillChoices.Select(c => c.Value).ToArray() };
                if (ChimeraCatalog.Bodies.Length == 0) return selection;
                if (!ChimeraCatalog.FindBody(selection.Body)) selection.Body = "CommandoBody";
                for (int i = 0; i < 4; i++)
                {
                    if (ChimeraCatalog.FindSkill(selection.Skills[i]) is null) selection.Skills[i] = "";
                }
                return selection;
            }
        }

        /// <summary>
        /// Ignored while a run exists. It changes only the given fields of a copy of Local, for
        /// example Edit(slot: 1, skill: "X") replaces Skills[1] alone. An out-of-range slot is
        /// ignored while a body change still applies, and config is written only if the edited
        /// build passes both validations.
        /// </summary>
        internal static void Edit(string body = null, int slot = -1, string skill = null)
        {
            if (RoR2.Run.instance) return;
            var edited = Local;
            if (body != null) edited.Body = body;
            if (slot >= 0 && slot < 4 && skill != null) edited.Skills[slot] = skill;
            if (!edited.HasValidShape() || !ChimeraCatalog.Validate(edited)) return;
            baseBody.Value = edited.Body;
            for (int i = 0; i < 4; i++) skillChoices[i].Value = edited.Skills[i];
            Feedback = "配置已保存，正在同步。";
            RequestSync();
        }

        /// <summary>
        /// Binds the five config entries before hooking the events, because Local reads them on the
        /// first Update.
        /// </summary>
        internal static void Install(ConfigFile config)
        {
            baseBody = config.Bind("Chimera", "BaseBody", "CommandoBody", "奇美拉基底，使用稳定 Body 名称；不修改原角色配装。");
            for (int i = 0; i < 4; i++)
            {
                skillChoices[i] = config.Bind("Chimera", "Skill" + i, "", "奇美拉技能目录键；空值保留基底此槽的原生技能。");
            }
            NetworkManagerSystem.onStartServerGlobal += ServerStart;
            NetworkManagerSystem.onStartClientGlobal += ClientStart;
            NetworkManagerSystem.onStopServerGlobal += Clear;
            NetworkManagerSystem.onStopClientGlobal += Clear;
            Run.onRunStartGlobal += Freeze;
            Run.onRunDestroyGlobal += RunDestroyed;
            NetworkUser.onNetworkUserLost += UserLost;
            RoR2Application.onUpdate += Update;
        }

        internal static void Uninstall()
        {
            NetworkManagerSystem.onStartServerGlobal -= ServerStart;
            NetworkManagerSystem.onStartClientGlobal -= ClientStart;
            NetworkManagerSystem.onStopServerGlobal -= Clear;
            NetworkManagerSystem.onStopClientGlobal -= Clear;
            Run.onRunStartGlobal -= Freeze;
            Run.onRunDestroyGlobal -= RunDestroyed;
            NetworkUser.onNetworkUserLost -= UserLost;
            RoR2Application.onUpdate -= Update;
            Clear();
        }

        private static void Clear()
        {
            Lobby.Clear();
            Frozen.Clear();
            FrozenUsers.Clear();
            nextSync = 0f;
            Feedback = "";
        }

        /// <summary>
        /// Clears stale maps from any earlier session before accepting requests.
        /// </summary>
        private static void ServerStart()
        {
            Clear();
            NetworkServer.RegisterHandler(RequestType, ReceiveRequest);
        }

        /// <summary>
        /// On a host the server already owns these maps, so they are left intact; a pure client
        /// starts empty until the first snapshot.
        /// </summary>
        private static void ClientStart(NetworkClient client)
        {
            if (!NetworkServer.active) Clear();
            client.RegisterHandler(StateType, ReceiveState);
        }

        /// <summary>
        /// FrozenUsers is kept on purpose, so a user who reconnects with the same id is matched
        /// again in Capture and gets the same build.
        /// </summary>
        private static void UserLost(NetworkUser user)
        {
            Lobby.Remove(user.netId);
            Frozen.Remove(user.netId);
        }

        /// <summary>
        /// Lobby survives, so lobby choices carry into the next run.
        /// </summary>
        private static void RunDestroyed(Run run)
        {
            Frozen.Clear();
            FrozenUsers.Clear();
        }

        /// <summary>
        /// Runs on the server only. It rebuilds the frozen maps from every connected user and
        /// broadcasts them; Snapshot sends Frozen whenever Run.instance is set.
        /// </summary>
        private static void Freeze(Run run)
        {
            if (!NetworkServer.active) return;
            Frozen.Clear();
            FrozenUsers.Clear();
            foreach (var user in NetworkUser.readOnlyInstancesList) Capture(user);
            NetworkServer.SendToAll(StateType, Snapshot());
        }

        /// <summary>
        /// A user id already frozen this run wins. Otherwise the lobby entry is copied, or an empty
        /// selection is used. The host's own user takes its config directly if it is valid, and
        /// Active is set only when the survivor preference is Chimera. One object goes into both
        /// maps, so later changes from Disable show up under both keys.
        /// </summary>
        private static ChimeraSelection Capture(NetworkUser user)
        {
            string identity = user.id.ToString();
            if (FrozenUsers.TryGetValue(identity, out var known))
            {
                Frozen[user.netId] = known;
                return known;
            }
            var selection = Lobby.TryGetValue(user.netId, out var chosen) ? chosen.Copy() : new ChimeraSelection();
            if (user.isLocalPlayer && ChimeraCatalog.Validate(Local)) selection = Local;
            selection.Active = user.GetSurvivorPreference() == ChimeraModule.Survivor;
            Frozen[user.netId] = selection;
            FrozenUsers[identity] = selection;
            return selection;
        }

        /// <summary>
        /// Returns null for masters with no player controller and outside a run. The server
        /// captures late joiners on demand, while clients wait for a snapshot.
        /// </summary>
        internal static ChimeraSelection ForMaster(CharacterMaster master)
        {
            var user = master && master.playerCharacterMasterController ? master.playerCharacterMasterController.networkUser : null;
            if (!user || !Run.instance) return null;
            if (Frozen.TryGetValue(user.netId, out var selected)) return selected;
            return NetworkServer.active ? Capture(user) : null;
        }

        /// <summary>
        /// Throttled to one send per two seconds of unscaled time, so it still runs while paused,
        /// and skipped until the catalog is built.
        /// </summary>
        private static void Update()
        {
            if (Time.unscaledTime < nextSync || ChimeraCatalog.Bodies.Length == 0) return;
            nextSync = Time.unscaledTime + 2f;
            RequestSync();
        }

        /// <summary>
        /// Sends only when there is a local network user, a connected client, and either a lobby or
        /// a run. The payload is always the current Local and never a stored entry.
        /// </summary>
        internal static void RequestSync()
        {
            var user = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
            var client = NetworkManagerSystem.singleton ? NetworkManagerSystem.singleton.client : null;
            if (!user || client is null || !client.isConnected || (!Run.instance && !PreGameController.instance)) return;
            var selection = Local;
            client.Send(RequestType, new Request { User = user.netId, Selection = selection });
        }

        /// <summary>
        /// Accepted only if the claimed net id belongs to a user whose connection is the one that
        /// sent the message.
        /// </summary>
        private static void ReceiveRequest(NetworkMessage message)
        {
            if (!NetworkServer.active || (!PreGameController.instance && !Run.instance)) return;
            var request = message.ReadMessage<Request>();
            var user = NetworkUser.readOnlyInstancesList.FirstOrDefault(u => u && u.netId == request.User && u.connectionToClient == message.conn);
            if (!user || !request.Selection.HasValidShape()) return;
            // A failure report during a run disables the slot only if the frozen build is active
            // and still holds the same skill key there; a report about a skill that has since
            // changed is dropped. Such a report always returns here.
            if (Run.instance && request.FailedSlot >= 0 && request.FailedSlot < 4)
            {
                if (Frozen.TryGetValue(user.netId, out var current) && current.Active && current.Skills[request.FailedSlot] == request.Selection.Skills[request.FailedSlot])
                {
                    Disable(user.netId, request.FailedSlot);
                }
                return;
            }
            // In the lobby, Active and the disabled bits from the client are discarded, since
            // Capture decides Active at run start. A changed build is broadcast to all, while an
            // unchanged one is only echoed back to the sender.
            if (!Run.instance && ChimeraCatalog.Validate(request.Selection))
            {
                request.Selection.Active = false;
                request.Selection.DisabledSlots = 0;
                bool rebuild = !Lobby.TryGetValue(user.netId, out var previous) || !previous.SameBuild(request.Selection);
                Lobby[user.netId] = request.Selection.Copy();
                if (rebuild) NetworkServer.SendToAll(StateType, Snapshot());
                else message.conn.Send(StateType, Snapshot());
                Feedback = "配置已保存并同步；选择奇美拉后生效。";
                return;
            }
            // A request during a run, or one that fails validation, just gets the current snapshot
            // back, which lets that client resync.
            message.conn.Send(StateType, Snapshot());
        }

        /// <summary>
        /// Copies the key/value pairs into an array; the selection objects themselves are not
        /// copied.
        /// </summary>
        private static State Snapshot() => new() { IsRun = Run.instance, Entries = (Run.instance ? Frozen : Lobby).ToArray() };

        /// <summary>
        /// Only pure clients apply a snapshot. It is compared entry by entry first; if nothing
        /// differs, the local map and bodies are left alone.
        /// </summary>
        private static void ReceiveState(NetworkMessage message)
        {
            if (NetworkServer.active) return;
            var state = message.ReadMessage<State>();
            var target = state.IsRun ? Frozen : Lobby;
            // same can stay true only if the counts match, and the first differing or unknown
            // entry ends the check.
            bool same = target.Count == state.Entries.Length;
            foreach (var pair in state.Entries)
            {
                if (!pair.Value.HasValidShape() || !target.TryGetValue(pair.Key, out var old)
                    || old.Active != pair.Value.Active || old.DisabledSlots != pair.Value.DisabledSlots || !old.SameBuild(pair.Value)) { same = false; break; }
            }
            Feedback = "配置已保存并同步；选择奇美拉后生效。";
            if (same) return;
            // The local map is replaced completely, so entries the server no longer sends are
            // dropped; entries that fail validation here are skipped.
            target.Clear();
            foreach (var pair in state.Entries)
            {
                if (pair.Value.HasValidShape() && ChimeraCatalog.Validate(pair.Value)) target[pair.Key] = pair.Value;
            }
            Feedback = "配置已保存并同步；选择奇美拉后生效。";
            // Only run snapshots reconfigure bodies, because lobby entries are never active.
            if (state.IsRun)
            {
                foreach (var body in CharacterBody.readOnlyInstancesList) ChimeraModule.Configure(body);
            }
        }

        /// <summary>
        /// The server disables the slot at once. A client sends a report only for a body it has
        /// authority over and only when it holds a frozen entry for that user; every other case
        /// does nothing.
        /// </summary>
        internal static void ReportFailure(CharacterBody body, int slot)
        {
            var user = body.master && body.master.playerCharacterMasterController ? body.master.playerCharacterMasterController.networkUser : null;
            if (!user) return;
            if (NetworkServer.active) { Disable(user.netId, slot); return; }
            if (body.hasEffectiveAuthority && Frozen.TryGetValue(user.netId, out var selection))
            {
                var client = NetworkManagerSystem.singleton ? NetworkManagerSystem.singleton.client : null;
                if (client is not null && client.isConnected)
                    client.Send(RequestType, new Request { User = user.netId, Selection = selection, FailedSlot = slot });
            }
        }

        /// <summary>
        /// Sets bit slot, for example slot 2 turns DisabledSlots 0 into 4. A bit that is already
        /// set returns early, so repeated reports cause no extra broadcast.
        /// </summary>
        private static void Disable(NetworkInstanceId user, int slot)
        {
            if (!Frozen.TryGetValue(user, out var selection) || (selection.DisabledSlots & (1 << slot)) != 0) return;
            selection.DisabledSlots |= (byte)(1 << slot);
            NetworkServer.SendToAll(StateType, Snapshot());
            foreach (var body in CharacterBody.readOnlyInstancesList) ChimeraModule.Configure(body);
        }

        /// <summary>
        /// FailedSlot goes over the wire as an sbyte, where -1 means this is a plain selection
        /// sync.
        /// </summary>
        private sealed class Request : MessageBase
        {
            internal NetworkInstanceId User;
            internal ChimeraSelection Selection = new();
            internal int FailedSlot = -1;
            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(User);
                ChimeraNetwork.Write(writer, Selection);
                writer.Write((sbyte)FailedSlot);
            }
            public override void Deserialize(NetworkReader reader)
            {
                User = reader.ReadNetworkId();
                Selection = ChimeraNetwork.Read(reader);
                FailedSlot = reader.ReadSByte();
            }
        }

        /// <summary>
        /// The entry count is written as a ushort, and any count above 256 is rejected when
        /// reading.
        /// </summary>
        private sealed class State : MessageBase
        {
            internal bool IsRun;
            internal KeyValuePair<NetworkInstanceId, ChimeraSelection>[] Entries = Array.Empty<KeyValuePair<NetworkInstanceId, ChimeraSelection>>();
            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(IsRun);
                writer.Write((ushort)Entries.Length);
                foreach (var pair in Entries)
                {
                    writer.Write(pair.Key);
                    ChimeraNetwork.Write(writer, pair.Value);
                }
            }
            public override void Deserialize(NetworkReader reader)
            {
                IsRun = reader.ReadBoolean();
                int count = reader.ReadUInt16();
                if (count > 256) throw new InvalidOperationException("Invalid Chimera state count.");
                Entries = new KeyValuePair<NetworkInstanceId, ChimeraSelection>[count];
                for (int i = 0; i < count; i++) Entries[i] = new(reader.ReadNetworkId(), ChimeraNetwork.Read(reader));
            }
        }

        /// <summary>
        /// The field order here must match Read exactly: body, active flag, disabled bits, then
        /// four skill keys.
        /// </summary>
        private static void Write(NetworkWriter writer, ChimeraSelection selection)
        {
            writer.Write(selection.Body);
            writer.Write(selection.Active);
            writer.Write(selection.DisabledSlots);
            for (int i = 0; i < 4; i++) writer.Write(selection.Skills[i]);
        }

        private static ChimeraSelection Read(NetworkReader reader) => new()
        {
            Body = reader.ReadString(),
            Active = reader.ReadBoolean(),
            DisabledSlots = reader.ReadByte(),
            Skills = new[] { reader.ReadString(), reader.ReadString(), reader.ReadString(), reader.ReadString() }
        };
        /// <summary>
        /// Round-trips a sample build through Write/Read, Request and State and logs the result.
        /// DisabledSlots 8 is bit 3, which checks that the disabled slot survives each step. The
        /// sample uses the first four catalog skill keys so that Validate can pass.
        /// </summary>
        internal static void Audit()
        {
            var original = new ChimeraSelection { Body = "CommandoBody", Active = true, DisabledSlots = 8,
                Skills = ChimeraCatalog.Skills.Take(4).Select(s => s.Key).ToArray() };
            var writer = new NetworkWriter();
            Write(writer, original);
            var parsed = Read(new NetworkReader(writer.ToArray()));
            bool ok = parsed.Active && parsed.DisabledSlots == 8 && parsed.SameBuild(original) && ChimeraCatalog.Validate(parsed);
            var request = new Request { User = new NetworkInstanceId(29), Selection = original, FailedSlot = 3 };
            writer = new NetworkWriter(); request.Serialize(writer);
            var requestParsed = new Request(); requestParsed.Deserialize(new NetworkReader(writer.ToArray()));
            ok &= requestParsed.User == request.User && requestParsed.FailedSlot == 3 && requestParsed.Selection.SameBuild(original);
            var state = new State { IsRun = true, Entries = new[] { new KeyValuePair<NetworkInstanceId, ChimeraSelection>(request.User, original) } };
            writer = new NetworkWriter(); state.Serialize(writer);
            var stateParsed = new State(); stateParsed.Deserialize(new NetworkReader(writer.ToArray()));
            ok &= stateParsed.IsRun && stateParsed.Entries.Length == 1 && stateParsed.Entries[0].Key == request.User
                  && stateParsed.Entries[0].Value.DisabledSlots == 8 && stateParsed.Entries[0].Value.SameBuild(original);
            ChimeraModule.Log.LogInfo($"Chimera network audit: roundTrip={ok}, survivorRegistered={SurvivorCatalog.allSurvivorDefs.Contains(ChimeraModule.Survivor)}.");
        }
    }

    /// <summary>
    /// Uses reflection on the state and skillDef property setters to force an entity state machine
    /// or a skill slot back into a usable state.
    /// </summary>
    internal static class ChimeraRecovery
    {
        private static readonly System.Reflection.PropertyInfo State = typeof(EntityStateMachine).GetProperty("state");
        private static readonly System.Reflection.PropertyInfo Skill = typeof(GenericSkill).GetProperty("skillDef");

        /// <summary>
        /// Calls OnExit on the current state with any exception only logged, then puts a bare Idle
        /// in place through the property setter. The following SetState therefore exits that Idle
        /// instead of exiting the old state a second time. If the main state cannot be created,
        /// Idle is used.
        /// </summary>
        internal static void ResetState(EntityStateMachine machine)
        {
            try { machine.state?.OnExit(); } catch (Exception exception) { ChimeraModule.Log.LogWarning("Chimera state cleanup: " + exception.Message); }
            State.SetValue(machine, new EntityStates.Idle { outer = machine });
            machine.SetState(EntityStateCatalog.InstantiateState(ref machine.mainStateType) ?? new EntityStates.Idle());
        }

        /// <summary>
        /// Clears the current skill def and its instance data before SetBaseSkill(baseSkill) so
        /// nothing from a transplanted skill's state carries over.
        /// </summary>
        internal static void RestoreBaseSkill(GenericSkill slot)
        {
            Skill.SetValue(slot, null);
            slot.skillInstanceData = null;
            slot.SetBaseSkill(slot.baseSkill);
        }
    }
}
