using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

// A program of this build (a stand-in, or foxstack itself) run as a process from the test output folder.
public sealed class Programa : IDisposable
{
    public Process Proceso { get; private set; }

    public Programa(string nombre, params string[] args)
    {
        ProcessStartInfo psi = new ProcessStartInfo(Ruta(nombre));
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.UseShellExecute = false;
        psi.RedirectStandardError = true;
        psi.RedirectStandardOutput = true;
        Proceso = Process.Start(psi);
        Proceso.ErrorDataReceived += (o, e) => { };
        Proceso.BeginErrorReadLine();
    }

    public static string Ruta(string nombre)
    {
        return Path.Combine(AppContext.BaseDirectory, nombre);
    }

    public static int PuertoLibre()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return puerto;
    }

    // Waits until something accepts connections on the port.
    public static void EsperaPuerto(int puerto)
    {
        DateTime fin = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < fin)
        {
            try { using (TcpClient c = new TcpClient("127.0.0.1", puerto)) return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new TimeoutException("nothing listens on " + puerto);
    }

    public void Dispose()
    {
        try { if (!Proceso.HasExited) Proceso.Kill(true); } catch (Exception) { }
        Proceso.Dispose();
    }
}
