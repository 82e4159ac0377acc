/*
 * Licence data: organization name and id, version, number of licensed tapilines, and an expiry
 * date with the isExpirateDate flag.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace CrmTapiManager
{
    /// <summary>
    /// Lizenzierungsdaten
    /// </summary>
    public struct LizenzDaten
    {
        public string Root;
        public string Organization;
        public Guid OrganizationId;
        public string Version;
        public int Tapilines;
        public DateTime ExpiryDate;
        public bool isExpirateDate;
    }
}
