/*
 * Opens the Collection companion window, or restores it when a process of that name is already
 * running, and then hooks idleUpdate to the host's Idling event so the shared settings are read on
 * each idle tick. The launch and subscription steps sit inside a try that shows any error in a
 * message box, and nothing happens at all unless the connection check succeeds. idleUpdate acts
 * on CLOSE 1 by placing a downloaded family, opening a matching project through LoadGroup, or
 * copying a wall type from a template, according to suffix. It acts on CLOSE 3 by unhooking itself, and it always
 * writes CLOSE back to 0 after acting.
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
    /// With manual transaction mode no transaction is supplied by the host; each change to the
    /// model below opens and commits one explicitly.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Collection : IExternalCommand
    {
        private const int WM_KEYDOWN = 0x100;
        private const int WM_KEYUP = 0x101;
        private const int WM_SYSKEYUP = 0x105;
        private const int WM_SYSKEYDOWN = 0x104;
        /// <summary>
        /// WM_CHAR is the message code used with SendMessage to deliver single characters to a
        /// window.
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
        /// SendMessage waits until the receiving window processes each message, keeping the sent
        /// characters in sequence.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        [DllImport("user32.DLL", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(IntPtr handler, int nCmdShow);//只要记住nCmdShow为3表示最大化，6为最小化，1为正常(也可能是3)。
        /// <summary>
        /// Handle of the window that receives the characters sent once a wall type is present in
        /// the project.
        /// </summary>
        private IntPtr m_IntPtr;
        /// <summary>
        /// The Idling handler of the last run; the next run unhooks it, so that handlers don't pile up.
        /// </summary>
        private static EventHandler<Autodesk.Revit.UI.Events.IdlingEventArgs> hookedIdleUpdate;

        /// <summary>
        /// Invoked on each run of the command; the result is Succeeded in every path, including a
        /// failed connection check or a launch error.
        /// </summary>
        public Result Execute(
          ExternalCommandData commandData,
          ref string message,
          ElementSet elements)
        {

            // When Status is false, no folder is created, no window is opened and no polling
            // starts.
            var m_CheckServeStatus = new CheckServeStatus();
            m_CheckServeStatus.CheckServe("http://www.baidu.com/");
            if (m_CheckServeStatus.Status)
            {
                // Shared download folder; it is created up front so that directory listings in
                // idleUpdate and LoadGroup do not fail on a missing path.
                string File_Local = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\" + "ElbeTor";
                if (!System.IO.Directory.Exists(File_Local))
                {
                    System.IO.Directory.CreateDirectory(File_Local);
                }

                bool isCollectionExists = false;
                INIClass browser = new INIClass("config.ini", "Browser");
                string id = browser.IniReadValue("CONFIG", "ID");
                // Errors from launching or subscribing are shown, e.g. a missing executable.
                try
                {

                    // Writes 2 under key F; the Command class writes 1 to the same key.
                    browser.IniWriteValue("CONFIG", "F", "2");
                    // Every process named Collection is restored and brought to the front, because
                    // this loop has no break; isCollectionExists records that at least one was found.
                    Process[] myProcesses = Process.GetProcesses();
                    for (int i = 0; i < myProcesses.Length; i++)
                    {

                        if ("Collection" == myProcesses[i].ProcessName)
                        {
                            if (myProcesses[i].ProcessName == "Collection")
                            {
                                isCollectionExists = true;
                                ShowWindow(myProcesses[i].MainWindowHandle, 1);
                                SetForegroundWindow(myProcesses[i].MainWindowHandle);
                            }
                            else
                            {
                                myProcesses[i].Kill();
                            }
                        }
                    }
                    commandData.Application.Idling -= hookedIdleUpdate;
                    hookedIdleUpdate = idleUpdate;
                    if (!isCollectionExists)
                    {
                        // Derives the add-in folder as the directory of the assembly path.
                        // Example: D:\Tools\Lib.dll gives D:\Tools, so the target is
                        // D:\Tools\Browser\Collection.exe.
                        var that = System.Reflection.Assembly.GetExecutingAssembly();
                        string thatPath = that.Location;
                        string ApplicationRootPath = System.IO.Path.GetDirectoryName(thatPath);
                        string Browser_path = ApplicationRootPath + @"\Browser\Collection.exe";
                        System.Diagnostics.Process file = System.Diagnostics.Process.Start(Browser_path);
                        // Idle polling is attached only when Process.Start hands back a process
                        // object.
                        if (file != null)
                        {
                            commandData.Application.Idling += new EventHandler<Autodesk.Revit.UI.Events.IdlingEventArgs>(idleUpdate);
                        }
                    }
                    else
                    {
                        // A Collection window already exists, so polling is attached without
                        // starting another one.
                        commandData.Application.Idling += new EventHandler<Autodesk.Revit.UI.Events.IdlingEventArgs>(idleUpdate);
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message);
                }
            }
            return Result.Succeeded;
        }

        /// <summary>
        /// Scans the download folder for a project file whose prefix before the first underscore
        /// equals name, then lets the shell open that file. Files without an underscore, those
        /// containing the wall-template name and those that are not project files (.rvt) are
        /// ignored. Example: Gate_A.rvt becomes Gate_A, its
        /// prefix is Gate, and it is opened for name Gate. Per-file errors are skipped silently,
        /// and a folder error is reported in a message box.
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
        /// Called repeatedly while the host is idle; it does real work only when CLOSE reads 1 or
        /// 3, and only while a project is open: until then a pending request waits.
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

            // Carries the downloaded family name into the predicate used for the fallback lookup.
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
                // A pending request is signalled by CLOSE 1. A suffix of exactly rfa selects
                // family placement, exactly .rvt selects opening a project, and any other value
                // selects copying the wall type named by Name.
                if (CLOSE == "1" && !openWeb)
                {
                    if (suffix == "rfa")
                    {
                        // Loading a family modifies the project, which requires an active
                        // transaction.
                        Transaction _family_trans = new Transaction(doc, "加载");
                        _family_trans.Start();
                        try
                        {
                        File_Local = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\" + "ElbeTor";

                        DirectoryInfo root = new DirectoryInfo(File_Local + System.IO.Path.DirectorySeparatorChar);
                        // Uses the first family file (.rfa). Example: Column.rfa yields the name
                        // Column and the path <folder>\Column.rfa.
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

                        // When the family already exists in the project, LoadFamily gives no
                        // family back, so it is looked up among loaded families by exact name. If
                        // none matches, First throws into the catch, which rolls the transaction
                        // back and hands the error to the outer catch.
                        if (family == null)
                        {
                            FilteredElementCollector _familyFilter = new FilteredElementCollector(doc);
                            ICollection<Element> _families = _familyFilter.OfClass(typeof(Family)).ToElements();
                            IEnumerable<Element> _fs = _families.Where(c.IsFamilyName);
                            family = _fs.First() as Family;
                        }

                        // Placement uses only the family's first type.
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



                        // The commit must come before the prompt, since interactive placement
                        // cannot start inside an open transaction.
                        _family_trans.Commit();

                        // Waits for the user to finish placing. An exception here, such as on
                        // cancel, lands in the outer catch, which resets CLOSE and empties the
                        // download folder.
                        uidoc.PromptForFamilyInstancePlacement(symbol);


                        File_Local = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\" + "ElbeTor" ;
                        DirectoryInfo root1 = new DirectoryInfo(File_Local + System.IO.Path.DirectorySeparatorChar);
                        // Removes every family file (.rfa) once placement ends, so a later request
                        // cannot pick up an older download first.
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
                        // Name is matched against each file's prefix before the first underscore.
                        LoadGroup(uiapp, doc, name);
                    }
                    else
                    {
                        var that = System.Reflection.Assembly.GetExecutingAssembly();
                        // 方便起见，直接用Location属性获取dll路径，其他寻找相对location的文件夹都是事先确定好的不会变
                        var thatPath = that.Location;
                        // 获得dll所在的目录（文件夹）的目录路径！也就是xxx，父目录
                        string ApplicationRootPath = System.IO.Path.GetDirectoryName(thatPath);
                        // Fallback template next to the add-in; the download folder's copy at
                        // familyPath is tried first.
                        string path = ApplicationRootPath + @"\Browser\rvt\系统墙族类型.rvt";
                        string familyPath = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\" + "ElbeTor" + "\\" + "系统墙族类型.rvt";
                        WallType templateWallType = null;
                        WallType projectWallType = null;

                        #region[家族]
                        // If the project already holds a wall type called Name, the copy step is
                        // skipped.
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
                                // The downloaded template copy wins over the shipped one; cleanup
                                // loops skip files carrying that template name, so the copy is
                                // kept.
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

                                // When no wall type in the template is called Name, templateWallType is
                                // left null, reading its Id throws, the transaction is disposed and
                                // so rolled back, and the catch below closes the template.
                                foreach (Element element in _families)
                                {
                                    WallType wallType = element as WallType;
                                    if (wallType.Name == name)
                                    {
                                        templateWallType = wallType;
                                        break;
                                    }
                                }

                                // The destination document needs its own transaction for
                                // CopyElements; the null argument means no transform is applied.
                                using Transaction _tran = new Transaction(doc);

                                _tran.Start("copyFamily");

                                IList<ElementId> _wallIds = new List<ElementId>();
                                _wallIds.Add(templateWallType.Id);

                                CopyPasteOptions _options = new CopyPasteOptions();

                                ElementTransformUtils.CopyElements(familyDoc, _wallIds, doc, null, _options);

                                _tran.Commit();
                                // Closes the template right after a successful commit so it does
                                // not remain open.
                                familyDoc.Close();
                            }

                        }
                        catch
                        {
                            // A separate try is needed because familyDoc is null if opening
                            // failed, and calling Close would throw a second time.
                            try
                            {
                                familyDoc.Close();
                            }
                            catch
                            {
                            }
                        }
                        #region[家族]
                        // A fresh lookup covers both cases, type already present or just copied,
                        // and finds nothing when the copy failed.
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
                        // An empty transaction is started and committed, then w and a are sent to
                        // the host's main window as two WM_CHAR messages.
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
                    // Clears the request; otherwise the next idle tick would repeat it, since
                    // Idling fires continuously while the host is idle.
                    browser.IniWriteValue("CONFIG", "CLOSE", "0");
                }
                else if (CLOSE == "3")
                {
                    // Removes the subscription bound to this object's idleUpdate, ending the
                    // polling, and clears the flag.
                    uiapp.Idling -= new EventHandler<Autodesk.Revit.UI.Events.IdlingEventArgs>(idleUpdate);
                    browser.IniWriteValue("CONFIG", "CLOSE", "0");
                }
            }
            catch
            {
                // On any error the request is cleared and all downloads are deleted except files
                // whose name contains the wall-template name; a file that fails to delete is
                // skipped.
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
        /// Holds one name so its method can be passed to Where; matching uses exact, case-sensitive
        /// string equality.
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
