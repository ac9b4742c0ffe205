// Stand-in for the host's plugin framework (Rocket.Core): the plugin manager with its libraries and
// assembly resolver, plugin base classes, their configuration files, and the log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Rocket.API;
using Rocket.Core.Logging;
using Rocket.Core.Plugins;
using UnityEngine;

namespace Rocket.Core
{
    public static class R
    {
        public static RocketPluginManager Plugins { get; } = new();
    }
}

namespace Rocket.Core.Logging
{
    public static class Logger
    {
        public static void Log(string message, ConsoleColor color = ConsoleColor.White)
        {
            // The color argument is ignored here and the message goes to the console only, while
            // Rocket's logger colors the console line with it.
            Console.WriteLine(message);
        }
    }
}

namespace Rocket.Core.Assets
{
    /// <summary>
    /// A configuration read from its XML file; a missing file is written with the defaults.
    /// </summary>
    public sealed class XMLFileAsset<T> where T : class, IRocketPluginConfiguration, new()
    {
        public XMLFileAsset(string path)
        {
            var serializer = new XmlSerializer(typeof(T));
            if (File.Exists(path))
            {
                using FileStream input = File.OpenRead(path);
                Instance = (T)serializer.Deserialize(input);
                return;
            }
            Instance = new T();
            Instance.LoadDefaults();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using FileStream output = File.Create(path);
            serializer.Serialize(output, Instance);
        }

        public T Instance { get; }
    }
}

namespace Rocket.Core.Plugins
{
    using Rocket.Core.Assets;

    public delegate void PluginsLoaded();

    public class RocketPlugin : MonoBehaviour, IRocketPlugin
    {
        internal virtual void LoadPlugin()
        {
            Load();
        }

        internal void UnloadPlugin()
        {
            Unload();
        }

        protected virtual void Load()
        {
        }

        protected virtual void Unload()
        {
        }
    }

    public class RocketPlugin<T> : RocketPlugin where T : class, IRocketPluginConfiguration, new()
    {
        /// <summary>
        /// Read from Plugins/&lt;assembly name&gt;/&lt;assembly name&gt;.configuration.xml before Load.
        /// </summary>
        public XMLFileAsset<T> Configuration { get; private set; }

        internal override void LoadPlugin()
        {
            string name = GetType().Assembly.GetName().Name;
            Configuration = new XMLFileAsset<T>(Path.Combine("Plugins", name, name + ".configuration.xml"));
            base.LoadPlugin();
        }
    }

    public sealed class RocketPluginManager
    {
        /// <summary>
        /// Every Libraries/*.dll, name to path.
        /// </summary>
        private readonly Dictionary<AssemblyName, string> libraries = new();
        private readonly List<RocketPlugin> plugins = new();

        internal RocketPluginManager()
        {
            if (Directory.Exists("Libraries"))
            {
                foreach (string path in Directory.GetFiles("Libraries", "*.dll"))
                {
                    libraries[AssemblyName.GetAssemblyName(path)] = path;
                }
            }
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        public event PluginsLoaded OnPluginsLoaded;

        /// <summary>
        /// Every IRocketCommand of the loaded plugin assemblies.
        /// </summary>
        internal List<IRocketCommand> Commands { get; } = new();

        public List<IRocketPlugin> GetPlugins()
        {
            return plugins.Cast<IRocketPlugin>().ToList();
        }

        /// <summary>
        /// Loads a library that the table holds and throws for any other name.
        /// </summary>
        private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            string wanted = new AssemblyName(args.Name).Name;
            foreach (KeyValuePair<AssemblyName, string> library in libraries)
            {
                if (library.Key.Name == wanted)
                {
                    return Assembly.LoadFrom(library.Value);
                }
            }
            throw new FileNotFoundException("Could not find the library " + args.Name, args.Name);
        }

        /// <summary>
        /// Loads every Plugins/*.dll: each plugin type on a GameObject of its own, its configuration,
        /// Load; then OnPluginsLoaded.
        /// </summary>
        internal void LoadPlugins()
        {
            Directory.CreateDirectory("Plugins");
            foreach (string path in Directory.GetFiles("Plugins", "*.dll").OrderBy(p => p, StringComparer.Ordinal))
            {
                foreach (Type type in LoadableTypes(Assembly.LoadFrom(path)))
                {
                    if (type.IsAbstract || type.ContainsGenericParameters)
                    {
                        continue;
                    }
                    try
                    {
                        if (typeof(RocketPlugin).IsAssignableFrom(type))
                        {
                            var plugin = (RocketPlugin)new GameObject(type.Name).AddComponent(type);
                            plugins.Add(plugin);
                            plugin.LoadPlugin();
                            Logger.Log("Loaded plugin " + type.Name);
                        }
                        else if (typeof(IRocketCommand).IsAssignableFrom(type))
                        {
                            Commands.Add((IRocketCommand)Activator.CreateInstance(type));
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"Failed to load {type.Name}: {ex}", ConsoleColor.Red);
                    }
                }
            }
            OnPluginsLoaded?.Invoke();
        }

        /// <summary>
        /// Unload on each plugin, then its GameObject is destroyed.
        /// </summary>
        internal void UnloadPlugins()
        {
            foreach (RocketPlugin plugin in plugins)
            {
                try
                {
                    plugin.UnloadPlugin();
                }
                catch (Exception ex)
                {
                    Logger.Log($"Failed to unload {plugin.GetType().Name}: {ex}", ConsoleColor.Red);
                }
                UnityEngine.Object.Destroy(plugin.gameObject);
            }
            plugins.Clear();
            Commands.Clear();
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }
    }
}
