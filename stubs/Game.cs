// Stand-in for the game: item data, the preload step and a power system that links poles in reach.
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

public class PrefabDesc
{
    public bool isPowerNode, isPowerGen;
    public float powerConnectDistance, powerCoverRadius;
}

public class ItemProto
{
    public string name;
    public PrefabDesc prefabDesc;
}

public class ItemProtoSet
{
    public ItemProto[] dataArray;
}

public static class LDB
{
    public static ItemProtoSet items;
}

public static class VFPreload
{
    // Called once the item data has loaded.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InvokeOnLoadWorkEnded()
    {
    }
}

public struct PowerNodeComponent
{
    public int id, entityId, networkId;
    public float connectDistance, coverRadius;
    public Vector3 pos;
}

public static class PowerNetworkStructures
{
    public class Node
    {
        public int id;
        public float connDistance2, coverRadius2;
    }
}

public class PowerNetwork
{
    public int id;
    public List<PowerNetworkStructures.Node> nodes = [];
}

public class PowerSystem
{
    public PowerNodeComponent[] nodePool = new PowerNodeComponent[8];
    public int nodeCursor = 1;
    public List<PowerNetwork> netPool = [null];

    public int netCursor => netPool.Count;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int NewNodeComponent(int entityId, float connectDistance, float coverRadius, Vector3 pos)
    {
        if (nodeCursor == nodePool.Length)
        {
            Array.Resize(ref nodePool, nodeCursor * 2);
        }

        nodePool[nodeCursor] = new PowerNodeComponent
        {
            id = nodeCursor, entityId = entityId, connectDistance = connectDistance, coverRadius = coverRadius, pos = pos,
        };
        OnNodeAdded(nodeCursor);
        return nodeCursor++;
    }

    // Joins and merges every network with a node in reach (the shorter cached reach), or opens one.
    public void OnNodeAdded(int nodeId)
    {
        PowerNodeComponent node = nodePool[nodeId];
        var added = new PowerNetworkStructures.Node
        {
            id = nodeId, connDistance2 = node.connectDistance * node.connectDistance, coverRadius2 = node.coverRadius * node.coverRadius,
        };
        PowerNetwork joined = null;
        for (int networkId = 1; networkId < netCursor; networkId++)
        {
            PowerNetwork network = netPool[networkId];
            if (network != null && network.nodes.Exists(other =>
                Vector3.DistanceSquared(node.pos, nodePool[other.id].pos) <= Math.Min(added.connDistance2, other.connDistance2)))
            {
                joined ??= network;
                if (network != joined)
                {
                    joined.nodes.AddRange(network.nodes);
                    netPool[networkId] = null;
                }
            }
        }

        if (joined == null)
        {
            netPool.Add(joined = new PowerNetwork { id = netCursor });
        }

        joined.nodes.Add(added);
        joined.nodes.ForEach(member => nodePool[member.id].networkId = joined.id);
    }

    public void OnNodeRemoving(int nodeId)
    {
        netPool[nodePool[nodeId].networkId]?.nodes.RemoveAll(cached => cached.id == nodeId);
        nodePool[nodeId].networkId = 0;
    }

    // Writes the node slots as they lie in memory; the networks are not saved.
    public void Export(BinaryWriter writer)
    {
        writer.Write(nodeCursor);
        writer.Write(MemoryMarshal.AsBytes(nodePool.AsSpan(0, nodeCursor)));
    }

    // Rebuilds the networks from the saved ranges.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Import(BinaryReader reader)
    {
        nodeCursor = reader.ReadInt32();
        byte[] slots = reader.ReadBytes(nodeCursor * Unsafe.SizeOf<PowerNodeComponent>());
        nodePool = MemoryMarshal.Cast<byte, PowerNodeComponent>(slots).ToArray();
        for (int nodeId = 1; nodeId < nodeCursor; nodeId++)
        {
            if (nodePool[nodeId].id == nodeId)
            {
                OnNodeAdded(nodeId);
            }
        }
    }
}
