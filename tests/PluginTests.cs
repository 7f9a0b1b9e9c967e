/*
 * Drives the plug-in by calling its non-public Awake and OnDestroy through reflection, then plays
 * the stub game's steps (preload, placing poles, loading a save) and checks the resulting reach
 * values and network ids. xUnit builds a new instance, and so a new Plugin, for each test, and
 * Dispose sends OnDestroy after each one, so whatever Awake changed is undone before the next
 * test.
 */
using System;
using System.IO;
using System.Numerics;
using System.Reflection;
using WorldWidePower;
using Xunit;

// Harmony's patches are process-wide, so all tests stay in this one class and run one at a time.
public sealed class PluginTests : IDisposable
{
    private readonly Plugin plugin = new Plugin();

    public void Dispose() => Send(plugin, "OnDestroy");

    private static void Send(Plugin target, string message) =>
        typeof(Plugin).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, null);

    // A pole at game range, and another 700 m away.
    private static (PowerNodeComponent, PowerNodeComponent) PlacePoles(PowerSystem power)
    {
        // Node ids start at 1 because nodeCursor starts there, so these poles are nodes 1 and 2.
        power.NewNodeComponent(1, 10f, 10f, Vector3.Zero);
        // At game reach the 700 m gap is far beyond 10 m, so the two poles join only if reach was
        // widened: 700² = 490000 fits within 1000² = 1000000.
        power.NewNodeComponent(2, 10f, 8f, new Vector3(0, 0, 700));
        return (power.nodePool[1], power.nodePool[2]);
    }

    [Fact]
    public void AwakeLogsLoaded()
    {
        var log = new StringWriter();
        // The stub logger writes through Console.WriteLine, so the log is captured here.
        Console.SetOut(log);
        Send(plugin, "Awake");
        Assert.Contains("World Wide Power v1.0.0 loaded.", log.ToString());
    }

    [Fact]
    public void PreloadWidensOnlyPowerItems()
    {
        Send(plugin, "Awake");
        // A preload with no item data must not throw.
        LDB.items = null;
        VFPreload.InvokeOnLoadWorkEnded();

        var pole = new PrefabDesc { isPowerNode = true, powerConnectDistance = 10f };
        var generator = new PrefabDesc { isPowerGen = true, powerCoverRadius = 4f };
        var belt = new PrefabDesc { powerConnectDistance = 3f, powerCoverRadius = 2f };
        // A null item and an item with no prefabDesc must be skipped; only the pole and the
        // generator carry a power flag.
        LDB.items = new ItemProtoSet { dataArray = [null, new ItemProto(), new() { prefabDesc = pole }, new() { prefabDesc = generator }, new() { prefabDesc = belt }] };
        VFPreload.InvokeOnLoadWorkEnded();

        Assert.Equal((1000f, 1000f), (pole.powerConnectDistance, pole.powerCoverRadius));
        Assert.Equal((1000f, 1000f), (generator.powerConnectDistance, generator.powerCoverRadius));
        // The belt has neither flag, so it keeps its 3 and 2.
        Assert.Equal((3f, 2f), (belt.powerConnectDistance, belt.powerCoverRadius));
    }

    [Fact]
    public void NewPoleReachesDistantGrid()
    {
        Send(plugin, "Awake");
        var (near, far) = PlacePoles(new PowerSystem());
        // The tuples are copied after both poles are placed, so near.networkId already shows the
        // network that far joined.
        Assert.Equal((1000f, 1000f, near.networkId), (far.connectDistance, far.coverRadius, far.networkId));
    }

    [Fact]
    public void ImportMergesSavedGrids()
    {
        // Three grids at game range: two poles side by side, two far away and apart.
        var save = new PowerSystem();
        // The first two are 4 m apart (16 ≤ 100), so they share a network at game reach; the other
        // two are 400 m and 500 m out.
        foreach (Vector3 pos in new Vector3[] { Vector3.Zero, new(4, 0, 0), new(0, 400, 0), new(0, 0, -500) })
        {
            save.NewNodeComponent(1, 10f, 10f, pos);
        }

        var saved = new MemoryStream();
        save.Export(new BinaryWriter(saved));

        // Awake comes after Export, so the saved slots still hold reach 10.
        Send(plugin, "Awake");
        var power = new PowerSystem();
        saved.Position = 0;
        // Import re-adds each saved slot in id order, and the asserts expect widened reach: the
        // last two poles are about 640 m apart (400² + 500² = 410000), within 1000, so every pole
        // lands in network 1, the first one opened.
        power.Import(new BinaryReader(saved));

        Assert.All(power.nodePool[1..5], node => Assert.Equal((1000f, 1000f, 1), (node.connectDistance, node.coverRadius, node.networkId)));
        Assert.All(power.netPool[1].nodes, node => Assert.Equal((1e6f, 1e6f), (node.connDistance2, node.coverRadius2)));
    }

    [Fact]
    public void OnDestroyRemovesPatches()
    {
        // OnDestroy on a plug-in whose Awake never ran must not throw.
        Send(new Plugin(), "OnDestroy");
        Send(plugin, "Awake");
        Send(plugin, "OnDestroy");

        var (near, far) = PlacePoles(new PowerSystem());
        Assert.Equal((10f, 8f), (far.connectDistance, far.coverRadius));
        // At 10 m reach the 700 m gap leaves the poles on separate networks.
        Assert.NotEqual(near.networkId, far.networkId);
    }
}
