using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Management;
using System.Threading;
using CaldeTia.Virtual.Common;
using Selriza.Logging;
using Selriza.Logging.Messaging;

namespace CaldeTia.Virtual.HyperV.V2 {
	public static class HyperVHelper {
		#region >>Helper methods<<
		public static ManagementObject GetFirstObjectFromCollection( ManagementObjectCollection collection ) {
			// An empty collection throws rather than returning null, so callers get an exception
			// on no match.
			if( collection.Count == 0 ) throw new ArgumentException( "The collection contains no objects", "collection" );
			foreach( ManagementObject mgmtobj in collection ) return mgmtobj;
			return null;
		} //end: GetFirstObjectFromCollection

		/// <summary>
		/// Returns the return value from a management objects method call.
		/// </summary>
		public static ReturnValue GetReturnValue( ManagementBaseObject parameters ) {
			return GetReturnValue( parameters, "ReturnValue" );
		} //end: GetReturnValue

		/// <summary>
		/// Returns the return value from a management objects method call.
		/// </summary>
		/// <param name="key">Key in the management object that contains the return value</param>
		public static ReturnValue GetReturnValue( ManagementBaseObject parameters, string key ) {
			return (ReturnValue)Convert.ToInt32( parameters[key] );
		} //end: GetReturnValue

		public static ManagementBaseObject Invoke( ManagementObject invoketarget, string methodname, ManagementBaseObject parameters, IVirtualClient client ) {
			ManagementScope currscope = (ManagementScope)client.GetHiddenNativeInstance();
			ManagementBaseObject outParams = null;

			outParams = invoketarget.InvokeMethod( methodname, parameters, null );

			ReturnValue ret = GetReturnValue( outParams );
			if( ret == 0 ) return outParams;
			// For a started job, poll every second until a terminal state; there is no timeout.
			if( ret == ReturnValue.JobStarted ) {
				using( ManagementObject objJob = new ManagementObject( (string)outParams["Job"] ) ) {
					objJob.Scope = currscope;
					while( !IsJobComplete( objJob["JobState"] ) ) {
						Thread.Sleep( TimeSpan.FromSeconds( 1 ) );
						objJob.Get();
					}//end: while
					if( !IsJobSuccessful( objJob["JobState"] ) ) {
						client.MessageCenter.SendMessage( MessageType.Warning, "Code:" + objJob["ErrorCode"].ToString() + " Message:" + (string)objJob["ErrorDescription"] );
						// A failed job gives null after logging a warning, so callers must check
						// the result.
						return null;
					}//end: if failed
				}//end: using
			}//end: if
			// Any other non-zero code is returned as is, without a warning.
			return outParams;
		} //end: Invoke

		private static bool IsJobComplete( object jobstate ) {
			JobState state = (JobState)(ushort)jobstate;
			switch( state ) {
				case JobState.Completed: return true;
				case JobState.CompletedWithWarnings: return true;
				case JobState.Terminated: return true;
				case JobState.Exception: return true;
				case JobState.Killed: return true;
			}//end: switch
			return false;
		} //end: IsJobComplete

		private static bool IsJobSuccessful( object jobstate ) {
			JobState state = (JobState)(ushort)jobstate;
			return state == JobState.Completed || state == JobState.CompletedWithWarnings;
		} //end: IsJobSuccessful

		#endregion

		public static string GetIntrinsicDataValue( List<string> raw, string name ) {
			foreach( string entry in raw )
				if( entry.IndexOf( "<VALUE>" + name + "</VALUE>" ) != -1 ) {
					// Parses the raw WMI DTD text: the value follows the Data property's VALUE
					// tag.
					string data = entry.Substring( entry.IndexOf( "<PROPERTY NAME=\"Data\"" ) );
					data = data.Substring( 0, data.IndexOf( "</VALUE>" ) );
					data = data.Substring( data.IndexOf( "E>" ) + 2 );
					return data;
				}//end: if
			return string.Empty;
		} //end: GetIntrinsicDataValue

		public static string GetSettingsData( string entry, string name ) {
			if( entry.IndexOf( "NAME=\"" + name + "\"" ) == -1 ) return string.Empty;
			entry = entry.Substring( entry.IndexOf( "NAME=\"" + name + "\"" ) );
			int valueEnd = entry.IndexOf( "</VALUE>" );
			int nextProperty = entry.IndexOf( "<PROPERTY" );
			if( valueEnd == -1 || ( nextProperty != -1 && nextProperty < valueEnd ) ) return string.Empty;
			entry = entry.Substring( 0, valueEnd );
			// Keeps the text after the last '>' before the closing VALUE tag, which is the
			// property value.
			entry = entry.Substring( entry.LastIndexOf( ">" ) + 1 );
			return entry;
		} //end: GetSettingsData

		/// <summary>
		/// http://stackoverflow.com/questions/473692/is-there-an-c-sharp-function-to-resolve-system-variables-in-a-string
		/// NOTE: this is used to find the APPDATA on users folder.
		/// see http://msdn.microsoft.com/en-us/library/bb134862.aspx
		/// </summary>
		public static string EvaluateSystemVariables( string str ) {
			if( String.IsNullOrEmpty( str ) ) return str;
			Regex regex = new Regex( "%(\\w+)%", RegexOptions.IgnoreCase );
			return regex.Replace( str, new MatchEvaluator( EvaluateSystemVariable ) );
		} //end: EvaluateSystemVariables

		private static string EvaluateSystemVariable( Match match ) {
			// Unknown variables resolve to null, which Regex.Replace treats as an empty string.
			return Environment.GetEnvironmentVariable( match.Groups[1].Value );
		} //end: EvaluateSystemVariable
	} //end: Helper
} //end: Namespace
