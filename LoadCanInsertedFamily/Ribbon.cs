/*
 * Add-in entry point that builds the ribbon tab at startup and cleans up at shutdown. OnStartup
 * creates three panels whose buttons name the command classes by full type name, plus a search box
 * whose Enter handler, SetValue, saves the keyword, restarts Browser\WinFormDemo.exe and attaches
 * this class's own idleUpdate. That handler follows the same CLOSE, Name and suffix protocol as
 * Collection.idleUpdate. A DocumentClosing and DocumentClosed pair deletes certain project files
 * once they close, and OnShutdown kills the helper processes.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Reflection;

using _2014227;
using System.Windows.Forms;

namespace LoadCanInsertedFamily
{
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Journaling(JournalingMode.NoCommandData)]
    [Autodesk.Revit.Attributes.Regeneration(RegenerationOption.Manual)]
    class Ribbon: IExternalApplication
    {
        /// <summary>
        /// Full path of the add-in DLL; every PushButtonData passes it so Revit knows which
        /// assembly holds the command class.
        /// </summary>
        private static String AddInPath = typeof(Ribbon).Assembly.Location;
        /// <summary>
        /// Button images are read from an Icons folder beside the DLL.
        /// </summary>
        private String ButtonIconsFolder = Path.GetDirectoryName(AddInPath) + @"\Icons";
        /// <summary>
        /// Of these codes only WM_CHAR (0x0102) is sent, by the wall branch of idleUpdate.
        /// </summary>
        private const int WM_KEYDOWN = 0x100;
        private const int WM_KEYUP = 0x0101;
        private const int WM_SYSKEYUP = 0x105;
        private const int WM_SYSKEYDOWN = 0x104;
        private const int WM_CHAR = 0x0102;
        /// <summary>
        /// Revit's main window handle, set just before keystrokes are sent to it.
        /// </summary>
        IntPtr m_IntPtr;
        [DllImport("user32.dll", EntryPoint = "GetWindowText")]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow", ExactSpelling = true, CharSet = CharSet.Auto)]
        public static extern System.IntPtr GetForegroundWindow();
        /// <summary>
        /// Raises Revit's main window before the wall shortcut is typed into it.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        public static extern int SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll", EntryPoint = "PostMessage")]
        public static extern bool PostMessage(IntPtr hWnd, int msg, int wParam, int IParam);
        /// <summary>
        /// Synchronous; returns after the window has handled each character, so they arrive in
        /// order.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        /// <summary>
        /// 结束时调用
        /// </summary>
        /// <param name="application"></param>
        /// <returns></returns>
        public Result OnShutdown(UIControlledApplication application)
        {
            // The closing handler is detached first; then every process named WinFormDemo,
            // Information or Collection is killed, with no break, so all matching instances are
            // ended.
            application.ControlledApplication.DocumentClosing -= Closeing;
            Process[] processes = Process.GetProcesses();
            for (int i = 0; i < processes.Length; i++)
            {
                if (processes[i].ProcessName == "WinFormDemo" || processes[i].ProcessName == "Information" || processes[i].ProcessName == "Collection")
                {
                    processes[i].Kill();
                }
            }
            return Result.Succeeded;
        }
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="application"></param>
        /// <returns></returns>
        public Result OnStartup(UIControlledApplication application)
        {
            // The ribbon is built before the closing handler is attached; the handler stays for
            // the whole session until OnShutdown.
            CreateRibbonPanel(application);
            application.ControlledApplication.DocumentClosing += Closeing;
            return Result.Succeeded;
        }
        /// <summary>
        /// One-shot handler attached by Closeing: it reads the path saved under PathName, detaches
        /// itself, then deletes that file, ignoring any failure such as the file already being
        /// gone.
        /// </summary>
        private void DocClosed(object sender, DocumentClosedEventArgs arg)
        {
            // For DocumentClosed the sender is the application object, whose event this handler
            // detaches from.
            Autodesk.Revit.ApplicationServices.Application app = sender as Autodesk.Revit.ApplicationServices.Application;
            INIClass inic = new INIClass("config.ini", "Browser");
            String PathName=inic.IniReadValue("CONFIG", "PathName");
            app.DocumentClosed -= DocClosed;
            try
            {
                File.Delete(PathName);
            }
            catch
            {
               
            }
        }
        private void Closeing(object sender, DocumentClosingEventArgs arg)
        {
            // Only documents whose path contains both substrings tested here are marked for
            // deletion; all other documents close untouched.
            if ((arg.Document.PathName.Contains("ElbeTor")) && (arg.Document.PathName.Contains("Roaming")))
            {
                INIClass ini = new INIClass("config.ini", "Browser");
                // The path must be saved now, because DocumentClosed reports only a document id,
                // and the file is still open while closing, so deletion waits for DocumentClosed.
                ini.IniWriteValue("CONFIG", "PathName",arg.Document.PathName);
                arg.Document.Application.DocumentClosed += DocClosed;

            }
        }

        /// <summary>
        /// Creates the tab, three panels and their controls; each button's last PushButtonData
        /// argument is the full class name Revit instantiates on a press, so renaming a command
        /// class requires changing that string here.
        /// </summary>
        private void CreateRibbonPanel(UIControlledApplication application)
        {
            ContextualHelp ch;
            // One contextual help page is shared by every button that sets help.
            ch = new ContextualHelp(ContextualHelpType.Url, "http://www.garvovel.example/topic/garvovel+Help");

            // Panels below are created on this tab by its name, so tabName must match this string
            // exactly.
            application.CreateRibbonTab("毕马汇族助手");

            string tabName = "毕马汇族助手";
            string panelName = "毕马汇BIM构件库";
            RibbonPanel ribbonPanel = application.CreateRibbonPanel(tabName, panelName);
            string panelName1 = "搜索BIM构件";
            RibbonPanel ribbonPanel1 = application.CreateRibbonPanel(tabName, panelName1);


            string panelName3 = "帮助";
            RibbonPanel ribbonPanelp = application.CreateRibbonPanel(tabName, panelName3);

           

            // 创建一个pushButton, 用于获取云族的数据
            PushButtonData btnf = new PushButtonData(
                "云族库",
                "云族库",
                AddInPath,
                "LoadCanInsertedFamily.Command");

            btnf.ToolTip = "访问毕马汇BIM构件库，加载一个Revit族。快捷键:QQ";
            btnf.LongDescription = "打开浏览窗口，访问BIM构件列表；选择一个Revit族，点击进入详情页；点击“免费下载”按钮，即可下载并布置相应的族。\n族助手只显示包含Revit族的BIM构件。";
            btnf.SetContextualHelp(ch);

            // AddItem returns a RibbonItem; the cast gives the PushButton whose image is set
            // further down.
            PushButton buttonload = ribbonPanel.AddItem(btnf) as PushButton;


            // Points at LoadCanInsertedFamily.Collection, the command that starts Collection.exe.
            PushButtonData btncol = new PushButtonData(
                "我的收藏",
                "我的收藏",
                AddInPath,
                "LoadCanInsertedFamily.Collection");

            btncol.ToolTip = "查看我自己收藏的BIM构件。快捷键:QW";
            btncol.LongDescription = "用户可以自定义「BIM构件资料集」，把常用、好用、想用的Revit族分门别类地「收藏」，可以更方便的找到这些族。";
            btncol.SetContextualHelp(ch);

            PushButton buttoncol = ribbonPanel.AddItem(btncol) as PushButton;
            buttoncol.LargeImage = new BitmapImage(new Uri(Path.Combine(ButtonIconsFolder, "我的收藏.png"), UriKind.Absolute));

            // Points at the Information command, which needs a family instance selected.
            PushButtonData btnInfo = new PushButtonData(
                "云信息",
                "云信息",
                AddInPath,
                "LoadCanInsertedFamily.Information");

            btnInfo.ToolTip = "查看某个Revit族在毕马汇云构件库的详细信息。快捷键:QE";
            btnInfo.LongDescription = "若Revit项目中已经放置了毕马汇云构件库的Revit族，选中这个族，点击“云信息”按钮，可以获取最新的Revit族详细信息。";
            btnInfo.SetContextualHelp(ch);

            PushButton buttonInfo = ribbonPanel.AddItem(btnInfo) as PushButton;
            buttonInfo.LargeImage = new BitmapImage(new Uri(Path.Combine(ButtonIconsFolder, "云构件.png"), UriKind.Absolute));



            // The load button's large image is set only here, after the other two buttons were
            // added.
            buttonload.LargeImage = new BitmapImage(new Uri(Path.Combine(ButtonIconsFolder, "云信息.png"), UriKind.Absolute));





            TextBoxData txtBoxData = new TextBoxData("搜索");

            PushButtonData sendMesg = new PushButtonData(
                "推荐使用经厂商认证的真实产品族",
                "推荐使用经厂商认证的真实产品族",
                AddInPath,
                "LoadCanInsertedFamily.Select");

            // AddStackedItems returns the items in argument order, so items[0] is the text box and
            // items[1] the button.
            IList<RibbonItem> items = ribbonPanel1.AddStackedItems(txtBoxData, sendMesg);

            PushButton button = items[1] as PushButton;
            // Disabled, so its command class is never invoked from this button.
            button.Enabled = false;

            Autodesk.Revit.UI.TextBox textBox = items[0] as Autodesk.Revit.UI.TextBox;
            textBox.Image = new BitmapImage(new Uri(Path.Combine(ButtonIconsFolder, "search.ico"), UriKind.Absolute));
            // With ShowImageAsButton, clicking the search icon raises EnterPressed just as the
            // Enter key does.
            textBox.ShowImageAsButton = true;
            textBox.ToolTip = "搜索BIM构件";
            textBox.PromptText = "搜索项目案例、系统族、构件族";
            textBox.SelectTextOnFocus = true;
            textBox.LongDescription = "BIM构件库由专业团队日日更新";

            // Both Enter and the icon click go to SetValue.
            textBox.EnterPressed +=this.SetValue;

            PushButtonData btnfaq = new PushButtonData(
                "帮助",
                "帮助",
                AddInPath,
                "LoadCanInsertedFamily.Questions");

            btnfaq.ToolTip = "访问毕马汇问答社区，获得更多帮助。";
            btnfaq.SetContextualHelp(ch);

            PushButton buttonfaq = ribbonPanelp.AddItem(btnfaq) as PushButton;
            buttonfaq.LargeImage = new BitmapImage(new Uri(Path.Combine(ButtonIconsFolder, "问答社区.png"), UriKind.Absolute));

            PushButtonData btnA = new PushButtonData(
                "关于",
                "关于",
                AddInPath,
                "LoadCanInsertedFamily.About");

            btnA.ToolTip = "检测并更新毕马汇族助手的版本，查看更新日志。";
            btnA.SetContextualHelp(ch);

            PushButton buttonA = ribbonPanelp.AddItem(btnA) as PushButton;
            buttonA.LargeImage = new BitmapImage(new Uri(Path.Combine(ButtonIconsFolder, "关于我们.png"), UriKind.Absolute));
        }
        /// <summary>
        /// Runs when a search is submitted: the typed text is written to keyword before the browser
        /// is restarted, so it is already in the config when the new process starts.
        /// </summary>
        public void SetValue(object sender, TextBoxEnterPressedEventArgs args)
        {
            Autodesk.Revit.UI.TextBox tb = sender as Autodesk.Revit.UI.TextBox;
            INIClass ini = new INIClass("config.ini", "Browser");
            ini.IniWriteValue("CONFIG", "keyword", tb.Value.ToString());
            CheckServeStatus cs = new CheckServeStatus();
            cs.CheckServe("http://www.baidu.com/");
            string path1 = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                          @"\NBimer";

            // The download folder must exist before idleUpdate lists it.
            if (!Directory.Exists(path1))
            {
                Directory.CreateDirectory(path1);
            }
            String ID = ini.IniReadValue("CONFIG", "ID");
            try
            {
                // The search box marks F as "3", distinct from the two buttons.
                ini.IniWriteValue("CONFIG", "F", "3");
                Process[] processes = Process.GetProcesses();
                for (int i = 0; i < processes.Length; i++)
                {
                    // Kills the first WinFormDemo or Information process found, so a fresh
                    // WinFormDemo replaces it.
                    if (processes[i].ProcessName == "WinFormDemo" || processes[i].ProcessName == "Information")
                    {
                        processes[i].Kill();
                        break;
                    }
                }
                Assembly a = Assembly.GetExecutingAssembly();
                string strpath = System.IO.Path.GetDirectoryName(a.Location);
                string strCmdPath = strpath + @"\Browser\WinFormDemo.exe";
                Process p = Process.Start(strCmdPath);
                // Removing before adding keeps a single subscription across repeated searches;
                // both refer to this Ribbon instance's idleUpdate, so the -= matches an earlier
                // +=.
                args.Application.Idling -= idleUpdate;
                if (p != null)
                {
                    args.Application.Idling += idleUpdate;
                }

            }
            catch (Exception e)
            {
                // Failures are shown and the search box stays usable.
                System.Windows.Forms.MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Opens a downloaded project whose name before its first underscore equals name. Example:
        /// name "Hall" matches "Hall_v2.rvt" but not "Hallway_1.rvt", because the prefix "Hallway"
        /// must equal name exactly; the 系统墙族类型 files are skipped.
        /// </summary>
        private void LoadGroup(UIApplication uiApp,Document doc, string name)
        {
            string path = null;
            string path1 = null;
            try
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                           @"\NBimer";

                DirectoryInfo di = new DirectoryInfo(path + "\\");
                FileInfo[] fils = di.GetFiles();
                foreach (FileInfo file in fils)
                {
                    if ((file.Name.Contains("系统墙族类型") == false) && (file.Name.Contains("_")) && file.Name.EndsWith(".rvt"))
                    {
                        try
                        {
                            String filename = file.Name.Replace(".rvt", "");
                            path1 = filename;
                            path1 = path1.Split('_')[0];
                            if (path1 == name)
                            {
                                path = path + "\\" + filename+".rvt";

                                // Opened through the shell's file association, then the scan stops
                                // at this first match.
                                Process.Start(path);

                                break;
                            }
                        }
                        catch (Exception ee)
                        {
                            // A failure on one file is shown and the next file is tried.
                            System.Windows.Forms.MessageBox.Show(ee.Message);
                        }
                    }
                }   
            }
            catch (Exception e)
            {

                System.Windows.Forms.MessageBox.Show(e.Message);
            }

        }


        /// <summary>
        /// Idling handler attached by SetValue; every tick re-reads CLOSE, Name and suffix, acts
        /// only for CLOSE "1" or "3", and resets CLOSE to "0" after handling one.
        /// </summary>
        private void idleUpdate(object sender, IdlingEventArgs e)
        {
        UIApplication uiApp = sender as UIApplication;
        UIDocument activeDoc = uiApp.ActiveUIDocument;
        // Without an active document the tick is skipped and the request stays pending.
        if (activeDoc == null) return;
        Document doc = activeDoc.Document;
        Document doc1 = null;
        Family family = null;
        FamilySymbol fs = null;
        String path = null;
        Boolean openWeb = false;

            string FamilyName = null;
            INIClass ini = new INIClass("config.ini", "Browser");
            String closeDo = ini.IniReadValue("CONFIG", "CLOSE");
            String nameF = ini.IniReadValue("CONFIG", "Name");
            String suffix = ini.IniReadValue("CONFIG", "suffix");

            try
            {
                // CLOSE "1" is a pending request, dispatched on suffix below.
                if (closeDo == "1" && !openWeb)
                {
                    if (suffix == "rfa")
                    {
                        // The load runs in its own transaction so a failure can be rolled back
                        // cleanly.
                        Transaction trans = new Transaction(doc, "加载");


                        trans.Start();
                        try
                        {
                            path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                                           @"\NBimer";

                            DirectoryInfo di = new DirectoryInfo(path + "\\");
                            FileInfo[] fils = di.GetFiles();
                            // Only the first .rfa in GetFiles order is loaded, and its name
                            // without extension is kept in FamilyName.
                            foreach (FileInfo file in fils)
                            {
                                if (!file.Name.EndsWith(".rfa")) continue;
                                String filename = file.Name.Replace(".rfa", "");
                                FamilyName = filename;
                                path = path + "\\" + filename + ".rfa";


                                doc.LoadFamily(path, out family);

                                break;
                            }
                            // Reached when no .rfa existed or LoadFamily gave no family back; the
                            // family is then looked up among those in doc by FamilyName.
                            if (family == null)
                            {

                                FilteredElementCollector collector = new FilteredElementCollector(doc);

                                ICollection<Element> families = collector.OfClass(typeof(Family)).ToElements();
                                IEnumerable<Element> fams = families.Where(el => el.Name == FamilyName);
                                // First throws when no family has that name, including when
                                // FamilyName is still null.
                                family = fams.First() as Family;

                            }
                            // Takes the first id in the family's type set; a family with no types
                            // makes ElementAt throw, which lands in the catch below.
                            fs = doc.GetElement(family.GetFamilySymbolIds().ElementAt(0)) as FamilySymbol;




                        }
                        catch
                        {
                            // The document is restored and the exception goes on to the outer
                            // catch, which resets CLOSE and clears the downloads.
                            trans.RollBack();
                            throw;
                        }

                        trans.Commit();

                        // Prompted only after Commit, with no transaction open; a throw from the
                        // prompt goes to the outer catch.
                        activeDoc.PromptForFamilyInstancePlacement(fs);


                        path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                                           @"\NBimer";

                        DirectoryInfo di2 = new DirectoryInfo(path + "\\");
                        FileInfo[] fils2 = di2.GetFiles();
                        // All .rfa files in the folder are deleted once placement returns.
                        foreach (FileInfo fi in fils2)
                        {
                            if (fi.Name.EndsWith(".rfa"))
                            {
                                String filename = fi.Name.Replace(".rfa", "");
                                String path3 = path + "\\" + filename + ".rfa";
                                File.Delete(path3);
                            }
                        }

                    }
                    else if (suffix == ".rvt")
                    {
                        // Requires suffix to be exactly ".rvt"; nameF is the file prefix LoadGroup
                        // matches.
                        LoadGroup(uiApp,doc, nameF);
                    }

                    else
                    {

                        // Any other suffix is treated as a wall type name to make current, using
                        // the 系统墙族类型 template when the type is not yet in doc.
                        Assembly assembly = Assembly.GetExecutingAssembly();
                        string strpath = System.IO.Path.GetDirectoryName(assembly.Location);
                        string strCmdPath = strpath + @"\Browser\rvt\系统墙族类型.rvt";


                        string path1 = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                           @"\NBimer\系统墙族类型.rvt";

                        WallType templateWallType = null;
                        WallType projectWallType = null;
                        FilteredElementCollector collector = new FilteredElementCollector(doc);
                        ICollection<Element> eIdlist = collector.OfClass(typeof(WallType)).ToElements();
                        Boolean exists = false;
                        // Exact, case-sensitive name match; if found, the template is never
                        // opened.
                        foreach (Element el in eIdlist)
                        {
                            WallType wallType = el as WallType;
                            if (wallType.Name == nameF)
                            {
                                exists = true;
                                break;
                            }
                        }
                        try
                        {
                            if (!exists)
                            {
                                // The copy in the download folder wins over the template shipped
                                // under Browser\rvt.
                                if (File.Exists(path1))
                                {
                                    doc1 = doc.Application.OpenDocumentFile(path1);
                                }
                                else
                                {
                                    doc1 = doc.Application.OpenDocumentFile(strCmdPath);

                                }
                                // templateWallType stays null when the template has no such type,
                                // and its Id then throws into the catch below.
                                FilteredElementCollector collector1 = new FilteredElementCollector(doc1);
                                ICollection<Element> eIdlist1 = collector1.OfClass(typeof(WallType)).ToElements();
                                foreach (Element el in eIdlist1)
                                {
                                    WallType wallType = el as WallType;
                                    if (wallType.Name == nameF)
                                    {
                                        templateWallType = wallType;
                                        break;
                                    }
                                }

                                using Transaction trans = new Transaction(doc);
                                trans.Start("copyFamily");

                                IList<ElementId> ids = new List<ElementId>();
                                ids.Add(templateWallType.Id);
                                // Copies the type unchanged (null transform) into the active
                                // document inside its own transaction.
                                ElementTransformUtils.CopyElements(doc1, ids, doc, null, new CopyPasteOptions());
                                trans.Commit();
                               doc1.Close();

                            }
                        }
                        catch
                        {
                            // Closing may itself fail, for example when doc1 is still null; that
                            // is ignored so the lookup below still runs.
                            try
                            {
                                doc1.Close();
                            }
                            catch
                            {

                            }
                           
                        }

                        // Searches doc again, so a type that existed before and a type just copied
                        // are handled alike.
                        FilteredElementCollector collector2 = new FilteredElementCollector(doc);
                        ICollection<Element> eIdlist2 = collector2.OfClass(typeof(WallType)).ToElements();
                        foreach (Element el in eIdlist2)
                        {
                            WallType wallType = el as WallType;
                            if (wallType.Name == nameF)
                            {
                                projectWallType = wallType;
                                break;
                            }
                        }

                        if (projectWallType != null)
                        {
                            Transaction trans1 = new Transaction(doc);
                            trans1.Start("copyFamily");
                            // The chosen type becomes the default for the next wall drawn.
                            doc.SetDefaultElementTypeId(ElementTypeGroup.WallType, projectWallType.Id);
                            trans1.Commit();
                            m_IntPtr = Process.GetCurrentProcess().MainWindowHandle;
                            SetForegroundWindow(m_IntPtr);
                            // Types "wa" into Revit's main window as WM_CHAR messages, which
                            // Revit's default shortcuts map to the Wall tool.
                            byte[] codeMsg = Encoding.ASCII.GetBytes("wa");
                            for (int i = 0; i < codeMsg.Length; i++)
                            {
                                SendMessage(m_IntPtr, WM_CHAR, codeMsg[i], 0);

                            }
               
                        }
                    }

                    // Reset after any branch so the same request is not repeated on the next tick.
                    ini.IniWriteValue("CONFIG", "CLOSE", "0");
                }

                else if (closeDo == "3")
                {

                    // CLOSE "3" detaches this handler until SetValue attaches it again.
                    uiApp.Idling -= idleUpdate;
                    ini.IniWriteValue("CONFIG", "CLOSE", "0");
                }
            }
            catch
            {
                // On any failure CLOSE is reset, an open template is closed if possible, and every
                // download except the 系统墙族类型 files is deleted, each failure ignored.
                ini.IniWriteValue("CONFIG", "CLOSE", "0");
                try
                {
                    doc1.Close();
                }
                catch
                {

                }
                path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                           @"\NBimer";

                DirectoryInfo di = new DirectoryInfo(path + "\\");
                FileInfo[] fils = di.GetFiles();
                foreach (FileInfo file in fils)
                {
                    if (file.Name.Contains("系统墙族类型") == false)
                    {
                        try
                        {
                            String path2 = path + "\\" + file.Name;
                            File.Delete(path2);
                        }
                        catch
                        {
                        }
                    }

                }
            }

        }
        }
}
