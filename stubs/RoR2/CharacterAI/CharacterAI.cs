// Stand-in for the game (RoR2.CharacterAI), written from this plugin's calls.
using RoR2.Skills;
using UnityEngine;

namespace RoR2.CharacterAI
{
    public class BaseAI : MonoBehaviour
    {
        public bool neverRetaliateFriendlies;
        public float enemyAttention;
        public Target currentEnemy = new Target();
        public CharacterBody body { get; private set; }

        public void SetBaseAIEnabled(bool value) { enabled = value; }

        /// <summary>
        /// Empty in this stub; the game's BaseAI looks for the nearest enemy and sets it as the
        /// current one when none is held.
        /// </summary>
        public void ForceAcquireNearestEnemyIfNoCurrentEnemy() { }

        public void OnBodyStart(CharacterBody newBody) => On.RoR2.CharacterAI.BaseAI.OnBodyStart_Hooks.Wrap((self, b) => { self.body = b; })(this, newBody);

        public class Target
        {
            public GameObject gameObject { get; set; }
            public HurtBox bestHurtBox { get; set; }

            public void Reset() { gameObject = null; bestHurtBox = null; }
        }
    }

    public class AISkillDriver : MonoBehaviour
    {
        public string customName;
        public SkillSlot skillSlot;
        public SkillDef requiredSkill;
        public float maxUserHealthFraction = float.PositiveInfinity;
    }
}
