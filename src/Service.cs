/*
 * Installs, starts, stops, deletes and queries a Windows service for one tunnel config by running
 * sc.exe, and hosts the tunnel inside that service through tunnel.dll. Add registers this
 * executable with "/service" and the config path on demand start, depending on Nsi and TcpIp, then
 * starts it; Remove stops and then deletes it. Only Exists looks at an sc.exe exit code.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace DS_Defender_VPN
{
    // The tunnel as a Windows service, run by WireGuard's embeddable tunnel service (tunnel.dll beside the exe).
    static class Service
    {
        [DllImport("tunnel.dll", EntryPoint = "WireGuardTunnelService", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool Run(string configFile);

        static string Name(string configFile)
        {
            // "C:\x\dsd-vpn.conf" gives "WireGuardTunnel$dsd-vpn", so two configs with one file
            // name share a service.
            return "WireGuardTunnel$" + Path.GetFileNameWithoutExtension(configFile);
        }

        static int Sc(string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo("sc.exe", arguments) { UseShellExecute = false, CreateNoWindow = true }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public static void Add(string configFile)
        {
            string name = Name(configFile);
            string exe = Process.GetCurrentProcess().MainModule.FileName;
            // The escaped quotes put the exe and the config path each in quotes inside binPath,
            // and sc.exe needs the space after "binPath=".
            Sc($"create \"{name}\" binPath= \"\\\"{exe}\\\" /service \\\"{configFile}\\\"\" start= demand depend= Nsi/TcpIp");
            Sc($"sidtype \"{name}\" unrestricted");
            Sc($"start \"{name}\"");
        }

        public static void Remove(string configFile)
        {
            string name = Name(configFile);
            Sc($"stop \"{name}\"");
            Sc($"delete \"{name}\"");
        }

        public static bool Exists(string configFile)
        {
            return Sc($"query \"{Name(configFile)}\"") == 0;
        }
    }
}
