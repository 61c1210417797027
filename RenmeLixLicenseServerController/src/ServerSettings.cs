/*
 * A modal dialog for editing license-server settings: the listen port, the log file path and its
 * maximum size, and a schedule for recycling the service. Callers set the properties before
 * showing the form. OnLoad copies the backing fields into the controls. Clicking OK runs
 * VerifySettings, which reads the controls back into the fields, and the form closes with
 * DialogResult.OK only when that returns true. The setters and the verification steps set
 * _settingsChanged when they see a different value, and OnLoad clears it, so SettingsChanged
 * reports what this session changed.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using RenmeLix.LicenseServer;


namespace RenmeLix.LicenseServerController {
	/// <summary>
	/// Summary description for ServerSettings.
	/// </summary>
	public class ServerSettings : System.Windows.Forms.Form {
		#region Data Members

		private int _iPort;
		private string _sLogFile;
		private int _iLogSize;
		private bool _recycleSrvc;
		private DayOfWeek _recycleDay;
		/// <summary>
		/// Held in the integer form written by Utility.TimeTo24HourValue and read back by
		/// Utility.ParseTime_From24HourValue.
		/// </summary>
		private int _recycleTime;
		/// <summary>
		/// Recurrence in days: 1 means daily, and a multiple of 7 means every N weeks, so the
		/// default 7 is every week.
		/// </summary>
		private int _recycleRecur;
		private bool _settingsChanged;

		private System.ComponentModel.IContainer components;
		internal System.Windows.Forms.DateTimePicker dtpRecycleTime;
		internal System.Windows.Forms.Label Label8;
		internal System.Windows.Forms.ComboBox cmbRecycleDay;
		internal System.Windows.Forms.RadioButton optWeekly;
		internal System.Windows.Forms.Panel pnlWeeklyCtrls;
		internal System.Windows.Forms.NumericUpDown udWeeks;
		internal System.Windows.Forms.Label Label7;
		internal System.Windows.Forms.Label Label6;
		internal System.Windows.Forms.CheckBox chkRecycleService;
		internal System.Windows.Forms.Label Label3;
		internal System.Windows.Forms.RadioButton optDaily;
		internal System.Windows.Forms.GroupBox grpRecycle;
		internal System.Windows.Forms.TextBox txtLogFile;
		internal System.Windows.Forms.ToolTip toolTip;
		internal System.Windows.Forms.Label Label1;
		internal System.Windows.Forms.Button btnCancel;
		internal System.Windows.Forms.Button btnOK;
		internal System.Windows.Forms.Label Label5;
		internal System.Windows.Forms.NumericUpDown udPort;
		internal System.Windows.Forms.NumericUpDown udLogSize;
		internal System.Windows.Forms.GroupBox grpLogging;
		internal System.Windows.Forms.Button btnBrowseLog;
		internal System.Windows.Forms.Label Label4;
		internal System.Windows.Forms.Label Label2;
		internal System.Windows.Forms.GroupBox GroupBox1;

		#endregion

		#region Initialization

		/// <summary>
		/// Only the recycle fields get defaults here; port and log size stay 0 until a caller sets
		/// them, and OnLoad replaces an out-of-range port with 18000.
		/// </summary>
		public ServerSettings() {
			InitializeComponent();

			// Add any constructor code after InitializeComponent call
			_recycleSrvc = true;
			_recycleDay = DayOfWeek.Sunday;
			_recycleRecur = 7;
			_recycleTime = 300;
		}

		#endregion

		#region Properties

		public int Port {
			get { return _iPort; }
			set {
				// Values outside udPort's range of 1 to 32767 are dropped silently. Unlike the
				// recycle setters, this one never marks settings as changed.
				if ((value >= this.udPort.Minimum) && (value <= this.udPort.Maximum)) {
					_iPort = value;
				}
			}
		}

		public string LogFile {
			get { return _sLogFile; }
			set {
				_sLogFile = value;
				// A null or empty path falls back to cvserver.log in the folder of the executing
				// assembly.
				if	(_sLogFile == null || _sLogFile == "") {
					_sLogFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "cvserver.log");
				}
			}
		}

		public int LogFileSize {
			get { return _iLogSize; }
			set { _iLogSize = value; }
		}

		public bool RecycleService {
			get { return _recycleSrvc; }
			set {
				// The flag is set only on a real change, so assigning the current value again
				// leaves it as it was.
				if (value != _recycleSrvc) {
					_settingsChanged = true;
				}
				_recycleSrvc = value;
			}
		}

		public DayOfWeek RecycleDay {
			get { return _recycleDay; }
			set {
				if (_recycleDay != value) {
					_settingsChanged = true;
				}
				_recycleDay = value;
			}
		}

		public int RecycleRecurrence {
			get { return _recycleRecur; }
			set {
				if (_recycleRecur != value) {
					_settingsChanged = true;
				}
				_recycleRecur = value;
			}
		}

		public int RecycleTime {
			get { return _recycleTime; }
			set {
				if (_recycleTime != value) {
					_settingsChanged = true;
				}
				_recycleTime = value;
			}
		}

		public bool SettingsChanged {
			get { return _settingsChanged; }
		}

		public bool EnableRecycleServices {
			// Write-only. Disabling also unchecks the box and puts an explanatory tooltip on the
			// group; enabling clears every tooltip held by the shared ToolTip.
			set { 
				this.chkRecycleService.Enabled = value;
				if (! value) {
					this.chkRecycleService.Checked = false;
					this.toolTip.SetToolTip(this.grpRecycle, "Windows Task Scheduler service must be running for these options to be available.");
				}
				else {
					this.toolTip.RemoveAll();
				}
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Checks run in a fixed order: port, log file, size, then recycling. Returning false on a
		/// port or log file error leaves the later fields untouched, while the earlier ones are
		/// already written.
		/// </summary>
		private bool VerifySettings() {
			int iPort = 0;
			int iRecur = 0;
			int iSize = 0;

			try {
				// Verify supplied port
				iPort = Convert.ToInt32(this.udPort.Value);
				if ((iPort < this.udPort.Minimum) || (iPort > this.udPort.Maximum))
					throw new Exception();

				if (_iPort != iPort) {
					_settingsChanged = true;
				}
				_iPort = iPort;
			}
			catch (Exception) {
				MessageBox.Show("Port must be a number between 1 and 32767", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return false;
			}

			try {
				// Verify supplied log file
				if (! File.Exists(this.txtLogFile.Text)) {
					// If the user answers No, the path is still accepted without creating the
					// file.
					if (MessageBox.Show("The log file '" + this.txtLogFile.Text + "' does not exist.  Do you want to create it?", "Log File",
						MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes) {

						// Missing folders are built first, because File.Create does not create
						// directories.
						CreatePath(Path.GetDirectoryName(this.txtLogFile.Text));
						FileStream newFile = File.Create(this.txtLogFile.Text);
						newFile.Close();
						Application.DoEvents();
					}
				}

				if (_sLogFile != this.txtLogFile.Text) {
					_settingsChanged = true;
				}
				_sLogFile = this.txtLogFile.Text;
			}
			catch (Exception ex) {
				MessageBox.Show("An error occured while creating the log file: " + ex.Message, "Log File", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return false;
			}

			try {
				iSize = Convert.ToInt32(this.udLogSize.Value);
				// The size is clamped to 10 to 1000, so 5 becomes 10 and 1500 becomes 1000; a
				// failed conversion leaves _iLogSize unchanged.
				if (iSize < 10) {
					iSize = 10;
				}
				else if (iSize > 1000) {
					iSize = 1000;
				}
				if (iSize != _iLogSize) {
					_settingsChanged = true;
				}
				_iLogSize = iSize;
			}
			catch (Exception) {}

			// If recycling service, verify settings
			this.RecycleService = this.chkRecycleService.Checked;
			// When recycling is off, recurrence, day and time keep their earlier values.
			if (this.RecycleService) {
				if (this.optDaily.Checked) {
					iRecur = 1;
				}
				else {
					iRecur = Convert.ToInt32(this.udWeeks.Value);
					if ((iRecur < this.udWeeks.Minimum) || (iRecur > this.udWeeks.Maximum))
						throw new Exception();
					// Weeks become days, so 3 weeks is stored as 21.
					iRecur *= 7;
				}
				this.RecycleRecurrence = iRecur;
				// The combobox holds DayOfWeek names loaded in OnLoad, so its text parses back to
				// the enum.
				this.RecycleDay = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), this.cmbRecycleDay.Text);
				this.RecycleTime = Utility.TimeTo24HourValue(this.dtpRecycleTime.Value);
			}

			return true;
		}

		private void CreatePath(string sPath) {
			// The recursion stops at the first folder that exists, or past the top of the path,
			// and folders are then created from the top down.
			if (!String.IsNullOrEmpty(sPath) && !Directory.Exists(sPath)) {
				CreatePath(Path.GetDirectoryName(sPath));
				Directory.CreateDirectory(sPath);
			}
		}

		/// <summary>
		/// The selection is left alone when the name is not among the items, for example before
		/// OnLoad fills the list.
		/// </summary>
		private void SetDayOfWeek(DayOfWeek dayOfWk) {
			string sDay = dayOfWk.ToString();
			if (this.cmbRecycleDay.Items.Contains(sDay)) {
				this.cmbRecycleDay.SelectedItem = sDay;
			}
		}

		#endregion

		#region Event Handlers

		protected override void OnLoad(EventArgs e) {
			base.OnLoad(e);
			// Only edits made in this session count; the port fallback just below is the one
			// change flagged at load.
			this._settingsChanged = false;

			if ((this._iPort < this.udPort.Minimum) || (this._iPort > this.udPort.Maximum)) {
				this._iPort = 18000;
				this._settingsChanged = true;
			}
			this.udPort.Value = this._iPort;
			this.txtLogFile.Text = this._sLogFile;
			this.udLogSize.Value = this._iLogSize;
			int hour = 0;
			int min = 0;
			Utility.ParseTime_From24HourValue(this._recycleTime, ref hour, ref min);
			// Only hour and minute matter; today's date is just a carrier for the picker.
			this.dtpRecycleTime.Value = System.DateTime.Today.AddHours(hour).AddMinutes(min);

			// Load list of days into combobox
			this.cmbRecycleDay.Items.Clear();
			int selectedDay = 0;
			int recentlyAdded = 0;
			string[] days = Enum.GetNames(typeof(DayOfWeek));
			// Names are added in enum order, Sunday first, so selectedDay stays 0 (Sunday) if no
			// name matches.
			foreach (string day in days) {
				recentlyAdded = this.cmbRecycleDay.Items.Add(day);
				if (this._recycleDay.ToString() == day) {
					selectedDay = recentlyAdded;
				}
			}
			this.cmbRecycleDay.SelectedIndex = selectedDay;

			// Check Daily or Weekly
			if (this._recycleRecur == 1) {
				this.optDaily.Checked = true;
			}
			else {
				this.optWeekly.Checked = true;
			}
			// Called directly because optWeekly starts checked, and setting Checked to the same
			// value raises no CheckedChanged, so the panel would otherwise not be updated.
			this.optWeekly_CheckedChanged(null, null);
			// For example, 14 gives 2 weeks. A daily value of 1 gives 0, and anything over 70
			// gives more than 10; both fall back to 1.
			int iWeeks = this._recycleRecur / 7;
			if ((iWeeks < this.udWeeks.Minimum) || (iWeeks > this.udWeeks.Maximum)) {
				iWeeks = 1;
			}
			this.udWeeks.Value = iWeeks;

			// Check or uncheck the 'Recycle' checkbox
			//	This should be done last so if the task scheduler is not running and all these controls
			//	become disabled, their values are retained from when they were created.
			if (this.chkRecycleService.Enabled) {
				this.chkRecycleService.Checked = this._recycleSrvc;
			}
			// Called directly so the enabled state of the group matches the box even when Checked
			// did not change.
			this.chkRecycleService_CheckedChanged(null, null);
		}

		private void btnBrowseLog_Click(object sender, System.EventArgs e) {
			OpenFileDialog dlg = new OpenFileDialog();

			dlg.Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
			dlg.FilterIndex = 1;
			dlg.Title = "Select Log File";
			dlg.Multiselect = false;
			dlg.InitialDirectory = txtLogFile.Text;
			// A name that does not exist yet can be chosen; VerifySettings then offers to create
			// it.
			dlg.CheckFileExists = false;

			if (dlg.ShowDialog() == DialogResult.OK) {
				txtLogFile.Text = dlg.FileName;
			}
		}

		private void btnOK_Click(object sender, System.EventArgs e) {
			// On failure the dialog stays open with the user's entries intact.
			if (VerifySettings()) {
				this.DialogResult = DialogResult.OK;
				this.Close();
			}
		}

		private void chkRecycleService_CheckedChanged(object sender, System.EventArgs e) {
			bool recycleService = this.chkRecycleService.Checked;

			// Every child except the checkbox follows its state. The weekly panel is then
			// re-evaluated so it stays disabled while Daily is selected.
			foreach(Control c in this.grpRecycle.Controls) {
				if (c != this.chkRecycleService) {
					c.Enabled = recycleService;
				}
			}

			if (recycleService) {
				this.optWeekly_CheckedChanged(sender, e);
			}
		}

		private void optWeekly_CheckedChanged(object sender, System.EventArgs e) {
			this.pnlWeeklyCtrls.Enabled = this.optWeekly.Checked;
		}
		#endregion

		#region Windows Form Designer generated code

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing) {
			// Designer-created components, including the ToolTip, are released only on an explicit
			// dispose.
			if (disposing)
			{
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ServerSettings));
			this.dtpRecycleTime = new System.Windows.Forms.DateTimePicker();
			this.Label8 = new System.Windows.Forms.Label();
			this.cmbRecycleDay = new System.Windows.Forms.ComboBox();
			this.optWeekly = new System.Windows.Forms.RadioButton();
			this.pnlWeeklyCtrls = new System.Windows.Forms.Panel();
			this.udWeeks = new System.Windows.Forms.NumericUpDown();
			this.Label7 = new System.Windows.Forms.Label();
			this.Label6 = new System.Windows.Forms.Label();
			this.chkRecycleService = new System.Windows.Forms.CheckBox();
			this.Label3 = new System.Windows.Forms.Label();
			this.optDaily = new System.Windows.Forms.RadioButton();
			this.grpRecycle = new System.Windows.Forms.GroupBox();
			this.txtLogFile = new System.Windows.Forms.TextBox();
			this.toolTip = new System.Windows.Forms.ToolTip(this.components);
			this.Label1 = new System.Windows.Forms.Label();
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnOK = new System.Windows.Forms.Button();
			this.Label5 = new System.Windows.Forms.Label();
			this.udPort = new System.Windows.Forms.NumericUpDown();
			this.udLogSize = new System.Windows.Forms.NumericUpDown();
			this.grpLogging = new System.Windows.Forms.GroupBox();
			this.btnBrowseLog = new System.Windows.Forms.Button();
			this.Label4 = new System.Windows.Forms.Label();
			this.Label2 = new System.Windows.Forms.Label();
			this.GroupBox1 = new System.Windows.Forms.GroupBox();
			this.pnlWeeklyCtrls.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.udWeeks)).BeginInit();
			this.grpRecycle.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.udPort)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.udLogSize)).BeginInit();
			this.grpLogging.SuspendLayout();
			this.GroupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// dtpRecycleTime
			// 
			this.dtpRecycleTime.CustomFormat = "hh:mm tt";
			this.dtpRecycleTime.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
			this.dtpRecycleTime.Location = new System.Drawing.Point(262, 68);
			this.dtpRecycleTime.Name = "dtpRecycleTime";
			this.dtpRecycleTime.ShowUpDown = true;
			this.dtpRecycleTime.Size = new System.Drawing.Size(84, 20);
			this.dtpRecycleTime.TabIndex = 5;
			this.dtpRecycleTime.Value = new System.DateTime(2015, 3, 17, 0, 0, 0, 0);
			// 
			// Label8
			// 
			this.Label8.AutoSize = true;
			this.Label8.Location = new System.Drawing.Point(236, 72);
			this.Label8.Name = "Label8";
			this.Label8.Size = new System.Drawing.Size(16, 13);
			this.Label8.TabIndex = 8;
			this.Label8.Text = "at";
			// 
			// cmbRecycleDay
			// 
			this.cmbRecycleDay.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbRecycleDay.FormattingEnabled = true;
			this.cmbRecycleDay.Location = new System.Drawing.Point(85, 68);
			this.cmbRecycleDay.Name = "cmbRecycleDay";
			this.cmbRecycleDay.Size = new System.Drawing.Size(141, 21);
			this.cmbRecycleDay.TabIndex = 4;
			// 
			// optWeekly
			// 
			this.optWeekly.AutoSize = true;
			this.optWeekly.Checked = true;
			this.optWeekly.Location = new System.Drawing.Point(134, 42);
			this.optWeekly.Name = "optWeekly";
			this.optWeekly.Size = new System.Drawing.Size(61, 17);
			this.optWeekly.TabIndex = 2;
			this.optWeekly.TabStop = true;
			this.optWeekly.Text = "Weekly";
			this.optWeekly.UseVisualStyleBackColor = true;
			this.optWeekly.CheckedChanged += new System.EventHandler(this.optWeekly_CheckedChanged);
			// 
			// pnlWeeklyCtrls
			// 
			this.pnlWeeklyCtrls.Controls.Add(this.udWeeks);
			this.pnlWeeklyCtrls.Controls.Add(this.Label7);
			this.pnlWeeklyCtrls.Controls.Add(this.Label6);
			this.pnlWeeklyCtrls.Location = new System.Drawing.Point(188, 33);
			this.pnlWeeklyCtrls.Name = "pnlWeeklyCtrls";
			this.pnlWeeklyCtrls.Size = new System.Drawing.Size(154, 35);
			this.pnlWeeklyCtrls.TabIndex = 3;
			// 
			// udWeeks
			// 
			this.udWeeks.Location = new System.Drawing.Point(51, 7);
			this.udWeeks.Maximum = new decimal(new int[] {
            10,
            0,
            0,
            0});
			this.udWeeks.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.udWeeks.Name = "udWeeks";
			this.udWeeks.Size = new System.Drawing.Size(42, 20);
			this.udWeeks.TabIndex = 0;
			this.udWeeks.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
			// 
			// Label7
			// 
			this.Label7.AutoSize = true;
			this.Label7.Location = new System.Drawing.Point(100, 11);
			this.Label7.Name = "Label7";
			this.Label7.Size = new System.Drawing.Size(44, 13);
			this.Label7.TabIndex = 9;
			this.Label7.Text = "week(s)";
			this.Label7.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// Label6
			// 
			this.Label6.AutoSize = true;
			this.Label6.Location = new System.Drawing.Point(11, 11);
			this.Label6.Name = "Label6";
			this.Label6.Size = new System.Drawing.Size(33, 13);
			this.Label6.TabIndex = 8;
			this.Label6.Text = "every";
			this.Label6.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// chkRecycleService
			// 
			this.chkRecycleService.AutoSize = true;
			this.chkRecycleService.Location = new System.Drawing.Point(11, 20);
			this.chkRecycleService.Name = "chkRecycleService";
			this.chkRecycleService.Size = new System.Drawing.Size(138, 17);
			this.chkRecycleService.TabIndex = 0;
			this.chkRecycleService.Text = "Recycle license service";
			this.chkRecycleService.UseVisualStyleBackColor = true;
			this.chkRecycleService.CheckedChanged += new System.EventHandler(this.chkRecycleService_CheckedChanged);
			// 
			// Label3
			// 
			this.Label3.AutoSize = true;
			this.Label3.Location = new System.Drawing.Point(31, 72);
			this.Label3.Name = "Label3";
			this.Label3.Size = new System.Drawing.Size(44, 13);
			this.Label3.TabIndex = 4;
			this.Label3.Text = "Start on";
			// 
			// optDaily
			// 
			this.optDaily.AutoSize = true;
			this.optDaily.Location = new System.Drawing.Point(34, 42);
			this.optDaily.Name = "optDaily";
			this.optDaily.Size = new System.Drawing.Size(48, 17);
			this.optDaily.TabIndex = 1;
			this.optDaily.Text = "Daily";
			this.optDaily.UseVisualStyleBackColor = true;
			// 
			// grpRecycle
			// 
			this.grpRecycle.Controls.Add(this.dtpRecycleTime);
			this.grpRecycle.Controls.Add(this.Label8);
			this.grpRecycle.Controls.Add(this.cmbRecycleDay);
			this.grpRecycle.Controls.Add(this.optWeekly);
			this.grpRecycle.Controls.Add(this.pnlWeeklyCtrls);
			this.grpRecycle.Controls.Add(this.Label3);
			this.grpRecycle.Controls.Add(this.optDaily);
			this.grpRecycle.Controls.Add(this.chkRecycleService);
			this.grpRecycle.Location = new System.Drawing.Point(4, 139);
			this.grpRecycle.Name = "grpRecycle";
			this.grpRecycle.Size = new System.Drawing.Size(524, 102);
			this.grpRecycle.TabIndex = 9;
			this.grpRecycle.TabStop = false;
			this.grpRecycle.Text = "Service Recycling";
			// 
			// txtLogFile
			// 
			this.txtLogFile.Location = new System.Drawing.Point(96, 20);
			this.txtLogFile.Name = "txtLogFile";
			this.txtLogFile.Size = new System.Drawing.Size(380, 20);
			this.txtLogFile.TabIndex = 0;
			// 
			// Label1
			// 
			this.Label1.Location = new System.Drawing.Point(8, 20);
			this.Label1.Name = "Label1";
			this.Label1.Size = new System.Drawing.Size(84, 23);
			this.Label1.TabIndex = 15;
			this.Label1.Text = "Log File";
			this.Label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(267, 247);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 6;
			this.btnCancel.Text = "&Cancel";
			// 
			// btnOK
			// 
			this.btnOK.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.btnOK.Location = new System.Drawing.Point(187, 247);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(75, 23);
			this.btnOK.TabIndex = 5;
			this.btnOK.Text = "&OK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// Label5
			// 
			this.Label5.Location = new System.Drawing.Point(212, 48);
			this.Label5.Name = "Label5";
			this.Label5.Size = new System.Drawing.Size(36, 23);
			this.Label5.TabIndex = 19;
			this.Label5.Text = "KB";
			// 
			// udPort
			// 
			this.udPort.Location = new System.Drawing.Point(112, 24);
			this.udPort.Maximum = new decimal(new int[] {
            32767,
            0,
            0,
            0});
			this.udPort.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.udPort.Name = "udPort";
			this.udPort.Size = new System.Drawing.Size(72, 20);
			this.udPort.TabIndex = 0;
			this.udPort.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
			// 
			// udLogSize
			// 
			this.udLogSize.Increment = new decimal(new int[] {
            10,
            0,
            0,
            0});
			this.udLogSize.Location = new System.Drawing.Point(140, 48);
			this.udLogSize.Maximum = new decimal(new int[] {
            1000,
            0,
            0,
            0});
			this.udLogSize.Minimum = new decimal(new int[] {
            10,
            0,
            0,
            0});
			this.udLogSize.Name = "udLogSize";
			this.udLogSize.Size = new System.Drawing.Size(68, 20);
			this.udLogSize.TabIndex = 2;
			this.udLogSize.Value = new decimal(new int[] {
            10,
            0,
            0,
            0});
			// 
			// grpLogging
			// 
			this.grpLogging.Controls.Add(this.Label5);
			this.grpLogging.Controls.Add(this.udLogSize);
			this.grpLogging.Controls.Add(this.Label1);
			this.grpLogging.Controls.Add(this.txtLogFile);
			this.grpLogging.Controls.Add(this.btnBrowseLog);
			this.grpLogging.Controls.Add(this.Label4);
			this.grpLogging.Location = new System.Drawing.Point(4, 55);
			this.grpLogging.Name = "grpLogging";
			this.grpLogging.Size = new System.Drawing.Size(524, 84);
			this.grpLogging.TabIndex = 8;
			this.grpLogging.TabStop = false;
			this.grpLogging.Text = "Event Logging";
			// 
			// btnBrowseLog
			// 
			this.btnBrowseLog.Image = ((System.Drawing.Image)(resources.GetObject("btnBrowseLog.Image")));
			this.btnBrowseLog.Location = new System.Drawing.Point(484, 16);
			this.btnBrowseLog.Name = "btnBrowseLog";
			this.btnBrowseLog.Size = new System.Drawing.Size(28, 28);
			this.btnBrowseLog.TabIndex = 1;
			this.btnBrowseLog.Click += new System.EventHandler(this.btnBrowseLog_Click);
			// 
			// Label4
			// 
			this.Label4.Location = new System.Drawing.Point(8, 48);
			this.Label4.Name = "Label4";
			this.Label4.Size = new System.Drawing.Size(136, 23);
			this.Label4.TabIndex = 17;
			this.Label4.Text = "Maximum Log File Size";
			this.Label4.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// Label2
			// 
			this.Label2.Location = new System.Drawing.Point(8, 20);
			this.Label2.Name = "Label2";
			this.Label2.Size = new System.Drawing.Size(100, 23);
			this.Label2.TabIndex = 11;
			this.Label2.Text = "Listen Port";
			this.Label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// GroupBox1
			// 
			this.GroupBox1.Controls.Add(this.udPort);
			this.GroupBox1.Controls.Add(this.Label2);
			this.GroupBox1.Location = new System.Drawing.Point(4, 3);
			this.GroupBox1.Name = "GroupBox1";
			this.GroupBox1.Size = new System.Drawing.Size(524, 52);
			this.GroupBox1.TabIndex = 7;
			this.GroupBox1.TabStop = false;
			this.GroupBox1.Text = "Network Settings";
			// 
			// ServerSettings
			// 
			this.AcceptButton = this.btnOK;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(534, 274);
			this.Controls.Add(this.grpRecycle);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.grpLogging);
			this.Controls.Add(this.GroupBox1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ServerSettings";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "License Server Settings";
			this.pnlWeeklyCtrls.ResumeLayout(false);
			this.pnlWeeklyCtrls.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.udWeeks)).EndInit();
			this.grpRecycle.ResumeLayout(false);
			this.grpRecycle.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.udPort)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.udLogSize)).EndInit();
			this.grpLogging.ResumeLayout(false);
			this.grpLogging.PerformLayout();
			this.GroupBox1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
