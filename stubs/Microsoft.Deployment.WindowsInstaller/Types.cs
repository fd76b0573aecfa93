// Stand-in for the attribute and enums of Windows Installer's custom-action API, members used only.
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
        UserExit,
        Failure
    }

    public enum InstallMessage
    {
        FatalExit
    }

    public enum ViewModifyMode
    {
        InsertTemporary
    }

    public enum MessageResult
    {
        OK
    }
}
