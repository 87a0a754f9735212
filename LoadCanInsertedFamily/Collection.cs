/*
 * A ribbon command that, once checkserve.Status is true, either brings a running Collection
 * process to the front or starts Browser\Collection.exe beside the add-in DLL, and then attaches a
 * Revit Idling handler. That handler polls the config read through INIClass for the CLOSE, Name
 * and suffix keys. CLOSE "1" runs one action chosen by suffix: load and place the first downloaded
 * .rfa, open a downloaded .rvt matching Name, or copy in the wall type Name and start the wall
 * tool. CLOSE "3" detaches the handler. Each handled tick writes CLOSE back to "0", so a request
 * runs once.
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
    /// Manual mode means Revit opens no transaction around Execute; the model edits happen later in
    /// idleUpdate, each inside its own Transaction.
    /// </summary>
    [Transaction(TransactionMode.Manual)]//这个是外部命令一定需要的
    [Regeneration(RegenerationOption.Manual)]
    public class Collection : IExternalCommand
    {
        /// <summary>
        /// Win32 message codes; only WM_CHAR (258, which is 0x102) is used, by the wall branch of
        /// idleUpdate.
        /// </summary>
        private const int WM_KEYDOWN = 0x100;
        private const int WM_KEYUP = 0x101;
        private const int WM_SYSKEYUP = 0x105;
        private const int WM_SYSKEYDOWN = 0x104;
        private const int WM_CHAR = 258;
        /// <summary>
        /// Handle of Revit's own main window, filled in just before the wall branch sends
        /// keystrokes to it.
        /// </summary>
        private IntPtr m_IntPtr;
        [DllImport("user32.dll", EntryPoint = "GetWindowText")]
        public static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder lpString, int nMaxCount);
        [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto, EntryPoint = "GetForegroundWindow")]
        public static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Used both to raise an already running Collection window and to raise Revit's main window
        /// before typing into it.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        public static extern int SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll", EntryPoint = "PostMessage")]
        public static extern bool PostMessage(IntPtr hWnd, int msg, int wParam, int IParam);
        /// <summary>
        /// SendMessage is synchronous: it returns only after the window procedure has handled the
        /// message, so successive characters arrive in order.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(
        IntPtr hWnd,      // handle to destination window
        int Msg,       // message
        int wParam,    // first message parameter
        int lParam     // second message parameter
        );
        //导入ShowWindow
        [DllImport("user32.DLL", EntryPoint = "ShowWindow")]

        private static extern bool ShowWindow(IntPtr handler, int nCmdShow);//设置窗口的显示状态
        // The Idling handler of the last run, unhooked by the next run so that handlers don't pile up.
        protected static EventHandler<Autodesk.Revit.UI.Events.IdlingEventArgs> hookedIdleUpdate;
        /// <summary>
        /// When checkserve.Status is false, nothing is touched and the command still reports
        /// success.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            //网络是否联通
           
            CheckServeStatus checkserve = new CheckServeStatus();
            checkserve.CheckServe(@"http://www.baidu.com/");
            if (checkserve.Status)
            {

                //Revit安全本地路径
                string appDataPath = null;
                // The download folder must exist because idleUpdate and LoadGroup call GetFiles on
                // it, which throws for a missing folder.
                appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\NBimer";
                if (!Directory.Exists(appDataPath))
                {
                    Directory.CreateDirectory(appDataPath);
                }
                INIClass Config = new INIClass("config.ini", "Browser");
                string ID = Config.IniReadValue("CONFIG", "ID");
                try
                {
                    // This entry point writes F as "2", Command.Execute writes "1" and
                    // Ribbon.SetValue writes "3", so each launch leaves a different F value in the
                    // config.
                    Config.IniWriteValue("CONFIG", "F", "2");
                    bool isCollectionExists = false;
                    Process[] process = Process.GetProcesses();
                    for (int i = 0; i < process.Length; i++)
                    {
                        // ProcessName carries no ".exe" extension, so this matches a running
                        // Collection.exe; the loop stops at the first match.
                        if (process[i].ProcessName == "Collection")
                        {
                            if (process[i].ProcessName == "Collection")
                            {

                                isCollectionExists = true;
                                // nCmdShow 1 is SW_SHOWNORMAL, which restores a minimized window
                                // before it is brought forward.
                                ShowWindow(process[i].MainWindowHandle, 1);
                                SetForegroundWindow(process[i].MainWindowHandle);
                                break;
                            }
                            else
                            {
                                process[i].Kill();
                                break;
                            }
                        }
                    }
                    // Removes the handler stored by the previous run before storing this one. The
                    // field is static and inherited by Command, so pressing either button twice
                    // still leaves one idleUpdate attached; removing a delegate that was never
                    // added does nothing.
                    commandData.Application.Idling -= hookedIdleUpdate;
                    // The stored delegate equals the one added below (same instance, same method),
                    // which is what lets the next run's -= find it.
                    hookedIdleUpdate = idleUpdate;
                    if (!isCollectionExists)
                    {
                        Assembly a = Assembly.GetExecutingAssembly();
                        string revitDirectory = System.IO.Path.GetDirectoryName(a.Location);

                        // The executable is looked up in the Browser subfolder beside the add-in
                        // DLL.
                        string Collection = revitDirectory + @"\Browser\Collection.exe";
                        Process myprocess = Process.Start(@Collection);
                        // Idling is attached only when Process.Start returned a process object; on
                        // null the handler is stored but stays unsubscribed.
                        if (myprocess != null)
                        {
                            commandData.Application.Idling += idleUpdate;
                        }
                    }
                    else
                    {
                        // The window already runs, so only the handler is attached and nothing new
                        // is started.
                        commandData.Application.Idling += idleUpdate;


                    }

                }
                catch (Exception ex)
                {
                    // A failure while scanning or starting processes is only shown; Execute still
                    // returns Succeeded.
                    MessageBox.Show(ex.Message);
                }
            }
            return Result.Succeeded;
        }
        /// <summary>
        /// Opens a downloaded project whose file name, up to its first underscore, equals name.
        /// Example: name "Lobby" and file "Lobby_12.rvt" give fname "Lobby_12", whose part before
        /// '_' is "Lobby", so that file is opened and the scan stops.
        /// </summary>
        private void LoadGroup(UIApplication uiApp, Document doc, string name)
        {
            string appDataPath = null;
            string familyName2 = null;
            try
            {
                appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\NBimer";
                DirectoryInfo folder = new DirectoryInfo(appDataPath + "\\");
                FileInfo[] fileInfo = folder.GetFiles();

                foreach (FileInfo NextFile in fileInfo)
                {
                    // The 系统墙族类型 template files are never opened this way.
                    if (!NextFile.Name.Contains("系统墙族类型"))
                    {
                        if (NextFile.Name.Contains("_") && NextFile.Name.EndsWith(".rvt"))
                        {



                            try
                            {
                                string fname = NextFile.Name.Replace(".rvt", "");
                                familyName2 = fname;
                                familyName2 = familyName2.Split('_')[0];
                                if (familyName2 == name)
                                {
                                    appDataPath = appDataPath + "\\" + fname + ".rvt";
                                    // Process.Start on a .rvt path opens it through the shell's
                                    // file association, not through the Revit API.
                                    Process myprocess = Process.Start(appDataPath);
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure on one file is shown and the scan continues with the
                                // next file.
                                MessageBox.Show(ex.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when the folder itself cannot be listed, for example when it is missing.
                MessageBox.Show(ex.Message);
            }


        }
        /// <summary>
        /// Runs on every Revit idle tick while attached. Each call re-reads CLOSE, Name and suffix,
        /// so a value written to the config is picked up on the next tick; ticks with any other
        /// CLOSE value do nothing.
        /// </summary>
        protected void idleUpdate(object sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
        {
            UIApplication uiApp = sender as UIApplication;
            UIDocument uidoc = uiApp.ActiveUIDocument;
            // With no active document the tick is skipped and CLOSE is left as it is, so the
            // request waits for a later tick.
            if (uidoc == null) return;
            Document doc = uidoc.Document;
            Document doc2 = null;
            //定义族
            Family family = null;
            FamilySymbol familySymbol = null;
            string appDataPath = null;
            bool openWeb = false;
            string FamilyName = null;
            INIClass Config = new INIClass("config.ini", "Browser");
            string CLOSE = Config.IniReadValue("CONFIG", "CLOSE");
            string name = Config.IniReadValue("CONFIG", "Name");
            string suffix = Config.IniReadValue("CONFIG", "suffix");
            try
            {
                // CLOSE "1" marks a pending request; whichever branch runs, CLOSE is reset to "0"
                // afterwards, either at the end of this block or in the outer catch.
                if (CLOSE == "1" && !openWeb)
                {
                    if (suffix == "rfa")
                    {
                        // The family load gets its own transaction, committed before placement is
                        // prompted.
                        Transaction t = new Transaction(doc, "加载");
                        t.Start();
                        try
                        {
                            appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\NBimer";
                            DirectoryInfo folder = new DirectoryInfo(appDataPath + "\\");
                            FileInfo[] fileInfo = folder.GetFiles();

                            // Only the first .rfa in GetFiles order is loaded; FamilyName keeps
                            // its name without extension, e.g. "Door_A.rfa" gives "Door_A".
                            foreach (FileInfo NextFile in fileInfo)
                            {
                                if (!NextFile.Name.EndsWith(".rfa")) continue;
                                string fname = NextFile.Name.Replace(".rfa", "");
                                FamilyName = fname;
                                appDataPath = appDataPath + "\\" + fname + ".rfa";
                                doc.LoadFamily(appDataPath, out family);
                                break;
                            }
                            // family stays null when no .rfa was found or LoadFamily gave no
                            // family back; the code then looks for an already loaded family with
                            // that name.
                            if (family == null)
                            {
                                //选择所有族类型模版   
                                FilteredElementCollector collector1 = new FilteredElementCollector(doc);
                                ICollection<Element> collection = collector1.OfClass(typeof(Family)).ToElements();
                                // First throws when nothing matches, including when no .rfa
                                // existed and FamilyName is null; the catch below then handles it.
                                family = collection.Where(el => el.Name == FamilyName).First() as Family;
                            }

                            //选择FamilySymbol
                            familySymbol = doc.GetElement(family.GetFamilySymbolIds().ElementAt(0)) as FamilySymbol;
                        }

                        catch
                        {
                            // Rolling back leaves the document unchanged, and rethrowing sends
                            // control to the outer catch, which resets CLOSE and clears the
                            // download folder.
                            t.RollBack();
                            throw;
                        }
                        // Commit comes before the placement prompt, so the prompt runs with no
                        // transaction open; the user places instances of the family's first type.
                        t.Commit();
                        uidoc.PromptForFamilyInstancePlacement(familySymbol);
                        // Once placement returns, every .rfa in the folder is deleted, not only
                        // the one just loaded; a prompt that throws skips this and goes to the
                        // outer catch.
                        appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\NBimer";
                        DirectoryInfo downloadFolder = new DirectoryInfo(appDataPath + "\\");
                        FileInfo[] downloads = downloadFolder.GetFiles();

                        foreach (FileInfo NextFile in downloads)
                        {
                            if (NextFile.Name.EndsWith(".rfa"))
                            {

                                string fname = NextFile.Name.Replace(".rfa", "");
                                string uri = appDataPath + "\\" + fname + ".rfa";
                                File.Delete(uri);

                            }
                        }


                    }
                    else if (suffix == ".rvt")
                    {
                        // This branch requires suffix to be exactly ".rvt", with the dot; Name is
                        // the file prefix LoadGroup looks for.
                        LoadGroup(uiApp, doc, name);
                    }
                    else            //自动放置墙
                    {
                        // Any other suffix selects the wall path, where Name is the wall type to
                        // make current and draw.
                        Assembly a = Assembly.GetExecutingAssembly();
                        string revitDirectory = System.IO.Path.GetDirectoryName(a.Location);
                        string path = revitDirectory + @"\Browser\rvt\系统墙族类型.rvt";


                        // A template copy in the download folder, when present, is opened in
                        // preference to the one shipped under Browser\rvt.
                        string appDataPath1 = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\NBimer\系统墙族类型.rvt";

                        WallType sym = null;
                        WallType sym2 = null;
                        FilteredElementCollector collector1 = new FilteredElementCollector(doc);
                        ICollection<Element> collection = collector1.OfClass(typeof(WallType)).ToElements();
                        bool exists = false;
                        // Exact, case-sensitive name match; when the type already exists in doc,
                        // no template is opened or copied.
                        foreach (Element ec in collection)
                        {
                            WallType item1 = ec as WallType;
                            if (item1.Name == name)
                            {
                                exists = true;
                                break;
                            }


                        }
                        try
                        {
                            if (!exists)  //不存在
                            {
                                if (System.IO.File.Exists(appDataPath1))
                                {
                                    doc2 = doc.Application.OpenDocumentFile(appDataPath1);
                                }
                                // 找到所需的类型在打开的文档中，
                                else
                                {
                                    doc2 = doc.Application.OpenDocumentFile(path);
                                }
                                // Finds the same-named type in the template; sym stays null when
                                // none matches, and then sym.Id throws into the catch below.
                                FilteredElementCollector collector2 = new FilteredElementCollector(doc2);
                                ICollection<Element> collection2 = collector2.OfClass(typeof(WallType)).ToElements();
                                foreach (Element ec in collection2)
                                {
                                    WallType item = ec as WallType;
                                    if (item.Name == name)
                                    {
                                        sym = item;
                                        break;
                                    }


                                }

                                using Transaction t3 = new Transaction(doc);
                                t3.Start("copyFamily");
                                IList<ElementId> ids = new List<ElementId>();
                                ids.Add(sym.Id);
                                // A null transform copies the type as is from the template into
                                // the active document.
                                ElementTransformUtils.CopyElements(doc2, ids, doc, null, new CopyPasteOptions());
                                t3.Commit();
                                // The template is closed right after the copy; on failure the
                                // catch below closes it instead.
                                doc2.Close();
                            }
                        }
                        catch
                        {
                            // A failed copy is swallowed so the code still tries to use a type of
                            // that name already in doc; doc2 may be null here, which the inner
                            // catch absorbs.
                            try { doc2.Close(); }
                            catch { }
                        }
                        // Looks the type up again in doc, so both the already present and the just
                        // copied cases end with sym2 set.
                        FilteredElementCollector collector3 = new FilteredElementCollector(doc);
                        ICollection<Element> collection3 = collector3.OfClass(typeof(WallType)).ToElements();
                        foreach (Element ec in collection3)
                        {
                            WallType item = ec as WallType;
                            if (item.Name == name)
                            {
                                sym2 = item;
                                break;
                            }


                        }
                        if (sym2 != null)

                        {
                            Transaction t4 = new Transaction(doc);
                            t4.Start("copyFamily");
                            // Making it the default wall type means the next wall drawn uses it.
                            doc.SetDefaultElementTypeId(ElementTypeGroup.WallType, sym2.Id);
                            t4.Commit();
                            m_IntPtr = Process.GetCurrentProcess().MainWindowHandle;
                            SetForegroundWindow(m_IntPtr);

                            // The ASCII bytes of "wa" go to Revit's main window as WM_CHAR
                            // messages, typing WA, which Revit's default keyboard shortcuts map to
                            // the Wall tool.
                            byte[] OpenText = System.Text.Encoding.ASCII.GetBytes("wa");
                            for (int i = 0; i < OpenText.Length; i++)
                            {
                                SendMessage(m_IntPtr, WM_CHAR, OpenText[i], 0);
                            }

                        }

                    }


                    // Reset after any of the three branches so the same request is not run again
                    // on the next tick.
                    Config.IniWriteValue("CONFIG", "CLOSE", "0");
                }
                else if (CLOSE == "3")// 结束程序
                {
                    // CLOSE "3" detaches this handler; only another run of a launching command
                    // attaches it again.
                    uiApp.Idling -= idleUpdate;
                    Config.IniWriteValue("CONFIG", "CLOSE", "0");
                }
            }

            catch
            {
                // On any failure: reset CLOSE, close a template that may still be open, then
                // delete every file in the download folder except the 系统墙族类型 files, each deletion
                // failing quietly.
                Config.IniWriteValue("CONFIG", "CLOSE", "0");
                try { doc2.Close(); }
                catch { }
                appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\NBimer";
                DirectoryInfo downloadFolder = new DirectoryInfo(appDataPath + "\\");
                FileInfo[] downloads = downloadFolder.GetFiles();

                foreach (FileInfo NextFile in downloads)
                {
                    if (!NextFile.Name.Contains("系统墙族类型"))
                    {
                        try
                        {
                            string uri = appDataPath + "\\" + NextFile.Name;
                            File.Delete(uri);
                        }
                        catch { }
                    }
                }
            }
        }

    }
}
