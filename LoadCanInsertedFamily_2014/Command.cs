/*
 * Opens the WinFormDemo companion window, or restores it if it is already running, and then hooks
 * idleUpdate to the host's Idling event so the shared settings are polled on every idle tick.
 * Execute does nothing unless the connection check reports success. Each tick, idleUpdate reads
 * CLOSE, Name and suffix. CLOSE 1 runs one request chosen by suffix: load and place a downloaded
 * family, open a matching project through LoadGroup, or copy a wall type from a template. CLOSE 3
 * unhooks the handler. Both paths write CLOSE back to 0, and downloads in the roaming
 * application-data folder are deleted after placement or on any failure.
 */
#region Namespaces
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows.Forms;
using _2014227;
#endregion

namespace LoadCanInsertedFamily_2014
{
    /// <summary>
    /// Manual transaction mode means the host opens no transaction for this command, so every model
    /// change below starts and commits its own Transaction.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Command : IExternalCommand
    {
        private const int WM_KEYDOWN = 0x100;
        private const int WM_KEYUP = 0x101;
        private const int WM_SYSKEYUP = 0x105;
        private const int WM_SYSKEYDOWN = 0x104;
        /// <summary>
        /// Of these Windows message codes, WM_CHAR is the one passed to SendMessage, so each byte
        /// is delivered as a typed character.
        /// </summary>
        private const int WM_CHAR = 0x102;
        [DllImport("user32.dll", EntryPoint = "GetWindowText")]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);
        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow", CharSet = CharSet.Auto, ExactSpelling = true)]
        public static extern IntPtr GetForegroundWindow();//IntPtr代表窗体指针
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        public static extern int SetForegroundWindow(IntPtr hWnd);//IntPtr代表窗体指针
        [DllImport("user32.dll", EntryPoint = "PostMessage")]
        public static extern bool PostMessage(IntPtr hWnd, int msg, int wParam, int IParam);
        /// <summary>
        /// SendMessage returns only after the target window has handled the message, so consecutive
        /// characters arrive in order.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        //设置窗体大小、位置、状态函数
        [DllImport("user32.DLL", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(IntPtr handler, int nCmdShow);//只要记住nCmdShow为3表示最大化，6为最小化，1为正常(也可能是3)。
        /// <summary>
        /// Window handle that the wall-type branch of idleUpdate brings to the foreground and sends
        /// characters to.
        /// </summary>
        private IntPtr m_IntPtr;
        /// <summary>
        /// The Idling handler of the last run; the next run unhooks it, so that handlers don't pile up.
        /// </summary>
        private static EventHandler<Autodesk.Revit.UI.Events.IdlingEventArgs> hookedIdleUpdate;

        /// <summary>
        /// Runs each time the command is invoked and always returns Succeeded, even when the
        /// connection check fails and nothing is opened.
        /// </summary>
        public Result Execute(
          ExternalCommandData commandData,
          ref string message,
          ElementSet elements)
        {
            // Everything below depends on this check; when Status is false the method goes
            // straight to the return.
            var m_CheckServeStatus = new CheckServeStatus();
            m_CheckServeStatus.CheckServe("http://www.baidu.com/");
            if (m_CheckServeStatus.Status)
            {
                // Download folder shared with idleUpdate and LoadGroup; creating it here keeps
                // their GetFiles calls from throwing on a missing directory.
                string File_Local = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\" + "ElbeTor";
                if (!System.IO.Directory.Exists(File_Local))
                {
                    System.IO.Directory.CreateDirectory(File_Local);
                }
                // A missing config.ini only produces a warning; execution continues and the
                // settings calls below still run.
                string configPath = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\ElbeTorFamilyHelp" + "\\" + "config.ini";
                if (System.IO.File.Exists(configPath))
                {
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("未找到所需配置文件");
                }

                bool isWinFormDemoExists = false;
                INIClass browser = new INIClass("config.ini", "Browser");
                string id = browser.IniReadValue("CONFIG", "ID");
                // Records 1 under key F before the window is shown or started; the Collection
                // command writes 2 to the same key.
                browser.IniWriteValue("CONFIG", "F", "1");
                // The first process named WinFormDemo is restored, brought to the front and
                // flagged in isWinFormDemoExists, and the loop stops at that match.
                Process[] myProcesses = Process.GetProcesses();
                for (int i = 0; i < myProcesses.Length; i++)
                {
                    if ("WinFormDemo" == myProcesses[i].ProcessName)
                    {
                        if (myProcesses[i].ProcessName == "WinFormDemo")
                        {
                            isWinFormDemoExists = true;
                            ShowWindow(myProcesses[i].MainWindowHandle, 1);
                            SetForegroundWindow(myProcesses[i].MainWindowHandle);
                        }
                        else
                        {
                            myProcesses[i].Kill();
                        }
                        break;
                    }
                }
                commandData.Application.Idling -= hookedIdleUpdate;
                hookedIdleUpdate = idleUpdate;
                if (!isWinFormDemoExists)
                {
                    // No companion is running, so it is started from the Browser folder beside
                    // this assembly. Example: an assembly at C:\Addins\Load.dll gives root
                    // C:\Addins and target C:\Addins\Browser\WinFormDemo.exe.
                    var that = System.Reflection.Assembly.GetExecutingAssembly();
                    // 方便起见，直接用Location属性获取dll路径，其他寻找相对location的文件夹都是事先确定好的不会变
                    var thatPath = that.Location;
                    // 获得dll所在的目录（文件夹）的目录路径！也就是xxx，父目录
                    string ApplicationRootPath = System.IO.Path.GetDirectoryName(thatPath);
                    string Browser_path = ApplicationRootPath + @"\Browser\WinFormDemo.exe";
                    System.Diagnostics.Process file = System.Diagnostics.Process.Start(Browser_path);
                    // Process.Start can return null when no new process is started, and in that
                    // case polling is not hooked up.
                    if(file!=null)
                    {
                        commandData.Application.Idling += new EventHandler<Autodesk.Revit.UI.Events.IdlingEventArgs>(idleUpdate);
                    }
                }
                else
                {
                    // The companion is already open, so polling starts without launching another
                    // copy.
                    commandData.Application.Idling += new EventHandler<Autodesk.Revit.UI.Events.IdlingEventArgs>(idleUpdate);
                }

            }
            return Result.Succeeded;
        }


        /// <summary>
        /// Finds the first downloaded project file whose name before the first underscore equals
        /// name, and hands its path to the shell, which opens it with its associated program. Files
        /// containing the wall-template name, names without an underscore and files that are not
        /// project files (.rvt) are skipped. Example:
        /// Hall_02.rvt becomes Hall_02, splits to Hall, and is opened when name is Hall. An error
        /// on one file is ignored and the loop moves on; an error reading the folder is shown in a
        /// message box.
        /// </summary>
        private void LoadGroup(UIApplication uiApp, Document doc, string name)
        {
            string File_Local = null;
            string familyName = null;
            try
            {
                File_Local = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\" + "ElbeTor";
                DirectoryInfo root = new DirectoryInfo(File_Local + System.IO.Path.DirectorySeparatorChar);
                foreach (FileInfo f in root.GetFiles())
                {
                    if (f.Name.Contains("系统墙族类型") || !f.Name.Contains("_") || !f.Name.EndsWith(".rvt"))
                    {
                        continue;
                    }
                    try
                    {
                        string tempName = f.Name.Replace(".rvt", "");
                        familyName = tempName;
                        familyName = familyName.Split(new[] { '_' })[0];
                        if (familyName == name)
                        {
                            File_Local = File_Local + "\\" + tempName + ".rvt";
                            System.Diagnostics.Process.Start(File_Local);
                            break;
                        }
                    }
                    catch
                    {

                    }
                }

            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Runs on every idle tick while subscribed and acts only when CLOSE is 1 or 3. While no
        /// project is open it does nothing, and a pending request waits until one is.
        /// </summary>
        void idleUpdate(object sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
        {
            UIApplication uiapp = sender as UIApplication;
            UIDocument uidoc = uiapp.ActiveUIDocument;
            if (uidoc == null) return;
            Document doc = uidoc.Document;

            Document familyDoc = null;
            Family family = null;
            FamilySymbol symbol = null;
            string File_Local = null;
            bool openWeb = false;

            // Holds the downloaded family's name for the Where predicate used when LoadFamily
            // yields no family.
            FamilyNameClass c = new FamilyNameClass();
            c.FamilyName = null;

            INIClass browser = new INIClass("config.ini", "Browser");
            string CLOSE = browser.IniReadValue("CONFIG", "CLOSE");
            string name = browser.IniReadValue("CONFIG", "Name");
            string suffix = browser.IniReadValue("CONFIG", "suffix");
            
            foreach (Process processName in System.Diagnostics.Process.GetProcesses())
            {
                if (processName.ProcessName == "WinFormDemo")
                {
                    break;
                }
            }

            try
            {
                // CLOSE 1 means a request is pending. The branch is picked by suffix: exactly rfa
                // loads a family, exactly .rvt opens a project, and any other value copies the
                // wall type named by Name.
                if (CLOSE == "1" && !openWeb)
                {
                    if (suffix == "rfa")
                    {
                        // LoadFamily changes the model, so it must run inside an open transaction.
                        Transaction _family_trans = new Transaction(doc, "加载");
                        _family_trans.Start();
                        try
                        {
                        File_Local = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\" + "ElbeTor";

                        DirectoryInfo root = new DirectoryInfo(File_Local + System.IO.Path.DirectorySeparatorChar);
                        // Takes the first family file (.rfa). Example: Door.rfa gives family name
                        // Door and the path <folder>\Door.rfa.
                        foreach (FileInfo f in root.GetFiles())
                        {
                            if (f.Name.EndsWith(".rfa"))
                            {
                                string path_familyName2 = f.Name.Replace(".rfa", "");
                                c.FamilyName = path_familyName2;
                                File_Local = File_Local + "\\" + path_familyName2 + ".rfa";
                                //打开族文档注意族文件后缀是.rfa
                                doc.LoadFamily(File_Local, out family);
                                break;
                            }
                        }

                        // LoadFamily yields no family when one of that name is already in the
                        // project, so the existing one is looked up by exact name. First throws
                        // when nothing matches; the catch then rolls the transaction back and
                        // hands the error to the outer catch.
                        if (family == null)
                        {
                            FilteredElementCollector _familyFilter = new FilteredElementCollector(doc);
                            ICollection<Element> _families = _familyFilter.OfClass(typeof(Family)).ToElements();
                            IEnumerable<Element> _fs = _families.Where(c.IsFamilyName);
                            family = _fs.First() as Family;
                        }

                        // Only the first type of the family is used for placement.
                        foreach (FamilySymbol fs in family.Symbols)
                        {
                            symbol = fs;
                            break;
                        }
                        }
                        catch
                        {
                            _family_trans.RollBack();
                            throw;
                        }



                        // The transaction is committed before the prompt because interactive
                        // placement cannot begin while a transaction is open.
                        _family_trans.Commit();

                        // Blocks while the user places instances. If it throws, for example when
                        // the user cancels, the outer catch resets CLOSE and clears the downloads.
                        uidoc.PromptForFamilyInstancePlacement(symbol);


                        File_Local = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\" + "ElbeTor" ;
                        DirectoryInfo root1 = new DirectoryInfo(File_Local + System.IO.Path.DirectorySeparatorChar);
                        // After placement, every family file (.rfa) is deleted, so the next
                        // request's first-match search sees only the new download.
                        foreach (FileInfo f in root1.GetFiles())
                        {
                            if (f.Name.EndsWith(".rfa"))
                            {
                                string path_familyName2 = f.Name.Replace(".rfa", "");
                                string deletePath = File_Local + "\\" + path_familyName2 + ".rfa";
                                System.IO.File.Delete(deletePath);
                            }
                        }
                    }
                    else if (suffix == ".rvt")
                    {
                        // Name is compared with the part of each file name before the first
                        // underscore.
                        LoadGroup(uiapp, doc, name);
                    }
                    else
                    {
                        var that = System.Reflection.Assembly.GetExecutingAssembly();
                        // 方便起见，直接用Location属性获取dll路径，其他寻找相对location的文件夹都是事先确定好的不会变
                        var thatPath = that.Location;
                        // 获得dll所在的目录（文件夹）的目录路径！也就是xxx，父目录
                        string ApplicationRootPath = System.IO.Path.GetDirectoryName(thatPath);
                        // The template shipped beside the add-in is used only when the download
                        // folder has no copy of its own.
                        string path = ApplicationRootPath + @"\Browser\rvt\系统墙族类型.rvt";
                        string familyPath = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\" + "ElbeTor" + "\\" + "系统墙族类型.rvt";
                        WallType templateWallType = null;
                        WallType projectWallType = null;

                        #region[家族]
                        // Checks whether the project already has a wall type named Name; if it
                        // does, nothing is copied.
                        FilteredElementCollector _familyFilter2 = new FilteredElementCollector(doc);
                        ICollection<Element> _families2 = _familyFilter2.OfClass(typeof(WallType)).ToElements();

                        bool isContainName = false;
                        foreach (Element element in _families2)
                        {
                            WallType wallType = element as WallType;
                            if (wallType.Name == name)
                            {
                                isContainName = true;
                                break;
                            }
                        }
                        #endregion
                        try
                        {
                            if (!isContainName)
                            {
                                // A copy in the download folder takes precedence over the shipped
                                // template; both cleanup loops skip that name, so the copy
                                // survives them.
                                if (System.IO.File.Exists(familyPath))
                                {
                                    familyDoc = doc.Application.OpenDocumentFile(familyPath);
                                }
                                else
                                {
                                    familyDoc = doc.Application.OpenDocumentFile(path);
                                }

                                FilteredElementCollector _familyFilter = new FilteredElementCollector(familyDoc);
                                ICollection<Element> _families = _familyFilter.OfClass(typeof(WallType)).ToElements();

                                // If the template has no type named Name, templateWallType stays null and
                                // reading its Id throws: the transaction is disposed, which rolls it
                                // back, and control goes to the catch that closes the template.
                                foreach (Element element in _families)
                                {
                                    WallType wallType = element as WallType;
                                    if (wallType.Name == name)
                                    {
                                        templateWallType = wallType;
                                        break;
                                    }
                                }

                                // CopyElements writes into doc, so it runs inside a transaction on
                                // that document; passing null applies no transform.
                                using Transaction _tran = new Transaction(doc);

                                _tran.Start("copyFamily");

                                IList<ElementId> _wallIds = new List<ElementId>();
                                _wallIds.Add(templateWallType.Id);

                                CopyPasteOptions _options = new CopyPasteOptions();

                                ElementTransformUtils.CopyElements(familyDoc, _wallIds, doc, null, _options);

                                _tran.Commit();
                                // The template is closed once the copy is committed, so it is not
                                // left open in the session.
                                familyDoc.Close();
                            }

                        }
                        catch
                        {
                            // Closing gets its own try because familyDoc is still null when
                            // opening the template failed, and Close would throw again.
                            try
                            {
                                familyDoc.Close();
                            }
                            catch
                            {
                            }
                        }
                        #region[家族]
                        // Searches again, so the next step runs whether the type was already
                        // present or was just copied, and is skipped when copying failed.
                        FilteredElementCollector _familyFilter3 = new FilteredElementCollector(doc);
                        ICollection<Element> _families3 = _familyFilter3.OfClass(typeof(WallType)).ToElements();

                        foreach (Element element in _families3)
                        {
                            WallType wallType = element as WallType;
                            if (wallType.Name == name)
                            {
                                projectWallType = wallType;
                                break;
                            }
                        }
                        #endregion
                        // Starts and commits a transaction with no changes, then sends the
                        // characters w and a one at a time to the host's main window as WM_CHAR
                        // messages.
                        if (projectWallType != null)
                        {
                            Transaction _tran = new Transaction(doc);
                            _tran.Start("copyFamily");
                            _tran.Commit();
                            m_IntPtr = Process.GetCurrentProcess().MainWindowHandle;
                            SetForegroundWindow(m_IntPtr);
                            byte[] buffer = Encoding.ASCII.GetBytes("wa"); //小写keycode
                            for (int i = 0; i < buffer.Length; i++)
                            {
                                SendMessage(m_IntPtr, WM_CHAR, buffer[i], 0);
                            }
                        }
                    }
                    // Idling keeps firing while the host is idle, so without this reset the same
                    // request would run again on the next tick.
                    browser.IniWriteValue("CONFIG", "CLOSE", "0");
                }
                else if (CLOSE == "3")
                {
                    // CLOSE 3 stops polling by removing the subscription that matches this object
                    // and method, then clears the flag.
                    uiapp.Idling -= new EventHandler<Autodesk.Revit.UI.Events.IdlingEventArgs>(idleUpdate);
                    browser.IniWriteValue("CONFIG", "CLOSE", "0");
                }
            }
            catch
            {
                // Any failure resets the request and deletes every file in the download folder
                // except those whose name contains the wall-template name; files that cannot be
                // deleted are left in place.
                browser.IniWriteValue("CONFIG", "CLOSE", "0");
                File_Local = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\" + "ElbeTor";
                DirectoryInfo root1 = new DirectoryInfo(File_Local + System.IO.Path.DirectorySeparatorChar);
                foreach (FileInfo f in root1.GetFiles())
                {
                    if (f.Name.Contains("系统墙族类型"))
                    {
                        continue;
                    }
                    try
                    {
                        string deletePath = File_Local + "\\" + f.Name;
                        System.IO.File.Delete(deletePath);
                    }
                    catch
                    {

                    }
                }
            }

        }

        #region[家族名称]
        /// <summary>
        /// Captures a name so that a method group can serve as the Where predicate; the comparison
        /// is exact and case-sensitive.
        /// </summary>
        private sealed class FamilyNameClass
        {
            public string FamilyName = null;
            public bool IsFamilyName(Element el)
            {
                return el.Name == FamilyName;
            }
        }
        #endregion
    }
}
