// Plays the machine's control program: registers the machine, asks permission for a G-code file,
// "runs" it while reporting its state, reports the job's end, sends an MDI command and stops.
// Usage: Example <serial> <G-code file>
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using PLLib.Devices;
using SecureManagement;

namespace Example
{
    class Program
    {
        static readonly BlockingCollection<MachineStatus> s_statuses = new BlockingCollection<MachineStatus>();

        static void Main(string[] args)
        {
            var l_file = Path.GetFullPath(args[1]);
            // SecManager reads config.xml from the working directory: the one shipped beside this program.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;

            var l_manager = new SecManager();
            Console.WriteLine("SecManagementNeeded: " + l_manager.SecManagementNeeded());
            if (!l_manager.SecManagementNeeded()) return;
            l_manager.OnMachineStatusChanged += a_status =>
            {
                Console.WriteLine("MachineStatus: " + a_status);
                s_statuses.Add(a_status);
            };

            var l_device = new IPDevDescr(uint.Parse(args[0]), "1.0", IPAddress.Loopback);
            l_manager.Registration(l_device);
            if (WaitFor(10000, MachineStatus.Connected) == null) return;
            // The server answers the first roll call at once; a device it does not know is dropped.
            if (WaitFor(1000, MachineStatus.DeviceNotRegistered) != null) return;

            l_manager.AskServerPermition(SecManager.ActionType.Program, l_file, l_device);
            l_manager.SendPLCMData();
            if (WaitFor(10000, MachineStatus.PermissionGranted, MachineStatus.PermissionNotGranted) == MachineStatus.PermissionGranted)
            {
                var l_lines = File.ReadAllLines(l_file);
                for (uint l_line = 1; l_line <= l_lines.Length; l_line++)
                {
                    Console.WriteLine("running line " + l_line + ": " + l_lines[l_line - 1]);
                    l_manager.getState(l_line, 3);
                    Thread.Sleep(300);
                }
                l_manager.getState((uint)l_lines.Length, 1);
                l_manager.GcodeStopExecuting(l_file);
            }

            l_manager.SendMDIcommand(SecManager.ActionType.MDI, "G0 X0 Y0", l_device);
            WaitFor(10000, MachineStatus.PermissionGranted, MachineStatus.PermissionNotGranted);
            l_manager.ForcedCodeRequest(l_device);

            l_manager.DisposeSecureManagement();
            Console.WriteLine("done");
        }

        /// <summary>Returns the first of the wanted statuses, or null when a_ms pass with no status.</summary>
        static MachineStatus? WaitFor(int a_ms, params MachineStatus[] a_wanted)
        {
            MachineStatus l_status;
            while (s_statuses.TryTake(out l_status, a_ms))
                if (a_wanted.Contains(l_status)) return l_status;
            return null;
        }
    }
}
