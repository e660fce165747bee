using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using CaldeTia.DataServices.Client;
using Selriza.Logging.Messaging;
using Selriza.Portable.Extensions;
using CaldeTia.DataModel.Agents;
using CaldeTia.Jobs;

namespace Selriza.Plugins
{
    public class PluginFactory
    {
        /// <summary>
        /// Creates an instance of a plugin.
        /// </summary>
        /// <param name="assemblyname">Assembly name</param>
        /// <param name="classname">Full class name of plugin</param>
        /// <returns></returns>
        public static IPlugin GetPluginInstance(string assemblyname, string classname)
        {
            // Any failure, such as a missing file, a missing type or a failing constructor, gives
            // null. GetType returns null for an unknown name, which makes CreateInstance throw and
            // ends up here as well.
            try
            {
                Assembly assembly = Assembly.LoadFrom(assemblyname);
                Type type = assembly.GetType(classname);
                return (IPlugin)Activator.CreateInstance(type);
            }
            catch
            {
            }
            return null;
        }


        /// <summary>
        /// Loads all plugins found within a directory provided 
        /// </summary>
        /// <param name="path">path (current directory) to search in for plugin assemblies.</param>
        public static void LoadAllPlugins(string path)
        {
            // Only files ending in ".Plugin.dll" are scanned; the search does not go into
            // subfolders.
            foreach (string file in Directory.GetFiles(path, "*.Plugin.dll"))
            {
                ExecutionEnvironment.Log("PluginFactory", "Inspecting plugins assembly " + Path.GetFileName(file));
                PluginFactory.LoadPluginAssembly(file);
            }
            ExecutionEnvironment.Log("PluginFactory", "Plugin loading completed.");
        }

        /// <summary>
        /// Loads a named assembly as a plugin
        /// </summary>
        /// <param name="assembly">assembly name</param>
        /// <returns></returns>
        public static IPlugin LoadPluginAssembly(string assembly)
        {
            Assembly collectionAssembly = Assembly.LoadFrom(assembly);

            //find all plugins

            foreach (Type pluginType in collectionAssembly.GetExportedTypes())
                if (pluginType.GetInterfaces().Where(x => x.Name == "IPlugin").Any())
                {
                    //create a named instance of the plugin type
                    IPlugin plugin = ((IPlugin)Activator.CreateInstance(pluginType));
                    plugin.Settings.AssemblyName = Path.GetFileName(assembly);
                    plugin.Settings.ClassName = pluginType.FullName;
                    ExecutionEnvironment.Log("PluginFactory", "Initializing " + plugin.Settings.FullName + " plugin");
                    try
                    {
                        plugin.Initialize();
                        // Add throws on a duplicate class name; that exception is caught below and
                        // logged as an initialization failure.
                        ExecutionEnvironment.Plugins.Add(plugin.Settings.ClassName, plugin);
                    }
                    catch (Exception ex)
                    {
                        ExecutionEnvironment.LogError("LoadPluginAssembly", "Failed to initialize plugin ''. Error was:" + ex.ToStringComplete());
                    }
                }
            // Always returns null; the loaded plugins end up in ExecutionEnvironment.Plugins.
            return null;
        }

        /// <summary>
        /// Loads and instantiates all plugins in sequential order based on their execution order as indicated in a list
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public static List<IPlugin> LoadAllPlugins(List<BasePlugin> list)
        {
            List<IPlugin> _plugins = new List<IPlugin>();
            try
            {
                // Failed instantiations add null entries, and any exception stops the loop, so the
                // list may be partial or contain nulls.
                foreach (BasePlugin pS in list.OrderBy(i => i.ExecutionOrder))
                    _plugins.Add(PluginFactory.GetPluginInstance(pS.AssemblyName, pS.ClassName));
            }
            catch { }
            return _plugins;
        }

        /// <summary>
        /// Executes all given plugins in secquential order and in parent job (job execution context) - performed 
        /// as soon as the context is aquired or on demand in eensing scriptleave and exit execution scripts
        /// </summary>
        /// <param name="agent">target agent to execute plugins on</param>
        /// <param name="basejob">based on this job - the plugins define execution contexts inheriting aspects of this job</param>
        /// <param name="center">the messaging center - used to send errors / feedback back to the user application</param>
        /// <param name="plugins">the list of plugins to execute</param>
        /// <param name="failifonefails">if one fails, then the entire list fails - otherwise only the current plugin</param>
        /// <returns></returns>
        public static bool ExecuteRemotePlugins(DesktopAgent agent, 
            Job basejob, 
            IMessageCenter center, 
            List<IPlugin> plugins,
            bool failifonefails)
        {
            // A null list counts as success.
            if (plugins == null)
                return true;
            foreach (IPlugin plugin in plugins)
            {
                if (plugin == null)
                {
                    center.SendError("Plugin execution failed. Error was: plugin could not be loaded.");
                    if (failifonefails)
                        return false;
                    continue;
                }
                center.SendMessage("Executing plugin:" + plugin.Settings.FullName);
                // When failifonefails is false, the remaining plugins still run and the method
                // still returns true.
                if (!ExecuteRemotePlugin(agent, basejob, center, plugin))
                    if (failifonefails)
                        return false;
            }
            return true;
        }


        private static bool ExecuteRemotePlugin(DesktopAgent agent, 
            Job basejob, 
            IMessageCenter center, 
            IPlugin plugin)
        {
            try
            {
                // Runs in a fixed order: initialize, execute, then clean up. CleanupRemote is
                // skipped if ExecuteRemote throws.
                plugin.InitializeRemote(agent, center).ExecuteRemote(basejob).CleanupRemote();
                // Only the result Successful counts; Unknown, Failed and Skipped all count as
                // failure.
                return plugin.LastResult == PluginExecutionResult.Successful;
            }
            catch (Exception ex)
            {
                center.SendError("Plugin execution failed. Error was:" + ex.ToStringComplete(true));
                return false;
            }
        }
    }
}
