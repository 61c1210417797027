using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.Threading;
using RenmeLix.LicenseServer;

namespace CVLicenseService
{
	/// <summary>
	/// License server Windows NT service.
	/// </summary>
	public class CVLicenseServerService : System.ServiceProcess.ServiceBase
	{
		#region members

		private RenmeLix.LicenseServer.CVLicenseServer _Server;

		private string _sLicFile = "";

		private int _iPort = 0;

		private Logger _logger = null;

		#endregion

		private System.Threading.Thread workerThread = null;

		private System.ComponentModel.IContainer components;

		public CVLicenseServerService()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			// OnStart reads the settings again, and those values replace the ones read here.
			GetSettings();
		}

		~CVLicenseServerService()
		{
		}

		/// <summary>
		/// The main entry point for the process
		/// </summary>
		[MTAThread]
		static void Main()
		{
			System.ServiceProcess.ServiceBase[] ServicesToRun;
	
			ServicesToRun = new System.ServiceProcess.ServiceBase[] { new CVLicenseServerService() };
			// Run blocks until the service control manager stops the service.
			System.ServiceProcess.ServiceBase.Run(ServicesToRun);
		}

		/// <summary>
		/// get the settings from the registry
		/// </summary>
		private void GetSettings()
		{
			try
			{
				LicenseServerRegistrySettings settings = LicenseRegistry.ReadLicenseServerSetting();

				_iPort = settings.ServerPort;
				_sLicFile = settings.File;

				_logger = new Logger();
			}
			catch (Exception e)
			{
				Logger.Log("Error reading settings from registry: " + e.Message);
				EventLog.WriteEntry("Error reading settings from registry: " + e.Message, EventLogEntryType.Error);
			}
		}

		/// <summary>
		/// Set things in motion so your service can do its work.
		/// </summary>
		protected override void OnStart(string[] args)
		{
			GetSettings();

			// A running worker is left alone, so a repeated start never begins a second listener.
			// Only a missing, unstarted or finished thread is replaced.
			if (this.workerThread == null || ((this.workerThread.ThreadState & System.Threading.ThreadState.Unstarted) != 0 || (this.workerThread.ThreadState & System.Threading.ThreadState.Stopped) != 0))
			{
				Logger.Log("Starting the new service worker thread");

				this.workerThread = new System.Threading.Thread(new ThreadStart(this.ServiceWorkerMethod));
				// Startup runs on its own thread so OnStart returns to the service control manager
				// without waiting for the listener.
				this.workerThread.Start();
			}

			try
			{
				base.OnStart(args);
			}
			catch (Exception e)
			{
				Logger.Log("Error starting server: " + e.Message);
				EventLog.WriteEntry("Error starting server: " + e.Message, EventLogEntryType.Error);
				Logger.Log("Error starting server: " + e.Message);

			}
		}

		private void ServiceWorkerMethod()
		{
			try
			{
				// Port 0 is the field default. It is still 0 when the settings had no port or
				// GetSettings threw, which it logs.
				if (_iPort == 0)
				{
					Logger.Log("Error starting RenmeLix License Server: no port specified and none found in registry.");
					EventLog.WriteEntry("Error starting RenmeLix License Server: no port specified and none found in registry.", EventLogEntryType.Error);
					Stop();
				}
				else if (!File.Exists(_sLicFile))
				{
					// File.Exists returns false for an empty or null path, so a license file
					// setting that was never read also ends up here.
					Logger.Log("Error starting RenmeLix License Server: no license file path specified and none found in registry.");
					EventLog.WriteEntry("Error starting RenmeLix License Server: no license file path specified and none found in registry.", EventLogEntryType.Error);
					Stop();
				}
				else
				{
					// The server is created only once. If a server already exists, this start
					// reuses it with the port and file it was first given.
					if (_Server == null)
					{
						_Server = new RenmeLix.LicenseServer.CVLicenseServer();

						_Server.LicenseFileName = _sLicFile;
						_Server.StartListen(_iPort);

						Logger.Log("RenmeLix License Server started using port " + _iPort + " and file '" + _sLicFile + "'");
						EventLog.WriteEntry("RenmeLix License Server started using port " + _iPort + " and file '" + _sLicFile + "'", EventLogEntryType.Information);

					}

					// This runs on every successful worker pass, including reuse of an existing
					// server. OnStop removes one set of handlers, so each start and stop pair must
					// stay balanced or events get logged more than once.
					AddEventHandlers();
				}
			}
			catch (Exception e)
			{
				Logger.Log("Error starting server listener: " + e.Message);
				EventLog.WriteEntry("Error starting server listener: " + e.Message, EventLogEntryType.Error);
			}
		}

