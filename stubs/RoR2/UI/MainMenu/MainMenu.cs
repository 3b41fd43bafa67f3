// Stand-in for the game (RoR2.UI.MainMenu), written from this plugin's calls.
using UnityEngine;

namespace RoR2.UI.MainMenu
{
    public class BaseMainMenuScreen : MonoBehaviour
    {
        public virtual void OnEnter(MainMenuController mainMenuController) =>
            On.RoR2.UI.MainMenu.BaseMainMenuScreen.OnEnter_Hooks.Wrap((self, controller) => { self.gameObject.SetActive(true); })(this, mainMenuController);
    }

    public class MainMenuController : MonoBehaviour
    {
        public BaseMainMenuScreen extraGameModeMenuScreen;
    }
}
