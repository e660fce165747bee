using System;
using System.Collections.Generic;
using CaldeTia.DataStore.Model;
using CaldeTia.DataStore.Data;

namespace CaldeTia.DataModel
{
    /// <summary>
    /// Repräsentiert eine Benutzergruppe.
    /// </summary>
    public class UserGroup
    {
        public String Name { get; set; }
        public String Description { get; set; }
    }


    /// <summary>
    /// Repräsentiert den konfigurierten Benutzer.
    /// </summary>
    public class User : StorableObject
    {

        /// <summary>
        /// Groups starts as an empty list, not null.
        /// </summary>
        public User()
        {
            Groups = new List<UserGroup>();
        }
        /// <summary>
        /// Name des Benutzers.
        /// </summary>
        public string UserName { get; set; }
        /// <summary>
        /// Domäne des Benutzers
        /// </summary>
        public string Domain { get; set; }
        /// <summary>
        /// Das Passwort des Benutzers
        /// </summary>
        public string Hash { get; set; }
        /// <summary>
        /// Die Email adresse des Benutzers
        /// </summary>
        public string Email { get; set; }
        /// <summary>
        /// Der user name in der GUI und im Report
        /// </summary>
        public string FullName { get; set; }
        /// <summary>
        /// Eine beschreibung
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Falls True kann der Benutzer Änderungen an der Konfiguration und an weiteren Benutzern vornehmen.
        /// </summary>
        public Boolean IsRoot { get; set; }

        public List<UserGroup> Groups { get; set; }

        /// <summary>
        /// Hash holds the password encrypted with the user name and domain as inputs. Changing
        /// UserName or Domain therefore requires encrypting the password again.
        /// </summary>
        public static string GetHash(User user, String pw)
        {
            return Security.EncryptString(pw, user.UserName, user.Domain);
        }

        /// <summary>
        /// Same as the User overload, for callers without a User object. Note the argument order:
        /// username, password, domain.
        /// </summary>
        public static string GetHash(String username, String pw, String domain)
        {
            return Security.EncryptString(pw, username, domain);
        }

        /// <summary>
        /// Reverses GetHash and returns the plain password. This only works while UserName and
        /// Domain are unchanged since encryption.
        /// </summary>
        public static String DoHash(User user)
        {
            return Security.DecryptString(user.Hash, user.UserName, user.Domain);
        }

    }
}
