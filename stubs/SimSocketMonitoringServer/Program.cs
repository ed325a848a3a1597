// Stand-in for the maker's SimSocketMonitoringServer.exe, which is not part of this project.
// Given the number N of a simulated network, it serves that network's capture pipe to Wireshark:
// a FIFO in the working directory (shared with the launcher) that gets the pcap global header and
// is then held open until the launcher kills this process. There is no simulated network here, so
// it sends no packets.

using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace SimSocketMonitoringServer
{
    static class Program
    {
        [DllImport ("libc", SetLastError = true)]
        static extern int mkfifo (String path, uint mode);

        static void Main (String [] args)
        {
            // The launcher asks Wireshark for \\.\pipe\SimSocketN, but under Mono Process.Start parses
            // the arguments like a shell, which drops single backslashes: Wireshark gets \.pipeSimSocketN,
            // a file name relative to the working directory. The FIFO is made under exactly that name.
            String pipe = @"\.pipeSimSocket" + args[0];
            if (mkfifo (pipe, Convert.ToUInt32 ("600", 8)) != 0 && !File.Exists (pipe))
            {
                throw new IOException ("mkfifo " + pipe + " failed, errno " + Marshal.GetLastWin32Error ());
            }

            //opening for writing waits for Wireshark to open the pipe for reading
            using (FileStream capture = new FileStream (pipe, FileMode.Open, FileAccess.Write))
            {
                //pcap global header: magic, version 2.4, zone 0, sigfigs 0, snaplen 65535, link type 1 (Ethernet)
                BinaryWriter header = new BinaryWriter (capture);
                header.Write (0xa1b2c3d4);
                header.Write ((ushort) 2);
                header.Write ((ushort) 4);
                header.Write (0);
                header.Write (0);
                header.Write (65535);
                header.Write (1);
                header.Flush ();

                //the launcher kills this process when Wireshark ends: it must not exit by itself
                Thread.Sleep (Timeout.Infinite);
            }
        }
    }
}
