/*
 * Reports whether the process was started by the Windows service host, by checking whether its
 * parent process is named services.
 */
using System.ServiceProcess;
using System.Diagnostics;
using Microsoft.Win32;

namespace Atualizacao
{
    public class ParentProcess
    {
        public static bool runningAsService()
        {
            Process p = ParentProcessUtilities.GetParentProcess();
            return (null != p && "services" == p.ProcessName);
        }
    }
}
