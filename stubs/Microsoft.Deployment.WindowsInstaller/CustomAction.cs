// Stand-in for the Windows Installer custom-action types (Microsoft.Deployment.WindowsInstaller):
// the attribute that marks a custom action's entry point and the result it returns to the installer.
using System;

namespace Microsoft.Deployment.WindowsInstaller
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public enum ActionResult
    {
        Success,
        Failure
    }
}
