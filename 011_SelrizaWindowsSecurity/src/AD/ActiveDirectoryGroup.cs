/*
 * Plain data record of a directory group: its name and description.
 */
namespace Selriza.Windows.Security.AD
{
    public class ActiveDirectoryGroup
    {
        public string Name { get; set; }

        public string Description { get; set; }
    }
}