		/// <summary>
		/// add event handlers to the server
		/// </summary>
		private void AddEventHandlers()
		{
			this._Server.LicenseDenied += new RenmeLix.LicenseServer.LicenseDeniedEventHandler(_Server_LicenseDenied);
			this._Server.LicenseFileChanged += new RenmeLix.LicenseServer.LicenseFileChangedEventHandler(_Server_LicenseFileChanged);
			this._Server.LicenseGranted += new RenmeLix.LicenseServer.LicenseGrantedEventHandler(_Server_LicenseGranted);
			this._Server.LicenseReleased += new RenmeLix.LicenseServer.LicenseReleasedEventHandler(_Server_LicenseReleased);
			this._Server.LicenseRequested += new RenmeLix.LicenseServer.LicenseRequestedEventHandler(_Server_LicenseRequested);
			this._Server.ServerError += new RenmeLix.LicenseServer.ServerErrorEventHandler(_Server_ServerError);
		}

		/// <summary>
		/// remove the event handlers from the server
		/// </summary>
		private void RemoveEventHandlers()
		{
			this._Server.LicenseDenied -= new RenmeLix.LicenseServer.LicenseDeniedEventHandler(_Server_LicenseDenied);
			this._Server.LicenseFileChanged -= new RenmeLix.LicenseServer.LicenseFileChangedEventHandler(_Server_LicenseFileChanged);
			this._Server.LicenseGranted -= new RenmeLix.LicenseServer.LicenseGrantedEventHandler(_Server_LicenseGranted);
			this._Server.LicenseReleased -= new RenmeLix.LicenseServer.LicenseReleasedEventHandler(_Server_LicenseReleased);
			this._Server.LicenseRequested -= new RenmeLix.LicenseServer.LicenseRequestedEventHandler(_Server_LicenseRequested);
			this._Server.ServerError -= new RenmeLix.LicenseServer.ServerErrorEventHandler(_Server_ServerError);
		}

		/// <summary>
		/// Stop this service.
		/// </summary>
		protected override void OnStop()
		{
			base.OnStop();

			// The worker is ended and joined first, so it cannot still be creating or starting the
			// server, or attaching handlers, while the server closes. The worker itself stops the
			// service when its settings check fails, and is not ended then.
			if (this.workerThread != null && this.workerThread != Thread.CurrentThread)
			{
				this.workerThread.Abort();
				this.workerThread.Join();
			}

			// If no server was ever created, for example because the port or file check failed,
			// nothing is shut down and no stopped message is written.
			if (_Server != null)
			{
				try
				{
					_Server.Shutdown();
					RemoveEventHandlers();

					Logger.Log("RenmeLix License Server stopped.");
					EventLog.WriteEntry("RenmeLix License Server stopped.", EventLogEntryType.Information);
				}
				catch (Exception e)
				{
					Logger.Log("Error shutting down server: " + e.Message);
					EventLog.WriteEntry("Error shutting down server: " + e.Message, EventLogEntryType.Error);
				}
			}
		}

		///<summary>
		/// ServerError event handler
		///</summary>
		private void _Server_ServerError(object sender, RenmeLix.LicenseServer.ExceptionEventArgs e)
		{
			// The text stays "unknown" when the event carries no exception.
			string strError = "unknown";
			if (e.Exception != null)
			{
				strError = e.Exception.ToString();
			}

			Logger.Log("Internal server error: " + strError);
		}

