// Stand-in for PowerShell's result object (System.Management.Automation.PSObject): Windows PowerShell
// is not on this host. It wraps one value and shows it as that value's text.
namespace System.Management.Automation
{
    public class PSObject
    {
        private readonly object _baseObject;

        public PSObject(object baseObject)
        {
            _baseObject = baseObject;
        }

        public override string ToString()
        {
            return _baseObject?.ToString() ?? string.Empty;
        }
    }
}
