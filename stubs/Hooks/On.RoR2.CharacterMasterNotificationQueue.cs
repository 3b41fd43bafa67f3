// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using RoR2;
using System.Collections;
using System.Reflection;
namespace On.RoR2
{
    public static class CharacterMasterNotificationQueue
    {
        public delegate void orig_PushItemNotificationCustom(global::RoR2.CharacterMaster master, ItemIndex item, global::RoR2.CharacterMasterNotificationQueue.CustomOverrideInfo info);
        public delegate void hook_PushItemNotificationCustom(orig_PushItemNotificationCustom orig, global::RoR2.CharacterMaster master, ItemIndex item, global::RoR2.CharacterMasterNotificationQueue.CustomOverrideInfo info);
        public static readonly StandIn.HookList<orig_PushItemNotificationCustom> PushItemNotificationCustom_Hooks = new StandIn.HookList<orig_PushItemNotificationCustom>();
        public static event hook_PushItemNotificationCustom PushItemNotificationCustom { add => PushItemNotificationCustom_Hooks.Add(value); remove => PushItemNotificationCustom_Hooks.Remove(value); }
        public delegate void orig_PushNotification(global::RoR2.CharacterMasterNotificationQueue self, global::RoR2.CharacterMasterNotificationQueue.NotificationInfo info, float duration);
        public delegate void hook_PushNotification(orig_PushNotification orig, global::RoR2.CharacterMasterNotificationQueue self, global::RoR2.CharacterMasterNotificationQueue.NotificationInfo info, float duration);
        public static readonly StandIn.HookList<orig_PushNotification> PushNotification_Hooks = new StandIn.HookList<orig_PushNotification>();
        public static event hook_PushNotification PushNotification { add => PushNotification_Hooks.Add(value); remove => PushNotification_Hooks.Remove(value); }
    }
}
