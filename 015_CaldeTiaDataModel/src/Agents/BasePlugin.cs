using System.Collections.Generic;
using System.Xml.Serialization;

namespace CaldeTia.DataModel.Agents
{
	/// <summary>
	/// Represents a plugin on the Desktop Agent
	/// </summary>
	public class BasePlugin
	{
		/// <summary>
		/// Gets or sets the namespace and classname of the plugin to use
		/// </summary>
		public string FullName { get; set; }
		/// <summary>
		/// Gets or sets the class name
		/// </summary>
		public string ClassName { get; set; }
		/// <summary>
		/// Gets or sets the assembly name of the plugin to use
		/// </summary>
		public string AssemblyName { get; set; }
		/// <summary>
		/// Gets or sets the execution order of this plugin
		/// </summary>
		public int ExecutionOrder { get; set; }
		/// <summary>
		/// Gets or sets the list of fields in the 
		/// </summary>
		public List<DesktopAgentConfigField> VolatileConfig { get; set; }
		/// <summary>
		/// Gets or sets how a plugin is activated (OnBackupSets, OnMailbox, OnAnyOtherEvent)
		/// </summary>
		public PluginActivationModeEnum Mode { get; set; }
		/// <summary>
		/// Determines if the plugin operation supports smart copy operation
		/// </summary>
		public bool SupportsSmartCopy { get; set; }
		/// <summary>
		/// Runtime only, and not created here. It stays null after deserialization until it is
		/// assigned.
		/// </summary>
		[XmlIgnore]
		public Statistics Statistics { get; set; }
	}
}
