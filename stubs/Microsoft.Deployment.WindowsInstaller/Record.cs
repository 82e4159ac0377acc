// Stand-in for a Windows Installer record (Microsoft.Deployment.WindowsInstaller.Record): Windows
// Installer does not run here. Its fields are numbered from 1.
using System;
using System.Globalization;

namespace Microsoft.Deployment.WindowsInstaller
{
    /// <summary>
    /// Holds fields as strings; field 0 throws here, though Windows Installer records also accept
    /// field 0, their format field.
    /// </summary>
    public class Record
    {
        private readonly string[] _fields;

        internal Record(int fieldCount)
        {
            _fields = new string[fieldCount];
        }

        public int FieldCount => _fields.Length;

        public void SetString(int field, string value)
        {
            _fields[Index(field)] = value;
        }

        public void SetInteger(int field, int value)
        {
            _fields[Index(field)] = value.ToString(CultureInfo.InvariantCulture);
        }

        public string GetString(int field)
        {
            return _fields[Index(field)] ?? string.Empty;
        }

        private int Index(int field)
        {
            if (field < 1 || field > _fields.Length) throw new ArgumentOutOfRangeException(nameof(field));
            return field - 1;
        }
    }
}
