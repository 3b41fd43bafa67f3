// Stand-in for the game (language, chat, layers, local users, instance tracking), written from this plugin's calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    // Tokens come from R2API's LanguageAPI: the current language first, then the generic ones;
    // an unknown token reads as itself, as in the game.
    public class Language
    {
        public static string currentLanguageName { get; set; } = "en";
        /// <summary>
        /// Each read builds a new Language object in this stub, whereas the game hands back the
        /// instance it keeps, so two reads here are never the same reference.
        /// </summary>
        public static Language currentLanguage => new Language(currentLanguageName);
        public static event Action onCurrentLanguageChanged;

        public Language(string name) => this.name = name;

        public readonly string name;

        public static void SetCurrentLanguage(string newCurrentLanguageName)
        {
            currentLanguageName = newCurrentLanguageName;
            onCurrentLanguageChanged?.Invoke();
        }

        public static string GetString(string token) => GetString(token, currentLanguageName);

        public static string GetString(string token, string language)
        {
            if (token == null) return null;
            if (R2API.LanguageAPI.TryGetString(language, token, out string text)) return text;
            if (language != "en" && R2API.LanguageAPI.TryGetString("en", token, out text)) return text;
            return token;
        }

        public static string GetStringFormatted(string token, params object[] args)
        {
            string format = GetString(token);
            try { return string.Format(format, args); }
            catch (FormatException) { return format; }
        }

        public string GetLocalizedStringByToken(string token) => GetString(token, name);
        public string GetLocalizedFormattedStringByToken(string token, params object[] args)
        {
            string format = GetLocalizedStringByToken(token);
            try { return string.Format(format, args); }
            catch (FormatException) { return format; }
        }
    }

    public static class Chat
    {
        public abstract class ChatMessageBase
        {
            public abstract string ConstructChatString();
        }

        public class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public string[] paramTokens;

            public override string ConstructChatString()
            {
                string text = Language.GetString(baseToken);
                if (paramTokens == null || paramTokens.Length == 0) return text;
                try { return string.Format(text, paramTokens.Select(t => (object)Language.GetString(t)).ToArray()); }
                catch (FormatException) { return text; }
            }
        }

        public class SubjectChatMessage : SimpleChatMessage
        {
            public GameObject subjectAsCharacterBody;
            public NetworkUser subjectAsNetworkUser;
        }

        // {0} is the subject's name, the parameters follow from {1}.
        public class SubjectFormatChatMessage : SubjectChatMessage
        {
            public override string ConstructChatString()
            {
                string subject = subjectAsNetworkUser ? subjectAsNetworkUser.userName
                    : subjectAsCharacterBody ? subjectAsCharacterBody.name : "";
                object[] values = new object[] { subject }.Concat((paramTokens ?? new string[0]).Select(t => (object)Language.GetString(t))).ToArray();
                try { return string.Format(Language.GetString(baseToken), values); }
                catch (FormatException) { return Language.GetString(baseToken); }
            }
        }

        public class NpcChatMessage : SimpleChatMessage
        {
            public GameObject sender;
            public string formatStringToken;
            public string sound;

            public override string ConstructChatString()
            {
                string text = base.ConstructChatString();
                if (string.IsNullOrEmpty(formatStringToken)) return text;
                try { return string.Format(Language.GetString(formatStringToken), text); }
                catch (FormatException) { return text; }
            }
        }

        private static readonly List<string> log = new List<string>();
        public static ReadOnlyCollection<string> readOnlyLog => log.AsReadOnly();
        public static event Action onChatChanged;

        public static void AddMessage(string message)
        {
            log.Add(message);
            onChatChanged?.Invoke();
        }

        public static void AddMessage(ChatMessageBase message)
        {
            if (message != null) AddMessage(message.ConstructChatString());
        }

        /// <summary>
        /// The game's broadcast sends the message over the network to every client; this stub only
        /// appends it to the local log, and it ignores the channel index.
        /// </summary>
        public static void SendBroadcastChat(ChatMessageBase message) => AddMessage(message);
        public static void SendBroadcastChat(ChatMessageBase message, int channelIndex) => AddMessage(message);
        public static void Clear() => log.Clear();

        [ConCommand(commandName = "say", flags = ConVarFlags.ExecuteOnServer, helpText = "Sends a chat message.")]
        public static void CCSay(ConCommandArgs args) =>
            On.RoR2.Chat.CCSay_Hooks.Wrap(a =>
            {
                if (a.Count > 0) AddMessage(a[0]);
            })(args);
    }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => (LayerMask)(intVal >= 0 ? 1 << intVal : 0);
        /// <summary>
        /// In the game the collision mask comes from the physics collision settings for the layer;
        /// this stub returns only the layer's own bit.
        /// </summary>
        public LayerMask collisionMask => mask;

        public static readonly LayerIndex invalidLayer = new LayerIndex { intVal = -1 };
        public static readonly LayerIndex defaultLayer = new LayerIndex { intVal = 0 };
        public static readonly LayerIndex transparentFX = new LayerIndex { intVal = 1 };
        public static readonly LayerIndex ignoreRaycast = new LayerIndex { intVal = 2 };
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex pickups = new LayerIndex { intVal = 13 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 22 };
        public static readonly LayerIndex fakeActor = new LayerIndex { intVal = 24 };
        public static readonly LayerIndex playerFakeActor = new LayerIndex { intVal = 25 };
        public static readonly LayerIndex enemyFakeActor = new LayerIndex { intVal = 26 };

        public static LayerIndex GetAppropriateFakeLayerForTeam(TeamIndex teamIndex) =>
            teamIndex == TeamIndex.Player ? playerFakeActor : enemyFakeActor;
    }

    public class LocalUser
    {
        public UserProfile userProfile;
        public NetworkUser currentNetworkUser { get; set; }
        public CharacterMaster cachedMaster => currentNetworkUser ? currentNetworkUser.master : null;
        public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;
        public GameObject cachedBodyObject => cachedBody ? cachedBody.gameObject : null;
        public CameraRigController cameraRigController { get; set; }
        public int id { get; set; }
        public bool isUIFocused { get; set; }
    }

    public static class LocalUserManager
    {
        private static readonly List<LocalUser> localUsersList = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = localUsersList.AsReadOnly();
        public static event Action<LocalUser> onUserSignIn;
        public static event Action<LocalUser> onUserSignOut;

        public static bool isAnyUserSignedIn => localUsersList.Count > 0;

        public static LocalUser GetFirstLocalUser() => localUsersList.Count > 0 ? localUsersList[0] : null;

        public static void AddUser(LocalUser localUser)
        {
            if (localUser == null || localUsersList.Contains(localUser)) return;
            localUser.id = localUsersList.Count;
            localUsersList.Add(localUser);
            onUserSignIn?.Invoke(localUser);
        }

        public static void RemoveUser(LocalUser localUser)
        {
            if (localUsersList.Remove(localUser)) onUserSignOut?.Invoke(localUser);
        }
    }

    // The enabled instances of each tracked component type.
    public static class InstanceTracker
    {
        private static class Store<T> where T : MonoBehaviour
        {
            public static readonly List<T> instances = new List<T>();
        }

        public static void Add<T>(T instance) where T : MonoBehaviour
        {
            if (instance && !Store<T>.instances.Contains(instance)) Store<T>.instances.Add(instance);
        }

        public static void Remove<T>(T instance) where T : MonoBehaviour => Store<T>.instances.Remove(instance);

        public static List<T> GetInstancesList<T>() where T : MonoBehaviour
        {
            Store<T>.instances.RemoveAll(i => !i);
            return Store<T>.instances;
        }

        /// <summary>
        /// The game returns null when no instance is tracked; this stub instead falls back to
        /// FindObjectOfType, so it can return an object that was never added.
        /// </summary>
        public static T FirstOrNull<T>() where T : MonoBehaviour
        {
            List<T> list = GetInstancesList<T>();
            if (list.Count > 0) return list[0];
            return UnityEngine.Object.FindObjectOfType<T>();
        }

        public static bool Any<T>() where T : MonoBehaviour => FirstOrNull<T>();
    }
}
