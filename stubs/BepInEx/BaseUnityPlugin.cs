// Stand-in for the BepInEx loader's plug-in base class, its metadata attribute, paths and main-thread helper.
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version parsed) ? parsed : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A type without the attribute fails here with a NullReferenceException, whereas
            // BepInEx throws an InvalidOperationException naming the missing BepInPlugin
            // attribute.
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
            {
                info.Instance = this;
            }
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }

        public static void SetRoot(string root)
        {
            BepInExRootPath = Path.Combine(Path.GetFullPath(root), "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            Directory.CreateDirectory(ConfigPath);
            // Each start begins a fresh log, as the loader does.
            File.WriteAllText(Path.Combine(BepInExRootPath, "LogOutput.log"), string.Empty);
        }
    }

    public static class ThreadingHelper
    {
        public static ISynchronizeInvoke SynchronizingObject { get; } = new FrameLoopInvoker();

        /// <summary>Runs work on the frame loop; made on the main thread, which is the one that needs no invoke.</summary>
        private sealed class FrameLoopInvoker : ISynchronizeInvoke
        {
            private readonly int _mainThread = Environment.CurrentManagedThreadId;

            public bool InvokeRequired => Environment.CurrentManagedThreadId != _mainThread;

            public IAsyncResult BeginInvoke(Delegate method, object[] args)
            {
                Work work = new Work();
                FrameLoop.Post(() =>
                {
                    try
                    {
                        work.Value = method.DynamicInvoke(args);
                    }
                    finally
                    {
                        work.Done.Set();
                    }
                });
                return work;
            }

            public object EndInvoke(IAsyncResult result)
            {
                result.AsyncWaitHandle.WaitOne();
                // An exception from the method is not passed on here: Value stays null and this
                // returns it, whereas BepInEx's ThreadingHelper rethrows that exception from
                // EndInvoke.
                return ((Work)result).Value;
            }

            public object Invoke(Delegate method, object[] args)
            {
                return InvokeRequired ? EndInvoke(BeginInvoke(method, args)) : method.DynamicInvoke(args);
            }
        }

        private sealed class Work : IAsyncResult
        {
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            public object Value;
            public object AsyncState => null;
            public WaitHandle AsyncWaitHandle => Done;
            public bool CompletedSynchronously => false;
            public bool IsCompleted => Done.WaitOne(0);
        }
    }
}
