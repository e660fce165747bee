/*
 * Holds a user name, a password and an interactive flag as plain settable properties.
 */
namespace CaldeTia.DataModel
{
    public class AuthorizationData
    {
        #region properties
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool IsInteractive { get; set; }
        #endregion
    }
}
