// Stand-in for BepInEx, the host that loads the plug-in: its attributes, base class and log source.
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The real attribute also keeps the GUID and version; this stub ignores both and keeps
        /// only the name, which the log source prints.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string dependencyGuid)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Write("Info", data);
        }

        public void LogError(object data)
        {
            Write("Error", data);
        }

        private void Write(string level, object data)
        {
            Console.WriteLine($"[{level,-7}:{_sourceName,10}] {data}");
        }
    }
}