		/// <summary>
		/// LicenseRequested event handler
		/// </summary>
		private void _Server_LicenseRequested(object sender, RenmeLix.LicenseServer.CVLicenseEventArgs e)
		{
			// Tool license request?
			if (!e.ToolID.Equals(Guid.Empty))
			{
				// don't log those - they're confusing and unnecessary
				return;
			}
			
			// no. must be a product.
			Logger.Log("License requested by user '" + e.License.UserName +
				"' on computer '" + e.License.ComputerName +
				"' for product " + e.License.ProductCode.ToString());
		}

		/// <summary>
		/// LicenseReleased event handler
		/// </summary>
		private void _Server_LicenseReleased(object sender, RenmeLix.LicenseServer.CVLicenseEventArgs e)
		{
			// Tool license releases, whose product code is ecvTOOL, are not logged.
			if (e.License.ProductCode == (int)ecv_LicenseModule.ecvTOOL)
				return;

			Logger.Log("License released by user '" + e.License.UserName +
				"' on computer '" + e.License.ComputerName +
				"' for product " + e.License.ProductCode.ToString());
		}

		/// <summary>
		/// LicenseGranted event handler
		/// </summary>
		private void _Server_LicenseGranted(object sender, RenmeLix.LicenseServer.CVLicenseEventArgs e)
		{
			// Tool license request?
			if (!e.ToolID.Equals(Guid.Empty))
			{
				// The tool ID is written in "D" format, which is 32 hex digits in hyphenated
				// groups.
				Logger.Log("License granted to user '" + e.License.UserName +
					"' on computer '" + e.License.ComputerName +
					"' for tool " + e.ToolID.ToString("D"));				
				return;
			}

			// Product grants are logged without the product code, unlike requests, releases and
			// denials.
			Logger.Log("License granted to user '" + e.License.UserName +
				"' on computer '" + e.License.ComputerName  + "'");
		}

		/// <summary>
		/// LicenseDenied event handler
		/// </summary>
		private void _Server_LicenseDenied(object sender, RenmeLix.LicenseServer.CVLicenseEventArgs e)
		{
			switch (e.License.ResultCode)
			{
				case RenmeLix.LicenseServer.ecv_LicenseResult.ERR_FILE_HAS_BEEN_MOVED:
					Logger.Log("Error: license file '" + e.License.LicenseFileName + "' has been moved from it's original location.");
					EventLog.WriteEntry("RenmeLix License Server error: license file '" + e.License.LicenseFileName 
						+ "' has been moved from it's original location.", EventLogEntryType.Error);
					break;
				case RenmeLix.LicenseServer.ecv_LicenseResult.ERR_CANNOT_OPEN_FILE:
					Logger.Log("Error: license file '" + e.License.LicenseFileName + "' does not exist.");
					EventLog.WriteEntry("RenmeLix License Server error: license file '" + e.License.LicenseFileName 
						+ "' does not exist.", EventLogEntryType.Error);
					break;
				// UserStdOutOnly has no special handling and falls through to the default text.
				// Only the moved and missing file cases also reach the system event log.
				case RenmeLix.LicenseServer.ecv_LicenseResult.ERR_USER_STDOUT_ONLY:
				default:
					Logger.Log("License denied for user '" + e.License.UserName +
						"' on computer '" + e.License.ComputerName +
						"' for product " + e.License.ProductCode.ToString() + ": " + e.License.ResultCode);
					break;
			}
			
		}

		/// <summary>
		/// LicenseFilechanged event handler
		/// </summary>
		private void _Server_LicenseFileChanged(object sender, RenmeLix.LicenseServer.CVLicenseFileEventArgs e)
		{
			Logger.Log(e.LicenseFileName + " - " + e.LicensesLeft + " licenses left.");
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			this.ServiceName = "RenmeLix License Server";
		}
	}
}
