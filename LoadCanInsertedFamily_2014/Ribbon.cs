/*
 * Adds a ribbon tab to Revit with buttons, a search box and help links, and uses a config.ini
 * store read and written through INIClass to exchange state with an external browser program
 * launched from the add-in folder. Pressing Enter in the search box saves the keyword, restarts
 * that browser and subscribes idleUpdate to Revit's Idling event. On each idle pass, idleUpdate
 * reads the CLOSE, Name and suffix keys and, when CLOSE is "1", does one of three things: loads a
 * downloaded .rfa family and starts placing it, opens a matching .rvt group file, or copies a wall
 * type into the project. Files are exchanged through an ElbeTor folder under the roaming AppData
 * directory. A closing hook deletes a document from that folder once it has closed, and shutdown
 * kills the helper processes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;

using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;

using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;

using _2014227;
using System.Windows.Forms;

namespace LoadCanInsertedFamily_2014
{
    /// <summary>
    /// Revit external application; the attributes set manual transactions and manual regeneration,
    /// so every model change below opens its own Transaction.
    /// </summary>
    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.JournalingAttribute(Autodesk.Revit.Attributes.JournalingMode.NoCommandData)]
    [Autodesk.Revit.Attributes.RegenerationAttribute(Autodesk.Revit.Attributes.RegenerationOption.Manual)]


    class Ribbon : IExternalApplication
    {

        #region 窗体查找
        //关闭已经打开的窗体的时候使用

        //查找句柄
        [DllImport("user32.dll", EntryPoint = "GetWindowText")]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);
        //查找当前打开窗体
        [System.Runtime.InteropServices.DllImportAttribute("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true)]
        public static extern IntPtr GetForegroundWindow();
        //设置获取句柄激活为
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        public static extern int SetForegroundWindow(IntPtr hWnd);

        //结束键盘输入事件
        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hWnd, int msg, int wParam, int IParam);
        /// <summary>
        /// Window message identifiers for the user32 calls; idleUpdate sends WM_CHAR to the Revit
        /// main window.
        /// </summary>
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_KEYUP = 0x0101;
        private const int WM_SYSKEYUP = 0x0105;
        private const int WM_SYSKEYDOWN = 0x0104;
        private const int WM_CHAR = 0x0102;
        [DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        /// <summary>
        /// Revit main window handle, captured in idleUpdate just before keystrokes are sent to it.
        /// </summary>
        private IntPtr m_IntPtr;

        #endregion

        #region OnShutDown 窗口关闭的时候执行  结束浏览器进程

        //当关闭时结束浏览器相关进程
        public Result OnShutdown(UIControlledApplication application)
        {
            // Removes the same Closeing handler that OnStartup added; a method-group delegate to
            // the same instance method compares equal, so the removal matches.
            application.ControlledApplication.DocumentClosing -= new EventHandler<DocumentClosingEventArgs>(Closeing);

            //将这里面的process全部关闭

            Process[] t_process = Process.GetProcesses();

            // Every running process with one of the three helper names is killed, not only the
            // first match as in SetValue.
            for (int i = 0; i < t_process.Length; i++)
            {
                if (t_process[i].ProcessName == "WinFormDemo" || t_process[i].ProcessName == "Information" || t_process[i].ProcessName == "Collection" )
                {
                    t_process[i].Kill();
                }
            }

            return Result.Succeeded;
        }
        #endregion

        #region OnStartUp 初始化插件  创建界面+文件关闭之后执行的事件

        /// <summary>
        /// The static AddInPath is initialized before any instance exists, so it is already set
        /// here even though it is declared below.
        /// </summary>
        private string ButtonIconsFolder = Path.GetDirectoryName(AddInPath) + "\\Icons";
        private static string AddInPath = typeof(Ribbon).Assembly.Location;

        /******************************
初始化插件
******************************/
        public Result OnStartup(UIControlledApplication application)
        {
            //创建Ribbon面板
            this.CreateRibbonPanel(application);


            //给所有的文档注册关闭事件
            application.ControlledApplication.DocumentClosing += new EventHandler<DocumentClosingEventArgs>(Closeing);

            return Result.Succeeded;
        }

        //文件关闭之后执行的时间
        private void DocClosed(object sender, DocumentClosedEventArgs arg)
        {
            // Revit raises DocumentClosed with the Application as sender; that reference is used
            // to detach this handler.
            Autodesk.Revit.ApplicationServices.Application ap = sender as Autodesk.Revit.ApplicationServices.Application;

            // Reads back the path that Closeing stored just before the document closed.
            INIClass ini_config = new INIClass("config.ini", "Browser");
            string temp_pathname = ini_config.IniReadValue("CONFIG", "PathName");


            //销毁注册事件
            ap.DocumentClosed -= DocClosed;
            // Deletion waits for DocumentClosed so the file is no longer the open document; any
            // failure is ignored.
            try
            {
                File.Delete(temp_pathname);
            }
            catch
            {
                
            }

        }

        //文档关闭的时候记录文档名等先关信息  在后面匹配的时候如果匹配成功， 那么就认定打开了毕马汇模型样板
        private void Closeing(object sender, Autodesk.Revit.DB.Events.DocumentClosingEventArgs arg)
        {
            // Only documents whose path contains both "ElbeTor" and "Roaming" are tracked, which
            // are the files placed under the AppData folder.
            if (arg.Document.PathName.Contains("ElbeTor") && arg.Document.PathName.Contains("Roaming"))
            {
                INIClass ini_config = new INIClass("config.ini", "Browser");
                ini_config.IniWriteValue("CONFIG", "PathName", arg.Document.PathName);
                // One-shot subscription: DocClosed removes itself after it runs, so each matching
                // close adds exactly one pending delete.
                arg.Document.Application.DocumentClosed += DocClosed;
            }
        }
        #endregion

        #region CreateRibbonPanel  主要的界面信息设定

        /// <summary>
        /// Builds one tab holding three panels: main entries, search, and help/about. A tab of that
        /// name must not already exist, or CreateRibbonTab throws.
        /// </summary>
        private void CreateRibbonPanel(UIControlledApplication application)
        {
            //获得当前的文件路径， 及控制插件额加载
            Assembly thisAssemblyPath = Assembly.GetExecutingAssembly();
            // Folder of this assembly; buttons whose command classes live in
            // LoadCanInsertedFamily.dll point at that file in the same folder, while the others
            // use AddInPath.
            string strFolderPath = System.IO.Path.GetDirectoryName(thisAssemblyPath.Location);

            //创建一个帮助类   以便于后面的文章教程引用
            ContextualHelp ch = new ContextualHelp(ContextualHelpType.Url, "http://www.garvovel.example/topic/garvovel+Help"); 


            //创建一个自定义的Ribbon来存放三个Panel，在Panel上边创建按钮
            application.CreateRibbonTab("毕马汇族助手");
            // panelName1 is the tab name, and the following names are the panels created inside
            // it.
            string panelName1 = "毕马汇族助手";//面板一名称
            string panelName2 = "毕马汇BIM构件库";//第二个选项卡名称
            RibbonPanel panel1 = application.CreateRibbonPanel(panelName1, panelName2);
            string panelName3 = "搜索BIM构件";//面板名称
            RibbonPanel panel2 = application.CreateRibbonPanel(panelName1,panelName3);
            string panelName4 = "帮助"; //面板名称
            RibbonPanel panel3 = application.CreateRibbonPanel(panelName1, panelName4);

            //添加入口
            //云族库入口按钮信息
            PushButtonData pushbutton1Data = new PushButtonData("云族库","云族库", AddInPath, "LoadCanInsertedFamily_2014.Command");
            // The "QQ", "QW" and "QE" shortcuts named in these tooltips are display text only;
            // nothing in this class binds them.
            pushbutton1Data.ToolTip = "访问毕马汇BIM构件库，加载一个Revit族。快捷键:QQ";
            pushbutton1Data.LongDescription = "打开浏览窗口，访问BIM构件列表；选择一个Revit族，点击进入详情页；点击“免费下载”按钮，即可下载并布置相应的族。\n族助手只显示包含Revit族的BIM构件。";
            //调用一个帮助类
            pushbutton1Data.SetContextualHelp(ch);
            //创建按钮
            PushButton pushbutton1 = panel1.AddItem(pushbutton1Data) as PushButton;

            //我的收藏入口按钮信息
            PushButtonData pushbutton4Data = new PushButtonData("我的收藏", "我的收藏", AddInPath, "LoadCanInsertedFamily_2014.Collection");
            pushbutton4Data.ToolTip = "查看我自己收藏的BIM构件。快捷键:QW";
            pushbutton4Data.LongDescription = "用户可以自定义「BIM构件资料集」，把常用、好用、想用的Revit族分门别类地「收藏」，可以更方便的找到这些族。";
            pushbutton4Data.SetContextualHelp(ch);
            PushButton pushbutton4 = panel1.AddItem(pushbutton4Data) as PushButton;

            // Icons are loaded by absolute path from the Icons folder next to the add-in, so a
            // missing file makes BitmapImage throw during startup.
            pushbutton4.LargeImage = new BitmapImage(new Uri(System.IO.Path.Combine(ButtonIconsFolder, "我的收藏.png"), UriKind.Absolute));

            //云信息入口按钮信息
            PushButtonData pushbutton2Data = new PushButtonData("云信息", "云信息", strFolderPath + "\\LoadCanInsertedFamily.dll", "LoadCanInsertedFamily.Information");
            pushbutton2Data.ToolTip = "查看某个Revit族在毕马汇云构件库的详细信息。快捷键:QE";
            pushbutton2Data.LongDescription = "若Revit项目中已经放置了毕马汇云构件库的Revit族，选中这个族，点击“云信息”按钮，可以获取最新的Revit族详细信息。";
            pushbutton2Data.SetContextualHelp(ch);
            PushButton pushbutton2 = panel1.AddItem(pushbutton2Data) as PushButton;
            // 设置图标
            pushbutton2.LargeImage = new BitmapImage(new Uri(System.IO.Path.Combine(ButtonIconsFolder, "云构件.png"), UriKind.Absolute));
            
            
            // The first button's image is assigned here, after the other two buttons were added;
            // it uses the file named 云信息.png.
            pushbutton1.LargeImage = new BitmapImage(new Uri(System.IO.Path.Combine(ButtonIconsFolder, "云信息.png"), UriKind.Absolute));

            //搜索入口按钮信息
            //真实产品族入口按钮信息

            TextBoxData tbData1 = new TextBoxData("搜索");
            // Stacked with the search box; its command class is resolved from this assembly's
            // path.
            PushButtonData pushbutton3Data = new PushButtonData("推荐使用经厂商认证的真实产品族",
                "推荐使用经厂商认证的真实产品族", AddInPath, "LoadCanInsertedFamily.Select");
            // AddStackedItems returns the items in the order given, so index 0 is the text box and
            // index 1 is the button.
            IList<RibbonItem> ri = panel2.AddStackedItems(tbData1, pushbutton3Data);
            PushButton pBtSelect = ri[1] as PushButton;
            // The stacked button is added disabled, so its command cannot be run from the ribbon.
            pBtSelect.Enabled = false;


            // Configures the search box; Enter in it is the entry point that launches the browser
            // flow.
            Autodesk.Revit.UI.TextBox tb1 = ri[0] as Autodesk.Revit.UI.TextBox;
            tb1.Image = new BitmapImage(new Uri(System.IO.Path.Combine(ButtonIconsFolder, "search.ico"), UriKind.Absolute));
            tb1.ShowImageAsButton = true;
            tb1.ToolTip = "搜索BIM构件";
            tb1.PromptText = "搜索项目案例、系统族、构件族";
            tb1.LongDescription = "BIM构件库由专业团队日日更新";
            // SetValue runs on every Enter press, so each search restarts the browser.
            tb1.EnterPressed += new EventHandler<Autodesk.Revit.UI.Events.TextBoxEnterPressedEventArgs>(SetValue);


            //帮助入口按钮信息
            PushButtonData questionbuttonData = new PushButtonData("帮助", "帮助", strFolderPath + "\\LoadCanInsertedFamily.dll", "LoadCanInsertedFamily.Questions");
            questionbuttonData.ToolTip = "访问毕马汇问答社区，获得更多帮助。";
            questionbuttonData.SetContextualHelp(ch);
            PushButton questionbutton = panel3.AddItem(questionbuttonData) as PushButton;
            questionbutton.LargeImage = new BitmapImage(new Uri(System.IO.Path.Combine(ButtonIconsFolder, "问答社区.png"), UriKind.Absolute));

            //关于毕马汇入口按钮信息
            PushButtonData aboutbuttonData = new PushButtonData("关于", "关于", strFolderPath + "\\LoadCanInsertedFamily.dll", "LoadCanInsertedFamily.About");
            aboutbuttonData.ToolTip = "检测并更新毕马汇族助手的版本，查看更新日志。";
            aboutbuttonData.SetContextualHelp(ch);
            PushButton aboutbutton = panel3.AddItem(aboutbuttonData) as PushButton;
            aboutbutton.LargeImage = new BitmapImage(new Uri(System.IO.Path.Combine(ButtonIconsFolder, "关于我们.png"), UriKind.Absolute));
        }
        #endregion

        #region setValue 跳转到浏览器界面的实现， 同时注册空闲事件 idleUpdate

        /// <summary>
        /// Stores the search keyword, prepares the AppData exchange folder, replaces any running
        /// browser process and arms the Idling handler that watches for its results.
        /// </summary>
        public void SetValue(object sender, Autodesk.Revit.UI.Events.TextBoxEnterPressedEventArgs args)
        {
            Autodesk.Revit.UI.TextBox tx = sender as Autodesk.Revit.UI.TextBox;
            INIClass ini_config = new INIClass("config.ini", "Browser");          //写入Config.ini
            // The keyword is written before the browser starts.
            ini_config.IniWriteValue("CONFIG", "keyword", tx.Value.ToString());


            // The check's result is not used by this method.
            CheckServeStatus cs = new CheckServeStatus();
            cs.CheckServe("http://www.baidu.com/");
            string newfilepath = System.Environment.GetFolderPath(
                       System.Environment.SpecialFolder.ApplicationData) + "\\ElbeTor";          //在AppData下创建文件夹
            // Creates the AppData exchange folder that idleUpdate and LoadGroup later scan.
            if (!Directory.Exists(newfilepath))
            {
                Directory.CreateDirectory(newfilepath);//创建目录 
            }
            string name = ini_config.IniReadValue("CONFIG", "ID");
            try
            {
                // F is set to "3" before launching; the value is written as is and not read back
                // in this class.
                ini_config.IniWriteValue("CONFIG", "F", "3");
                //当打开浏览器的时候将关闭的  关闭之前打开的浏览器

                //将这里面的process全部关闭
                Process[] t_process = Process.GetProcesses();
                // Stops at the first matching process, so only one earlier browser or information
                // window is closed per search.
                for (int i = 0; i < t_process.Length; i++)
                {
                    if (t_process[i].ProcessName == "WinFormDemo" || t_process[i].ProcessName == "Information")
                    {
                        t_process[i].Kill();
                        break;
                    }
                }
                //打开一个新的
                Assembly thisAssemblyPath = Assembly.GetExecutingAssembly();
                string strFolderPath = System.IO.Path.GetDirectoryName(thisAssemblyPath.Location);
                string filepath = strFolderPath + "\\Browser\\WinFormDemo.exe";
                // Starts the bundled browser executable from the Browser subfolder of the add-in.
                Process p = Process.Start(filepath);
                // Detaching before attaching keeps idleUpdate subscribed at most once, however
                // often Enter is pressed; removing a handler that is not subscribed does nothing.
                args.Application.Idling -= idleUpdate;
                if (p != null)
                {
                    // Process.Start may return null, and then no idle polling is armed.
                    args.Application.Idling += idleUpdate;
                }

            }
            catch (Exception ex)
            {
                // Failures such as a missing executable are shown in a message box instead of
                // reaching Revit.
                MessageBox.Show(ex.Message);
            }

        }
        #endregion

        #region LoadGroup  加载群

        //加载一个组， 仅仅读取本地Roaming文件夹下面的文件
        // 选择App目录找文件的文件名中带有这个成员的就激活  唯一标示符
        private void LoadGroup(Autodesk.Revit.UI.UIApplication uiApp, Document doc, string name)
        {
            // Opens the first .rvt in the AppData folder whose name prefix before "_" equals name;
            // files containing the system wall template name or lacking "_" are skipped.
            string filepath = null;
            string filename = null;
            try
            {

                filepath = System.Environment.GetFolderPath(
                          System.Environment.SpecialFolder.ApplicationData) + "\\ElbeTor";
                // GetFiles throws if the folder does not exist; the outer catch shows the message.
                DirectoryInfo fnameProj = new DirectoryInfo(filepath + "\\");
                FileInfo[] foldNames = fnameProj.GetFiles();
                //找到特定的组群文件
                foreach (FileInfo file in foldNames)
                {
                    //找到特定的样板文件
                    if (!file.Name.Contains("系统墙族类型") && file.Name.Contains("_") && file.Name.EndsWith(".rvt"))
                    {
                        try
                        {
                            // Replace removes every ".rvt" in the name, not only the extension.
                            string m_filename = file.Name.Replace(".rvt", "");
                            filename = m_filename;
                            // Example: file "ABC_2.rvt" gives m_filename "ABC_2" and prefix "ABC",
                            // which matches name "ABC".
                            filename = filename.Split('_')[0];        //名称不一样时不加载
                            if (filename == name)                       //名称相同时加载
                            {
                                // Rebuilds the full path from the stripped name plus ".rvt", then
                                // starts it with the shell's default program for that file type.
                                filepath += "\\" + m_filename + ".rvt";
                                Process.Start(filepath);
                                break;
                            }
                        }
                        catch
                        { }
                    }
                }
            }

            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        #endregion

        #region idleUpdate 浏览器启动的时候的执行触发事件

        /// <summary>
        /// Polls the shared config on every Revit idle pass; CLOSE "1" runs the load branch chosen
        /// by suffix and then resets CLOSE to "0", and "3" unsubscribes this handler.
        /// </summary>
        void idleUpdate(object sender, IdlingEventArgs e)
        {
            UIApplication uiapp = sender as UIApplication;
            UIDocument uidoc = uiapp.ActiveUIDocument;
            // With no active project view there is nothing to load into, so the check is repeated
            // on the next idle pass.
            if (uidoc == null) return;
            Document doc = uidoc.Document;
            Autodesk.Revit.DB.Family family = null;
            Autodesk.Revit.DB.FamilySymbol symbol = null;
            Autodesk.Revit.DB.Document fdoc = null;
            string FilePath = null;
            string filepath = null;

            bool Isopen = false;

            string FamilyName = null;


            INIClass ini_config = new INIClass("config.ini", "Browser");

            // CLOSE acts as a one-shot trigger; every branch below that handles it writes "0" back
            // so the work is not repeated.
            string strclose = ini_config.IniReadValue("CONFIG", "CLOSE");    //读取Config.ini参数
            string strFamilyName = ini_config.IniReadValue("CONFIG", "Name"); //读取Config.ini参数名称
            string suffix = ini_config.IniReadValue("CONFIG", "suffix");      //读取Config.ini参数后缀

            try
            {
                // Isopen is never changed from false, so only strclose decides this branch.
                if (strclose == "1" && !Isopen)
                {
                    //是Windows可以直接使用 添加即可
                    if (suffix == "rfa")
                    {

                        // Loading a family changes the document, so it needs an open transaction
                        // under manual transaction mode.
                        Transaction trans = new Transaction(doc, "加载");//凡是操作文档都需要添加“事务”
                        trans.Start();

                        try
                        {
                            filepath = System.Environment.GetFolderPath(
                                     System.Environment.SpecialFolder.ApplicationData) + "\\ElbeTor";
                            DirectoryInfo fnameProj = new DirectoryInfo(filepath + "\\");
                            FileInfo[] foldNames = fnameProj.GetFiles();
                            foreach (FileInfo file in foldNames)
                            {
                                // Only the first .rfa found is loaded; its file name without
                                // extension becomes FamilyName for the fallback lookup.
                                if (file.Name.EndsWith(".rfa"))
                                {
                                    string m_filename = file.Name.Replace(".rfa", "");
                                    FamilyName = m_filename;
                                    FilePath = filepath + "\\" + m_filename + ".rfa";
                                    // Revit's LoadFamily leaves family null when a family of that
                                    // name is already in the project.
                                    doc.LoadFamily(FilePath, out family);
                                    break;
                                }
                            }
                            // Fallback for an already loaded family: find it by name. If no .rfa
                            // existed, FamilyName is null, nothing matches, and First throws.
                            if (family == null)
                            {
                                //从项目教程中加载一个族
                                FilteredElementCollector collector = new FilteredElementCollector(doc);
                                ICollection<Element> Families = collector.OfClass(typeof(Family)).ToElements();
                                IEnumerable<Element> filter = Families.Where(el => el.Name == FamilyName);

                                // First throws when nothing matches, which rolls back and falls
                                // through to the outer catch that resets CLOSE and clears files.
                                family = filter.First() as Family;
                                //对于族有一个拿到合法的族的内容
                            }
                            // Takes the first type of the family as the one to place.
                            foreach (FamilySymbol q in family.Symbols)
                            {
                                symbol = q;
                                break;
                            }
                        }
                        catch
                        {
                            // Rolls back the load and rethrows so the outer catch does the
                            // cleanup.
                            trans.RollBack();
                            throw;
                        }
                        // The load must be committed before placement starts, since placement runs
                        // outside this transaction.
                        trans.Commit();
                        //开启布置族的功能
                        uidoc.PromptForFamilyInstancePlacement(symbol);
                        // After placement returns, every .rfa in the exchange folder is deleted,
                        // so the next download is the only one found.
                        filepath = System.Environment.GetFolderPath(
                                     System.Environment.SpecialFolder.ApplicationData) + "\\ElbeTor";
                        DirectoryInfo fnameProj2 = new DirectoryInfo(filepath + "\\");
                        FileInfo[] foldNames2 = fnameProj2.GetFiles();
                        foreach (FileInfo file in foldNames2)
                        {
                            if (file.Name.EndsWith(".rfa"))
                            {
                                string m_filename = file.Name.Replace(".rfa", "");
                                string FamilyFilePath = filepath + "\\" + m_filename + ".rfa";
                                File.Delete(FamilyFilePath);
                            }
                        }
                    }
                    else if (suffix == ".rvt")
                    {
                        // Group files are opened as separate documents by LoadGroup, matched by
                        // the Name key.
                        LoadGroup(uiapp, doc, strFamilyName);
                    }
                    //如果是系统族  此插件存放一些工程中常见的系统族

                    else
                    {
                        // Any other suffix is treated as a wall type name to bring into the
                        // project.
                        Assembly assembly = Assembly.GetExecutingAssembly();
                        string strFolderPath = System.IO.Path.GetDirectoryName(assembly.Location);


                        // Bundled template shipped with the add-in; it is used only when no copy
                        // exists in AppData.
                        string SystemFilePath = strFolderPath + "\\Browser\\rvt\\系统墙族类型.rvt";
                        // A copy in AppData takes priority over the bundled file.
                        string NewSystemFilePath = System.Environment.GetFolderPath(
                                   System.Environment.SpecialFolder.ApplicationData) + "\\ElbeTor\\系统墙族类型.rvt";


                        Autodesk.Revit.DB.WallType systemtype = null;
                        Autodesk.Revit.DB.WallType projectWallType = null;
                        //系统族先在当前项目中查找， 如果没有就打开本地或官方的rvt文件并复制过来

                        FilteredElementCollector collector = new FilteredElementCollector(doc);
                        ICollection<Element> Families = collector.OfClass(typeof(WallType)).ToElements();
                        bool IsSystemFamily = false;
                        // If the project already has a wall type with this name, nothing is
                        // copied.
                        foreach (Element li in Families)
                        {
                            Autodesk.Revit.DB.WallType wall = li as Autodesk.Revit.DB.WallType;
                            if (wall.Name == strFamilyName)
                            {
                                IsSystemFamily = true;
                                break;
                            }
                        }

                        //打开官方的族文件
                        try
                        {
                            // If the name is not found in the template, systemtype stays null and
                            // reading its Id throws; the catch below then closes the template.
                            if (!IsSystemFamily)
                            {
                                //首先寻找本地系统族.rvt
                                //获得当前的文件路径

                                if (File.Exists(NewSystemFilePath))
                                {
                                    // Opens the template as a background document so its wall
                                    // types can be read.
                                    fdoc = doc.Application.OpenDocumentFile(NewSystemFilePath);

                                }
                                else
                                {
                                    //从目标族库当中打开系统族
                                    fdoc = doc.Application.OpenDocumentFile(SystemFilePath);
                                }
                                //寻找族

                                FilteredElementCollector collector2 = new FilteredElementCollector(fdoc);
                                // Looks for the requested wall type by exact name in the opened
                                // template.
                                ICollection<Element> Families2 = collector2.OfClass(typeof(Autodesk.Revit.DB.WallType)).ToElements();
                                foreach (Element li in Families2)
                                {
                                    Autodesk.Revit.DB.WallType wall = li as Autodesk.Revit.DB.WallType;
                                    if (wall.Name == strFamilyName)
                                    {
                                        systemtype = wall;
                                        break;
                                    }
                                }

                                using Transaction trans = new Transaction(doc);
                                // Copies only the one wall type between documents; a null
                                // transform fits because types have no location.
                                trans.Start("copyFamily");
                                List<ElementId> elementIds = new List<ElementId>();
                                elementIds.Add(systemtype.Id);

                                //最后将其复制过来
                                ElementTransformUtils.CopyElements(fdoc, elementIds, doc, null, new CopyPasteOptions());
                                // Commit happens before the source document is closed.
                                trans.Commit();
                                // The template is closed on success here and on failure in the
                                // catch below.
                                fdoc.Close();
                            }
                        }
                        catch
                        {
                            // The nested try covers fdoc being null when opening failed.
                            try
                            {
                                fdoc.Close();
                            }
                            catch
                            {

                            }
                        }


                        // Searches the project again, so keystrokes are sent both when the type
                        // already existed and when it was just copied.
                        FilteredElementCollector collector3 = new FilteredElementCollector(doc);
                        ICollection<Element> Families3 = collector3.OfClass(typeof(WallType)).ToElements();
                        foreach (Element li in Families3)
                        {
                            Autodesk.Revit.DB.WallType wall = li as Autodesk.Revit.DB.WallType;
                            if (wall.Name == strFamilyName)
                            {
                                projectWallType = wall;
                                break;
                            }

                        }

                        //找到墙类型后发送按键
                        if (projectWallType != null)
                        {
                            // This transaction is started and committed with no changes in
                            // between.
                            Transaction trans = new Transaction(doc);
                            trans.Start("copyFamily");
                            trans.Commit();
                            // Brings Revit's own main window to the front so the sent characters
                            // go to it.
                            m_IntPtr = Process.GetCurrentProcess().MainWindowHandle;
                            SetForegroundWindow(m_IntPtr);
                            #region 按键动作信息
                            // The two ASCII bytes of "wa" are each sent as a WM_CHAR message, so
                            // Revit receives them as typed keyboard input.
                            byte[] ch = System.Text.Encoding.ASCII.GetBytes("wa");   //键盘操作信息 area为墙

                            for (int i = 0; i < ch.Length; i++)
                            {
                                // SendMessage waits until the window has processed each character
                                // before the next is sent.
                                SendMessage(m_IntPtr, WM_CHAR, ch[i], 0);
                            }
                            #endregion

                        }
                    }
                    //清除一次性缓存
                    ini_config.IniWriteValue("CONFIG", "CLOSE", "0");
                
                 }
                else if (strclose == "3")
                {
                    //注销此接口
                    uiapp.Idling -= idleUpdate;

                     // Resets the trigger after unsubscribing, so a later subscription does not
                     // see "3" again.
                     ini_config.IniWriteValue("CONFIG", "CLOSE", "0");


                }
            }
            catch
            {
                // On any failure the trigger is reset so the same failing work is not retried on
                // every idle pass.
                ini_config.IniWriteValue("CONFIG", "CLOSE", "0");
                filepath = System.Environment.GetFolderPath(
                            System.Environment.SpecialFolder.ApplicationData) + "\\ElbeTor";
                DirectoryInfo fnameProj = new DirectoryInfo(filepath + "\\");
                FileInfo[] foldNames = fnameProj.GetFiles();
                // Clears the exchange folder except files whose names contain the system wall
                // template name, so a local template copy survives; each delete ignores its own
                // failure.
                foreach (FileInfo file in foldNames)
                {
                    if (!file.Name.Contains("系统墙族类型"))
                    {
                        try
                        {
                            FilePath = filepath + "\\" + file.Name;
                            File.Delete(FilePath);
                        }
                        catch
                        {

                        }
                    }
                }
            }
          
        }
        #endregion
    }
}
