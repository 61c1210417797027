// Plain stand-in for LicenseServerUpdater.exe, the product's updater, which checks the vendor's
// server for updates. That server is not reachable here: the stand-in only records each check it is
// asked for in LicenseServerUpdater.log beside it.
using System;
using System.IO;
using System.Reflection;

namespace LicenseServerUpdater
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1 || args[0].ToLower() != "/checknow")
            {
                Console.Error.WriteLine("Usage: LicenseServerUpdater.exe /checknow");
                return 1;
            }
            string sLine = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  /checknow: update check asked for (stand-in: no update server here)";
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "LicenseServerUpdater.log"), sLine + Environment.NewLine);
            Console.WriteLine(sLine);
            return 0;
        }
    }
}
