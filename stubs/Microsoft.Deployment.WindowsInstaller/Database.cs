// Stand-in for the Windows Installer database of the running installation
// (Microsoft.Deployment.WindowsInstaller.Database): Windows Installer does not run here. It keeps each
// view a custom action opens, so a host can show the rows the action gave it.
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public class Database
    {
        public List<View> Views { get; } = new List<View>();

        public View OpenView(string sql)
        {
            var view = new View(sql);
            Views.Add(view);
            return view;
        }

        public Record CreateRecord(int fieldCount)
        {
            return new Record(fieldCount);
        }
    }
}
