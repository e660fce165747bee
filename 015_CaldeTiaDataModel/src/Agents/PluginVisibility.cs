/*
 * Lists plugin visibility levels. Hidden is 0, so an unset visibility is Hidden.
 */
namespace CaldeTia.DataModel.Agents
{
    public enum PluginVisibility
    {
        Hidden = 0,
        Visible = 1,
        CaldeTiaVisible = 2,
        AgentVisible = 3,
        Initial = 4
    }
}
