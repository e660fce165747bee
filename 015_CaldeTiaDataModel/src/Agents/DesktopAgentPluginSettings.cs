using System.Collections.Generic;

namespace CaldeTia.DataModel.Agents
{
	/// <summary>
	/// Represents a configuration that must be applied on the desktop agent behavior
	/// </summary>
	public class DesktopAgentPluginSettings : BasePlugin
	{
		/// <summary>
		/// Gets or sets the visibility of the plug-in when running a backup
		/// </summary>
		public PluginVisibility Visibility { get; set; }
		/// <summary>
		/// Gets or sets where the plugin should be dropped/stored once it's been downloaded or installed (Add features only)
		/// </summary>
		public PluginStorage Storage { get; set; }
		/// <summary>
		/// Default Constructor
		/// </summary>
		public DesktopAgentPluginSettings()
		{
			// VolatileConfig from the base class is not created and may be null.
			this.StaticConfig = new List<DesktopAgentConfigField>();
		}
		/// <summary>
		/// Gets or sets a list of parameters
		/// </summary>
		public List<DesktopAgentConfigField> StaticConfig { get; set; }
		/// <summary>
		/// Determines if the plugin mode is for backup
		/// </summary>
		/// <param name="mode">the mode</param>
		/// <returns>True if the mode is for backup, false otherwise</returns>
		public static bool IsForBackup(PluginActivationModeEnum mode)
		{
			// Only these three activation modes count as backup modes. Any new backup-time mode
			// must be added here.
			return mode == PluginActivationModeEnum.OnMachineBackup || mode == PluginActivationModeEnum.OnBeforeMachineBackup ||
				mode == PluginActivationModeEnum.OnAfterMachineBackup;
		}
	}
}
