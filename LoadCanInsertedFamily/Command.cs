/*
 * Four ribbon commands. Command repeats the launch sequence of Collection for
 * Browser\WinFormDemo.exe and attaches the inherited idleUpdate; Information saves the family name
 * of the selected instance to the config and restarts Browser\Information.exe; Questions opens a
 * help page in the default browser; About shows the assembly version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using System.Linq;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

using System.Runtime.InteropServices;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using _2014227;
namespace LoadCanInsertedFamily
{
    /// <summary>
    /// 云族库: opens the WinFormDemo window (or restores a running one) and then handles its download
    /// on Idling with the idle handling of Collection.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Command : Collection, IExternalCommand
    {
        [DllImport("user32.DLL", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(IntPtr handler, int nCmdShow);
        /// <summary>
        /// Declared new and listing IExternalCommand again, so the interface maps to this method
        /// and Revit runs it rather than Collection.Execute. It shares the static hookedIdleUpdate,
        /// so it also removes a handler left by the Collection button.
        /// </summary>
        public new Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            //网络是否联通
            CheckServeStatus checkserve = new CheckServeStatus();
            checkserve.CheckServe(@"http://www.baidu.com/");
            if (checkserve.Status)
            {
                //Revit安全本地路径
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\NBimer";
                if (!Directory.Exists(appDataPath))
                {
                    Directory.CreateDirectory(appDataPath);
                }
                // The existence check on this path only shows a message; execution continues
                // either way.
                string configPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\ElbeTorFamilyHelp\config.ini";
                if (!File.Exists(configPath))
                {
                    MessageBox.Show("未找到所需配置文件");
                }
                INIClass Config = new INIClass("config.ini", "Browser");
                string ID = Config.IniReadValue("CONFIG", "ID");
                try
                {
                    // This entry point marks F as "1".
                    Config.IniWriteValue("CONFIG", "F", "1");
                    bool isWinFormDemoExists = false;
                    Process[] process = Process.GetProcesses();
                    for (int i = 0; i < process.Length; i++)
                    {
                        if (process[i].ProcessName == "WinFormDemo")
                        {
                            isWinFormDemoExists = true;
                            // nCmdShow 1 restores a minimized WinFormDemo window before raising
                            // it.
                            ShowWindow(process[i].MainWindowHandle, 1);
                            SetForegroundWindow(process[i].MainWindowHandle);
                            break;
                        }
                    }
                    commandData.Application.Idling -= hookedIdleUpdate;
                    hookedIdleUpdate = idleUpdate;
                    if (!isWinFormDemoExists)
                    {
                        Assembly a = Assembly.GetExecutingAssembly();
                        string revitDirectory = System.IO.Path.GetDirectoryName(a.Location);
                        // Started from the Browser folder beside the add-in DLL; Idling is
                        // attached only when a process object comes back.
                        Process myprocess = Process.Start(revitDirectory + @"\Browser\WinFormDemo.exe");
                        if (myprocess != null)
                        {
                            commandData.Application.Idling += idleUpdate;
                        }
                    }
                    else
                    {
                        // Already running, so only the handler is attached.
                        commandData.Application.Idling += idleUpdate;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
            return Result.Succeeded;
        }
    }

    /// <summary>
    /// 云信息: opens the Information window for the family of the selected placed instance.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Information : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            //网络是否联通
            CheckServeStatus checkserve = new CheckServeStatus();
            checkserve.CheckServe(@"http://www.baidu.com/");
            if (checkserve.Status)
            {
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                ICollection<ElementId> ids = uidoc.Selection.GetElementIds();
                // Uses only the first selected id; an empty selection, or a first element that is
                // not a FamilyInstance, ends with a message and nothing else.
                FamilyInstance instance = ids.Count == 0 ? null : uidoc.Document.GetElement(ids.First()) as FamilyInstance;
                if (instance == null)
                {
                    MessageBox.Show("请先选择一个族");
                    return Result.Succeeded;
                }
                INIClass Config = new INIClass("config.ini", "Browser");
                try
                {
                    // The family name is written to Name before Information.exe is started, so it
                    // is already in the config when the process begins.
                    Config.IniWriteValue("CONFIG", "Name", instance.Symbol.Family.Name);
                    Process[] process = Process.GetProcesses();
                    for (int i = 0; i < process.Length; i++)
                    {
                        // Kills only the first process found with either name before starting a
                        // new Information window.
                        if (process[i].ProcessName == "WinFormDemo" || process[i].ProcessName == "Information")
                        {
                            process[i].Kill();
                            break;
                        }
                    }
                    Assembly a = Assembly.GetExecutingAssembly();
                    string revitDirectory = System.IO.Path.GetDirectoryName(a.Location);
                    // No Idling handler is attached for this command.
                    Process.Start(revitDirectory + @"\Browser\Information.exe");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
            return Result.Succeeded;
        }
    }

    /// <summary>
    /// 帮助: opens the Q&amp;A community in the default browser.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Questions : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Starting a URL goes through the shell, which opens it in the default browser.
            Process.Start("http://www.garvovel.example/topic/garvovel+Help");
            return Result.Succeeded;
        }
    }

    /// <summary>
    /// 关于: shows the add-in's name and version.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class About : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The version comes from the executing assembly's own version metadata.
            MessageBox.Show("毕马汇族助手 " + Assembly.GetExecutingAssembly().GetName().Version, "关于");
            return Result.Succeeded;
        }
    }
}
