/*
 * Registers every display string for the Echo survivor through R2API's LanguageAPI: the body name,
 * descriptions, outro and failure lines, the skin and phantom names, each skill's name and
 * description, and two keyword entries. Each token gets an English text and a zh-CN text in one
 * call. The two keyword tokens are held as constants so that skill definitions elsewhere can refer
 * to the same strings. Register must run before the game first resolves these tokens, or players
 * will see the raw token names.
 */
using R2API;

namespace HurricaneDifficulty
{
    static class EchoLanguage
    {
        /// <summary>
        /// Keyword token for the active reload tooltip. Skill definitions must use this exact
        /// string for the tooltip to resolve.
        /// </summary>
        internal const string ActiveReloadKeyword = "RESONATORS_ECHO_KEYWORD_ACTIVERELOAD";
        /// <summary>
        /// Keyword token for the phantom tooltip, also used by reference from outside this class.
        /// </summary>
        internal const string PhantomKeyword = "RESONATORS_ECHO_KEYWORD_PHANTOM";

        internal static void Register()
        {
            Add("RESONATORS_ECHO_BODY_NAME", "Echo", "残响");
            // The \r\n pairs give the blank lines in the character select text. The style tags are
            // the game's rich text classes, so each opening tag needs a matching closing tag.
            Add("RESONATORS_ECHO_DESCRIPTION",
                "Echo slips out of sight and sends a phantom to repeat their attacks.<style=cSub>\r\n\r\n" +
                "< ! > Line up enemies for your piercing round. A perfect reload strengthens the next shot.\r\n\r\n" +
                "< ! > Recast Uncertain Presence to refresh invisibility. Using another skill reveals you.\r\n\r\n" +
                "< ! > Plan your movements and attacks. Your phantom will follow in your footsteps.</style>",
                "残响隐去身形调整位置，再由幻影重演攻势。<style=cSub>\r\n\r\n" +
                "< ! > 用穿透弹贯穿成群的敌人。完美装填可强化下一发。\r\n\r\n" +
                "< ! > 再次使用 Uncertain Presence 可刷新隐身。使用其他技能会使你显形。\r\n\r\n" +
                "< ! > 规划走位与攻击，幻影将沿着你的足迹重演攻势。</style>");
            Add("RESONATORS_ECHO_OUTRO", "...and so they left, a faint echo still lingering.", "……于是，残响离开了，微弱的余音仍未散去。");
            Add("RESONATORS_ECHO_FAILURE", "...and so they vanished, their final echo fading into silence.", "……于是，残响消逝了，最后的余音归于寂静。");
            Add("RESONATORS_ECHO_SKIN_NAME", "Lingering Echo", "残留之声");
            Add("RESONATORS_ECHO_PHANTOM_NAME", "Echo Phantom", "残响幻影");
            // Skill names appear untranslated in both languages. The zh-CN description of the
            // utility skill also refers to it by its English name.
            Add("RESONATORS_ECHO_PRIMARY_NAME", "Uncertain Tap", "Uncertain Tap");
            Add("RESONATORS_ECHO_PRIMARY_DESCRIPTION", "Fire alternating pistol shots for <style=cIsDamage>100% damage</style>.", "交替射击，造成<style=cIsDamage>100%伤害</style>。");

            Add("RESONATORS_ECHO_SECONDARY_NAME", "Uncertain Round", "Uncertain Round");
            Add("RESONATORS_ECHO_FISTS_NAME", "Uncertain Fists", "Uncertain Fists");
            Add("RESONATORS_ECHO_FISTS_DESCRIPTION", "<style=cIsUtility>Heavy</style>. Charge a <style=cIsDamage>piercing punch</style> with a short lunge. Moving faster deals more damage.",
                "<style=cIsUtility>重型</style>。蓄力挥出<style=cIsDamage>穿透重拳</style>，向前短距离推进。移动越快，伤害越高。");
            Add("RESONATORS_ECHO_SECONDARY_DESCRIPTION",
                "Scope in and fire a <style=cIsDamage>piercing</style> round for <style=cIsDamage>200% damage</style>. Deals <style=cIsDamage>20%</style> more damage each time it passes through an enemy. <style=cIsUtility>Active Reload</style>.",
                "开镜发射<style=cIsDamage>穿透弹</style>，造成<style=cIsDamage>200%伤害</style>。每穿透一名敌人，伤害提高<style=cIsDamage>20%</style>。可<style=cIsUtility>主动装填</style>。");
            Add(ActiveReloadKeyword,
                "<style=cKeywordName>Active Reload</style><style=cSub>Reload after firing. A perfect reload adds <style=cIsDamage>100% base damage</style> to your next shot.</style>",
                "<style=cKeywordName>主动装填</style><style=cSub>射击后重新装填。完美装填使下一发额外造成<style=cIsDamage>100%基础伤害</style>。</style>");

            Add("RESONATORS_ECHO_UTILITY_NAME", "Uncertain Presence", "Uncertain Presence");
            // The 3-second duration here is only text. EchoPresenceRules.Duration holds the value
            // actually used, so keep the two in step when either changes.
            Add("RESONATORS_ECHO_UTILITY_DESCRIPTION", "Become <style=cIsUtility>invisible for 3 seconds</style>. Recasting refreshes the duration; other skills end invisibility. Holds <style=cIsUtility>2 charges</style>.",
                "<style=cIsUtility>隐身3秒</style>。再次使用刷新时长，使用其他技能结束隐身。可储存<style=cIsUtility>2次充能</style>。");

            Add("RESONATORS_ECHO_SPECIAL_NAME", "Uncertain Resonance", "Uncertain Resonance");
            // The numbers in these descriptions are shown to players only and are not read by any
            // code. Change them together with the skill values they describe.
            Add("RESONATORS_ECHO_SPECIAL_DESCRIPTION", "Record your actions for <style=cIsUtility>6 seconds</style>. Then summon a <style=cIsUtility>phantom</style> at your starting position to replay them at <style=cIsDamage>100% recorded damage</style>.",
                "记录接下来<style=cIsUtility>6秒</style>的行动，随后在起点生成<style=cIsUtility>幻影</style>，以<style=cIsDamage>100%记录伤害</style>重放记录。");
            Add(PhantomKeyword,
                "<style=cKeywordName>Phantom</style><style=cSub>An invulnerable copy that replays movement, skills and equipment uses, then disappears. Cannot interact or summon another phantom.</style>",
                "<style=cKeywordName>幻影</style><style=cSub>不可受伤，重放移动、技能和装备使用，结束后消失。无法交互，也不会再次召唤幻影。</style>");
            Add("RESONATORS_ECHO_CONJUNCTION_NAME", "Uncertain Conjunction", "Uncertain Conjunction");
            Add("RESONATORS_ECHO_CONJUNCTION_DESCRIPTION", "After <style=cIsUtility>1 second</style>, summon a <style=cIsUtility>phantom</style> at your starting position for <style=cIsUtility>8 seconds</style>. It follows your actions with a <style=cIsUtility>1-second delay</style>, dealing <style=cIsDamage>100% recorded damage</style>.",
                "<style=cIsUtility>1秒</style>后在起点生成持续<style=cIsUtility>8秒</style>的<style=cIsUtility>幻影</style>，以<style=cIsUtility>1秒延迟</style>持续重放你的行动，造成<style=cIsDamage>100%记录伤害</style>。");
        }

        /// <summary>
        /// Registers the English text as the default and the Chinese text under "zh-CN". A token
        /// registered twice is simply passed to LanguageAPI again.
        /// </summary>
        static void Add(string token, string english, string chinese)
        {
            LanguageAPI.Add(token, english);
            LanguageAPI.Add(token, chinese, "zh-CN");
        }
    }
}
