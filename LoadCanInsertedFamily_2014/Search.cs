/*
 * Runs a Revit command that starts a separate browser program and, after that program exits,
 * brings the item named in a shared config file into the active project. Execute goes ahead only
 * when a test GET to a fixed web address succeeds. It then restarts the browser executable from
 * the add-in's Browser folder and hooks idleUpdate onto Revit's Idling event. The request is read
 * from Browser\config.ini (CONFIG keys CLOSE, Name and suffix) and from files left in a folder
 * under roaming application data. Once CLOSE is 1 and the browser process is gone, idleUpdate
 * unhooks itself, loads a family, group or wall type according to suffix, and resets CLOSE.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using _2014227;

namespace LoadCanInsertedFamily_2014
{
    /// <summary>
    /// In manual transaction mode Revit opens no transaction for the command, so every model change
    /// here, including those made later from the Idling handler, starts its own Transaction.
    /// </summary>
    [Regeneration(RegenerationOption.Manual)]
    [Transaction(TransactionMode.Manual)]
    public class Search : IExternalCommand
    {
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_KEYUP = 0x0101;
        private const int WM_SYSKEYUP = 0x0105;
        private const int WM_SYSKEYDOWN = 0x0104;
        private const int WM_CHAR = 0x0102;

        /// <summary>
        /// Revit's main window handle, read just before keystrokes are sent to it.
        /// </summary>
        private IntPtr m_IntPtr;
        // The Idling handler of the last run, unhooked by the next run so that handlers don't pile up.
        private static EventHandler<IdlingEventArgs> hookedIdleUpdate;

        /// <summary>
        /// SetForegroundWindow and SendMessage are used together to bring Revit forward and type
        /// characters into it.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowText")]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);
        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow", CharSet = CharSet.Auto, ExactSpelling = true)]
        public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        public static extern int SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "PostMessage")]
        public static extern bool PostMessage(IntPtr hWnd, int msg, int wParam, int IParam);

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);




        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // When the test request fails or times out, the command returns Succeeded without
            // starting anything.
            CheckServeStatus CSS = new CheckServeStatus();
            CSS.CheckServe("http://www.baidu.com/");
            if (CSS.Status == true)
            {
                // This folder receives the downloaded .rfa and .rvt files. It is created here so
                // that the idle handler's GetFiles calls on it do not throw.
                string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\NBimer";
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                
                // This resolves to Browser\config.ini beside the assembly that holds INIClass; a
                // missing key reads as an empty string, and the file is created on the first
                // write.
                INIClass IC = new INIClass("config.ini", "Browser");
                string ID = IC.IniReadValue("CONFIG", "ID");
                try
                {
                    IC.IniWriteValue("CONFIG", "F", "2");

                    // Kills only the first running process named WinFormDemo or Information and
                    // then stops looking, so a browser left from an earlier run is replaced by a
                    // fresh one.
                    Process[] Processes = Process.GetProcesses();
                    for (int i = 0; i < Processes.Length; i++)
                    {
                        if (Processes[i].ProcessName == "WinFormDemo" || Processes[i].ProcessName == "Information")
                        {
                            Processes[i].Kill();
                            break;
                        }
                    }
                    Assembly a = Assembly.GetExecutingAssembly();
                    string addinFolder = System.IO.Path.GetDirectoryName(a.Location);
                    string open = addinFolder + @"\Browser\WinFormDemo.exe";
                    Process myprocess = Process.Start(open);
                    // hookedIdleUpdate is recorded even when the hook below is skipped because
                    // Process.Start returned null. Removing a handler that is not attached does
                    // nothing, so the next run's removal is then harmless.
                    commandData.Application.Idling -= hookedIdleUpdate;
                    hookedIdleUpdate = idleUpdate;
                    if (myprocess != null)
                    {
                        commandData.Application.Idling += idleUpdate;
                    }
                    
                }
                catch (Exception ex)
                {
                    // A failure while starting the browser is only shown to the user; the command
                    // still reports Succeeded.
                    System.Windows.Forms.MessageBox.Show(ex.Message);
                }

            }
            return Result.Succeeded;
        }



        /// <summary>
        /// Copies the model group called name into doc inside one transaction. The source is the
        /// first file in the exchange folder whose name lacks 系统墙族类型. That file is opened as a
        /// separate document, searched for a Group with exactly that name, copied with CopyElements
        /// and closed. If no group matches, finalGroup stays null and the copy throws; the catch
        /// rolls back, closes the opened file and rethrows to idleUpdate's catch.
        /// </summary>
        private void LoadGroup(UIDocument uidoc, Document doc, string name)
        {
            string path=null;
            Group finalGroup = null;
            Document gDoc = null;
            Transaction transaction = new Transaction(doc, "加载");
            transaction.Start();
            try
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\NBimer";
                DirectoryInfo DF = new DirectoryInfo(path + @"\");
                FileInfo[] Files = DF.GetFiles();
                foreach (FileInfo fi in Files)
                {
                    if (!fi.Name.Contains("系统墙族类型"))
                    {
                        // The path is rebuilt from the name with .rvt stripped and then added
                        // back. The loop breaks after the first matching file, so path is extended
                        // only once.
                        string s = fi.Name.Replace(".rvt", "");
                        path = path + @"\" + s + ".rvt";
                        gDoc = doc.Application.OpenDocumentFile(path);
                        FilteredElementCollector collector = new FilteredElementCollector(gDoc);
                        ICollection<Element> els = collector.OfClass(typeof(Group)).ToElements();
                        foreach (Element e in els)
                        {
                            Group group = e as Group;
                            if (group.Name == name)
                            {
                                finalGroup = group;
                                break;
                            }
                        }

                        IList<ElementId> copiedElements = new List<ElementId>();
                        copiedElements.Add(finalGroup.Id);
                        ElementTransformUtils.CopyElements(gDoc, copiedElements, doc, null, new CopyPasteOptions());
                        gDoc.Close();
                        break;
                    }

                }

                transaction.Commit();
            }
            catch
            {
                transaction.RollBack();
                // gDoc is still null if the failure came before the file opened. Any error from
                // this close is ignored so that the original exception is the one rethrown.
                try { gDoc.Close(); }
                catch { }
                throw;
            }


        }

        /// <summary>
        /// Runs on each idle tick while hooked and rereads the config every time, so it keeps
        /// polling until a request is ready. Work happens only when CLOSE is 1 and no WinFormDemo
        /// process is running. For example, CLOSE=1 while the browser is still open does nothing,
        /// and the first tick after the browser exits does the load.
        /// </summary>
        void idleUpdate(object sender, IdlingEventArgs args)
        {
            UIApplication uiapp = sender as UIApplication;
            UIDocument uiDoc = uiapp.ActiveUIDocument;
            // With no open project there is nothing to load into; the handler stays hooked and
            // tries again on a later tick.
            if (uiDoc == null) return;
            Document doc = uiDoc.Document;
            Document gDoc = null;
            Family finalF = null;
            
            FamilySymbol fs = null;
            string path=null;
            Boolean openWeb = false;
            string familyName=null;
            INIClass IC = new INIClass("config.ini", "Browser");
            string CLOSE = IC.IniReadValue("CONFIG", "CLOSE");
            string name=IC.IniReadValue("CONFIG", "Name");
            string suffix = IC.IniReadValue("CONFIG", "suffix");

            foreach (Process process in Process.GetProcesses())
            {
                if (process.ProcessName == "WinFormDemo")
                {
                    openWeb = true;
                    break;
                }
            }
            try
            {
                if (CLOSE == "1" && !openWeb)
                {
                    // The handler is unhooked before the work starts, so a request is acted on
                    // once even when a later step throws.
                    uiapp.Idling -= idleUpdate;
                    // When suffix is "rfa", the first .rfa in the exchange folder is loaded as a
                    // family, one of its types is placed, and then the .rfa files are deleted.
                    if (suffix == "rfa")
                    {

                        Transaction transaction1 = new Transaction(doc, "加载");
                        transaction1.Start();
                        try
                        {
                            path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\NBimer";
                            DirectoryInfo DF = new DirectoryInfo(path + @"\");
                            FileInfo[] Files = DF.GetFiles();

                            foreach (FileInfo fi in Files)
                            {
                                if (fi.Name.EndsWith(".rfa"))
                                {
                                    String ss = fi.Name.Replace(".rfa", "");
                                    familyName = ss;
                                    path = path + @"\" + ss + ".rfa";
                                    doc.LoadFamily(path, out finalF);
                                    break;
                                }
                            }

                            // If finalF is still null after the loop, the family is looked up
                            // among the project's families by the file's base name. First() throws
                            // when nothing matches, including when no .rfa existed and familyName
                            // is still null; the transaction then rolls back and the outer catch
                            // runs.
                            if (finalF == null)
                            {
                                FilteredElementCollector collector = new FilteredElementCollector(doc);
                                ICollection<Element> familyCollection = collector.OfClass(typeof(Family)).ToElements();
                                IEnumerable<Element> families = from el in familyCollection where el.Name == familyName select el;
                                finalF = families.First() as Family;
                            }



                            // The first family type in iteration order is the one offered for
                            // placement.
                            foreach (FamilySymbol symbol in finalF.Symbols)
                            {
                                fs = symbol;
                                break;
                            }


                        }
                        catch
                        {
                            transaction1.RollBack();
                            throw;
                        }
                        // The transaction is committed before the placement prompt so that none is
                        // open while the user places the instance.
                        transaction1.Commit();



                        // If this throws, the outer catch does the cleanup instead of the loop
                        // below.
                        uiDoc.PromptForFamilyInstancePlacement(fs);






                        // After placement returns, every .rfa left in the exchange folder is
                        // deleted; other files stay.
                        path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\NBimer";
                        DirectoryInfo DF2 = new DirectoryInfo(path + @"\");
                        FileInfo[] Files2 = DF2.GetFiles();
                        foreach (FileInfo fi1 in Files2)
                        {
                            if (fi1.Name.EndsWith(".rfa"))
                            {
                                String ss = fi1.Name.Replace(".rfa", "");
                                string filePath = path + @"\" + ss + ".rfa";
                                File.Delete(filePath);
                            }
                        }


                    }
                    else if (suffix == ".rvt")
                    {
                        LoadGroup(uiDoc, doc, name);
                        path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\NBimer";
                        DirectoryInfo DF = new DirectoryInfo(path + @"\");
                        FileInfo[] Files = DF.GetFiles();
                        foreach (FileInfo fi in Files)
                        {
                            // Contains("rvt") matches anywhere in the name. Files named with
                            // 系统墙族类型 are kept, because the wall branch below prefers that copy.
                            if (fi.Name.Contains("rvt") && !fi.Name.Contains("系统墙族类型"))
                            {
                                String ss = fi.Name.Replace(".rvt", "");
                                string filePath = path + @"\" + ss + ".rvt";
                                File.Delete(filePath);
                            }
                        }


                    }
                    else
                    {
                        // Any other suffix treats Name as a wall type. The template is 系统墙族类型.rvt
                        // in the exchange folder when that file exists (sourcePath2), otherwise
                        // the copy in the add-in's Browser\rvt folder. The template is opened only
                        // when the project has no wall type with that exact name.
                        Assembly a = Assembly.GetExecutingAssembly();
                        string addinFolder = System.IO.Path.GetDirectoryName(a.Location);
                        string sourcePath = addinFolder + @"\Browser\rvt\" + "系统墙族类型" + ".rvt";
                        string sourcePath2 = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\NBimer" + @"\" + "系统墙族类型" + ".rvt";
                        WallType templateWallType = null;
                        WallType projectWallType = null;



                        FilteredElementCollector collector1 = new FilteredElementCollector(doc);
                        ICollection<Element> wallTypes1 = collector1.OfClass(typeof(WallType)).ToElements();
                        bool exists = false;
                        foreach (Element e in wallTypes1)
                        {
                            WallType f = e as WallType;
                            if (f.Name == name)
                            {
                                exists = true;
                                break;
                            }

                        }
                        try
                        {
                            if (!exists)
                            {
                                if (System.IO.File.Exists(sourcePath2))
                                {
                                    gDoc = doc.Application.OpenDocumentFile(sourcePath2);
                                }
                                else
                                {
                                    gDoc = doc.Application.OpenDocumentFile(sourcePath);
                                }
                                collector1 = new FilteredElementCollector(gDoc);
                                wallTypes1 = collector1.OfClass(typeof(WallType)).ToElements();
                                foreach (Element e in wallTypes1)
                                {
                                    WallType f = e as WallType;
                                    if (f.Name == name)
                                    {
                                        templateWallType = f;
                                        break;
                                    }

                                }

                                using Transaction ts = new Transaction(doc);
                                // The using declaration above disposes ts when this if block ends,
                                // including when CopyElements throws.
                                ts.Start("copyFamily");
                                IList<ElementId> copiedElements = new List<ElementId>();
                                // If no template wall type has that name, templateWallType is null
                                // and this line throws.
                                copiedElements.Add(templateWallType.Id);
                                ElementTransformUtils.CopyElements(gDoc, copiedElements, doc, null, new CopyPasteOptions());
                                ts.Commit();
                                gDoc.Close();
                            }

                        }
                        catch
                        {
                            // A copy failure is swallowed after trying to close gDoc, so the
                            // project lookup below still runs; it finds nothing if the copy did
                            // not happen.
                            try
                            {
                                gDoc.Close();
                            }
                            catch { }

                        }


                        FilteredElementCollector collector = new FilteredElementCollector(doc);
                        ICollection<Element> wallTypes = collector.OfClass(typeof(WallType)).ToElements();
                        foreach (Element e in wallTypes)
                        {
                            WallType f = e as WallType;
                            if (f.Name == name)
                            {
                                projectWallType = f;
                                break;
                            }

                        }


                        if (projectWallType != null)
                        {


                            Transaction tss = new Transaction(doc);
                            tss.Start("copyFamily");
                            tss.Commit();


                            // Revit's own main window is brought forward, then each ASCII byte of
                            // "wa" is sent as a WM_CHAR message, so Revit receives the two
                            // characters as if they were typed.
                            m_IntPtr = Process.GetCurrentProcess().MainWindowHandle;
                            SetForegroundWindow(m_IntPtr); //把窗口调到最前端
                            byte[] buffer = Encoding.ASCII.GetBytes("wa");
                            for (int i = 0; i < buffer.Length; i++)
                            {
                                SendMessage(m_IntPtr, WM_CHAR, buffer[i], 0);

                            }
                        }

                    }

                    // Reset after a handled request so that a later hook does not act on the same
                    // CLOSE=1.
                    IC.IniWriteValue("CONFIG", "CLOSE", "0");
                }
            }
            catch
            {
                // On any failure the handler unhooks, resets CLOSE, and deletes every file in the
                // exchange folder except those named with 系统墙族类型. Each delete has its own try, so
                // one locked file does not stop the rest.
                uiapp.Idling -= idleUpdate;
                IC.IniWriteValue("CONFIG", "CLOSE", "0");
                path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\NBimer";
                DirectoryInfo DF2 = new DirectoryInfo(path + @"\");
                FileInfo[] Files2 = DF2.GetFiles();
                foreach (FileInfo fi1 in Files2)
                {
                    if (!fi1.Name.Contains("系统墙族类型"))
                    {
                        try
                        {
                            string filePath = path + @"\" + fi1.Name;
                            File.Delete(filePath);
                        }
                        catch { }
                    }

                }
            }

        }



    }

}
