/*
 * Forces CharacterModel into ghost mode for as long as this component sits on the model's
 * GameObject. Install detours the isGhost setter, so any write is ORed with the component's
 * presence and cannot clear ghost mode while the component remains. OnEnable then sets the flag
 * through that detour.
 */
using MonoMod.RuntimeDetour;
using RoR2;
using System;
using System.Reflection;
using UnityEngine;

namespace HurricaneDifficulty
{
    sealed class EchoGhostVisual : MonoBehaviour
    {
        static Hook setterHook;

        internal static void Install()
        {
            // Install can be called more than once; only the first call creates the detour.
            if (setterHook != null) return;
            PropertyInfo isGhost = typeof(CharacterModel).GetProperty(nameof(CharacterModel.isGhost));
            MethodInfo setter = isGhost?.GetSetMethod();
            // Fails loudly when the property or its setter cannot be found, rather than silently
            // running without the detour.
            if (setter == null)
                throw new MissingMethodException(typeof(CharacterModel).FullName, "set_" + nameof(CharacterModel.isGhost));
            setterHook = new Hook(setter, new Action<Action<CharacterModel, bool>, CharacterModel, bool>(SetGhost));
        }

        internal static void Uninstall()
        {
            setterHook?.Dispose();
            setterHook = null;
        }

        static void SetGhost(Action<CharacterModel, bool> orig, CharacterModel self, bool value)
        {
            // Example: a call with false on a model carrying this component still passes true to
            // the real setter.
            orig(self, value || self.GetComponent<EchoGhostVisual>());
        }

        void OnEnable()
        {
            CharacterModel model = GetComponent<CharacterModel>();
            if (model) model.isGhost = true;
        }
    }
}
