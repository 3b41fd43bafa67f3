// Stand-in for the game's RoR2 assembly (users, players, application), written from this plugin's calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public struct NetworkUserId : IEquatable<NetworkUserId>
    {
        public readonly ulong value;
        public readonly string strValue;
        public readonly byte subId;

        public NetworkUserId(ulong value, byte subId)
        {
            this.value = value;
            strValue = null;
            this.subId = subId;
        }

        public NetworkUserId(string strValue, byte subId)
        {
            value = 0;
            this.strValue = strValue;
            this.subId = subId;
        }

        public bool isValid => value != 0 || !string.IsNullOrEmpty(strValue);

        public bool HasValidValue() => isValid;

        public bool Equals(NetworkUserId other) => value == other.value && strValue == other.strValue && subId == other.subId;
        public override bool Equals(object obj) => obj is NetworkUserId other && Equals(other);
        public override int GetHashCode() => (value, strValue, subId).GetHashCode();
        public static bool operator ==(NetworkUserId a, NetworkUserId b) => a.Equals(b);
        public static bool operator !=(NetworkUserId a, NetworkUserId b) => !a.Equals(b);
        public override string ToString() => (strValue ?? value.ToString()) + ":" + subId;
    }

    public class NetworkUser : NetworkBehaviour
    {
        private static readonly List<NetworkUser> instancesList = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = new ReadOnlyCollection<NetworkUser>(instancesList);

        public static event Action<NetworkUser> onNetworkUserLost;
        public static event Action<NetworkUser> onPostNetworkUserStart;
        public static event Action<NetworkUser> onNetworkUserLoadedSceneServer;

        public NetworkUserId id;
        public LocalUser localUser;
        public GameObject masterObject;
        public string userName = "Player";
        public bool isParticipating = true;
        public uint netLunarCoins;

        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;

        public UserProfile userProfile => localUser?.userProfile;

        public bool isLocalPlayer => localUser != null;

        public SurvivorDef GetSurvivorPreference() => userProfile?.GetSurvivorPreference();

        public void DeductLunarCoins(uint count) => netLunarCoins = count > netLunarCoins ? 0 : netLunarCoins - count;

        public uint lunarCoins => netLunarCoins;

        private void OnEnable()
        {
            if (!instancesList.Contains(this)) instancesList.Add(this);
        }

        private void Start() => onPostNetworkUserStart?.Invoke(this);

        private void OnDisable()
        {
            instancesList.Remove(this);
            onNetworkUserLost?.Invoke(this);
        }

        public CharacterBody GetCurrentBody()
        {
            CharacterMaster m = master;
            return m ? m.GetBody() : null;
        }

        /// <summary>
        /// Empty in this stub; in the game a CallCmd method sends the command to the server, or
        /// runs it directly on the host.
        /// </summary>
        public void CallCmdStoreRebirthItems(ItemIndex item) { }

        public void CmdReportAchievement(string achievementNameToken) =>
            global::On.RoR2.NetworkUser.CmdReportAchievement_Hooks.Wrap((self, token) => { })(this, achievementNameToken);

        public static bool AllParticipatingNetworkUsersReady()
        {
            foreach (NetworkUser user in instancesList)
            {
                NetworkConnection connection = user ? user.connectionToClient : null;
                if (user && user.isParticipating && connection != null && !connection.isReady) return false;
            }
            return true;
        }
    }

    public class PlayerCharacterMasterController : NetworkBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> _instances = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = new ReadOnlyCollection<PlayerCharacterMasterController>(_instances);

        public static event Action<PlayerCharacterMasterController> onLinkedToNetworkUserServerGlobal;

        private NetworkUser _networkUser;
        public GameObject networkUserObject;
        public CharacterBody body;

        public CharacterMaster master { get; private set; }

        public NetworkUser networkUser
        {
            get => _networkUser;
            set
            {
                _networkUser = value;
                networkUserObject = value ? value.gameObject : null;
            }
        }

        public bool isConnected => _networkUser;

        private void Awake() => master = GetComponent<CharacterMaster>();

        private void OnEnable()
        {
            if (!_instances.Contains(this)) _instances.Add(this);
        }

        private void OnDisable()
        {
            _instances.Remove(this);
        }

        public void LinkToNetworkUserServer(NetworkUser user)
        {
            networkUser = user;
            if (user) user.masterObject = gameObject;
            onLinkedToNetworkUserServerGlobal?.Invoke(this);
        }

        public void SetBody(GameObject newBody) =>
            global::On.RoR2.PlayerCharacterMasterController.SetBody_Hooks.Wrap((self, bodyObject) =>
            {
                self.body = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null;
            })(this, newBody);

        /// <summary>
        /// PollButtonInput does nothing here, so no player input ever reaches the body; in the game
        /// it reads the player's buttons into the body's inputs.
        /// </summary>
        private void Update() =>
            global::On.RoR2.PlayerCharacterMasterController.Update_Hooks.Wrap(self => self.PollButtonInput())(this);

        private void PollButtonInput() =>
            global::On.RoR2.PlayerCharacterMasterController.PollButtonInput_Hooks.Wrap(self => { })(this);
    }

    public class NetworkStateMachine : NetworkBehaviour
    {
        [SerializeField]
        private EntityStateMachine[] stateMachines = Array.Empty<EntityStateMachine>();
    }

    public class UserProfile
    {
        public static event Action<UserProfile> onSurvivorPreferenceChangedGlobal;

        public string fileName;
        public bool useInspectFeature = true;
        public ulong saveID;
        public readonly List<string> achievementsList = new List<string>();
        public readonly HashSet<string> viewedViewables = new HashSet<string>();
        // The highest Eclipse level the profile has completed with each survivor.
        public readonly Dictionary<SurvivorDef, int> completedEclipseLevels = new Dictionary<SurvivorDef, int>();
        public Stats.StatSheet statSheet = new Stats.StatSheet();
        private SurvivorDef survivorPreference;

        public SurvivorDef GetSurvivorPreference() => survivorPreference;

        public void SetSurvivorPreference(SurvivorDef newSurvivorPreference)
        {
            if (survivorPreference == newSurvivorPreference) return;
            survivorPreference = newSurvivorPreference;
            onSurvivorPreferenceChangedGlobal?.Invoke(this);
        }

        /// <summary>
        /// Nothing is saved in this stub; in the game this marks the profile so that it is written
        /// to disk later.
        /// </summary>
        public void RequestEventualSave() { }

        public bool HasAchievement(string achievementName) => achievementsList.Contains(achievementName);

        public bool HasViewedViewable(string viewableName) => viewableName != null && viewedViewables.Contains(viewableName);
    }

    public class RoR2Application : MonoBehaviour
    {
        public static RoR2Application instance { get; set; }

        public static event Action onLoad;
        public static event Action onUpdate;
        public static event Action onFixedUpdate;

        public static bool loadFinished { get; private set; }
        public static int maxPlayers = 4;
        public static bool isInSinglePlayer { get; set; } = true;
        public static bool isInLocalMultiPlayer { get; set; }

        // The end of the game's load: the content packs are loaded, the derived catalogs are built
        // from what was added, then onLoad fires, once. Nothing calls it by itself; the harness decides when loading has finished.
        public static void FinishLoad()
        {
            if (loadFinished) return;
            loadFinished = true;
            StandIn.AssetTable.ConfigureGameStates();
            StandInContent.LoadAll();
            var packs = RoR2.ContentManagement.ContentManager.LoadContentPacks();
            PickupCatalog.Init();
            CraftableCatalog.Init(packs);
            RuleCatalog.Init();
            BodyCatalog.availability.MakeAvailable();
            AchievementManager.CollectAchievementDefs();
            onLoad?.Invoke();
        }

        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }
        private void Update() => onUpdate?.Invoke();
        private void FixedUpdate() => onFixedUpdate?.Invoke();
    }

    public class NetworkUIPromptController : NetworkBehaviour
    {
        public CharacterMaster currentParticipantMaster { get; private set; }

        public void SetParticipantMaster(CharacterMaster newParticipantMaster) => currentParticipantMaster = newParticipantMaster;
    }

    public class UICamera : MonoBehaviour
    {
        private static readonly List<UICamera> instancesList = new List<UICamera>();
        public static readonly ReadOnlyCollection<UICamera> readOnlyInstancesList = new ReadOnlyCollection<UICamera>(instancesList);

        public Camera camera;

        private void Awake() { if (!camera) camera = GetComponent<Camera>(); }
        private void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        private void OnDisable() => instancesList.Remove(this);

        /// <summary>
        /// Always null here; in the game it gives the event system of the local user whose view
        /// this camera renders.
        /// </summary>
        public RoR2.UI.MPEventSystem GetAssociatedEventSystem() => null;
    }

    public static class NetworkExtensions
    {
        public static void WriteDamageType(this NetworkWriter writer, DamageTypeCombo damageType)
        {
            writer.WritePackedUInt64((ulong)damageType.damageType);
            writer.WritePackedUInt64((ulong)damageType.damageTypeExtended);
            writer.Write((byte)damageType.damageSource);
        }

        public static DamageTypeCombo ReadDamageType(this NetworkReader reader) =>
            new DamageTypeCombo((DamageType)reader.ReadPackedUInt64(), (DamageTypeExtended)reader.ReadPackedUInt64(), (DamageSource)reader.ReadByte());
    }
}
