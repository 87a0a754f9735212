/*
 * Gives each test a clean, isolated environment and the helpers it needs to drive a host
 * application and its companion window processes. The constructor points XDG_CONFIG_HOME at a new
 * temporary directory, clears every BROWSER_* variable, ends leftover companion windows, deletes
 * config.ini and sets up an answering local connection check. Tests then write a text project with
 * OpenProject, set the window's answers with Choose, and Run a command. IdleUntil pumps Idling
 * until the expected state appears. Online swaps the default web proxy, which changes state shared
 * by every test in the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using _2014227;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

/// <summary>
/// Base of the tests: a fresh ApplicationData (XDG_CONFIG_HOME), an empty config.ini, no companion window
/// running, and a host whose active project is opened from text.
/// </summary>
public abstract class Deployed : IDisposable
{
    /// <summary>
    /// Folder that holds the built executables, four levels above the test binaries; Start looks
    /// for companion windows in its Browser subfolder.
    /// </summary>
    public static readonly string Out = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../out"));
    /// <summary>
    /// Process names that Dispose ends and Running looks for.
    /// </summary>
    public static readonly string[] Windows = { "WinFormDemo", "Collection", "Information" };

    /// <summary>
    /// A new GUID per instance, so no two tests share a settings directory.
    /// </summary>
    protected readonly string AppData = Path.Combine(Path.GetTempPath(), "appdata-" + Guid.NewGuid().ToString("N"));
    protected readonly INIClass Config = new INIClass("config.ini", "Browser");
    /// <summary>
    /// The file Config reads and writes: the INIClass test shows that a (name, folder) pair maps to
    /// BaseDirectory/folder/name.
    /// </summary>
    protected readonly string ConfigFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Browser", "config.ini");
    protected readonly UIApplication App = new UIApplication(new Application());

    protected Deployed()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
        // Clears any choice a previous test made through Choose, so a window started here sees
        // none.
        foreach (string name in new[] { "BROWSER_DOWNLOAD", "BROWSER_FOLDER", "BROWSER_NAME", "BROWSER_SUFFIX", "BROWSER_WAIT" })
        {
            Environment.SetEnvironmentVariable(name, null);
        }
        // Ends windows left over from an earlier test before their config.ini is deleted.
        Dispose();
        File.Delete(ConfigFile);
        Online(true);
    }

    /// <summary>Ends the companion windows still running.</summary>
    public void Dispose()
    {
        foreach (Process process in Process.GetProcesses().Where(p => Windows.Contains(Name(p))))
        {
            try
            {
                // InvalidOperationException is caught because a process may exit between listing
                // and Kill.
                process.Kill();
                process.WaitForExit();
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    protected Document Project
    {
        get { return App.ActiveUIDocument.Document; }
    }

    /// <summary>Writes a document file of "Kind: Name" lines.</summary>
    protected string Write(string fileName, params string[] lines)
    {
        // Kept under AppData, so each test's files disappear with its own settings directory.
        string path = Path.Combine(AppData, "files", fileName);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllLines(path, lines);
        return path;
    }

    protected Document OpenProject(params string[] lines)
    {
        return App.OpenAndActivateDocument(Write("project.rvt", lines)).Document;
    }

    /// <summary>The user's choice in the companion window, given in its environment.</summary>
    protected void Choose(string download, string folder, string name, string suffix, int wait = 0)
    {
        Environment.SetEnvironmentVariable("BROWSER_DOWNLOAD", download);
        // No folder is given when no download is chosen; otherwise the folder name becomes a path
        // inside AppData.
        Environment.SetEnvironmentVariable("BROWSER_FOLDER", download == null ? null : Path.Combine(AppData, folder));
        Environment.SetEnvironmentVariable("BROWSER_NAME", name);
        Environment.SetEnvironmentVariable("BROWSER_SUFFIX", suffix);
        Environment.SetEnvironmentVariable("BROWSER_WAIT", wait.ToString());
    }

    protected Result Run(IExternalCommand command)
    {
        string message = "";
        return command.Execute(new ExternalCommandData { Application = App }, ref message, new ElementSet());
    }

    /// <summary>Raises Idling about every 100 ms until done() or a time-out; false on time-out.</summary>
    protected bool IdleUntil(Func<bool> done, int seconds = 20)
    {
        // The default of 20 seconds allows about 200 rounds, each with one Idling event, one check
        // and a 100 ms sleep.
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < end)
        {
            App.RaiseIdling();
            // Checked after each Idling event, so work done in that event counts before the next
            // sleep.
            if (done())
            {
                return true;
            }
            Thread.Sleep(100);
        }
        return false;
    }

    protected static bool Running(string window)
    {
        return Process.GetProcesses().Any(p => Name(p) == window);
    }

    /// <summary>The process's name, or null once it has exited.</summary>
    private static string Name(Process process)
    {
        try
        {
            return process.ProcessName;
        }
        catch (InvalidOperationException)
        {
            // Null never equals any entry in Windows, so exited processes are skipped.
            return null;
        }
    }

    /// <summary>Whether the window is running within five seconds.</summary>
    protected static bool Started(string window)
    {
        // Polls 50 times at 100 ms, then checks once more for the result.
        for (int i = 0; i < 50 && !Running(window); i++)
        {
            Thread.Sleep(100);
        }
        return Running(window);
    }

    protected static Process Start(string window)
    {
        Process process = Process.Start(Path.Combine(Out, "Browser", window + ".exe"));
        Started(window);
        return process;
    }

    protected T[] Elements<T>() where T : Element
    {
        return Project.Elements.OfType<T>().ToArray();
    }

    /// <summary>Points the connection check (through the proxy setting) at a port that answers 200, or at a closed one.</summary>
    public static void Online(bool answering)
    {
        // Port 0 makes the system choose a free port, so tests never clash over a fixed one.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Any WebRequest that uses the default proxy goes to this local port, whatever host its
        // URL names.
        WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        if (!answering)
        {
            // Stopping closes the port, so the connection through the proxy is refused.
            listener.Stop();
            return;
        }
        new Thread(() =>
        {
            // Serves at most 20 connections, then closes the port.
            for (int served = 0; served < 20; served++)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    string request = "";
                    // Reads until the blank line that ends the HTTP headers; any request body is
                    // ignored.
                    while (!request.Contains("\r\n\r\n"))
                    {
                        byte[] buffer = new byte[4096];
                        request += System.Text.Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
                    }
                    // An empty 200 reply that closes the connection.
                    byte[] answer = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    stream.Write(answer, 0, answer.Length);
                }
            }
            listener.Stop();
        }) { IsBackground = true }.Start();
    }
}
