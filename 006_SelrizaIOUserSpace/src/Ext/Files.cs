/*
 * Reports whether a file exists, by System.IO.File.Exists.
 */
namespace Selriza.IO.UserSpace.Ext
{
    public static class Files
    {
        public static bool Exists(string filename)
        {
            return System.IO.File.Exists(filename);
        }
    }
}
