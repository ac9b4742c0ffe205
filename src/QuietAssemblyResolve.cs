using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using SDG.Framework.Modules;

namespace ZBPerfWatchdog
{
    /// <summary>
    /// For the duration of the wrapped call, replaces the AppDomain's AssemblyResolve handlers and
    /// ModuleHook.PreVanillaAssemblyResolvePostRedirects with a wrapper over their invocation lists.
    /// Rocket's plugin manager handler throws for assemblies its library table does not hold; the wrapper
    /// skips Rocket's handler for those requests and passes every other request to the handlers in order,
    /// returning the first non-null result. Dispose puts the original delegates back.
    /// </summary>
    internal sealed class QuietAssemblyResolve : IDisposable
    {
        /// <summary>
        /// Two backing-field names are tried. If neither exists the field is null and the AppDomain
        /// handlers are left alone.
        /// </summary>
        private static readonly FieldInfo AppDomainField = AccessTools.Field(typeof(AppDomain), "AssemblyResolve")
            ?? AccessTools.Field(typeof(AppDomain), "_AssemblyResolve");
        private static readonly FieldInfo ModuleHookField = AccessTools.Field(typeof(ModuleHook), "PreVanillaAssemblyResolvePostRedirects");

        private readonly Delegate appDomainOriginal;
        private readonly Delegate moduleHookOriginal;
        /// <summary>
        /// These flags tell Restore which fields it must put back; only swapped ones are touched.
        /// </summary>
        private readonly bool swappedAppDomain;
        private readonly bool swappedModuleHook;

        private QuietAssemblyResolve()
        {
            try
            {
                if (AppDomainField != null)
                {
                    // Null when no handler is subscribed; nothing is wrapped then.
                    appDomainOriginal = AppDomainField.GetValue(AppDomain.CurrentDomain) as Delegate;
                    if (appDomainOriginal != null)
                    {
                        AppDomainField.SetValue(AppDomain.CurrentDomain, Wrap(appDomainOriginal));
                        swappedAppDomain = true;
                    }
                }
                if (ModuleHookField != null)
                {
                    moduleHookOriginal = ModuleHookField.GetValue(null) as Delegate;
                    if (moduleHookOriginal != null)
                    {
                        ModuleHookField.SetValue(null, Wrap(moduleHookOriginal));
                        swappedModuleHook = true;
                    }
                }
            }
            catch
            {
                // A failure after the first swap restores it, so the constructor never leaves one
                // field wrapped by itself.
                Restore();
            }
        }

        /// <summary>
        /// The replacement lasts until Dispose, so callers wrap the call in a using block.
        /// </summary>
        public static IDisposable Begin()
        {
            return new QuietAssemblyResolve();
        }

        public void Dispose()
        {
            Restore();
        }

        private void Restore()
        {
            try
            {
                if (swappedAppDomain)
                {
                    AppDomainField.SetValue(AppDomain.CurrentDomain, appDomainOriginal);
                }
            }
            catch
            {
            }
            // Each field is restored in its own try, so a failure on one never skips the other.
            try
            {
                if (swappedModuleHook)
                {
                    ModuleHookField.SetValue(null, moduleHookOriginal);
                }
            }
            catch
            {
            }
        }

        private static ResolveEventHandler Wrap(Delegate original)
        {
            // The invocation list is snapshotted once. The wrapper calls the handlers in
            // subscription order.
            Delegate[] handlers = original.GetInvocationList();
            return delegate (object sender, ResolveEventArgs args)
            {
                foreach (Delegate handler in handlers)
                {
                    // Rocket's handler throws for a dll its library table does not hold; skip it for those
                    // and let the remaining handlers answer.
                    if (IsRocketResolver(handler) && !RocketHasLibrary(handler.Target, args.Name))
                    {
                        continue;
                    }
                    Assembly resolved = ((ResolveEventHandler)handler)(sender, args);
                    if (resolved != null)
                    {
                        return resolved;
                    }
                }
                // No handler answered, which is the same result as an unresolved request.
                return null;
            };
        }

        private static bool IsRocketResolver(Delegate handler)
        {
            // Rocket's handler is recognised by method and declaring type name only.
            return handler.Method.Name == "OnAssemblyResolve"
                && handler.Method.DeclaringType?.FullName == "Rocket.Core.Plugins.RocketPluginManager";
        }

        /// <summary>
        /// Looks the requested simple name up among the AssemblyName keys of the "libraries" table of
        /// Rocket's plugin manager. A missing table or any failure counts as owned, so Rocket's handler
        /// runs as usual.
        /// </summary>
        private static bool RocketHasLibrary(object rocketManager, string requested)
        {
            try
            {
                // Only the simple name is compared, ordinal and case-sensitive; version, culture
                // and key are ignored.
                string simpleName = new AssemblyName(requested).Name;
                IDictionary libraries = AccessTools.Field(rocketManager.GetType(), "libraries")?.GetValue(rocketManager) as IDictionary;
                if (libraries == null)
                {
                    return true;
                }
                foreach (object key in libraries.Keys)
                {
                    if (key is AssemblyName name && string.Equals(name.Name, simpleName))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                // Any failure counts as owned, so Rocket's handler still runs.
                return true;
            }
        }
    }
}
