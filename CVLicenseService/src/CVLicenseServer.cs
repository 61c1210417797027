/*
 * Runs a TCP license server. It accepts client sockets, gives each one a random key, and
 * dispatches their messages to grant or release license seats. Accepted clients live in a
 * synchronized list. A timer sweeps that list, sending keep-alives and dropping clients that stay
 * silent too long. Granted licenses are kept per lowercased computer-user pair in a concurrent
 * set. Each license holds a network semaphore seat opened against the license file, and all
 * clients of that pair share it through instance counting. LicenseFileName must be set before
 * StartListen, because it cannot change while listening. StopListen notifies and disconnects every
 * client and releases each license.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Resources;
using System.Reflection;
using System.Collections.Generic;

using System.Collections.Concurrent;
using System.Timers;

using com.softwarekey.Client.Licensing;
using com.softwarekey.Client.Licensing.Network;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

using RenmeLix.LicenseServer;

namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// Events are raised from the accept callback, the timer's Elapsed handler and client
    /// callbacks, so subscribers can be called on thread-pool threads rather than the thread that
    /// called StartListen.
    /// </summary>
    internal class CVLicenseServer : ICVLicenseServer
    {
        #region Events

        public event ClientConnectedEventHandler ClientConnected;
        /// <summary>
        /// Raised by OnDisconnected only after the client has been unhooked, removed from the list
        /// and had its license released.
        /// </summary>
        public event ClientDisconnectedEventHandler ClientDisconnected;
        /// <summary>
        /// Raised after the server has acted on the message, for every non-null message, so
        /// subscribers see license state already updated.
        /// </summary>
        public event MessageReceivedEventHandler MessageReceived;
        public event LicenseGrantedEventHandler LicenseGranted;
        public event LicenseDeniedEventHandler LicenseDenied;
        public event LicenseReleasedEventHandler LicenseReleased;
        /// <summary>
        /// Carries the license file name and a seat count, raised when a license first enters or
        /// finally leaves _Licenses.
        /// </summary>
        public event LicenseFileChangedEventHandler LicenseFileChanged;
        /// <summary>
        /// Raised before validation with a freshly built license object, so subscribers also see
        /// requests that end up denied.
        /// </summary>
        public event LicenseRequestedEventHandler LicenseRequested;
        public event ServerErrorEventHandler ServerError;

        #endregion

        #region Class Attributes

        /// <summary>
        /// One entry per computer-user pair with an active license. CVLicense does not override
        /// equality here, so membership is by object reference. Entries are added only after
        /// validation succeeds and removed when the last client releases.
        /// </summary>
        ConcurrentHashSet<CVLicense> _Licenses = new ConcurrentHashSet<CVLicense>();

        /// <summary>
        /// Null until StartListen creates it and again after Dispose; ListenPort and HostAddress
        /// dereference it without a check.
        /// </summary>
        private Socket _Server = null;
        /// <summary>
        /// Milliseconds of silence after which the sweep sends a KeepAlive, 30 seconds.
        /// </summary>
        private int _iKeepAliveInterval = 30000;  // The amount of time in-between keepalive messages
        /// <summary>
        /// Milliseconds of silence after which a client is dropped, 10 minutes. It is also the
        /// timer's interval, so the sweep itself runs every 10 minutes.
        /// </summary>
        private int _iTimeout = 600000;           // The amount of time to wait for a ping back before attempting to shutdown the connection

        // Track connected clients: 
        private ArrayList _socketClients = ArrayList.Synchronized(new ArrayList());
        /// <summary>
        /// Set by StopListen and not cleared by StartListen, so after any earlier stop SleepThread
        /// returns at once.
        /// </summary>
        private bool _bCancel = false;
        private bool _bListening = false;
        /// <summary>
        /// Path handed to CVLicense.Validate and ValidateTool for every new license.
        /// </summary>
        private string _sLicFile = "";
        /// <summary>
        /// Created lazily by the first StartListen and reused on later starts.
        /// </summary>
        private System.Timers.Timer _timeoutTimer;
        private bool _waitingForPingback = false;
        private DateTime _lastPing;
        public AsyncCallback pfnWorkerCallBack;

        #endregion
        #region Class properties
        /// <summary>
        /// Returns the current port that the server is listening to once the server is started.
        /// </summary>
        public int ListenPort
        {
            get
            {
                // Before StartListen or after Dispose _Server is null, so reading this throws a
                // NullReferenceException.
                return ((IPEndPoint)_Server.LocalEndPoint).Port;
            }
        }

        /// <summary>
        /// Returns the current host name of the TCP Server
        /// </summary>
        public string HostName
        {
            get
            {
                // Reports the machine's DNS host name, independent of the socket's bound address.
                return Dns.GetHostName();
            }
        }

        /// <summary>
        /// Returns the current host address of the TCP Server
        /// </summary>
        public System.Net.IPAddress HostAddress
        {
            get
            {
                return ((IPEndPoint)_Server.LocalEndPoint).Address;
            }
        }

        public string LicenseFileName
        {
            get
            {
                return _sLicFile;
            }
            set
            {
                // Refused while listening. To use another file, call StopListen, set the path,
                // then call StartListen again.
                if (_bListening)
                {
                    throw new CVLicenseException("Can't change the license file location while the server is running.");
                }
                _sLicFile = value;
            }
        }

        public bool IsListening
        {
            get
            {
                return _bListening;
            }
        }
        #endregion

        #region Class Methods
        /// <summary>
        /// Default constructor for LicenseServer
        /// </summary>
        public CVLicenseServer()
        {
        }

        /// <summary>
        /// Override of IDisposable member
        /// </summary>
        public void Dispose()
        {
            // Stopping first sends Disconnect to each client and releases their licenses while the
            // listener is still intact.
            StopListen();
            if (_Server != null)
            {
                _Server.Close();
                _Server.Dispose();
                _Server = null;
            }
        }

        ~CVLicenseServer()
        {
            Dispose();
        }

        #region Opening and Closing Connections


        /// <summary>
        /// Opens the TCP Server on the given port
        /// </summary>
        public void StartListen(int iPort)
        {
            // A second call first tears down all existing clients and their licenses through
            // StopListen.
            if (_bListening)
            {
                StopListen();
            }
            try
            {
                // The server starts only when the OS reports IPv6 support. Otherwise it logs and
                // returns with IsListening still false.
                if (Socket.OSSupportsIPv6)
                {
                    // localIP supplies only the address family for the new socket.
                    // IPAddress.Loopback is the IPv4 loopback, so the socket is InterNetwork.
                    IPAddress localIP = IPAddress.Loopback;
                    Logger.Log(String.Format("StartListen() - Address Family {0}", localIP));
                    _Server = new Socket(localIP.AddressFamily, System.Net.Sockets.SocketType.Stream, ProtocolType.Tcp);

                    // Binds every local IPv4 interface. Passing port 0 lets the OS choose, and
                    // ListenPort then reports the chosen port.
                    _Server.Bind(new IPEndPoint(IPAddress.Any, iPort));

                    // The Elapsed handler is attached only when the timer is first created, so
                    // repeated starts don't subscribe it twice.
                    if (_timeoutTimer == null)
                    {
                        _timeoutTimer = new System.Timers.Timer(_iTimeout);
                        _timeoutTimer.Elapsed += _timeoutTimer_Elapsed;
                    }
                    _timeoutTimer.Start();
                    // Allows up to 50 pending connections to queue before they are accepted.
                    _Server.Listen(50);

                    // Only one accept is outstanding at a time. Listen posts the next one after
                    // each accepted connection.
                    _Server.BeginAccept(new AsyncCallback(Listen), _Server);
                    
                    Logger.Log("StartListen() - BeginAccept");
                    // Set only after every step succeeds. Any exception is logged and swallowed
                    // below, so callers get no exception and must check IsListening.
                    _bListening = true;
                }
                else
                {
                    Logger.Log("Your system does not support IPv6\\r\\nCheck that IPv6 is enabled on your PC and that you have changed the machine.config to enable IPv6");
                }
            }
            catch (Exception e)
            {
                Logger.Log(String.Format("Caught Exception: {0}", e.ToString()));
            }
        }

        /// <summary>
        /// For each client, the elapsed time since LastPing decides its fate. A failed connection
        /// check or 600000 ms or more marks it for removal. Otherwise, 30000 ms or more with no
        /// outstanding ping sends a KeepAlive. For example, a client last heard 45 s ago with
        /// WaitingForPingback false gets a KeepAlive and the flag set; its reply clears the flag
        /// and refreshes LastPing in client_MessageReceived. A client silent for 601 s is
        /// disconnected.
        /// </summary>
        private void _timeoutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            TimeSpan lastPing;
            // Removals are deferred because DisconnectClient removes from _socketClients, and
            // changing an ArrayList during foreach makes the enumerator throw.
            ArrayList deleteClients = new ArrayList();
            // The lock is held through the disconnects. Every shown caller of DisconnectClient
            // holds this lock, so the list isn't changed underneath it.
            lock (_socketClients.SyncRoot)
            {
                // Run keep-alive checks. If any client up-time since last ping is greater
                // than the allowed timeout, the client is marked for deletion.
                foreach (ICVAsyncSocketClient client in _socketClients)
                {
                    lastPing = DateTime.Now.Subtract(client.LastPing);
                    if (!client.CheckConnection() || lastPing.TotalMilliseconds >= _iTimeout)
                    {
                        client.CheckConnection();
                        deleteClients.Add(client);
                    }
                    else
                    {
                        // The WaitingForPingback flag limits each client to one outstanding
                        // KeepAlive; a KeepAlive or KeepAliveAck from the client clears it.
                        if (lastPing.TotalMilliseconds >= _iKeepAliveInterval && !client.WaitingForPingback)
                        {
                            client.WaitingForPingback = true;
                            client.SendMessage(new NetMessage((int)ecv_LicenseMessage.KeepAlive));
                        }
                    }
                }

                // Removed the Deleted Clients...
                foreach (ICVAsyncSocketClient client in deleteClients)
                {
                    Logger.Log(String.Format("Connection timed out from {0}:{1}; disconnecting client.", client.RemoteHostName, client.RemotePort));
                    DisconnectClient(client);
                }
                // Clear the ArrayList
                deleteClients.Clear();
            };  // Sync Close
        }
        /// <summary>
        /// Forces the server thread to sleep to prevent grinding resources.
        /// </summary>
        public void SleepThread()
        {
            // Blocks the calling thread, polling every 50 ms, until StopListen sets _bCancel.
            while (!_bCancel)
            {
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Closes the server from all connections.
        /// </summary>
        public void StopListen()
        {
            _bCancel = true;

            Logger.Log("LicenseServer.StopListen()");
            _bListening = false;
            if (_timeoutTimer != null)
            {
                // Stopping the timer keeps new sweeps from starting. A sweep already running is
                // serialized with this teardown by the SyncRoot lock below.
                _timeoutTimer.Stop();
            }

            ICVAsyncSocketClient client;
            int i;
            lock (_socketClients.SyncRoot)
            {
                // Walks backward because DisconnectClient removes the current element, which would
                // shift later indexes in a forward walk.
                for (i = _socketClients.Count - 1; i >= 0; i--)
                {
                    client = (ICVAsyncSocketClient)_socketClients[i];
                    try
                    {
                        // The Disconnect notice is best-effort. A send failure is ignored so the
                        // local disconnect and license release still happen.
                        client.SendMessage(new NetMessage((int)ecv_LicenseMessage.Disconnect));
                    }
                    catch (Exception) { }
                    DisconnectClient(client);
                }
                // Empties the list even of entries that DisconnectClient found already removed.
                _socketClients.Clear();
            };
            try
            {
                // Disposes the shared buffer pool singleton; any failure is ignored so shutdown
                // continues.
                ByteBufferPool.Instance.Dispose();
            }
            catch
            {
            }
            // Forces a full collection, waits for finalizers such as CVLicense's, which release
            // semaphores, then collects what they freed.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            System.GC.Collect();
        }
        /// <summary>
        /// Unlike Dispose, this leaves the listening socket object in _Server.
        /// </summary>
        public void Shutdown()
        {
            Logger.Log("LicenseServer.Shutdown() - Shutting down server");
            StopListen();
        }
        /// <summary>
        /// Lets other components report exceptions through the ServerError event.
        /// </summary>
        public void RaiseError(Exception ex)
        {
            OnServerError(new ExceptionEventArgs(ex));
        }

        #endregion

        #region LicenseServer Delegate Handlers

        /// <summary>
        /// Raises the MessageReceived event.
        /// </summary>
        /// <param name="args">A CVMessageReceivedEventArgs that contains the event data.</param>
        protected virtual void OnMessageReceived(CVMessageReceivedEventArgs e)
        {
            // License requests and releases are parsed into CVLicenseInfoMessage and handled. A
            // DESKey message stores the client-sent bytes as that client's decryption key. Any
            // other type only reaches the MessageReceived event.
            ICVTCPClient client = e.Client;
            NetMessage msg = e.Message;

            CVLicenseInfoMessage lmsg;
            switch (msg.MessageType)
            {
                case (int)ecv_LicenseMessage.LicenseRequest:
                    lmsg = new CVLicenseInfoMessage(msg);
                    LicenseRequest(client, lmsg);
                    break;

                case (int)ecv_LicenseMessage.LicenseRelease:
                    lmsg = new CVLicenseInfoMessage(msg);
                    LicenseRelease(client, lmsg);
                    break;

                case (int)ecv_LicenseMessage.DESKey:
                    // Only the decryption side is set here. The encryption key the server sends is
                    // set in InitAsyncClient.
                    client.SetDecKey(msg.MessageData);
                    break;
            }
            if (MessageReceived != null)
            {
                MessageReceived(this, e);
            }
        }

        /// <summary>
        /// Reached from a client's Disconnected event or a Disconnect message. The removal runs
        /// under the list lock, then the GC is forced, then subscribers are told.
        /// </summary>
        protected virtual void OnDisconnected(CVClientEventArgs e)
        {
            lock (_socketClients.SyncRoot)
            {
                DisconnectClient(e.Client as ICVAsyncSocketClient);
            }
            System.GC.Collect();          // Garbage collect
            System.GC.WaitForPendingFinalizers();
            System.GC.Collect();
            if (ClientDisconnected != null)
            {
                ClientDisconnected(this, e);
            }
        }

        /// <summary>
        /// Handlers are unhooked first, so any Disconnected event raised inside client.Disconnect()
        /// does not call back into OnDisconnected for the same client.
        /// </summary>
        private void DisconnectClient(ICVAsyncSocketClient client)
        {
            RemoveSocketClientEventHandlers(client);

            client.Disconnect();
            // The Contains check makes a repeated call for the same client harmless to the list.
            if (_socketClients.Contains(client))
            {
                _socketClients.Remove(client);
                Logger.Log("LicenseServer.OnDisconnected() - Remove client " + client.RemoteHostName);
            }

            // Finds the license by client reference, so every disconnect path also drops that
            // client's instance and frees the seat if it was the last.
            CVLicense lic = GetLicense(client);
            if (lic != null)
            {
                LicenseRelease(client, lic);
            }

            // Disposal comes last because LicenseRelease still reads the client's host name and
            // port for its log line.
            client.Dispose();
        }

        protected virtual void OnLicenseGranted(CVLicenseEventArgs e)
        {
            if (LicenseGranted != null)
            {
                LicenseGranted(this, e);
            }
        }

        protected virtual void OnLicenseDenied(CVLicenseEventArgs e)
        {
            if (LicenseDenied != null)
            {
                LicenseDenied(this, e);
            }
        }

        protected virtual void OnLicenseReleased(CVLicenseEventArgs e)
        {
            if (LicenseReleased != null)
            {
                LicenseReleased(this, e);
            }
        }

        protected virtual void OnLicenseFileChanged(CVLicenseFileEventArgs e)
        {
            if (LicenseFileChanged != null)
            {
                LicenseFileChanged(this, e);
            }
        }

        protected virtual void OnServerError(ExceptionEventArgs e)
        {
            if (ServerError != null)
            {
                ServerError(this, e);
            }
        }

        #endregion

        /// <summary>
        /// Version fields that are missing or not numeric leave -1, which never equals the server's
        /// version, so the request is denied as WrongVersion. For example, MajorVersion "abc" gives
        /// -1, and a server at 3.2 answers with a WrongVersion denial.
        /// </summary>
        private void LicenseRequest(ICVTCPClient client, CVLicenseInfoMessage lmsg)
        {
            CVLicense lic = null;
            ecv_LicenseDeniedReason reason;
            int majorVersion = -1;
            int minorVersion = -1;
            try
            {
                majorVersion = Convert.ToInt32(lmsg.GetValue("MajorVersion"));
                minorVersion = Convert.ToInt32(lmsg.GetValue("MinorVersion"));
            }
            catch (Exception) { }

            // Tool requests are keyed by the ToolID Guid; all others by the product code.
            if (lmsg.ProductCode == (int)ecv_LicenseModule.ecvTOOL)
            {
                lic = RequestToolLicense(lmsg.ComputerName, lmsg.UserName, lmsg.ToolID, client, majorVersion, minorVersion );
            }
            else
            {
                lic = RequestLicense(lmsg.ComputerName, lmsg.UserName, lmsg.ProductCode, client, majorVersion, minorVersion);
            }

            // Both request paths always return a license object, valid or not, so lic is never
            // null here.
            if (lic.IsValid)  //we got a license - wahoo!
            {
                CVLicenseInfoMessage msg;
                Guid toolID = Guid.Empty;
                if (lmsg.ProductCode == (int)ecv_LicenseModule.ecvTOOL)
                {
                    msg = new CVLicenseInfoMessage(ecv_LicenseMessage.LicenseAck,
                        lmsg.ComputerName, lmsg.UserName, lmsg.ToolID);
                    // IsValid describes the computer-user license as a whole. An ack for a tool
                    // can therefore carry Valid as "False" when that tool's module is not enabled.
                    msg.SetValue("Valid", lic.ToolEnabled(lmsg.ToolID).ToString());
                    toolID = lmsg.ToolID;
                }
                else
                {
                    msg = new CVLicenseInfoMessage(ecv_LicenseMessage.LicenseAck,
                        lmsg.ComputerName, lmsg.UserName, lmsg.ProductCode);
                }
                // The server's own assembly version is returned so the client can compare it with
                // its own.
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                msg.SetValue("MajorVersion", v.Major.ToString());
                msg.SetValue("MinorVersion", v.Minor.ToString());

                // The ack is sent before LicenseGranted fires, so subscribers act after the client
                // was told.
                client.Send(msg);

                OnLicenseGranted(new CVLicenseEventArgs(lic, client, toolID));
            }
            else //we didn't get one.
            {
                // Soft expiration and exhausted seats both map to AllCheckedOut. Every result code
                // without its own case falls to the default branch and is also reported through
                // ServerError.
                ecv_LicenseResult result = lic.ResultCode;
                switch (result)
                {
                    case ecv_LicenseResult.ERR_SOFT_EXPIRATION:
                    case ecv_LicenseResult.ERR_NO_LICENSES_AVAILABLE:
                        reason = ecv_LicenseDeniedReason.AllCheckedOut;
                        break;

                    case ecv_LicenseResult.ERR_TOOL_NO_LICENSE:
                        reason = ecv_LicenseDeniedReason.ToolLicenseNotFound;
                        break;

                    case ecv_LicenseResult.ERR_FILE_HAS_BEEN_MOVED:
                        OnServerError(new ExceptionEventArgs(new System.Exception(
                            String.Format("License file has been moved: {0}, {1} to {2}, {3}",
                            lic.InstallComp, lic.InstallDir, lic.CurrentComp, lic.CurrentDir))));
                        reason = ecv_LicenseDeniedReason.InternalServerError;
                        break;

                    case ecv_LicenseResult.ERR_LICENSE_SERVER_INTERNAL_ERROR:
                        OnServerError(new ExceptionEventArgs(lic.LastError));
                        reason = ecv_LicenseDeniedReason.InternalServerError;
                        break;

                    case ecv_LicenseResult.ERR_WRONG_ASSEMBLY_VERSION:
                        reason = ecv_LicenseDeniedReason.WrongVersion;
                        break;

                    // This includes ERR_CANNOT_OPEN_FILE and PP_FAILURE, which Validate leaves
                    // when the file can't load, doesn't validate, or lacks the product.
                    default:
                        OnServerError(new ExceptionEventArgs(new Exception(lic.ResultCode.ToString())));
                        reason = ecv_LicenseDeniedReason.InternalServerError;
                        break;
                }
                // The denial echoes whichever key the request used, ToolID for tools and product
                // code otherwise.
                if (lmsg.ProductCode == (int)ecv_LicenseModule.ecvTOOL)
                {
                    client.Send(new CVLicenseDeniedMessage(lmsg.ComputerName, lmsg.UserName,
                        lmsg.ToolID, reason));
                }
                else
                {
                    client.Send(new CVLicenseDeniedMessage(lmsg.ComputerName, lmsg.UserName,
                        lmsg.ProductCode, reason));
                }


                OnLicenseDenied(new CVLicenseEventArgs(lic, client));
            }
        }

        /// <summary>
        /// The lookup overload matches only computer and user, so the product code in the message
        /// does not narrow which license is released.
        /// </summary>
        private void LicenseRelease(ICVTCPClient client, CVLicenseInfoMessage lmsg)
        {
            CVLicense lic = GetLicense(lmsg.ComputerName, lmsg.UserName, lmsg.ProductCode);
            LicenseRelease(client, lic);
        }

        /// <summary>
        /// RemoveClient returns the clients still sharing the seat, and the seat is freed only at
        /// zero. For example, two sessions of one user: the first release leaves 1 and logs an
        /// instance release; the second leaves 0, which closes the semaphore and removes the
        /// license from _Licenses.
        /// </summary>
        private void LicenseRelease(ICVTCPClient client, CVLicense lic)
        {
            if (lic != null)
            {
                int instances = lic.RemoveClient(client);
                if (instances <= 0)
                {
                    Logger.Log(String.Format("Release License from {0}:{1}", client.RemoteHostName, client.RemotePort));
                    // Read before Release, because afterward the semaphore is gone and
                    // LicensesLeft would return the file's total count instead. For example, with
                    // 2 seats left this yields 3.
                    int availLic = lic.LicensesLeft + 1;
                    lic.Release();
                    _Licenses.TryRemove(lic);
                    // The count is taken from whichever remaining license enumerates first. The +1
                    // figure is kept only when no license remains.
                    foreach (CVLicense remainingLic in _Licenses)
                    {
                        availLic = remainingLic.LicensesLeft;
                        break;
                    }

                    OnLicenseReleased(new CVLicenseEventArgs(lic, client));
                    OnLicenseFileChanged(new CVLicenseFileEventArgs(lic.LicenseFileName, availLic));
                }
                else
                {
                    Logger.Log(String.Format("Release instance from {0}:{1}", client.RemoteHostName, client.RemotePort));
                }
            }
        }

        // Calls LicenseServer.OnMessageReceived, which raises the MessageReceived event
        internal void HandleMessage(ICVTCPClient client, NetMessage msg)
        {
            OnMessageReceived(new CVMessageReceivedEventArgs(client, msg));
        }

        // Calls LicenseServer.OnDisconnected(), which raises the ClientDisconnected event
        internal void Disconnect(ICVTCPClient client)
        {
            OnDisconnected(new CVClientEventArgs(client));
        }

        /// <summary>
        /// The asynchronous listening callback. 
        /// Accepts a client connection on the TCP Server socket and begins accepting the next one.
        /// When a client connects, it is added to the list of connected clients, and message receipt and disconnection events are wired.
        /// </summary>
        /// <param name="AsyncCall">The async result from the method call</param>
        private void Listen(IAsyncResult AsyncCall)
        {
            ICVAsyncSocketClient client = null;
            try
            {
                Socket listener = (Socket)AsyncCall.AsyncState;
                if (listener != null)
                {
                    Socket workerSocket = listener.EndAccept(AsyncCall);
                    listener.BeginAccept(new AsyncCallback(Listen), listener);
                    if (workerSocket != null)
                    {
                        // InitAsyncClient returns null when receiving could not start; such
                        // connections are never added to the list.
                        client = InitAsyncClient(workerSocket);
                        if (client != null)
                        {
                            Logger.Log("Created new Client connection " + client.Handle);
                            lock (_socketClients.SyncRoot)
                            {
                                // Added under the list lock so a concurrent sweep or StopListen
                                // sees a consistent list.
                                _socketClients.Add(client);
                            }

                            Logger.Log(String.Format("Server is waiting on socket {0} on {1}", _Server.LocalEndPoint, client.LocalHostName));
                        }
                        else
                        {
                            // Client was null, garbage collect
                            System.GC.Collect();          // Garbage collect
                            System.GC.WaitForPendingFinalizers();
                            System.GC.Collect();
                        }
                    }
                    else
                    {
                        Logger.Log("LicenseServer.Listen(): No Socket Client Created from AsyncCall");
                    }
                }
                else
                {
                    Logger.Log("LicenseServer.Listen(): Socket Listener is NULL - No Async Call was passed to the server");
                }
            }
            catch (Exception e)
            {
                Logger.Log(String.Format("Exception thrown within Listen Method: {0}", e));
                if (client != null)
                {
                    Logger.Log("LicenseServer.Listen(): Disconnect Client: " + client.RemoteHostName);
                    client.Disconnect();
                    client.Dispose();
                }
                OnServerError(new ExceptionEventArgs(e));
            }
        }

        /// <summary>
        /// Initializes a new CVAsyncSocketClient from a ready socker connection
        /// Properly wires the message receipt and disconnection events
        /// </summary>
        /// <param name="socket">The connected socket</param>
        /// <returns>A reference to CVAsyncSocketClient</returns>
        private ICVAsyncSocketClient InitAsyncClient(Socket socket)
        {
            ICVAsyncSocketClient client = new CVAsyncSocketClient(socket);

            AddSocketClientEventHandlers(client);
            try
            {
                client.BeginReceiveMessages();
            }
            catch (SocketException e)
            {
                // On ConnectionReset the client is unhooked, disconnected and disposed. Any other
                // socket error is only logged, and both cases return null.
                if (e.ErrorCode == (int)SocketError.ConnectionReset)
                {
                    RemoveSocketClientEventHandlers(client);
                    client.Disconnect();
                    client.Dispose();
                    client = null;
                }
                else
                {
                    Logger.Log(String.Format("Error attempting to begin receiving messages from {0}:{1}; {2}", client.RemoteHostName, client.RemotePort, e.Message));
                    client = null;
                }
            }

            if (client != null)
            {
                Logger.Log(String.Format("Connection from {0}:{1}", client.RemoteHostName, client.RemotePort));

                // Send the client its encryption key:
                byte[] key = RandomKey(8);
                // The key message is sent before SetEncKey, so it goes out before this client
                // object holds an encryption key.
                client.Send(new NetMessage((int)ecv_LicenseMessage.DESKey, key));
                client.SetEncKey(key);
            }

            return client;
        }

        /// <summary>
        /// Properly wires the message receipt and disconnection events for ICVAsyncSocketClient
        /// </summary>
        /// <param name="client">The ICVAsyncSocketClient to be wired</param>
        private void AddSocketClientEventHandlers(ICVAsyncSocketClient client)
        {
            // Both handlers are instance methods, so each client keeps a reference to this server
            // while hooked.
            client.MessageReceived += new MessageReceivedEventHandler(client_MessageReceived);
            client.Disconnected += new ClientDisconnectedEventHandler(client_ClientDisconnected);
        }

        /// <summary>
        /// Properly removes the message receipt and disconnection events for ICVAsyncSocketClient
        /// </summary>
        /// <param name="client">The ICVAsyncSocketClient to have events removed</param>
        private void RemoveSocketClientEventHandlers(ICVAsyncSocketClient client)
        {
            try
            {
                // Removing with new delegate instances works because delegates compare equal when
                // they have the same target and method.
                client.MessageReceived -= new MessageReceivedEventHandler(client_MessageReceived);
                client.Disconnected -= new ClientDisconnectedEventHandler(client_ClientDisconnected);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Raises OnDisconnected when a CVAsyncSocketClient disconnects from the Server
        /// </summary>
        /// <param name="sender">The CVAsyncSocketClient that sent the event</param>
        /// <param name="e">A CVClientEventArgs object containing event arguments</param>
        private void client_ClientDisconnected(object sender, CVClientEventArgs e)
        {
            OnDisconnected(e);
        }

        /// <summary>
        /// Raises OnMessageReceived when a CVAsyncSocketClient recieves a message from the connected client
        /// </summary>
        /// <param name="sender">The CVAsyncSocketClient that sent the event</param>
        /// <param name="e">A CVMessageReceivedEventArgs object containing event arguments</param>
        private void client_MessageReceived(object sender, CVMessageReceivedEventArgs e)
        {
            // sender is the socket client that raised the event, and replies and ping state go to
            // it.
            ICVAsyncSocketClient client = sender as ICVAsyncSocketClient;

            // Break out messages into prelim lisc. server messages
            // otherwise handle with the server's OnMessageReceived

            NetMessage msg = e.Message;
            if (msg != null)
            {
                switch (msg.MessageType)
                {
                    // A KeepAlive sent by the client is answered with KeepAliveAck. A failed reply
                    // is ignored so LastPing is still refreshed and the sweep won't drop a client
                    // that is still sending.
                    case (int)ecv_LicenseMessage.KeepAlive:
                        // Received ping, raise last ping and send data back:
                        client.WaitingForPingback = false;
                        try
                        {
                            client.Send(new NetMessage((int)ecv_LicenseMessage.KeepAliveAck));
                        }
                        catch (Exception) { }

                        client.LastPing = DateTime.Now;
                        break;

                    // Answer to a KeepAlive sent by the sweep: clears the wait flag and resets the
                    // silence clock.
                    case (int)ecv_LicenseMessage.KeepAliveAck:
                        client.WaitingForPingback = false;
                        client.LastPing = DateTime.Now;
                        break;

                    // Runs the full teardown through OnDisconnected. The message still reaches
                    // OnMessageReceived below, which takes no action for this type but raises
                    // MessageReceived.
                    case (int)ecv_LicenseMessage.Disconnect:
                        Disconnect(client);
                        break;

                    default:
                        // break out to the main handler for the rest of the commands
                        // handles licensing specific commands
                        break;
                }
                // Raise MessageReceived event:
                OnMessageReceived(e);
            }
        }

        // Uses different methods to request licenses depending on product code
        private CVLicense RequestLicense(string sComputer, string sUser, int iProductCode, ICVTCPClient client, int majorVersion, int minorVersion)
        {
            Version v = Assembly.GetExecutingAssembly().GetName().Version;
            CVLicense lic = new CVLicense( sComputer, sUser, iProductCode );
            if (LicenseRequested != null)
            {
                // This object is only for the event and is replaced below, so subscribers see the
                // names in the case the client sent.
                LicenseRequested(this, new CVLicenseEventArgs(lic, client));
            }
            if ((majorVersion != v.Major) | (minorVersion != v.Minor))
            {
                lic = new CVLicense(sComputer, sUser, iProductCode);
                lic.SetResult(ecv_LicenseResult.ERR_WRONG_ASSEMBLY_VERSION);
            }
            else
            {
                lic = RequestLicense(sComputer, sUser, iProductCode, client);
            }
            return lic;
        }

        /// <summary>
        /// An existing license for the pair is shared by adding the client without taking another
        /// seat. If it lacks the product, an unvalidated object is returned, and its PP_FAILURE
        /// status leads to an InternalServerError denial. A new pair gets a lowercased license that
        /// is validated, stored and announced. A failed one is returned but not stored.
        /// </summary>
        private CVLicense RequestLicense(string sComputer, string sUser, int iProductCode, ICVTCPClient client)
        {
            // First check to see if license already exists in list of licenses
            // for this computer-user pair
            
            CVLicense lic = GetLicense(sComputer, sUser, iProductCode);

            if (lic != null)
            {
                // Codes 0 and 1 pass whenever the stored license succeeded. Other codes need that
                // module enabled in the license file.
                if (lic.ValidateProduct(iProductCode))
                {
                    // We don't need to check the license to allow another seat on the
                    //  same computer-user pair, however we do need to check to see that
                    //  the license is valid for the product you are trying to request
                    lic.AddClient(client);
                }
                else
                {
                    // License is in use, but not for the requested product.  Create a new CVLicense object
                    lic = new CVLicense(sComputer, sUser, iProductCode);
                }
            }
            else
            {
                lic = new CVLicense(sComputer.ToLower(), sUser.ToLower(), iProductCode);
                if (lic.Validate(_sLicFile))
                {
                    lic.AddClient(client);
                    _Licenses.TryAdd(lic);

                    OnLicenseFileChanged(new CVLicenseFileEventArgs(lic.LicenseFileName, lic.LicensesLeft));
                }
            }
            return lic;
        }

        /// <summary>
        /// Version rule is the same as for products. The denial object here is built with
        /// lowercased names.
        /// </summary>
        private CVLicense RequestToolLicense(string sComputer, string sUser, Guid ToolID, ICVTCPClient client, int majorVersion, int minorVersion)
        {
            Version v = Assembly.GetExecutingAssembly().GetName().Version;
            CVLicense lic;
            if ((majorVersion != v.Major) | (minorVersion != v.Minor))
            {
                lic = new CVLicense(sComputer.ToLower(), sUser.ToLower(), ToolID);
                lic.SetResult(ecv_LicenseResult.ERR_WRONG_ASSEMBLY_VERSION);
            }
            else
            {
                lic = RequestToolLicense(sComputer, sUser, ToolID, client);
            }
            return lic;

        }
        /// <summary>
        /// An existing license with this tool enabled just gains the client. Otherwise the existing
        /// license object is reused if there is one, so one seat can cover several tools, or a new
        /// one is made. TryAdd fails for a license already stored, so LicenseFileChanged fires only
        /// on first insertion.
        /// </summary>
        private CVLicense RequestToolLicense(string sComputer, string sUser, Guid ToolID, ICVTCPClient client)
        {
            CVLicense lic = GetLicense(sComputer, sUser);
            if (lic != null && lic.ToolEnabled(ToolID))
            {
                lic.AddClient(client);
            }
            else
            {
                ICVServerTool tool = GetServerTool(ToolID);

                if (lic == null)
                {
                    lic = new CVLicense(sComputer.ToLower(), sUser.ToLower(), ToolID);
                }
                // Raised only when the tool is not already enabled for the pair; repeat requests
                // for an enabled tool skip it.
                if (LicenseRequested != null)
                {
                    LicenseRequested(this, new CVLicenseEventArgs(lic, client, ToolID));
                }
                // An unrecognized ToolID sets ERR_TOOL_NO_LICENSE without touching the license
                // file.
                if (tool == null)
                {
                    lic.SetResult(ecv_LicenseResult.ERR_TOOL_NO_LICENSE);
                }
                else if (lic.ValidateTool(_sLicFile, tool))
                {
                    lic.AddClient(client);
                    if (_Licenses.TryAdd(lic))
                    {
                        OnLicenseFileChanged(new CVLicenseFileEventArgs(lic.LicenseFileName, lic.LicensesLeft));
                    }
                }
                else if (lic.ResultCode == ecv_LicenseResult.ERR_LICENSE_SERVER_INTERNAL_ERROR)
                {
                    OnServerError(new ExceptionEventArgs(lic.LastError));
                }
            }
            return lic;
        }
        /// <summary>
        /// The Guid is formatted with "D", 32 hex digits in hyphenated groups without braces, and
        /// compared case-insensitively against each tool's ClassID. The first match creates a new
        /// tool object, and no match returns null.
        /// </summary>
        private ICVServerTool GetServerTool(Guid toolID)
        {
            // create a string variable for the Guid
            string strToolID = toolID.ToString("D");

            ICVServerTool tool = null;
            // compare the toolID to the tool ids
            if (String.Compare(AllocatorServerTool.ClassID, strToolID, true) == 0)
            {
                tool = new AllocatorServerTool();
            }
            else if (String.Compare(PublisherServerTool.ClassID, strToolID, true) == 0)
            {
                tool = new PublisherServerTool();
            }
            else if (String.Compare(OptimizerServerTool.ClassID, strToolID, true) == 0)
            {
                tool = new OptimizerServerTool();
            }
            else if (String.Compare(LandFragServerTool.ClassID, strToolID, true) == 0)
            {
                tool = new LandFragServerTool();
            }
            else if (String.Compare(Indicators360ServerTool.ClassID, strToolID, true) == 0)
            {
                tool = new Indicators360ServerTool();
            }
            else if (String.Compare(Allocator5ServerTool.ClassID, strToolID, true) == 0)
            {
                tool = new Allocator5ServerTool();
            }
            // return tool
            return tool;
        }

        /// <summary>
        /// Names are lowercased to match how licenses are stored. The first match wins, whatever
        /// its product code.
        /// </summary>
        private CVLicense GetLicense(string sComputer, string sUser)
        {
            sComputer = sComputer.ToLower();
            sUser = sUser.ToLower();
            foreach (CVLicense lic in _Licenses)
            {
                if (lic.ComputerName == sComputer && lic.UserName == sUser)
                {
                    return lic;
                }
            }

            return null;
        }
        /// <summary>
        /// iProductCode is not used in the comparison, so this behaves like the two-argument
        /// overload.
        /// </summary>
        private CVLicense GetLicense(string sComputer, string sUser, int iProductCode)
        {
            sComputer = sComputer.ToLower();
            sUser = sUser.ToLower();
            foreach (CVLicense lic in _Licenses)
            {
                if (lic.ComputerName == sComputer && lic.UserName == sUser )
                {
                    return lic;
                    
                }
            }

            return null;
        }

        /// <summary>
        /// A linear scan that returns the first license whose client set contains this client
        /// reference.
        /// </summary>
        private CVLicense GetLicense(ICVTCPClient client)
        {
            foreach (CVLicense lic in _Licenses)
            {
                if (lic.HasClient(client))
                {
                    return lic;
                }
            }

            return null;
        }

        /// <summary>
        /// Fills the buffer with RNGCryptoServiceProvider, so the bytes are cryptographically
        /// random; the provider is disposed after use.
        /// </summary>
        private byte[] RandomKey(int length)
        {
            byte[] key = new byte[length];

            using (RNGCryptoServiceProvider oGen = new RNGCryptoServiceProvider())
            {
                oGen.GetBytes(key);
            }

            return key;
        }

        #endregion
        #region Internal Classes


        // CVLicense implements ICVLicense; tracks an individual license instance
        //  and maintains an open semaphore 
        private class CVLicense : ICVLicense
        {
            #region CVLicense Fields
            // these are the set attributes that make up the CVLicense object
            private int _iProductCode = -1;

            /// <summary>
            /// Stored as given. Only licenses built from lowercased names match the lookups in
            /// GetLicense.
            /// </summary>
            private string _sComputer;
            private string _sUser;
            /// <summary>
            /// Connections sharing this seat; its count is the instance count used by
            /// LicenseRelease.
            /// </summary>
            private ConcurrentHashSet<ICVTCPClient> _Clients = new ConcurrentHashSet<ICVTCPClient>();
            private CVLicenseFile _LFile = null;
            /// <summary>
            /// Null until Validate opens it; CloseSemaphore closes it and resets it to null.
            /// </summary>
            private NetworkSemaphore _semaphore = null;
            /// <summary>
            /// Retry count for InvalidSemaphoreHandler, read and written only under
            /// _semaAttemptsLock.
            /// </summary>
            private int _semaOpenAttempts = 0;
            private System.Object _semaAttemptsLock;
            private bool _bIsValid = false;
            private string _sLastError = "";
            private Exception _LastEx = null;
            /// <summary>
            /// The constructor overwrites this with PP_FAILURE before any use.
            /// </summary>
            private ecv_LicenseResult _Status = ecv_LicenseResult.ERR_LICENSE_SERVER_INTERNAL_ERROR;
            private System.Object _clientsLock = new System.Object();
            /// <summary>
            /// Tool Guid mapped to whether its module was enabled when ValidateTool last checked
            /// it.
            /// </summary>
            private ConcurrentDictionary<Guid, bool> _ToolIDs;
            private string _InstallDir = null, _CurrentDir = null;
            private int _InstallComp = -1, _CurrentComp = -1;
            private string _AppDataPath = null;
            /// <summary>
            /// Every module starts false and is refreshed from the license file only on a
            /// successful Validate.
            /// </summary>
            private Dictionary<ecv_LicenseModule, bool> _toolModules = null;
            #endregion

            #region CVLicense Properties
            public string ComputerName
            {
                get
                {
                    return _sComputer;
                }
            }

            public string UserName
            {
                get
                {
                    return _sUser;
                }
            }

            public int ProductCode
            {
                get
                {
                    return _iProductCode;
                }
            }

            public string LastErrorString
            {
                get
                {
                    return "";
                }
            }

            public Exception LastError
            {
                get
                {
                    return _LastEx;
                }
            }

            /// <summary>
            /// Counts distinct connections, since the set ignores duplicate adds.
            /// </summary>
            public int Instances
            {
                get
                {
                    return _Clients.Count;
                }
            }

            public bool IsValid
            {
                get
                {
                    return _bIsValid;
                }
            }

            public string LicenseFileName
            {
                get
                {
                    return _LFile.LicenseFileName;
                }
            }
            /// <summary>
            /// With no file object it returns 0. With no semaphore it returns the file's configured
            /// counter. Otherwise it returns the seats the semaphore reports free.
            /// </summary>
            public int LicensesLeft
            {
                get
                {
                    if (_LFile == null)
                    {
                        return 0;
                    }
                    if (_semaphore == null)
                    {
                        return _LFile.LicenseCounter;
                    }
                    return _semaphore.SeatsAvailable;

                }
            }
            public ecv_LicenseResult ResultCode
            {
                get
                {
                    return _Status;
                }
            }
            public string InstallDir
            {
                get
                {
                    return _InstallDir;
                }
            }
            public string CurrentDir
            {
                get
                {
                    return _CurrentDir;
                }
            }
            public int InstallComp
            {
                get
                {
                    return _InstallComp;
                }
            }
            public int CurrentComp
            {
                get
                {
                    return _CurrentComp;
                }
            }

            #endregion

            #region CVLicense Methods
            /// <summary>
            /// Status starts as PP_FAILURE and validity false, so a license that is never validated
            /// is always denied.
            /// </summary>
            public CVLicense(string sComputer, string sUser, int iProductCode)
            {
                _sComputer = sComputer;
                _sUser = sUser;
                _iProductCode = iProductCode;
                _Status = ecv_LicenseResult.PP_FAILURE;

                _AppDataPath = LicenseConfiguration.NetworkSemaphoreDirectory;
                if (!Directory.Exists(_AppDataPath))
                {
                    Directory.CreateDirectory(_AppDataPath);
                }
                _LFile = new CVLicenseFile();
                _semaOpenAttempts = 0;
                _semaAttemptsLock = new System.Object();
                _bIsValid = false;

                _toolModules = new Dictionary<ecv_LicenseModule, bool>();
                foreach (ecv_LicenseModule module in Enum.GetValues(typeof(ecv_LicenseModule)))
                {
                    _toolModules[module] = false;
                }
                _ToolIDs = new ConcurrentDictionary<Guid, bool>();
            }

            /// <summary>
            /// Records the tool as known but not yet enabled, so ToolEnabled returns false until
            /// ValidateTool runs.
            /// </summary>
            public CVLicense(string sComputer, string sUser, Guid ToolID)
                : this(sComputer, sUser, (int)ecv_LicenseModule.ecvTOOL)
            {
                _ToolIDs[ToolID] = false;

            }

            /// <summary>
            /// The lock pairs the add with the count, so the number returned reflects this change
            /// even with concurrent callers.
            /// </summary>
            public int AddClient(ICVTCPClient client)
            {
                int iClients;
                lock (_clientsLock)
                {
                    _Clients.TryAdd(client);
                    iClients = _Clients.Count;
                }
                return iClients;
            }

            /// <summary>
            /// Removing a client that isn't present leaves the set unchanged and returns the
            /// current count.
            /// </summary>
            public int RemoveClient(ICVTCPClient client)
            {
                int iClients;
                lock (_clientsLock)
                {
                    _Clients.TryRemove(client);
                    iClients = _Clients.Count;
                }
                return iClients;
            }

            public bool HasClient(ICVTCPClient client)
            {
                return _Clients.Contains(client);
            }

            /// <summary>
            /// Changes only the status code; IsValid is left as it was.
            /// </summary>
            public void SetResult(ecv_LicenseResult result)
            {
                _Status = result;
            }

            // Close the network semaphore
            private void CloseSemaphore()
            {
                if (_semaphore != null)
                {
                    _semaphore.Close();
                }
                _semaphore = null;
                _semaOpenAttempts = 0;
            }

            #region Validate License Methods
            // Validate the License against the LicenseFile
            public bool Validate(string sLicFile)
            {
                try
                {
                    // Once this license is valid the file is not loaded again, so repeat
                    // validations reuse the loaded data.
                    if (!_bIsValid && !_LFile.LoadFile(sLicFile))
                    {
                        _sLastError = CVLicenseCodes.GetFriendlyMessage(_LFile.LastError.ErrorNumber);
                        if (_LFile.LastError.ErrorException != null)
                        {
                            _LastEx = _LFile.LastError.ErrorException;
                        }
                        else
                        {
                            _LastEx = new Exception(_LFile.LastError.ErrorString);
                        }
                        _Status = ecv_LicenseResult.ERR_CANNOT_OPEN_FILE;
                        _bIsValid = false;

                        CloseSemaphore();
                        Logger.Log("Could not load license file: " + _sLastError);
                        return false;
                    }

                    // Validate License file - Network Semaphore will fail if the file is not valid...
                    if (!_LFile.Validate())
                    {
                        CloseSemaphore();
                        _bIsValid = false;
                        _Status = ecv_LicenseResult.PP_FAILURE;
                        Logger.Log("License file not valid: " + _LFile.LastError);
                        return false;
                    }

                    // Check that the requested product is enabled
                    if (_iProductCode > 1 && !CheckProduct(_iProductCode))
                    {
                        // Product is not enabled, so do not check semaphore...
                        _bIsValid = false;
                    }
                    else
                    {
                        // Open a new Network Semaphore if we don't already have one...
                        if (_semaphore == null)
                        {
                            // The seat count comes from the license file's counter, and the
                            // remaining arguments are passed to the licensing library unchanged.
                            _semaphore = new NetworkSemaphore(_AppDataPath,
                                LicenseConfiguration.NetworkSemaphorePrefix,
                                _LFile.LicenseCounter, true, 15, true);
                            // When the library reports the seat invalid, InvalidSemaphoreHandler
                            // tries to reopen it or find another.
                            _semaphore.Invalid += new NetworkSemaphore.InvalidEventHandler(InvalidSemaphoreHandler);
                            // Open existing license:
                            // Check for existing license
                            if (!_semaphore.Open() && _semaphore.LastError.ErrorNumber == 9211)
                            {
                                // 9211 = 1 computer at a time license is already in use
                                // See if we can find an open license:
                                Logger.Log("License not available for user '" + _sUser + "' on computer '" +
                                    _sComputer + "': " + _semaphore.LastError.ErrorString +
                                    "; Searching for open floating license...");
                                // Waits synchronously on .Result until the semaphore's
                                // SearchCompleted event settles the task.
                                Task<bool> ret = SearchSemaphore(_semaphore);
                                if (!ret.Result)
                                {
                                    // Couldn't find open seat...
                                    Logger.Log("License search complete; no available licenses.");
                                    _Status = ecv_LicenseResult.ERR_NO_LICENSES_AVAILABLE;
                                    _bIsValid = false;
                                    CloseSemaphore();
                                }
                            }
                            else if (_semaphore.LastError.ErrorNumber != 0)
                            {
                                _LastEx = _semaphore.LastError.ErrorException;
                                _sLastError = _semaphore.LastError.ErrorString;
                                _Status = ecv_LicenseResult.ERR_LICENSE_SERVER_INTERNAL_ERROR;
                                _bIsValid = false;
                                CloseSemaphore();
                            }
                        }
                    }

                    // This covers both a direct open and a seat found by the search.
                    if (_semaphore != null && _semaphore.IsValid)
                    {
                        // License is valid!
                        _Status = ecv_LicenseResult.PP_SUCCESS;
                        _bIsValid = true;
                        // Check all modules - doesn't use semaphore
                        foreach (ecv_LicenseModule val in Enum.GetValues(typeof(ecv_LicenseModule)))
                        {
                            // Module flags are set by matching each enum name with the modules the
                            // file enables.
                            _toolModules[val] = _LFile.IsModuleEnabled(val.ToString());
                        }
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception e)
                {
                    _Status = ecv_LicenseResult.ERR_LICENSE_SERVER_INTERNAL_ERROR;
                    _sLastError = "There was an error validating the license: " + e.Message;
                    _LastEx = e;
                    _bIsValid = false;
                }
                return false;
            }

            /// <summary>
            /// Revalidates only when not already valid. The per-tool flag is then stored under the
            /// tool's CLSID for ToolEnabled. It returns whether the tool is enabled, not overall
            /// validity, and RequestToolLicense stores the license only when this is true.
            /// </summary>
            public bool ValidateTool(string sLicFile, ICVServerTool tool)
            {
                if (!_bIsValid)
                {
                    Validate(sLicFile);
                }

                if (tool != null)
                {
                    bool bEnabled = false;
                    if (_bIsValid)
                    {
                        bEnabled = IsModuleEnabled(tool.LicenseModule);
                    }

                    _ToolIDs[tool.CLSID] = bEnabled;
                    return bEnabled;
                }

                return false;
            }
            public bool ValidateProduct(int productCode)
            {
                if (productCode == 0 || productCode == 1)
                {
                    // Old style license...
                    return (_Status == ecv_LicenseResult.PP_SUCCESS);
                }
                else
                {
                    return CheckProduct(productCode);
                }
            }

            /// <summary>
            /// An unknown Guid leaves the out value at default, so it yields false.
            /// </summary>
            public bool ToolEnabled(Guid toolID)
            {
                bool result = false;
                _ToolIDs.TryGetValue(toolID, out result);

                return result;
            }
            #endregion

            #region CVLicense Private helper methods

            private bool CheckProduct(int iProduct)
            {
                return IsModuleEnabled(iProduct);
            }

            /// <summary>
            /// A code that is not a defined module value returns false without a lookup.
            /// </summary>
            private bool IsModuleEnabled(int code)
            {
                bool result = false;
                if (Enum.IsDefined(typeof(ecv_LicenseModule), code))
                {
                    ecv_LicenseModule module = (ecv_LicenseModule)code;
                    _toolModules.TryGetValue(module, out result);
                }
                return result;
            }

            /// <summary>
            /// Turns the event-based search into a Task that completes with true when a seat opened
            /// and false otherwise.
            /// </summary>
            private Task<bool> SearchSemaphore(NetworkSemaphore semaphore)
            {
                var tcs = new TaskCompletionSource<bool>();
                semaphore.SearchCompleted += (o, e) =>
                {
                    if (e.SeatOpened)
                        tcs.SetResult(true);
                    else
                        tcs.SetResult(false);
                };
                semaphore.Search();
                return tcs.Task;
            }

            // When a license is invalid...

            private void InvalidSemaphoreHandler(Object sender, System.EventArgs e)
            {
                // A first reopen is tried at once. On failure it retries every 500 ms while the
                // counter is 10 or below. Each pass reopens or else searches. Failed searches loop
                // again, and any success resets the counter and stops. Starting from 0 that is at
                // most 11 passes. The counter is reset only on success.
                int val;
                if (_semaphore != null && !_semaphore.Open())
                {
                    lock (_semaAttemptsLock)
                    {
                        val = _semaOpenAttempts;
                    }
                    while (val <= 10)
                    {
                        System.Threading.Thread.Sleep(500);
                        lock (_semaAttemptsLock)
                        {
                            _semaOpenAttempts++;
                            val = _semaOpenAttempts;
                        }
                        if (!_semaphore.Open())
                        {
                            var oResponse = SearchSemaphore(_semaphore);
                            // Can't find another license...
                            if (!oResponse.Result)
                                continue; // Start back to the top of the loop
                            lock (_semaAttemptsLock)
                            {
                                _semaOpenAttempts = 0;
                            }
                            break; // Break out of the loop
                        }
                        else
                        {
                            // Successfully opened license in semaphore
                            lock (_semaAttemptsLock)
                            {
                                _semaOpenAttempts = 0;
                            }
                            // License/seat was found, reset counter...
                        }
                        break; // break out of the loop
                    } // while (val <= 10)

                } // end check for opening semaphore

            } // end InvalidSemaphoreHandler
            #endregion

            // Release the License
            public void Release()
            {
                CloseSemaphore();
                _bIsValid = false;
                _Clients.Clear();
            }

            // Destructor
            ~CVLicense()
            {
                Release();
            }
            #endregion
        }


        /// <summary>
        /// A set built on ConcurrentDictionary keys with throwaway values. It uses the default
        /// equality comparer, which for classes without an override means reference identity.
        /// </summary>
        internal class ConcurrentHashSet<T>
        {
            private ConcurrentDictionary<T, bool> _collection;

            public ConcurrentHashSet()
            {
                _collection = new ConcurrentDictionary<T, bool>();
            }

            public bool Contains(T item)
            {
                return _collection.ContainsKey(item);
            }

            public int Count
            {
                get
                {
                    return _collection.Count;
                }
            }

            public bool TryAdd(T item)
            {
                return _collection.TryAdd(item, true);
            }

            /// <summary>
            /// Returns the argument itself, not the stored instance, when an equal key exists, and
            /// default(T) otherwise.
            /// </summary>
            public T TryGet(T item)
            {
                bool val = false;
                if (_collection.TryGetValue(item, out val))
                {
                    return item;
                }
                else
                {
                    return default(T);
                }
            }

            public bool TryRemove(T item)
            {
                bool val = false;
                return _collection.TryRemove(item, out val);
            }

            /// <summary>
            /// Keys returns a snapshot, so adds or removes during a foreach do not throw. foreach
            /// works through this public GetEnumerator method even though the class declares no
            /// enumerable interface.
            /// </summary>
            public System.Collections.Generic.IEnumerator<T> GetEnumerator()
            {
                return _collection.Keys.GetEnumerator();
            }

            public void Clear()
            {
                _collection.Clear();
            }
        }

        #endregion

    } // End Class
} // End Namespace
