/*
 * A dialog that shows the license read from the license server's registered license file, plus the
 * license status of each server tool found beside this assembly. The constructor builds the
 * controls and reads the license file path from the registry. OnLoad then calls ShowLicenseInfo,
 * which creates the shared license client, and after that ListTools, which loads every DLL in this
 * assembly's directory, creates each type implementing ICVServerTool and checks its license
 * through that client. ListTools must run second, because a client that was never created makes
 * every tool that needs a license show "License file not found.".
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using RenmeLix.LicenseServer;

namespace RenmeLix.LicenseServerController
{
	public class LicenseInfo : Form
	{

	    /// <summary>
	    /// The same text is written by ListTool and compared by lstTools_SelectedIndexChanged, so
	    /// that comparison is what shows or hides the activation tip.
	    /// </summary>
	    private const string _notActivatedText = "Activation Required";
	    /// <summary>
	    /// Set by LoadSettings, and an empty string when the registry has no server setting.
	    /// </summary>
	    private string _sLicFile;
        private int _iLicID;
		/// <summary>
		/// Created only by ShowLicenseInfo when _sLicFile is not empty; otherwise it stays null.
		/// </summary>
		private FixedLicenseClient _client;
		
		#region Private fields
		
		private System.ComponentModel.IContainer components;

		internal System.Windows.Forms.ListView lstTools;
		internal System.Windows.Forms.ColumnHeader colToolName;
		internal System.Windows.Forms.ColumnHeader colLicense;
		internal System.Windows.Forms.Button btnClose;
        internal System.Windows.Forms.TabPage tabCVLicense;
        internal System.Windows.Forms.GroupBox grpLicenseDetails;
        internal System.Windows.Forms.TextBox txtDetails;
        internal System.Windows.Forms.Label Label2;
        internal System.Windows.Forms.Label Label3;
        internal System.Windows.Forms.Label lblLicType;
        internal System.Windows.Forms.TextBox txtLicID;
		internal System.Windows.Forms.TabPage tabTools;
        internal System.Windows.Forms.Label lblLicenseTip;
        internal System.Windows.Forms.Label lblScreenTitle;
        internal System.Windows.Forms.PictureBox pctLogo;
		internal System.Windows.Forms.TabControl Tabs;
		#endregion

		/// <summary>
		/// Each tool instance ListTools discovers is appended here.
		/// </summary>
		private System.Collections.ArrayList _Tools = new System.Collections.ArrayList();

		public LicenseInfo()
		{
			InitializeComponent();
			// Must follow InitializeComponent, since Initialize sets text on lblLicenseTip.
			Initialize();
		}
        #region Initialization
	    private void Initialize() {
            LoadSettings();
	        // The tip stays hidden until one tool with the not-activated status is selected.
	        lblLicenseTip.Text = LicenseUtilities.LoadString("str_toollic_notactive", false);
            lblLicenseTip.Visible = false;
	    }

        #endregion

		/// <summary>
		/// Clears the list, then lists each ICVServerTool found in any DLL in the directory of the
		/// assembly holding this form.
		/// </summary>
		private void ListTools()
		{
            //Search for server tool assemblies
            DirectoryInfo libPath = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            FileInfo[] fileItems = libPath.GetFiles("*.dll");

			Cursor.Current = Cursors.WaitCursor;
			try
			{
				lstTools.Items.Clear();
			    foreach (FileInfo fi in fileItems) {
				    Assembly asm;
				    // A DLL that cannot be loaded or scanned is skipped silently, so other DLLs in
				    // the folder do not stop the scan.
				    try {
				        asm = Assembly.LoadFile(fi.FullName);
				        foreach (ICVServerTool tool in GetServerTools(asm)) {
				            _Tools.Add(tool);
				            ListTool(tool);
				        }
				    } catch (Exception) {
				    }
				}
			}
			catch (Exception ex)
			{
				// Restores the cursor before the message box, so the box does not show with the
				// wait cursor.
				Cursor.Current = Cursors.Default;
				MessageBox.Show("Error: " + ex.Message, "Error",
					MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			Cursor.Current = Cursors.Default;
		}

	    /// <summary>
	    /// Returns one new instance, made through CreateInstance, of each type in asm that
	    /// implements the interface named below; an assembly with none yields an empty array.
	    /// </summary>
	    private ICVServerTool[] GetServerTools(Assembly asm) {
	        ArrayList members = new ArrayList();
	        Type intType;

	        foreach (Type type in asm.GetTypes()) {
	            // The interface is matched by its full name string rather than by typeof.
	            intType = type.GetInterface("RenmeLix.LicenseServer.ICVServerTool");
                if (intType != null)
	                members.Add(asm.CreateInstance(type.FullName));
	        }
	        return (ICVServerTool[])members.ToArray(typeof(ICVServerTool));
	    }

        /// <summary>
        /// Add a list item to the list, or update it if it exists.  Need to get the license status to display it.
        /// </summary>
	    private void ListTool(ICVServerTool tool) {
	        ListViewItem item;
	        string sLicFile = null;
	        string sStatus = null;

	        //can the tool even be in the list?
	        item = GetToolItem(tool);
	        // Reusing an existing row means calling this again for the same instance updates that
	        // row instead of adding a second one.
	        if (item == null) {
	            item = lstTools.Items.Add(tool.Name);
	            item.Tag = tool;
            }

            if (tool.RequiresLicense) {
	            sLicFile = _sLicFile;
                if (File.Exists(sLicFile)) {
                    if (_client != null) {
                        // The license is taken only to read its status, and on success it is
                        // released at once by CLSID.
                        ICVLicenseStatus status = _client.GetLicense(tool);
                        if (status.IsValid) {
                            sStatus = "Valid.  ";
	                        _client.ReleaseLicense(tool.CLSID);
                        } else {
                            // Only this result code gets _notActivatedText, which is what later
                            // makes the selection handler show the tip.
                            if (status.ResultCode == ecv_LicenseResult.ERR_MUST_ACTIVATE_LOCAL) {
                                sStatus = _notActivatedText;
                            } else {
                                sStatus = "Error: " + status.UserReason;
                            }
                        }
                    } else {
                        sStatus = "License file not found.";
                    }
	            } else {
                    sStatus = "License file not found.";
                }
	        } else {
	            sStatus = "Valid (No license required)";
	        }

            // A new row holds only the name subitem (count 1), so the status is added; an existing
            // row already has a second subitem, and its text is replaced.
            if (item.SubItems.Count == 1)
    	        item.SubItems.Add(sStatus);
            else
            {
                item.SubItems[1].Text = sStatus;
            }
	    }

        /// <summary>
        /// Gets the list item which corresponds to the specified tool instance
        /// </summary>
	    private ListViewItem GetToolItem(ICVServerTool tool) {
	        foreach (ListViewItem item in lstTools.Items) {
	            // Compares the tool by reference, so a different instance of the same tool type
	            // does not match.
	            if (item.Tag == tool)
	                return item;
	        }
	        return null;
	    }

	    private void LoadSettings() {
	        LicenseServerRegistrySettings server = LicenseRegistry.ReadLicenseServerSetting();

	        // With no server setting the path becomes empty, which ShowLicenseInfo then reports as
	        // an unknown location.
	        if (server == null) {
	            _sLicFile = "";
	        } else {
	            _sLicFile = server.File;
	        }
	    }

        /// <summary>
        /// Invokes the licenseserver to get the license information, and shows it
        /// </summary>
        private void ShowLicenseInfo() {
            string sDetails = null;

            lblLicType.Text = "Network server license";

            // No client is created on this path, so ListTool later reports "License file not
            // found." for each tool that requires a license.
            if (string.IsNullOrEmpty(_sLicFile)) {
                sDetails = "License file location unknown";
                sDetails += Environment.NewLine + "License not activated";
                txtLicID.Text = "N/A";
            } else { 
               _client = new FixedLicenseClient(_sLicFile);
               // GetLicense with a zero mask runs before LicenseID and LicenseStatus are read
               // below.
               _client.GetLicense((ecv_LicenseMask) 0);
                
                _iLicID = _client.LicenseID;
                txtLicID.Text = _iLicID.ToString();

                sDetails = "License file: " + _sLicFile;

                if (_client.LicenseStatus.IsValid) {
                    sDetails += Environment.NewLine + "License activated";
                    if (!string.IsNullOrEmpty(_client.LicenseStatus.ExpirationInformation)) {
                        sDetails += Environment.NewLine + Environment.NewLine + "-  " + _client.LicenseStatus.ExpirationInformation;
                    }
                    sDetails += Environment.NewLine + "-  Your license includes a total of " +
                                _client.LicenseStatus.NumberOfSeats + " seat(s).";

                } else {
                    //unlikely case--would have to be a LS that can start with an invalid license (i.e. if lic file includes non-enabled capabilities)
                    sDetails += Environment.NewLine + "License NOT activated: ";
                    // Here the license ID shown a few lines above is replaced with N/A.
                    if (_client.LicenseStatus.ResultCode == ecv_LicenseResult.ERR_CANNOT_OPEN_FILE) {
                        sDetails += "license file not found";
                        txtLicID.Text = "N/A";
                    } else {
                        sDetails += _client.LicenseStatus.UserReason;
                    }
                }
                // The client is released but kept in _client, because ListTool uses it afterwards.
                _client.ReleaseLicense((ecv_LicenseMask)0);
            
            }
            txtDetails.Text = sDetails;   
        }

	    protected override void OnLoad(EventArgs e) {
	        base.OnLoad(e);
            // Order matters: ShowLicenseInfo creates _client, and ListTools reads it.
            ShowLicenseInfo();
	        ListTools();
	    }

	    #region Event Handlers
	    private void lstTools_SelectedIndexChanged(object sender, EventArgs e) {
	        bool bShowTip = false;

	        // The tip shows only when exactly one row is selected, its tool requires a license and
	        // its status equals _notActivatedText; any other selection, or none, hides it.
	        if (lstTools.SelectedIndices.Count == 1) {
	            ICVServerTool tool = (ICVServerTool) lstTools.SelectedItems[0].Tag;
	            if (tool.RequiresLicense) {
	                ListViewItem item = lstTools.SelectedItems[0];
	                if (item.SubItems.Count >= 2) {
	                    if (item.SubItems[1].Text == _notActivatedText) {
	                        bShowTip = true;
	                    }
	                }
	            }
	        }
            
            lblLicenseTip.Visible = bShowTip;
	    }
        #endregion

        #region Button Handlers
        private void btnClose_Click(object sender, EventArgs e) {
            Close();
        }
        #endregion

        #region Windows Form Designer generated code
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
		{
			// Only components is disposed here; the controls are disposed by base.Dispose through
			// the form's Controls collection.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

        #endregion
        /// <summary>
        /// lstTools uses ascending sorting, so rows appear by tool name whatever order the DLLs are
        /// scanned in.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LicenseInfo));
            this.lstTools = new System.Windows.Forms.ListView();
            this.colToolName = new System.Windows.Forms.ColumnHeader();
            this.colLicense = new System.Windows.Forms.ColumnHeader();
            this.btnClose = new System.Windows.Forms.Button();
            this.tabCVLicense = new System.Windows.Forms.TabPage();
            this.grpLicenseDetails = new System.Windows.Forms.GroupBox();
            this.txtDetails = new System.Windows.Forms.TextBox();
            this.Label2 = new System.Windows.Forms.Label();
            this.Label3 = new System.Windows.Forms.Label();
            this.lblLicType = new System.Windows.Forms.Label();
            this.txtLicID = new System.Windows.Forms.TextBox();
            this.tabTools = new System.Windows.Forms.TabPage();
            this.lblLicenseTip = new System.Windows.Forms.Label();
            this.lblScreenTitle = new System.Windows.Forms.Label();
            this.pctLogo = new System.Windows.Forms.PictureBox();
            this.Tabs = new System.Windows.Forms.TabControl();
            this.tabCVLicense.SuspendLayout();
            this.grpLicenseDetails.SuspendLayout();
            this.tabTools.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pctLogo)).BeginInit();
            this.Tabs.SuspendLayout();
            this.SuspendLayout();
            // 
            // lstTools
            // 
            this.lstTools.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colToolName,
            this.colLicense});
            this.lstTools.FullRowSelect = true;
            this.lstTools.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.lstTools.HideSelection = false;
            this.lstTools.Location = new System.Drawing.Point(8, 8);
            this.lstTools.MultiSelect = false;
            this.lstTools.Name = "lstTools";
            this.lstTools.Size = new System.Drawing.Size(416, 144);
            this.lstTools.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.lstTools.TabIndex = 2;
            this.lstTools.UseCompatibleStateImageBehavior = false;
            this.lstTools.View = System.Windows.Forms.View.Details;
            this.lstTools.SelectedIndexChanged += new System.EventHandler(this.lstTools_SelectedIndexChanged);
            // 
            // colToolName
            // 
            this.colToolName.Text = "Tool";
            this.colToolName.Width = 131;
            // 
            // colLicense
            // 
            this.colLicense.Text = "License Status";
            this.colLicense.Width = 264;
            // 
            // btnClose
            // 
            this.btnClose.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnClose.BackColor = System.Drawing.SystemColors.Control;
            this.btnClose.Location = new System.Drawing.Point(168, 237);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 23);
            this.btnClose.TabIndex = 12;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = false;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // tabCVLicense
            // 
            this.tabCVLicense.Controls.Add(this.grpLicenseDetails);
            this.tabCVLicense.Controls.Add(this.Label2);
            this.tabCVLicense.Controls.Add(this.Label3);
            this.tabCVLicense.Controls.Add(this.lblLicType);
            this.tabCVLicense.Controls.Add(this.txtLicID);
            this.tabCVLicense.Location = new System.Drawing.Point(4, 22);
            this.tabCVLicense.Name = "tabCVLicense";
            this.tabCVLicense.Size = new System.Drawing.Size(432, 178);
            this.tabCVLicense.TabIndex = 0;
            this.tabCVLicense.Text = "RenmeLix License";
            // 
            // grpLicenseDetails
            // 
            this.grpLicenseDetails.Controls.Add(this.txtDetails);
            this.grpLicenseDetails.Location = new System.Drawing.Point(8, 56);
            this.grpLicenseDetails.Name = "grpLicenseDetails";
            this.grpLicenseDetails.Size = new System.Drawing.Size(420, 116);
            this.grpLicenseDetails.TabIndex = 8;
            this.grpLicenseDetails.TabStop = false;
            this.grpLicenseDetails.Text = "License Details";
            // 
            // txtDetails
            // 
            this.txtDetails.Location = new System.Drawing.Point(4, 16);
            this.txtDetails.Multiline = true;
            this.txtDetails.Name = "txtDetails";
            this.txtDetails.ReadOnly = true;
            this.txtDetails.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.txtDetails.Size = new System.Drawing.Size(412, 96);
            this.txtDetails.TabIndex = 0;
            // 
            // Label2
            // 
            this.Label2.Location = new System.Drawing.Point(8, 8);
            this.Label2.Name = "Label2";
            this.Label2.Size = new System.Drawing.Size(100, 20);
            this.Label2.TabIndex = 4;
            this.Label2.Text = "Your License ID";
            this.Label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // Label3
            // 
            this.Label3.Location = new System.Drawing.Point(8, 32);
            this.Label3.Name = "Label3";
            this.Label3.Size = new System.Drawing.Size(100, 20);
            this.Label3.TabIndex = 6;
            this.Label3.Text = "License Type";
            this.Label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblLicType
            // 
            this.lblLicType.Location = new System.Drawing.Point(112, 32);
            this.lblLicType.Name = "lblLicType";
            this.lblLicType.Size = new System.Drawing.Size(316, 20);
            this.lblLicType.TabIndex = 7;
            this.lblLicType.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // txtLicID
            // 
            this.txtLicID.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txtLicID.Location = new System.Drawing.Point(112, 8);
            this.txtLicID.Name = "txtLicID";
            this.txtLicID.ReadOnly = true;
            this.txtLicID.Size = new System.Drawing.Size(100, 13);
            this.txtLicID.TabIndex = 1;
            // 
            // tabTools
            // 
            this.tabTools.Controls.Add(this.lblLicenseTip);
            this.tabTools.Controls.Add(this.lstTools);
            this.tabTools.Location = new System.Drawing.Point(4, 22);
            this.tabTools.Name = "tabTools";
            this.tabTools.Size = new System.Drawing.Size(432, 178);
            this.tabTools.TabIndex = 1;
            this.tabTools.Text = "Decision Tools";
            // 
            // lblLicenseTip
            // 
            this.lblLicenseTip.AutoSize = true;
            this.lblLicenseTip.Location = new System.Drawing.Point(8, 157);
            this.lblLicenseTip.Name = "lblLicenseTip";
            this.lblLicenseTip.Size = new System.Drawing.Size(39, 13);
            this.lblLicenseTip.TabIndex = 12;
            this.lblLicenseTip.Text = "Label1";
            // 
            // lblScreenTitle
            // 
            this.lblScreenTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblScreenTitle.ForeColor = System.Drawing.Color.Gray;
            this.lblScreenTitle.Location = new System.Drawing.Point(3, 2);
            this.lblScreenTitle.Name = "lblScreenTitle";
            this.lblScreenTitle.Size = new System.Drawing.Size(377, 28);
            this.lblScreenTitle.TabIndex = 14;
            this.lblScreenTitle.Text = "RenmeLix License Information";
            this.lblScreenTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // pctLogo
            // 
            this.pctLogo.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pctLogo.Image = ((System.Drawing.Image)(resources.GetObject("pctLogo.Image")));
            this.pctLogo.Location = new System.Drawing.Point(386, 1);
            this.pctLogo.Name = "pctLogo";
            this.pctLogo.Size = new System.Drawing.Size(45, 45);
            this.pctLogo.TabIndex = 13;
            this.pctLogo.TabStop = false;
            // 
            // Tabs
            // 
            this.Tabs.Controls.Add(this.tabCVLicense);
            this.Tabs.Controls.Add(this.tabTools);
            this.Tabs.Location = new System.Drawing.Point(-5, 30);
            this.Tabs.Name = "Tabs";
            this.Tabs.SelectedIndex = 0;
            this.Tabs.Size = new System.Drawing.Size(440, 204);
            this.Tabs.TabIndex = 15;
            // 
            // LicenseInfo
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(430, 262);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.lblScreenTitle);
            this.Controls.Add(this.pctLogo);
            this.Controls.Add(this.Tabs);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LicenseInfo";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "RenmeLix License Information";
            this.tabCVLicense.ResumeLayout(false);
            this.tabCVLicense.PerformLayout();
            this.grpLicenseDetails.ResumeLayout(false);
            this.grpLicenseDetails.PerformLayout();
            this.tabTools.ResumeLayout(false);
            this.tabTools.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pctLogo)).EndInit();
            this.Tabs.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}
