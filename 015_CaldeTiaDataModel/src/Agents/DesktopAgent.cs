using System.Collections.Generic;
using CaldeTia.DataStore.Model;

namespace CaldeTia.DataModel.Agents
{
	/// <summary>
	/// Represents an instance of a desktop agent running on a guest operating system
	/// </summary>
	public class DesktopAgent : StorableObject
    {
		/// <summary>
		/// Gets or sets the virtual machine placeholder ID under which the agent is executed
		/// </summary>
		public int VirtualMachinePlaceholderId { get; set; }
		/// <summary>
		/// Gets or sets the agent signature, used to confirm its internal signature
		/// </summary>
		public string Signature { get; set; }
		/// <summary>
		/// Gets or sets the machine that introduces itself to the agent name
		/// </summary>
		public string Machine { get; set; }
		/// <summary>
		/// Gets or sets the endpoint to where the current agent operates
		/// </summary>
		public string EndpointURL { get; set; }
		/// <summary>
		/// Gets or sets the list of plug-in that this agent uses to operate completely
		/// </summary>
		public List<DesktopAgentPluginSettings> Plugins { get; set; }
	}


	/// <summary>
	/// A name and value pair used in plugin configuration lists.
	/// </summary>
	public class DesktopAgentConfigField
    {
        /// <summary>
        /// Gets or sets the textual value
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the string value
        /// </summary>
        public string Value { get; set; }
    }
}
