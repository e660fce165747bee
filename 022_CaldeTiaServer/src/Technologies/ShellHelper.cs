/*
 * Puts a backslash before double quotes and angle brackets; for example a"b becomes a\"b.
 */
using System;
using System.Security.Permissions;

namespace CaldeTia.Server.Technologies {
    class ShellHelper
    {
        public static string Escape(string param)
        {
            param = param.Replace("\"", "\\\"");
            param = param.Replace(">", "\\>");
            param = param.Replace("<", "\\<");
            return param;
        }
    }
}
