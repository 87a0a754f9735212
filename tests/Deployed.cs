using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Base of every test class: the parts are loaded from out/, the folder laid out as deployed.</summary>
public abstract class Deployed
{
    public static readonly string Out = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../out"));

    static Deployed()
    {
        AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
        {
            string file = Path.Combine(Out, new AssemblyName(args.Name).Name + ".dll");
            return File.Exists(file) ? Assembly.LoadFrom(file) : null;
        };
    }

    /// <summary>Points the connection check (through the proxy setting) at a port that answers 200, or at a closed one.</summary>
    public static void Online(bool answering)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        if (!answering)
        {
            listener.Stop();
            return;
        }
        new Thread(() =>
        {
            for (int served = 0; served < 20; served++)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    string request = "";
                    while (!request.Contains("\r\n\r\n"))
                    {
                        byte[] buffer = new byte[4096];
                        request += System.Text.Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
                    }
                    byte[] answer = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    stream.Write(answer, 0, answer.Length);
                }
            }
            listener.Stop();
        }) { IsBackground = true }.Start();
    }
}
