// Stand-in for Windows PowerShell's hosting class (System.Management.Automation.PowerShell): Windows
// PowerShell is not on this host. It runs no Windows cmdlets; the only command it knows is
// Get-Command, which lists the commands it has. Any other command fails as unknown, as a command
// missing from PowerShell does (this host has no Get-WindowsFeature).
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace System.Management.Automation
{
    public sealed class PowerShell : IDisposable
    {
        private static readonly string[] Commands = { "Get-Command" };

        private readonly StringBuilder _script = new StringBuilder();

        private PowerShell()
        {
        }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public PowerShell AddScript(string script)
        {
            _script.AppendLine(script);
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            var command = _script.ToString().Trim().Split(new[] { ' ', '\t', '\r', '\n', '|', ';' }, 2)[0];
            if (!Commands.Contains(command, StringComparer.OrdinalIgnoreCase))
                throw new NotSupportedException("The term '" + command + "' is not recognized as the name of a cmdlet on this host.");
            return new Collection<PSObject>(Commands.Select(c => new PSObject(c)).ToList());
        }

        public void Dispose()
        {
        }
    }
}
