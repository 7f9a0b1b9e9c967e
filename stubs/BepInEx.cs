// Stand-in for BepInEx 5, the plug-in loader: the plug-in attribute and base class with its log.
using System.Reflection;

namespace BepInEx
{
    // Only the name is read: the log is named by it.
#pragma warning disable CS9113
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string Name { get; } = name;
    }

    public abstract class BaseUnityPlugin
    {
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }
    }

    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data)
        {
            Console.WriteLine($"[Info   :{sourceName}] {data}");
        }
    }
}
