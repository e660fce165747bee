using System;
using System.Collections.Generic;
using CaldeTia.DataModel.Agents;
using CaldeTia.Jobs;
using System.Windows.Controls;
using CaldeTia.DataServices.Client;
using Selriza.Logging.Messaging;
using CaldeTia.DataStore.Model;

namespace Selriza.Plugins
{
    public enum PluginExecutionResult
    {
        Unknown,
        Successful,
        Failed,
        Skipped
    }

    /// <summary>
    /// Most members return the plugin itself so calls can be chained, as the factory does.
    /// </summary>
    public interface IPlugin : IDisposable
    {
        #region Client Side Management

        Statistics Statistics { get; }

        string LastMessage { get; }

        PluginExecutionResult LastResult { get; }

        /// <summary>
        /// static settings to run
        /// </summary>
        DesktopAgentPluginSettings Settings { get; set; }

        /// <summary>
        /// Interface implementation for configuration clients
        /// </summary>
        IPluginUserInterface UserInterface { get; }

        CaldeTiaServiceClient CaldeTia { get; }

        /// <summary>
        /// A snapshot of the volatile (inmemory) configuration. Set before and read after a network based execution to refresh in-memory fields
        /// </summary>
        List<DesktopAgentConfigField> VolatileConfig { get; set; }

        #endregion

        #region Local Context Execution


        IPlugin Initialize();
        IPlugin Execute(Job job);
        IPlugin RefreshConfiguration();

        /// <summary>
        /// Down to plugin to decide how to persist / free configuration
        /// </summary>
        /// <returns></returns>
        IPlugin PersistConfig();

        /// <summary>
        /// Drops the in-memory static configuration; call PersistConfig first to keep it.
        /// </summary>
        IPlugin FreePersistence();

        /// <summary>
        /// Called after plugin assembly is loaded - plugin determines here what it is and what it provides
        /// </summary>
        /// <returns></returns>
        IPlugin Announce();

        #endregion

        #region Remote Context Execution
        IPlugin InitializeRemote(DesktopAgent agent, IMessageCenter center);

        IPlugin ExecuteRemote(Job job);

        IPlugin CleanupRemote();

        #endregion

        #region  Plugin data methods

        /// <summary>
        /// allows byte oriented plugins access to direct streaming access to media content
        /// </summary>
        /// <param name="content">plugin defined content name of which to read</param>
        /// <param name="offset">position (in bytes) where to start read</param>
        /// <param name="len">length - number of bytes to read</param>
        /// <returns></returns>
        byte[] Read(string content, long offset, long len);

        /// <summary>
        /// allows byte oriented plugins access to direct streaming access to media content
        /// </summary>
        /// <param name="content">plugin defined content name of which to write</param>
        /// <param name="offset">position (in bytes - 0 based)</param>
        /// <param name="data">data to write</param>
        void Write(string content, long offset, byte[] data);

        #endregion

    }

    /// <summary>
    /// Success starts as true and Message as empty, so an Apply implementation only has to set them
    /// on failure.
    /// </summary>
    public class ApplyResults
    {
        public string Message = string.Empty;
        public bool Success = true;
    }

    public interface IPluginUserInterface
    {
        double MinHeight { get; set; }
        double MinWidth { get; set; }
        ApplyResults Apply();
        System.Windows.Controls.Control ToControl();
    }
}
