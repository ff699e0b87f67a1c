// Example host: the system module joined to the device-module stand-in, listening until stopped.
using System;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using DllCsServerMan;
using Stubs;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: Example.exe <port> [certificate.p12]");
                return;
            }
            Trace.Listeners.Add(new ConsoleTraceListener());

            CsServerMan sysMan = new CsServerMan();
            DeviceMan deviceMan = new DeviceMan();
            // This wires both directions: the system module keeps a sink to deviceMan for its
            // requests, and deviceMan gets the input that its replies and media return through.
            deviceMan.m_SystemInput = sysMan.SetDeviceMan(deviceMan);

            X509Certificate2 cert = args.Length > 1 ? new X509Certificate2(args[1], "") : null;
            // Start returns the port actually bound, so a port argument of 0 prints the port that
            // was picked.
            Console.WriteLine("listening on port {0}{1}", sysMan.Start(int.Parse(args[0]), cert), cert == null ? "" : " (TLS)");
            // The accept and session threads are background threads, so the main thread must block
            // here or the process would exit.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
