// Stand-in for the host: loads the plug-ins named on the command line as BepInEx does, sends them
// Awake and OnDestroy as the engine does, and plays the game's steps that the patches hook.
using System.Numerics;
using System.Reflection;
using BepInEx;

// A save made before any plug-in loads: two poles side by side and one far away, at game range.
var save = new PowerSystem();
save.NewNodeComponent(1, 10f, 10f, new Vector3(0, 0, 0));
save.NewNodeComponent(2, 10f, 10f, new Vector3(5, 0, 0));
save.NewNodeComponent(3, 10f, 10f, new Vector3(300, 0, 0));
var saved = new MemoryStream();
save.Export(new BinaryWriter(saved));

var plugins = args.SelectMany(path => Assembly.LoadFrom(Path.GetFullPath(path)).GetTypes())
    .Where(type => type.GetCustomAttribute<BepInPlugin>() != null)
    .Select(Activator.CreateInstance).ToList();
Send("Awake");

LDB.items = new ItemProtoSet
{
    dataArray =
    [
        new() { name = "power pole", prefabDesc = new() { isPowerNode = true } },
        new() { name = "generator", prefabDesc = new() { isPowerGen = true } },
        new() { name = "conveyor", prefabDesc = new() { powerConnectDistance = 3f, powerCoverRadius = 3f } },
    ],
};
VFPreload.InvokeOnLoadWorkEnded();
foreach (ItemProto item in LDB.items.dataArray)
{
    Console.WriteLine($"{item.name}: connect {item.prefabDesc.powerConnectDistance}, cover {item.prefabDesc.powerCoverRadius}");
}

var world = new PowerSystem();
saved.Position = 0;
world.Import(new BinaryReader(saved));
Print("loaded save");
world.NewNodeComponent(4, 10f, 10f, new Vector3(0, 0, 600));
Print("new pole 600 m away");
Send("OnDestroy");
world.NewNodeComponent(5, 10f, 10f, new Vector3(0, 0, -600));
Print("new pole after OnDestroy");

void Send(string message)
{
    foreach (object plugin in plugins)
    {
        plugin.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(plugin, null);
    }
}

void Print(string title)
{
    Console.WriteLine(title + ":");
    for (int nodeId = 1; nodeId < world.nodeCursor; nodeId++)
    {
        PowerNodeComponent node = world.nodePool[nodeId];
        Console.WriteLine($"  node {nodeId}: network {node.networkId}, connect {node.connectDistance}, cover {node.coverRadius}");
    }
}
