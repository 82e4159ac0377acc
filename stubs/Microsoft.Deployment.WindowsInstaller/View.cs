// Stand-in for a Windows Installer view on a query (Microsoft.Deployment.WindowsInstaller.View):
// Windows Installer does not run here. It runs no SQL; it keeps the query and the rows inserted
// into it, as the installer keeps temporary rows for its dialogs.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ViewModifyMode
    {
        InsertTemporary
    }

    public class View
    {
        private bool _executed;

        internal View(string sql)
        {
            QueryString = sql;
        }

        public string QueryString { get; }

        public List<Record> Rows { get; } = new List<Record>();

        public void Execute()
        {
            _executed = true;
        }

        public void Modify(ViewModifyMode mode, Record record)
        {
            if (!_executed) throw new InvalidOperationException("The view '" + QueryString + "' has not been executed.");
            Rows.Add(record);
        }

        public void Close()
        {
            _executed = false;
        }
    }
}
