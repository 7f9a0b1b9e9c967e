/*
 * Makes power nodes and generators reach 1000 units by patching the game with Harmony when the
 * plugin wakes. There are three patched points: after preload every power prefab's ranges are set,
 * each new node's range arguments are replaced before creation, and after a power system is
 * imported its live nodes and cached network ranges are overwritten. Ranges are set in both plain
 * and squared form because the network cache stores squared values. For an imported system, one
 * live networked node is also passed through OnNodeRemoving and OnNodeAdded.
 */
using BepInEx;
using HarmonyLib;

namespace WorldWidePower
{
    internal static class ModInfo
    {
        internal const string Guid = "com.quavavex.worldwidepower";
        internal const string Name = "World Wide Power";
        internal const string Version = "1.0.0";
        internal const string HarmonyId = "com.quavavex.worldwidepower.patches";
    }

    [BepInPlugin(ModInfo.Guid, ModInfo.Name, ModInfo.Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        private Harmony harmony;

        private void Awake()
        {
            harmony = new Harmony(ModInfo.HarmonyId);
            harmony.PatchAll();
            Logger.LogInfo($"{ModInfo.Name} v{ModInfo.Version} loaded.");
        }

        private void OnDestroy()
        {
            // The null check covers the case where Awake never assigned the Harmony instance.
            harmony?.UnpatchSelf();
        }
    }

    internal static class WorldWidePowerLogic
    {
        internal const float PlanetWideRange = 1000f;
        /// <summary>
        /// The network cache fields take the square, 1000 * 1000 = 1,000,000, not the plain range.
        /// </summary>
        private const float PlanetWideRangeSquared = PlanetWideRange * PlanetWideRange;

        internal static void ApplyNodeRange(
            ref float connectDistance,
            ref float coverRadius)
        {
            connectDistance = PlanetWideRange;
            coverRadius = PlanetWideRange;
        }

        internal static void ApplyPrefabRanges()
        {
            // The item table can be absent before game data loads, and then nothing is changed.
            ItemProto[] items = LDB.items?.dataArray;
            if (items == null)
            {
                return;
            }

            for (int i = 0; i < items.Length; i++)
            {
                PrefabDesc prefabDesc = items[i]?.prefabDesc;
                // Only prefabs flagged as a power node or a power generator get the wider ranges,
                // and every other item is left alone.
                if (prefabDesc == null ||
                    (!prefabDesc.isPowerNode && !prefabDesc.isPowerGen))
                {
                    continue;
                }

                prefabDesc.powerConnectDistance = PlanetWideRange;
                prefabDesc.powerCoverRadius = PlanetWideRange;
            }
        }

        internal static void ApplyExistingPowerSystem(PowerSystem powerSystem)
        {
            if (powerSystem == null || powerSystem.nodePool == null)
            {
                return;
            }

            int firstExistingNodeId = 0;
            // Slots run from 1 up to nodeCursor, and a slot counts only if its stored id matches
            // its index and it has a positive entity id.
            for (int nodeId = 1; nodeId < powerSystem.nodeCursor; nodeId++)
            {
                ref PowerNodeComponent node = ref powerSystem.nodePool[nodeId];
                if (node.id != nodeId || node.entityId <= 0)
                {
                    continue;
                }

                node.connectDistance = PlanetWideRange;
                node.coverRadius = PlanetWideRange;

                // This records the first live node that already belongs to a network, which is
                // later cycled through removal and re-adding.
                if (firstExistingNodeId == 0 && node.networkId > 0)
                {
                    firstExistingNodeId = nodeId;
                }
            }

            // Cached squared ranges are refreshed here even when no node is cycled.
            UpdateCachedNetworkRanges(powerSystem);

            if (firstExistingNodeId == 0)
            {
                return;
            }

            powerSystem.OnNodeRemoving(firstExistingNodeId);

            ref PowerNodeComponent removedNode =
                ref powerSystem.nodePool[firstExistingNodeId];
            // The ranges are written again on the same slot after OnNodeRemoving, so OnNodeAdded
            // receives the planet-wide values.
            removedNode.connectDistance = PlanetWideRange;
            removedNode.coverRadius = PlanetWideRange;

            powerSystem.OnNodeAdded(firstExistingNodeId);
            // A second refresh covers network nodes that exist after the re-add.
            UpdateCachedNetworkRanges(powerSystem);
        }

        private static void UpdateCachedNetworkRanges(PowerSystem powerSystem)
        {
            if (powerSystem.netPool == null)
            {
                return;
            }

            for (int networkId = 1;
                networkId < powerSystem.netCursor;
                networkId++)
            {
                PowerNetwork network = powerSystem.netPool[networkId];
                if (network == null ||
                    network.id != networkId ||
                    network.nodes == null)
                {
                    continue;
                }

                for (int i = 0; i < network.nodes.Count; i++)
                {
                    PowerNetworkStructures.Node node = network.nodes[i];
                    if (node == null)
                    {
                        continue;
                    }

                    node.connDistance2 = PlanetWideRangeSquared;
                    node.coverRadius2 = PlanetWideRangeSquared;
                }
            }
        }
    }

    [HarmonyPatch]
    internal static class Patches
    {
        /// <summary>
        /// This runs once preload work has ended, when the item prototypes are available.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(VFPreload), nameof(VFPreload.InvokeOnLoadWorkEnded))]
        private static void AfterPreload()
        {
            WorldWidePowerLogic.ApplyPrefabRanges();
        }

        [HarmonyPrefix]
        [HarmonyPatch(
            typeof(PowerSystem),
            nameof(PowerSystem.NewNodeComponent))]
        private static void BeforeNewNode(
            ref float __1,
            ref float __2)
        {
            WorldWidePowerLogic.ApplyNodeRange(ref __1, ref __2);
        }

        /// <summary>
        /// This runs after Import, so nodes loaded from a save are widened too.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PowerSystem), nameof(PowerSystem.Import))]
        private static void AfterPowerSystemImport(PowerSystem __instance)
        {
            WorldWidePowerLogic.ApplyExistingPowerSystem(__instance);
        }
    }
}
