/*
 * Runs Set.exe under mono with a fresh settings directory and no display, and expects the install
 * step to write its config.ini there.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class SetTests : Deployed
{
    [Fact]
    public void SetStartsTheInstallerOnAFreshMachine()
    {
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Out, "Set.exe") + "\"") { UseShellExecute = false };
        // MONO_IOMAP=all lets mono ignore the case of path names on this file system.
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = AppData;
        // Removing DISPLAY runs the program with no graphical display.
        start.EnvironmentVariables.Remove("DISPLAY");
        using (Process set = Process.Start(start))
        {
            Assert.True(set.WaitForExit(20000));
        }
        string installed = Path.Combine(AppData, "ElbeTorFamilyHelp", "config.ini");
        // Waits up to five more seconds, in case the file appears just after Set exits.
        for (int i = 0; i < 50 && !File.Exists(installed); i++)
        {
            Thread.Sleep(100);
        }
        Assert.True(File.Exists(installed));
    }
}
