using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using CaldeTia.DataServices.Client;
using CaldeTia.DataModel.Agents;
using CaldeTia.Jobs;
using System.Xml.Serialization;
using Selriza.Logging.Messaging;

namespace Selriza.Plugins
{
    
    /// <summary>
    /// Base for plugins: fills Settings and Statistics so derived plugins start with non-null
    /// objects, and supplies no-op or self-returning defaults so calls can be chained.
    /// </summary>
    public abstract class BasePluginInstance : IPlugin, IDisposable
    {
        public BasePluginInstance()
        {
            // Settings must exist before the factory sets AssemblyName and ClassName right after
            // construction.
            this.Settings = new DesktopAgentPluginSettings();
            this.Statistics = new Statistics();
        }

        public abstract IPlugin Execute(Job job);

        public virtual IPlugin Initialize()
        {
            return this;
        }

        public virtual string LastMessage { get; set; }

        /// <summary>
        /// Execution statistics
        /// </summary>
        [XmlIgnore]
        public virtual Statistics Statistics { get; set; }

        virtual public IPluginUserInterface UserInterface
        {
            get
            {
                // Null means the plugin has no configuration user interface.
                return null;
            }
        }

        /// <summary>
        /// A snapshot of the volatile (inmemory) configuration. Set before and read after a network based execution to refresh in-memory fields
        /// </summary>
        public List<DesktopAgentConfigField> VolatileConfig { get; set; }

        /// <summary>
        /// Default returns null; byte-oriented plugins override Read and Write.
        /// </summary>
        virtual public byte[] Read(string content, long offset, long len)
        {
            return null;
        }

        virtual public void Write(string content, long offset, byte[] data)
        {
        }

        /// <summary>
        /// Redefine to make plugin configuration refresh dependent on plugin updates
        /// </summary>
        /// <returns></returns>
        public virtual IPlugin RefreshConfiguration()
        {
            return this;
        }

        /// <summary>
        /// The settings required to run in a local or remote context
        /// </summary>
        virtual public DesktopAgentPluginSettings Settings { get; set; }

        /// <summary>
        /// Shortcut to the shared static client, which stays null until the host assigns
        /// ExecutionEnvironment.CaldeTia.
        /// </summary>
        public CaldeTiaServiceClient CaldeTia
        {
            get { return ExecutionEnvironment.CaldeTia; }
        }

        virtual public void Dispose()
        {
        }

        /// <summary>
        /// Retrieve a persisted configuration field from this plugin.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public DesktopAgentConfigField GetStaticConfigField(string name)
        {
            // If several fields share a name, the first one wins.
            DesktopAgentConfigField field = Settings.StaticConfig.Where(i => i.Name == name).FirstOrDefault();
            if (field == null)
                return new DesktopAgentConfigField() { Name = name };
            return field;
        }

        /// <summary>
        /// Updates the value of a configuration field
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public DesktopAgentConfigField UpdateStaticConfigField(string name, string value)
        {
            // Updates the first field with this name and appends a new one only when none exists,
            // so it never creates duplicates.
            DesktopAgentConfigField field = Settings.StaticConfig.Where(i => i.Name == name).FirstOrDefault();
            if (field == null)
            {
                field = new DesktopAgentConfigField() { Name = name };
                Settings.StaticConfig.Add(field);
            }
            field.Value = value;

            return field;
        }

        /// <summary>
        /// Persists configuration to its data store.
        /// Redefine as you require.
        /// </summary>
        /// <returns></returns>
        public virtual IPlugin PersistConfig()
        {
            // The field list is serialized to XML, encoded as UTF-8 and wrapped with LZ4; anything
            // that reads the file back must reverse these steps in the opposite order.
            byte[] data = LZ4.LZ4Codec.Wrap(UTF8Encoding.UTF8.GetBytes(Selriza.Windows.Serialization.Xml.ToString(Settings.StaticConfig)), 0, Int32.MaxValue);
            // The file name comes from ClassName, so plugins with the same class name overwrite
            // each other's file, and an unset ClassName gives ".config".
            File.WriteAllBytes(Path.Combine(ExecutionEnvironment.ConfigPath, Settings.ClassName + ".config"), data);
            return this;
        }

        /// <summary>
        /// Frees memory used for config persistence
        /// </summary>
        /// <returns></returns>
        public virtual IPlugin FreePersistence()
        {
            // Clearing before replacing also empties the old list for any caller still holding a
            // reference to it.
            Settings.StaticConfig.Clear();
            Settings.StaticConfig = new List<DesktopAgentConfigField>();
            // A full forced collection blocks the caller, so avoid this in frequently run paths.
            GC.Collect();
            return this;
        }

        /// <summary>
        /// Called during agent initialisation to announce plugin presence and capabilities to the dataservice
        /// </summary>
        /// <returns></returns>
        public IPlugin Announce()
        {
            // Logging needs ExecutionEnvironment.Logger to be set, otherwise this line throws
            // before the announce call.
            ExecutionEnvironment.Log(this, "Announcing " + Settings.FullName + ". Order set at " + Settings.ExecutionOrder.ToString());
            // Sends the API key and instance signature from the instance-wide settings, so those
            // must be filled before any plugin announces.
            CaldeTia.AnnounceDesktopAgentPlugin(ExecutionEnvironment.Settings.APIKey, ExecutionEnvironment.Settings.InstanceSignature, this.Settings);
            return this;
        }


        #region  Remote execution

        protected Selriza.Logging.Messaging.IMessageCenter Center { get; set; }

        /// <summary>
        /// Outcome of last plugin execution
        /// </summary>
        public virtual PluginExecutionResult LastResult { get; protected set; }
        /// <summary>
        /// The corresponding agent object
        /// </summary>
        protected DesktopAgent Agent { get; set; }

        /// <summary>
        /// Initial call of plugin before a network execution
        /// </summary>
        /// <param name="agent">agent to execute the plugin on</param>
        /// <param name="center">messaging center for back forth communication with the client application</param>
        /// <returns></returns>
        public virtual IPlugin InitializeRemote(DesktopAgent agent, IMessageCenter center)
        {
            // Stores the agent and message center for the ExecuteRemote and CleanupRemote calls
            // that follow in the same chain.
            this.Agent = agent;
            this.Center = center;
            return this;
        }

        /// <summary>
        /// Called when the plugin should be executed on the agent
        /// </summary>
        /// <param name="job">based on this  parent job</param>
        /// <returns></returns>
        public virtual IPlugin ExecuteRemote(Job job)
        {
            // Plugins that run remotely must override this; otherwise
            // ExecutionEnvironment.ExecuteRemotePlugin catches the exception and reports it as a
            // failure.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Stub that should be overriden for post execution cleanup
        /// </summary>
        /// <returns></returns>
        public virtual IPlugin CleanupRemote()
        {
            return this;
        }

        #endregion
    }

}
