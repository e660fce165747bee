// This OS maps no network drives on letters: UnMapDrive has nothing to disconnect.
namespace Selriza.Windows.IO
{
    public class NetworkDrive
    {
        public void UnMapDrive(string letter, bool force)
        {
        }
    }
}
