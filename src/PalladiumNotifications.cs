/*
 * Shows a custom notification when the Palladium item spends charges to save another item. Send
 * packs the saved item's index, the count and the charges left into the description as
 * semicolon-separated text after a fixed prefix. Localize, hooked on the custom item notification
 * push, turns that text back into a localized sentence. Push, hooked on the general notification
 * push, drops the last queued Palladium notification before a new one goes in, so a quick run of
 * saves shows one current message. Install and Uninstall work as a pair, so each hook is added and
 * removed once.
 */
using System.Collections;
using System.Reflection;
using RoR2;

namespace HurricaneDifficulty;

static class PalladiumNotifications
{
    /// <summary>
    /// The private notification list is read by reflection; Push treats it as an IList and removes
    /// its last entry.
    /// </summary>
    static readonly FieldInfo Queue = typeof(CharacterMasterNotificationQueue).GetField(
        "notifications", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// This is the field holding the NotificationInfo inside each queued entry of the private
    /// nested type; Push reads it from the last entry.
    /// </summary>
    static readonly FieldInfo Entry = typeof(CharacterMasterNotificationQueue)
        .GetNestedType("TimedNotificationInfo", BindingFlags.NonPublic)
        .GetField("notification");
    const string Prefix = "PALLADIUM_GUARD;";
    const string Title = "RESONATORS_PALLADIUM_GUARD_TITLE";
    internal static void Install()
    {
        On.RoR2.CharacterMasterNotificationQueue.PushItemNotificationCustom += Localize;
        On.RoR2.CharacterMasterNotificationQueue.PushNotification += Push;
    }
    internal static void Uninstall()
    {
        On.RoR2.CharacterMasterNotificationQueue.PushItemNotificationCustom -= Localize;
        On.RoR2.CharacterMasterNotificationQueue.PushNotification -= Push;
    }
    internal static void Send(Inventory inventory, ItemIndex saved, int count, int remaining)
    {
        var master = inventory.GetComponent<CharacterMaster>();
        // Inventories with no CharacterMaster on the same object get no notification.
        if (!master) return;
        // For example, saved index 5, count 2 and remaining 3 give "PALLADIUM_GUARD;5;2;3".
        CharacterMasterNotificationQueue.SendCustomNotification(master, PalladiumModule.Item.itemIndex,
            new CharacterMasterNotificationQueue.CustomOverrideInfo
            {
                titleText = Title,
                descriptionText = Prefix + (int)saved + ";" + count + ";" + remaining,
            });
    }
    static void Localize(On.RoR2.CharacterMasterNotificationQueue.orig_PushItemNotificationCustom orig,
        CharacterMaster master, ItemIndex item, CharacterMasterNotificationQueue.CustomOverrideInfo info)
    {
        // Only prefixed text on the Palladium item is rewritten; every other custom notification
        // goes to orig unchanged.
        if (item == PalladiumModule.Item.itemIndex && info?.descriptionText?.StartsWith(Prefix, System.StringComparison.Ordinal) == true)
        {
            var parts = info.descriptionText.Split(';');
            // Well-formed text splits into four parts, the first being the prefix; malformed text
            // falls through and is shown as it is.
            if (parts.Length == 4 && int.TryParse(parts[1], out int index) && int.TryParse(parts[2], out int count)
                && int.TryParse(parts[3], out int remaining))
            {
                // An unknown item index shows "?" in place of a name.
                var def = ItemCatalog.GetItemDef((ItemIndex)index);
                info = new CharacterMasterNotificationQueue.CustomOverrideInfo
                {
                    titleText = Title,
                    descriptionText = Language.GetStringFormatted("RESONATORS_PALLADIUM_GUARD_TEXT",
                        def ? Language.GetString(def.nameToken) : "?", count, remaining),
                };
            }
        }
        orig(master, item, info);
    }
    static void Push(On.RoR2.CharacterMasterNotificationQueue.orig_PushNotification orig,
        CharacterMasterNotificationQueue self, CharacterMasterNotificationQueue.NotificationInfo info, float duration)
    {
        // The queued entry is replaced only when both the incoming notification and the last
        // queued one are Palladium guard notifications with this title; an empty queue or a
        // different last entry leaves the queue alone.
        if (info.data == PalladiumModule.Item && info.overrides?.titleText == Title
            && Queue.GetValue(self) is IList queue && queue.Count > 0
            && Entry.GetValue(queue[queue.Count - 1]) is CharacterMasterNotificationQueue.NotificationInfo last
            && last.data == PalladiumModule.Item && last.overrides?.titleText == Title)
        {
            queue.RemoveAt(queue.Count - 1);
        }
        orig(self, info, duration);
    }
}
