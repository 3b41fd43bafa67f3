// Stand-in for the game's asset bundles: projectiles, ghosts, effects and other prefabs, written from this plugin's calls.
using System;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace StandIn
{
    public static partial class AssetTable
    {
        // A projectile: NetworkIdentity, ProjectileController with its ghost, ProjectileDamage and the given components.
        internal static Func<string, GameObject> Projectile(string ghostName, params Type[] components) => name => Shared(name, n =>
        {
            GameObject prefab = Kit(n, typeof(NetworkIdentity), typeof(ProjectileController), typeof(ProjectileDamage));
            foreach (Type type in components) prefab.AddComponent(type);
            prefab.GetComponent<ProjectileController>().ghostPrefab = Ghost(ghostName ?? n + "Ghost");
            ProjectileOverlapAttack overlap = prefab.GetComponent<ProjectileOverlapAttack>();
            if (overlap) overlap.impactEffect = Effect(n + "ImpactEffect");
            ProjectileImpactExplosion explosion = prefab.GetComponent<ProjectileImpactExplosion>();
            if (explosion) explosion.explosionEffect = Effect(n + "ExplosionEffect");
            return prefab;
        });

        // The command-essence cube: a pickup picker with its panel and a networked pickup display.
        internal static GameObject CommandCube(string name) => Shared(name, n =>
        {
            GameObject prefab = Kit(n, typeof(NetworkIdentity), typeof(NetworkUIPromptController), typeof(PickupPickerController), typeof(PickupIndexNetworker));
            prefab.GetComponent<PickupPickerController>().panelPrefab = Prefab("PickupPickerPanel");
            GameObject display = Child(prefab, "PickupDisplay");
            PickupDisplay pickupDisplay = display.AddComponent<PickupDisplay>();
            pickupDisplay.tier1ParticleEffect = Child(display, "Tier1Particles");
            prefab.GetComponent<PickupIndexNetworker>().pickupDisplay = pickupDisplay;
            return prefab;
        });

        // "iscVoidChest" -> an InteractableSpawnCard whose prefab is the networked "VoidChest"; the
        // teleporter's carries its TeleporterInteraction.
        internal static InteractableSpawnCard InteractableCard(string name) => Shared(name, n =>
        {
            var card = Asset<InteractableSpawnCard>(n);
            card.prefab = Shared(n.Substring(3), n == "iscTeleporter" ? Networked(typeof(TeleporterInteraction)) : Networked());
            return card;
        });

        // The Simulacrum run keeps the card of its first safe ward in a private field.
        internal static GameObject InfiniteTowerRun(string name) => Shared(name, n =>
        {
            GameObject prefab = Kit(n, typeof(NetworkIdentity), typeof(InfiniteTowerRun));
            typeof(InfiniteTowerRun).GetField("initialSafeWardCard", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(prefab.GetComponent<InfiniteTowerRun>(), InteractableCard("iscInfiniteTowerSafeWard"));
            return prefab;
        });

        // A prefab whose model (through ModelLocator) names children in its ChildLocator; each
        // child path "Name/Sub" gets a mesh at its end.
        internal static Func<string, GameObject> Located(params string[] childPaths) => name => Shared(name, n =>
        {
            GameObject prefab = Kit(n, typeof(NetworkIdentity));
            GameObject model = Child(prefab, "mdl" + n.Replace(" ", ""));
            var pairs = new System.Collections.Generic.List<ChildLocator.NameTransformPair>();
            foreach (string path in childPaths)
            {
                string[] parts = path.Split('/');
                GameObject located = Child(model, parts[0]);
                pairs.Add(new ChildLocator.NameTransformPair { name = parts[0], transform = located.transform });
                GameObject end = located;
                for (int i = 1; i < parts.Length; i++) end = Child(end, parts[i]);
                MeshPart(end, end.name + "Mesh");
            }
            model.AddComponent<ChildLocator>().transformPairs = pairs.ToArray();
            prefab.AddComponent<ModelLocator>().modelTransform = model.transform;
            return prefab;
        });

        // Seeker's flight vehicle: its seat keeps the rider in the plain seated state.
        internal static GameObject SojournVehicle(string name) => Shared(name, n =>
        {
            GameObject prefab = Kit(n, typeof(NetworkIdentity), typeof(VehicleSeat), typeof(SojournVehicle));
            var seat = prefab.GetComponent<VehicleSeat>();
            seat.passengerState = new EntityStates.SerializableEntityStateType(typeof(EntityStates.GenericCharacterVehicleSeated));
            prefab.GetComponent<SojournVehicle>().vehicleSeat = seat;
            return prefab;
        });

        internal static GameObject Ghost(string name) => Shared(name, n => Kit(n, typeof(ProjectileGhostController)));

        internal static GameObject Effect(string name) => Shared(name, n => Kit(n, typeof(EffectComponent)));
    }
}
