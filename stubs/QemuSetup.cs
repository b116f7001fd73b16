// Stand-in for the QEMU for Windows installer: run with /S, it "installs" QEMU into the folder of
// QEMU_PATH as two sh launchers, qemu-system-x86_64.exe and qemu-img.exe, that hand on to Debian's QEMU.
using System;
using System.Diagnostics;
using System.IO;

namespace QemuSetup
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (Array.IndexOf(args, "/S") < 0)
            {
                Console.Error.WriteLine("Only the silent install (/S) is supported.");
                return 1;
            }

            string qemuDir = Path.GetDirectoryName(Environment.GetEnvironmentVariable("QEMU_PATH"));
            Directory.CreateDirectory(qemuDir);
            foreach (string name in new[] { "qemu-system-x86_64", "qemu-img" })
            {
                string launcher = Path.Combine(qemuDir, name + ".exe");
                File.WriteAllText(launcher, "#!/bin/sh\nexec " + name + " \"$@\"\n");
                Process.Start("chmod", "+x \"" + launcher + "\"").WaitForExit();
            }
            return 0;
        }
    }
}
