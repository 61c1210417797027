/*
 * Drives the license server service in-process and checks its startup, wire protocol, licensing,
 * timeouts, shutdown and log behaviour. RunningService calls the service's hidden OnStart and
 * OnStop by reflection and reads its hidden server fields. GrantLicense plants a license straight
 * into the server's tables, because no request in these tests is ever granted. Each test saves
 * settings through TestSettings before starting the service, then waits for a log line so that it
 * only acts once the server has reached the expected state.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using CVLicenseService;
using RenmeLix.LicenseServer;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The service as the service manager starts it: OnStart reads the settings and starts
    /// CVLicenseServer on the stored port; OnStop stops it.
    /// </summary>
    internal sealed class RunningService : IDisposable
    {
        /// <summary>
        /// Non-public instance members of the service and server, which the helpers below reach
        /// through reflection.
        /// </summary>
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;
        public readonly CVLicenseServerService Service = new CVLicenseServerService();

        public RunningService()
        {
            // OnStart takes the service's start arguments, so an empty array stands in for a start
            // with no arguments.
            typeof(CVLicenseServerService).GetMethod("OnStart", Hidden).Invoke(Service, new object[] { new string[0] });
        }

        public CVLicenseServer Server
        {
            // Null when OnStart logged an error and created no server; the startup-failure test
            // relies on this.
            get { return (CVLicenseServer)typeof(CVLicenseServerService).GetField("_Server", Hidden).GetValue(Service); }
        }

        public void Stop()
        {
            typeof(CVLicenseServerService).GetMethod("OnStop", Hidden).Invoke(Service, null);
        }

        /// <summary>
        /// Gives a client a license as a granted request would; the licensing stand-in grants none.
        /// </summary>
        public void GrantLicense(TestClient client, string computer, string user)
        {
            ICVTCPClient connection = null;
            // The server's list of accepted connections, which it fills from its own threads.
            ArrayList clients = (ArrayList)typeof(CVLicenseServer).GetField("_socketClients", Hidden).GetValue(Server);
            // Polls for up to 100 passes with 50 ms pauses, about 5 s in all, until the server has
            // registered the accepted socket. It matches the server-side socket whose remote port
            // is the client's local port. ToArray gives a snapshot, so a connection added during
            // the scan does not break the enumeration.
            for (int i = 0; i < 100 && connection == null; i++, Thread.Sleep(50))
                foreach (ICVTCPClient c in clients.ToArray())
                    if (c.RemotePort == client.Connection.LocalPort)
                        connection = c;
            Type licenseType = typeof(CVLicenseServer).GetNestedType("CVLicense", BindingFlags.NonPublic);
            // The private nested license type is built with computer, user and product 1. Tests
            // later release or drop it under those exact names.
            ICVLicense license = (ICVLicense)Activator.CreateInstance(licenseType, computer, user, 1);
            license.AddClient(connection);
            object licenses = typeof(CVLicenseServer).GetField("_Licenses", Hidden).GetValue(Server);
            // The license table's type is not visible here, so its TryAdd is also called by
            // reflection.
            licenses.GetType().GetMethod("TryAdd").Invoke(licenses, new object[] { license });
        }

        public void Dispose()
        {
            // Stops first, then disposes whatever server remains, so a later test can take a new
            // port without a listener left over from this one.
            Stop();
            if (Server != null)
            {
                Server.Dispose();
                GC.SuppressFinalize(Server);
            }
        }
    }

    public class ServiceTests
    {
        /// <summary>
        /// Requests must carry this assembly's major and minor version to get past the version
        /// check.
        /// </summary>
        private static readonly Version ServerVersion = typeof(CVLicenseServer).Assembly.GetName().Version;

        /// <summary>
        /// Returns only after the service has logged that it started on the stored port, so callers
        /// can connect at once.
        /// </summary>
        private static RunningService Start(out int port)
        {
            port = TestSettings.FreePort();
            TestSettings.Save(port);
            RunningService service = new RunningService();
            TestSettings.WaitForLog("started using port " + port);
            return service;
        }

        [Fact]
        public void StartListensOnTheStoredPort()
        {
            int port;
            using (Start(out port))
            {
                Assert.True(TestSettings.Listening(port));
            }
        }

        [Fact]
        public void StartWithoutPortOrLicenseFileLogsTheErrorAndDoesNotListen()
        {
            // Port 0 is saved as "no port", and the service must log that error and create no
            // server.
            LicenseServerRegistrySettings settings = TestSettings.Save(0);
            using (RunningService service = new RunningService())
            {
                TestSettings.WaitForLog("no port specified");
                Assert.Null(service.Server);
            }

            int port = TestSettings.FreePort();
            settings.ServerPort = port;
            // With a port set but the license file path pointing at a missing file, startup still
            // fails and nothing listens on the port.
            settings.File = TestSettings.LicenseFile + ".missing";
            LicenseRegistry.SaveLicenseInfo_NetworkServer(settings);
            using (RunningService service = new RunningService())
            {
                TestSettings.WaitForLog("no license file path specified");
                Assert.Null(service.Server);
                Assert.False(TestSettings.Listening(port));
            }
        }

        [Fact]
        public void ConnectionSendsTheKeyFirstAndBothSidesEncrypt()
        {
            int port;
            using (Start(out port))
            using (TestClient client = new TestClient(port))
            {
                // Before any other traffic, the server's first message is a key message carrying 8
                // bytes.
                Assert.Equal((int)ecv_LicenseMessage.DESKey, client.KeyMessage.MessageType);
                Assert.Equal(8, client.KeyMessage.MessageData.Length);

                // The server reads the keep-alive with the client's key and answers with its own.
                client.Connection.Send(new NetMessage((int)ecv_LicenseMessage.KeepAlive));
                Assert.Equal((int)ecv_LicenseMessage.KeepAliveAck, client.Connection.ReceiveMessage().MessageType);
            }
        }

        [Fact]
        public void IdleClientIsPingedThenDroppedAfterTheTimeout()
        {
            int port;
            using (RunningService service = Start(out port))
            using (TestClient client = new TestClient(port))
            {
                const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Instance;
                // Shortens the server's keep-alive and timeout settings, and makes its check timer
                // fire every 500 ms, so the ping and the drop both happen within a few seconds.
                typeof(CVLicenseServer).GetField("_iKeepAliveInterval", hidden).SetValue(service.Server, 100);
                typeof(CVLicenseServer).GetField("_iTimeout", hidden).SetValue(service.Server, 1500);
                ((System.Timers.Timer)typeof(CVLicenseServer).GetField("_timeoutTimer", hidden).GetValue(service.Server)).Interval = 500;

                // The idle client first receives a keep-alive ping. It never answers, so after the
                // timeout the server closes the socket and logs it.
                Assert.Equal((int)ecv_LicenseMessage.KeepAlive, client.Connection.ReceiveMessage().MessageType);
                Assert.True(client.Closed());
                TestSettings.WaitForLog("Connection timed out");
            }
        }

        [Fact]
        public void ProductRequestIsDeniedAsTheLicenseFileIsRefused()
        {
            int port;
            using (Start(out port))
            using (TestClient client = new TestClient(port))
            {
                CVLicenseDeniedMessage denied = client.Request(
                    new CVLicenseInfoMessage(ecv_LicenseMessage.LicenseRequest, "PC-1", "Ann", 1), ServerVersion.Major, ServerVersion.Minor);
                // With no license file, a well-formed product request gets as far as the file
                // check and is denied as an internal error, echoing product code 1.
                Assert.Equal(ecv_LicenseDeniedReason.InternalServerError, denied.Reason);
                Assert.Equal(1, denied.ProductCode);
                TestSettings.WaitForLog("License requested by user 'Ann' on computer 'PC-1' for product 1");
                TestSettings.WaitForLog("Error: license file '" + TestSettings.LicenseFile + "' does not exist.");
            }
        }

        [Fact]
        public void RequestFromAnotherVersionIsDeniedAsWrongVersion()
        {
            int port;
            using (Start(out port))
            using (TestClient client = new TestClient(port))
            {
                // A minor version one above the server's is refused, and so is a major version one
                // above with a tool request; both requests share the same wrong-version log code.
                Assert.Equal(ecv_LicenseDeniedReason.WrongVersion, client.Request(
                    new CVLicenseInfoMessage(ecv_LicenseMessage.LicenseRequest, "PC-1", "Ann", 1), ServerVersion.Major, ServerVersion.Minor + 1).Reason);
                Assert.Equal(ecv_LicenseDeniedReason.WrongVersion, client.Request(
                    new CVLicenseInfoMessage(ecv_LicenseMessage.LicenseRequest, "PC-1", "Ann", new Guid(PublisherServerTool.ClassID)), ServerVersion.Major + 1, ServerVersion.Minor).Reason);
                TestSettings.WaitForLog("ERR_WRONG_ASSEMBLY_VERSION");
            }
        }

        [Fact]
        public void KnownToolsAreCheckedAgainstTheLicenseAndUnknownOnesDenied()
        {
            string[] tools = { AllocatorServerTool.ClassID, PublisherServerTool.ClassID, OptimizerServerTool.ClassID,
                LandFragServerTool.ClassID, Indicators360ServerTool.ClassID, Allocator5ServerTool.ClassID };
            int port;
            using (Start(out port))
            using (TestClient client = new TestClient(port))
            {
                // Each known tool ID gets past the tool lookup and fails on the missing license
                // file, so the denial echoes the tool ID with an internal error.
                foreach (string tool in tools)
                {
                    CVLicenseDeniedMessage denied = client.Request(
                        new CVLicenseInfoMessage(ecv_LicenseMessage.LicenseRequest, "PC-1", "Ann", new Guid(tool)), ServerVersion.Major, ServerVersion.Minor);
                    Assert.Equal(new Guid(tool), denied.ToolID);
                    Assert.Equal(ecv_LicenseDeniedReason.InternalServerError, denied.Reason);
                }
                // A random GUID matches no known tool and is denied as not found, before the
                // license file is checked.
                Assert.Equal(ecv_LicenseDeniedReason.ToolLicenseNotFound, client.Request(
                    new CVLicenseInfoMessage(ecv_LicenseMessage.LicenseRequest, "PC-1", "Ann", Guid.NewGuid()), ServerVersion.Major, ServerVersion.Minor).Reason);
            }
        }

        [Fact]
        public void ReleaseFreesTheLicense()
        {
            int port;
            using (RunningService service = Start(out port))
            using (TestClient client = new TestClient(port))
            {
                // The license is planted in lower case while the release is sent as "PC-1"/"Ann".
                // The logged names are the stored lower-case ones, so the release still found the
                // license despite the different case.
                service.GrantLicense(client, "pc-1", "ann");
                client.Connection.Send(new CVLicenseInfoMessage(ecv_LicenseMessage.LicenseRelease, "PC-1", "Ann", 1));
                TestSettings.WaitForLog("License released by user 'ann' on computer 'pc-1' for product 1");
                Assert.Contains("licenses left.", File.ReadAllText(TestSettings.LogFile));
            }
        }

        [Fact]
        public void DisconnectMessageOrClosedSocketDropsTheClientAndReleasesItsLicense()
        {
            int port;
            using (RunningService service = Start(out port))
            {
                using (TestClient client = new TestClient(port))
                {
                    // An explicit Disconnect message makes the server close the socket and remove
                    // the client.
                    client.Connection.Send(new NetMessage((int)ecv_LicenseMessage.Disconnect));
                    Assert.True(client.Closed());
                    TestSettings.WaitForLog("Remove client");
                }

                TestClient closing = new TestClient(port);
                service.GrantLicense(closing, "pc-2", "bob");
                // Closing the socket without any message must still release the planted license.
                closing.Dispose();
                TestSettings.WaitForLog("License released by user 'bob' on computer 'pc-2'");
            }
        }

        [Fact]
        public void ServiceStartedByMonoServiceStopsOnSigtermTellingItsClients()
        {
            int port = TestSettings.FreePort();
            TestSettings.Save(port);
            string lockFile = Path.Combine(TestSettings.Dir, "service.lock");
            try
            {
                TestSettings.StartService(lockFile, port);
                using (TestClient client = new TestClient(port))
                {
                    // The lock file holds the service's process ID; SIGTERM must make it tell
                    // connected clients to disconnect before it logs its stop.
                    Process.Start("kill", "-TERM " + File.ReadAllText(lockFile).Trim()).WaitForExit();
                    Assert.Equal((int)ecv_LicenseMessage.Disconnect, client.Connection.ReceiveMessage().MessageType);
                    TestSettings.WaitForLog("RenmeLix License Server stopped.");
                }
                // Waits up to about 5 s for the listener to close after the stop is logged.
                for (int i = 0; i < 100 && TestSettings.Listening(port); i++)
                    Thread.Sleep(50);
                Assert.False(TestSettings.Listening(port));
            }
            finally
            {
                // Kills the service even when an assertion failed, so no process is left holding
                // the port.
                TestSettings.KillService(lockFile);
            }
        }

        [Fact]
        public void LogLinesCarryTheirTimeAndTheFileStaysUnderItsSize()
        {
            // Port 1 is only a placeholder so the settings can be saved; no server starts here.
            // MaxLogLength 10 is checked below as 10 × 1024 bytes.
            LicenseServerRegistrySettings settings = TestSettings.Save(1);
            settings.MaxLogLength = 10;
            LicenseRegistry.SaveLicenseInfo_NetworkServer(settings);
            // Creating a Logger picks up the saved settings, including the size limit, before
            // Logger.Log is used.
            new Logger();
            // Each line is about 110 bytes once its timestamp is added, so 300 lines make roughly
            // 33 KB and force the file to be trimmed.
            for (int i = 0; i < 300; i++)
                Logger.Log("line " + i + new string('.', 80));

            string[] lines = File.ReadAllLines(TestSettings.LogFile);
            Assert.True(new FileInfo(TestSettings.LogFile).Length <= 10 * 1024);
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d  line 299\.", lines[lines.Length - 1]);
            Assert.DoesNotContain(lines, l => l.Contains("line 0."));
        }
    }
}
