/*
 * Makes sure player-controlled and controllable bodies have localPlayerAuthority set before client
 * authority is assigned on the server or received on a client. It does this through MonoMod hooks
 * on one public and one private NetworkIdentity method. Prepare only ever turns the flag on.
 */
using System;
using System.Reflection;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Debugging
{
    internal static class PlayerBodyAuthority
    {
        private static Hook assignHook;
        private static Hook receiveHook;

        internal static void Install()
        {
            assignHook = new Hook(
                typeof(NetworkIdentity).GetMethod("AssignClientAuthority"),
                new Func<Func<NetworkIdentity, NetworkConnection, bool>, NetworkIdentity, NetworkConnection, bool>(Assign));
            receiveHook = new Hook(
                typeof(NetworkIdentity).GetMethod("HandleClientAuthority", BindingFlags.Instance | BindingFlags.NonPublic),
                new Action<Action<NetworkIdentity, bool>, NetworkIdentity, bool>(Receive));
        }

        internal static void Uninstall()
        {
            // Null-conditional disposal lets Uninstall run safely before Install or twice.
            assignHook?.Dispose();
            assignHook = null;
            receiveHook?.Dispose();
            receiveHook = null;
        }

        /// <summary>
        /// Does nothing when allow is false or the flag is already set; never clears it.
        /// </summary>
        internal static void Prepare(NetworkIdentity identity, bool allow)
        {
            if (allow && !identity.localPlayerAuthority)
                identity.localPlayerAuthority = true;
        }

        /// <summary>
        /// Runs before the original assignment, and only on the server for bodies that are
        /// player-controlled.
        /// </summary>
        private static bool Assign(
            Func<NetworkIdentity, NetworkConnection, bool> orig,
            NetworkIdentity identity,
            NetworkConnection connection)
        {
            var body = identity.GetComponent<CharacterBody>();
            Prepare(
                identity,
                identity.isServer && body && body.isPlayerControlled);
            return orig(identity, connection);
        }

        /// <summary>
        /// Client side: when authority is granted to a controllable object that lacks the flag,
        /// sets it before the original handler runs.
        /// </summary>
        private static void Receive(
            Action<NetworkIdentity, bool> orig,
            NetworkIdentity identity,
            bool authority)
        {
            if (authority &&
                !identity.localPlayerAuthority &&
                DebugCharacterModule.Controllable(identity.gameObject))
            {
                Prepare(identity, true);
            }
            orig(identity, authority);
        }
    }
}
