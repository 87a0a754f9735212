/*
 * Launches the product's installer package. If a config.ini from an earlier install exists in
 * either of two roaming application-data folders, it asks whether to uninstall first. On Yes, it
 * runs msiexec to remove the build that matches the OS bitness, waits for that to finish, and then
 * starts the matching MSI. With no earlier install it starts the MSI straight away. Any exception
 * shows a "required installation files not found" message followed by the exception text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Set
{
    class Program
    {
        static void Main(string[] args)
        {
            // The MSI files are looked up in the folder of the running executable.
            Assembly curAssembly = Assembly.GetExecutingAssembly();
            String curPath = System.IO.Path.GetDirectoryName(curAssembly.Location);
            try
            {
                // A 64-bit OS selects Setup.msi and the first product code; any other OS selects
                // SetupX86.msi and the second.
                Boolean is64 = Environment.Is64BitOperatingSystem;
                String uninstallArguments;
                if (is64)
                {
                     // msiexec /x removes the installed product with this product code, and /qr
                     // runs it with a reduced user interface.
                     uninstallArguments = "/x {36A76E6D-E9DC-456D-A1AF-AF2EEE69E5DE} /qr";
                }
                else
                {
                    uninstallArguments = "/x {88191918-37B1-4630-B810-F5DC4B86F81F} /qr";
                }

                String Path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\ElbeTorFamilyHelp\\config.ini";
                String PathCh = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\NBimer族助手\\config.ini";
                if (File.Exists(Path) || File.Exists(PathCh))
                {
                    // On No, nothing is uninstalled and no MSI is started.
                    if (MessageBox.Show("您已安装本产品,是否需要卸载并继续安装？", "Nbimer族助手", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        Process UnInstall = new Process();
                        UnInstall.StartInfo.FileName = @"C:\Windows\System32\msiexec.exe";
                        UnInstall.StartInfo.Arguments = uninstallArguments;
                        UnInstall.Start();
                        if (UnInstall.HasExited)
                            UnInstall.Kill();
                        if (UnInstall != null)
                        {
                            // The wait ensures the new MSI starts only after the removal has
                            // finished.
                            UnInstall.WaitForExit();
                            if (is64)
                            {
                                String msiPath = curPath + "\\Setup.msi";
                                Process Install = Process.Start(msiPath);
                            }
                            else
                            {
                                String msiPath = curPath + "\\SetupX86.msi";
                                Process Install = Process.Start(msiPath);
                            }
                        }
                    }
                }
                else
                {
                    if (is64)
                    {
                        String msiPath = curPath + "\\Setup.msi";
                        Process Install = Process.Start(msiPath);
                    }
                    else
                    {
                        String msiPath = curPath + "\\SetupX86.msi";
                        Process Install = Process.Start(msiPath);
                    }
                }
            }
            catch (System.Exception e)
            {
                MessageBox.Show("未能找到所需安装文件");
                MessageBox.Show(e.Message);
            }
        }
    }
}
