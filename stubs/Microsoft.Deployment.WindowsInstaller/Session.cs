// Stand-in for Windows Installer's session (Microsoft.Deployment.WindowsInstaller.Session), which
// Windows Installer hands to a custom action; Windows Installer does not run here. It holds the
// installer properties the custom actions read and write, and the installer database.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public class Session
    {
        public SortedDictionary<string, string> Properties { get; } = new SortedDictionary<string, string>(StringComparer.Ordinal);

        public Database Database { get; } = new Database();

        // As in Windows Installer, a property never set reads as empty, and setting it empty removes it.
        public string this[string property]
        {
            get { return Properties.TryGetValue(property, out var value) ? value : string.Empty; }
            set
            {
                if (string.IsNullOrEmpty(value)) Properties.Remove(property);
                else Properties[property] = value;
            }
        }
    }
}
