/*
 * Shared fixtures for the license server tests: a queue whose Take gives up after 5 s, and helpers
 * that write the server's registry settings, license file, log and service entry. Other helpers
 * start and stop the service under mono-service and probe ports, and a client does the key
 * exchange before it sends requests. The state lives in the registry and a temp folder that the
 * helpers and the service both read, so tests using it need to run one at a time. StartService
 * judges readiness only from the log file that Save empties, so Save has to come first.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using RenmeLix.LicenseServer;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Take is hidden with new, so only calls made through a BlockingQueue reference get the
    /// timeout; a call through a BlockingCollection reference still blocks without limit.
    /// </summary>
    internal class BlockingQueue<T> : BlockingCollection<T>
    {
        /// <summary>The next item, failing the test after 5 s without one.</summary>
        public new T Take()
        {
            T item;
            // TryTake returns false after 5000 ms with no item, which fails the assertion instead
            // of hanging the test run.
            Assert.True(TryTake(out item, 5000), "nothing arrived in 5 s");
            return item;
        }
    }

    /// <summary>
    /// The settings the service and the control panel read, and the service's install entry.
    /// </summary>
    internal static class TestSettings
    {
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "renmelix-tests");
        public static readonly string LicenseFile = Path.Combine(Dir, "license.lic");
        public static readonly string LogFile = Path.Combine(Dir, "server.log");
        public const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\RenmeLix License Server";

        public static void Clear()
        {
            // The false argument makes the delete a no-op when the key is already missing, so
            // Clear also works on a fresh machine.
            Registry.LocalMachine.DeleteSubKeyTree(LicenseRegistry.LicenseServerKey, false);
        }

        /// <summary>Stores a port, an existing license file and an empty log file.</summary>
        public static LicenseServerRegistrySettings Save(int port)
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(LicenseFile, "a license file nobody activated");
            // The log is emptied so that WaitForLog only matches lines written after this call.
            File.WriteAllText(LogFile, "");
            LicenseServerRegistrySettings settings = new LicenseServerRegistrySettings()
            {
                ServerPort = port, File = LicenseFile, LogFile = LogFile, MaxLogLength = 100, RecycleRecurrence = 7, RecycleTime = 300
            };
            LicenseRegistry.SaveLicenseInfo_NetworkServer(settings);
            return settings;
        }

        public static void InstallService(bool installed)
        {
            // The entry is always deleted first, so false leaves no entry and true leaves one
            // holding only an ImagePath beside the test binaries.
            Registry.LocalMachine.DeleteSubKeyTree(ServiceKey, false);
            if (installed)
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServiceKey))
                    key.SetValue("ImagePath", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CVLicenseService.exe"));
            }
        }

        public static string LockFile
        {
            get { return Path.Combine(Path.GetTempPath(), "CVLicenseService.exe.lock"); }
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port, and the listener is stopped so the service
            // can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Waits up to 10 s for the log to hold the text, and returns the log.</summary>
        public static string WaitForLog(string text)
        {
            string log = "";
            // Up to 200 reads 50 ms apart, about 10 s; because log starts empty, the first pass
            // always sleeps and then reads the file.
            for (int i = 0; i < 200 && !log.Contains(text); i++)
            {
                Thread.Sleep(50);
                log = File.ReadAllText(LogFile);
            }
            Assert.Contains(text, log);
            return log;
        }

        /// <summary>Starts the service under mono-service, as the README does, and waits until it listens.</summary>
        public static void StartService(string lockFile, int port)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CVLicenseService.exe");
            // The launcher's exit is waited on, but readiness is judged by the log line naming the
            // port.
            Process.Start(new ProcessStartInfo("mono-service", "-l:" + lockFile + " -d:" + Dir + " " + exe) { UseShellExecute = false }).WaitForExit();
            WaitForLog("started using port " + port);
        }

        /// <summary>Ends a service that a test left running.</summary>
        public static void KillService(string lockFile)
        {
            // pkill -f matches the whole command line, so only the mono-service process started
            // with this lock file is ended.
            Process.Start("pkill", "-f \"mono-service.exe -l:" + lockFile + "\"").WaitForExit();
        }

        public static bool Listening(int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// A license client on 127.0.0.1: takes the server's key, sends its own, and reads replies.
    /// </summary>
    internal class TestClient : IDisposable
    {
        public readonly CVAsyncSocketClient Connection;
        public readonly NetMessage KeyMessage;

        /// <summary>
        /// The server's first message carries its key, which decrypts what this client reads next.
        /// The client then sends its own key and only afterwards encrypts with it, so the key
        /// message itself does not go out under that key.
        /// </summary>
        public TestClient(int port)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(IPAddress.Loopback, port);
            // Blocking reads on this socket give up after 5 s rather than waiting forever.
            socket.ReceiveTimeout = 5000;
            Connection = new CVAsyncSocketClient(socket);
            KeyMessage = Connection.ReceiveMessage();
            Connection.SetDecKey(KeyMessage.MessageData);
            byte[] key = { 9, 8, 7, 6, 5, 4, 3, 2 };
            Connection.Send(new NetMessage((int)ecv_LicenseMessage.DESKey, key));
            Connection.SetEncKey(key);
        }

        /// <summary>Sends a license request with the given version and returns the answer.</summary>
        public CVLicenseDeniedMessage Request(CVLicenseInfoMessage request, int major, int minor)
        {
            request.SetValue("MajorVersion", major.ToString());
            request.SetValue("MinorVersion", minor.ToString());
            Connection.Send(request);
            NetMessage answer = Connection.ReceiveMessage();
            // Any reply other than LicenseDenied fails the test here.
            Assert.Equal((int)ecv_LicenseMessage.LicenseDenied, answer.MessageType);
            return new CVLicenseDeniedMessage(answer);
        }

        /// <summary>True once the server has closed this connection.</summary>
        public bool Closed()
        {
            try
            {
                Connection.Receive();
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        public void Dispose()
        {
            Connection.Dispose();
        }
    }
}
