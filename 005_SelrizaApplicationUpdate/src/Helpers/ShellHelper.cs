/*
 * Turns values into command-line arguments. Strings get backslashes before quotes and angle
 * brackets and are wrapped in quotes when they contain a space. Booleans become "0" or "1".
 */
using System;

namespace Selriza.ApplicationUpdate.Helpers
{
  internal  class ShellHelper
    {
      public static string Escape(string param)
      {
          // The quote is replaced first. That order means only quotes from the input get a
          // backslash, so a path such as C:\My Folder comes back as "C:\My Folder" with the
          // surrounding quotes.
          param = param.Replace("\"", "\\\"");
          param = param.Replace(">", "\\>");
          param = param.Replace("<", "\\<");

          if (param.IndexOf((" ")) != -1)
          {
            return "\"" + param + "\"";
          }

          return (param);
      }

      internal static string Escape(bool param)
      {
          if (param == false)
          {
            return "0"; 
          }
          return "1";
      }
    }
}
