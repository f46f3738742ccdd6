// Stand-in for the BepInEx mod loader (BepInEx.dll): the plug-in attribute, the plug-in base class and its
// logger, which writes each line to the console under the plug-in's name as BepInEx does.
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// GUID and Version are ignored in this stub; BepInEx keeps all three.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        public string Name { get; }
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
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Console.WriteLine($"[{"Info",-7}:{SourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[{"Error",-7}:{SourceName}] {data}");
    }
}
