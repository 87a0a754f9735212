// STAND-IN for the companion browser windows (WinFormDemo, Collection, Information), outside programs that
// can't be had here. Built into three native executables in Browser/ so that the add-ins find them by
// ProcessName. It reads config.ini beside itself and prints what it was opened for, then plays the user's
// choice given in its environment: BROWSER_DOWNLOAD (a file copied into the folder BROWSER_FOLDER),
// BROWSER_NAME and BROWSER_SUFFIX (written as Name and suffix with CLOSE=1); it stays open BROWSER_WAIT
// seconds (default 0) and exits. With no choice it writes CLOSE=3 as it exits, as a window closed without
// a download.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using _2014227;

namespace Browser
{
    class Program
    {
        static void Main()
        {
            string self = Process.GetCurrentProcess().MainModule.FileName;
            // An absolute folder names config.ini beside this executable itself.
            INIClass config = new INIClass("config.ini", Path.GetDirectoryName(self));
            Console.WriteLine("{0}: F={1} keyword={2} Name={3}", Path.GetFileNameWithoutExtension(self),
                config.IniReadValue("CONFIG", "F"), config.IniReadValue("CONFIG", "keyword"), config.IniReadValue("CONFIG", "Name"));

            string download = Environment.GetEnvironmentVariable("BROWSER_DOWNLOAD");
            string suffix = Environment.GetEnvironmentVariable("BROWSER_SUFFIX");
            if (!string.IsNullOrEmpty(download))
            {
                string folder = Environment.GetEnvironmentVariable("BROWSER_FOLDER");
                Directory.CreateDirectory(folder);
                File.Copy(download, Path.Combine(folder, Path.GetFileName(download)), true);
            }
            if (!string.IsNullOrEmpty(suffix))
            {
                config.IniWriteValue("CONFIG", "Name", Environment.GetEnvironmentVariable("BROWSER_NAME") ?? "");
                config.IniWriteValue("CONFIG", "suffix", suffix);
                config.IniWriteValue("CONFIG", "CLOSE", "1");
                Console.WriteLine("chosen: {0} ({1})", Environment.GetEnvironmentVariable("BROWSER_NAME"), suffix);
            }
            int wait;
            int.TryParse(Environment.GetEnvironmentVariable("BROWSER_WAIT"), out wait);
            Thread.Sleep(wait * 1000);
            if (string.IsNullOrEmpty(suffix))
            {
                config.IniWriteValue("CONFIG", "CLOSE", "3");
            }
        }
    }
}
