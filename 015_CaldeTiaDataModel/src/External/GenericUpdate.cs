using System;

namespace CaldeTia.DataModel.External
{
	/// <summary>
	/// Represents a professional service feed update (used on the Home Screen)
	/// </summary>
	public class GenericUpdate
	{
		/// <summary>
		/// Update title
		/// </summary>
		public string Title = string.Empty;
		/// <summary>
		/// Absolute url to the content of the update
		/// </summary>
		public string Link = string.Empty;
		/// <summary>
		/// Unique identifier of the update
		/// </summary>
		public string Key = string.Empty;
		/// <summary>
		/// Update date/time
		/// </summary>
		public DateTime Date = DateTime.MinValue;
	}
}
