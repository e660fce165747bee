using System;
using CaldeTia.DataStore.Model;

namespace CaldeTia.DataModel
{
    /// <summary>
    /// Exchange proxy server for client access
    /// </summary>
    public class  ProxyServer : StorableObject
    {
        /// <summary>
        /// Standard ctor
        /// </summary>
        public ProxyServer()
        {
            // A new proxy setting starts switched off. Local addresses bypass it by default until
            // configured otherwise.
            Enabled = false;
            BypassLocal = true;
        }

        /// <summary>
        /// Flag, ob der Proxyserver eingeschaltet ist oder ausgeschaltet
        /// </summary>
        public bool Enabled { get; set; }
        /// <summary>
        /// Adresse des Proxyservers
        /// </summary>
        public String Address { get; set; }
        /// <summary>
        /// Flag, ob lokale Adressen am Proxyserver vorbei gehen
        /// </summary>
        public bool BypassLocal { get; set; }

        /// <summary>
        /// Benutzername für die Authentifizierung
        /// </summary>
        public String UserName { get; set; }
        /// <summary>
        /// Domäne des Benutzers der Authentifiziert werden soll
        /// </summary>
        public String UserDomain { get; set; }
        /// <summary>
        /// Passwort des Benutzers auf den Proxyserver
        /// </summary>
        public String Password { get; set; }

    }
}
