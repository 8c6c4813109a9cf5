/*
 * A Windows Forms control that creates a FirmwareReleaseMTD for the entered address on port 9101
 * and drives its firmware update. After a connect, On_Connected hooks the release's events, and
 * SetVersionInfo builds a single component item from the device's versions. That item's
 * BeginUpdateX leads to BeginUpdate, which loads the release file through UserAcceptsReleaseNotes,
 * shows its notes, locks the UI and starts the release's worker thread. Progress, status and
 * completion come back from that thread and are moved onto the UI thread with Invoke. A channel
 * combo box and two radio buttons choose which sub-page shows, COM or LAN, and are disabled while
 * connected.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Net;
using System.Globalization;
using Agilent.Analytical.FirmwareUpdate;
using Agilent.Analytical.FirmwareReleaseMTD;
using Microsoft.Win32;
using System.Xml.Serialization;
using System.Text;
using Properties = RenbeVan.Properties;
using RenbeVan;

namespace Agilent.Analytical.FirmwareUpdate
{
    /// <summary>
    /// Firmware update executive class.<br/>
    /// </summary>
    public class FirmwareUpdateControlMTD : FirmwareUpdateControlReleaseStructureInstruments
    {
        /// <summary>
        /// Component Item for UI.
        /// </summary>
        FirmwareComponentItemForMTD _mtd;

        /// <summary>
        /// Index 0 is "via GC", which shows no sub-page; index 1 is "via TD", which shows the COM
        /// or LAN page.
        /// </summary>
        private System.Windows.Forms.ComboBox cbxChannel;
        private PageComUpdate pgCom;
        private System.Windows.Forms.GroupBox grbTD;
        private System.Windows.Forms.RadioButton rdbCom;
        private System.Windows.Forms.RadioButton rdbLan;
        private MTDComponentFlag update_parts;
        private PageLanUpdate pgLan;

        /// <summary>
        /// Static, so it changes the resource culture for every instance. "en" and "en-US" map to
        /// neutral English, and "zh", "zh-CN" and "zh-CHS" map to "zh-CHS". Any other string, null
        /// included, maps to the calling thread's UI culture.
        /// </summary>
        public static void SetCulture(string cul)
        {
            switch (cul)
            {
                case "en":
                case "en-US":
                    Properties.MtdResource.Culture = new System.Globalization.CultureInfo("en");
                    break;
                case "zh":
                case "zh-CN":
                case "zh-CHS":
                    Properties.MtdResource.Culture = new System.Globalization.CultureInfo("zh-CHS");
                    break;
                default:
                    Properties.MtdResource.Culture = System.Threading.Thread.CurrentThread.CurrentUICulture;
                    break;
            }
        }

        /// <summary>
        /// Constructor.<br/>
        /// </summary>
        public FirmwareUpdateControlMTD()
        {
            InitializeComponent();
            // Both sub-pages move to 10 px below the combo box and stretch over the rest of the
            // control, replacing the positions set in InitializeComponent.
            pgCom.Location = new System.Drawing.Point(0, cbxChannel.Location.Y + cbxChannel.Size.Height + 10);
            pgCom.Size = new System.Drawing.Size(this.Width, this.Height - pgCom.Location.Y);

            pgLan.Location = new System.Drawing.Point(0, cbxChannel.Location.Y + cbxChannel.Size.Height + 10);
            pgLan.Size = new System.Drawing.Size(this.Width, this.Height - pgLan.Location.Y);

            // Raises Channel_Changed, which InitializeComponent wired up, so both sub-pages and
            // the TD group start hidden.
            cbxChannel.SelectedIndex = 0;

            this.StatusLabel = Properties.MtdResource.M_InputAddress;

            // The handlers for this control's own connection events hook and unhook the release's
            // events once per connection.
            Connected += new ConnectionEventHandler(On_Connected);
            Disconnected += new ConnectionEventHandler(On_Disconnected);

            // The sub-pages report their own connections, so the channel controls are locked in
            // the same way for them.
            pgCom.evtConnected += new ConnectionEventHandler(subpage_Connected);
            pgCom.evtDisconnected += new ConnectionEventHandler(subpage_Disconnected);

            pgLan.evtConnected += new ConnectionEventHandler(subpage_Connected);
            pgLan.evtDisconnected += new ConnectionEventHandler(subpage_Disconnected);
        }


        private void subpage_Connected(object sender, EventArgs e)
        {
            // While any connection is open, the transport choice cannot change. On_Connected and
            // On_Disconnected also call this pair.
            cbxChannel.Enabled = false;
            grbTD.Enabled = false;
        }
        private void subpage_Disconnected(object sender, EventArgs e)
        {
            cbxChannel.Enabled = true;
            grbTD.Enabled = true;
        }
        
        
        /// <summary>
        /// Destructor.
        /// </summary>
        ~FirmwareUpdateControlMTD()
        {
            Connected -= new ConnectionEventHandler(On_Connected);
            Disconnected -= new ConnectionEventHandler(On_Disconnected);

            pgCom.evtConnected -= new ConnectionEventHandler(subpage_Connected);
            pgCom.evtDisconnected -= new ConnectionEventHandler(subpage_Disconnected);

            pgLan.evtConnected -= new ConnectionEventHandler(subpage_Connected);
            pgLan.evtDisconnected -= new ConnectionEventHandler(subpage_Disconnected);
        }

        /// <summary>
        /// Initialize UI.
        /// </summary>
        private void InitializeComponent()
        {
            this.cbxChannel = new System.Windows.Forms.ComboBox();
            this.grbTD = new System.Windows.Forms.GroupBox();
            this.rdbCom = new System.Windows.Forms.RadioButton();
            this.rdbLan = new System.Windows.Forms.RadioButton();
            this.pgLan = new Agilent.Analytical.FirmwareUpdate.PageLanUpdate();
            this.pgCom = new Agilent.Analytical.FirmwareUpdate.PageComUpdate();
            this.grbTD.SuspendLayout();
            this.SuspendLayout();

            this.cbxChannel.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.cbxChannel.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxChannel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.cbxChannel.FormattingEnabled = true;
            this.cbxChannel.Items.AddRange(new object[] {
            "via GC",
            "via TD"});
            this.cbxChannel.Location = new System.Drawing.Point(350, 12);
            this.cbxChannel.Name = "cbxChannel";
            this.cbxChannel.Size = new System.Drawing.Size(76, 21);
            this.cbxChannel.TabIndex = 19;
            this.cbxChannel.TabStop = false;
            this.cbxChannel.SelectedIndexChanged += new System.EventHandler(this.Channel_Changed);

            this.grbTD.Controls.Add(this.rdbCom);
            this.grbTD.Controls.Add(this.rdbLan);
            this.grbTD.Location = new System.Drawing.Point(432, 3);
            this.grbTD.Name = "grbTD";
            this.grbTD.Size = new System.Drawing.Size(154, 35);
            this.grbTD.TabIndex = 21;
            this.grbTD.TabStop = false;
            this.grbTD.Text = "TD Connection";

            this.rdbCom.AutoSize = true;
            this.rdbCom.Location = new System.Drawing.Point(75, 14);
            this.rdbCom.Name = "rdbCom";
            this.rdbCom.Size = new System.Drawing.Size(47, 16);
            this.rdbCom.TabIndex = 1;
            this.rdbCom.Text = "COM ";
            this.rdbCom.UseVisualStyleBackColor = true;
            this.rdbCom.CheckedChanged += new System.EventHandler(this.rdbCom_CheckedChanged);

            this.rdbLan.AutoSize = true;
            this.rdbLan.Checked = true;
            this.rdbLan.Location = new System.Drawing.Point(22, 14);
            this.rdbLan.Name = "rdbLan";
            this.rdbLan.Size = new System.Drawing.Size(47, 16);
            this.rdbLan.TabIndex = 0;
            this.rdbLan.TabStop = true;
            this.rdbLan.Text = "LAN ";
            this.rdbLan.UseVisualStyleBackColor = true;
            this.rdbLan.CheckedChanged += new System.EventHandler(this.rdbCom_CheckedChanged); 
             

            this.pgLan.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.pgLan.Location = new System.Drawing.Point(124, 61);
            this.pgLan.Name = "pgLan";
            this.pgLan.Size = new System.Drawing.Size(644, 396);
            this.pgLan.TabIndex = 22;
            
            
            this.pgCom.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.pgCom.Location = new System.Drawing.Point(22, 72);
            this.pgCom.Name = "pgCom";
            this.pgCom.Size = new System.Drawing.Size(675, 375);
            this.pgCom.TabIndex = 20;

            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.Controls.Add(this.pgLan);
            this.Controls.Add(this.grbTD);
            this.Controls.Add(this.pgCom);
            this.Controls.Add(this.cbxChannel);
            this.Name = "FirmwareUpdateControlMTD";
            this.Controls.SetChildIndex(this.cbxChannel, 0);
            this.Controls.SetChildIndex(this.pgCom, 0);
            this.Controls.SetChildIndex(this.grbTD, 0);
            this.Controls.SetChildIndex(this.pgLan, 0);
            this.grbTD.ResumeLayout(false);
            this.grbTD.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #region Connection Determination

        /// <summary>
        /// Connect to instrument.<br/>
        /// Must Connect before
        /// </summary>
        /// <returns></returns>
        protected override bool Connect()
        {
            // After the base connect, success is decided only by whether FirmwareFile is a
            // FirmwareReleaseMTD.
            base.Connect();

            //Determines whether is connected to a valid device.
            FirmwareReleaseMTD mtdRelease = FirmwareFile as FirmwareReleaseMTD;
            if (mtdRelease != null)
            {
                // The device answered, but its version line lacked 4370. The connect still counts
                // as successful; only the status text changes.
                if (mtdRelease.MTDnotInstalled == true)
                {
                    //Connected, module not installed
                    this.StatusLabel = Properties.MtdResource.M_MTDNotInstalled;
                }
                return true;
            }
            else
            {
                this.Disconnect();
                this.StatusLabel = ResourceManager.GetString("InvalidDeviceSpecified");
                return false;
            }
        }

        protected override FirmwareRelease CreateRelease()
        {
            try
            {
                // Only checks that the address parses once trailing NUL characters are dropped. An
                // address that does not parse gives null instead of a release.
                IPAddress.Parse(InstrumentAddress.TrimEnd('\0'));
            }
            catch
            {
                return null;
            }

            return new FirmwareReleaseMTD(InstrumentAddress, this.PortNumber);
        }

        /// <summary>
        /// Get version and create component list.
        /// </summary>
        /// <param name="device"></param>
        protected override void SetVersionInfo(UpdateableDevice device)
        {
            // Builds at most one item. If the device is not an UpdateableMTDDevice or has no logic
            // version, FirmwareUpdateComponents becomes an empty array.
            List<FirmwareComponentItem> components = new List<FirmwareComponentItem>();

            UpdateableMTDDevice mtdDevice = device as UpdateableMTDDevice;

            //Create primary component item display.
            if (mtdDevice != null && !string.IsNullOrEmpty(mtdDevice.logicVersion))
            {
                _mtd = new FirmwareComponentItemForMTD();
                _mtd.AcceptableFileTypes = "*.bin";
                _mtd.Image = Properties.MtdResource.MTD_main;
                _mtd.ComponentName = mtdDevice.Type;
                _mtd.CurrentVersion = mtdDevice.logicVersion;
                // Each call creates and subscribes a new item; On_Disconnected only removes the
                // subscription of the item _mtd holds at that time.
                _mtd.BeginUpdateX += new FirmwareComponentItem.BeginUpdateEventHandler(BeginUpdate);
                components.Add(_mtd);
            }

            this.FirmwareUpdateComponents = components.ToArray();
        }
        #endregion

        #region Event Callback Methods

        /// <summary>
        /// When TCP Connected.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void On_Connected(object sender, EventArgs e)
        {
            // Connected may be raised off the UI thread. Invoke runs this handler again on that
            // thread and blocks the raiser until it is done.
            if (this.InvokeRequired)
            {
                this.Invoke(new ConnectionEventHandler(On_Connected), new object[] { sender, e });
                return;
            }

            FirmwareReleaseMTD mtdRelease = FirmwareFile as FirmwareReleaseMTD;
            if (mtdRelease != null)
            {
                // Subscribed on every connect and removed in On_Disconnected, so each session has
                // one set of handlers.
                mtdRelease.ProgressChanged += new FirmwareRelease.ProgressChangedEventHandler(relLogic_ProgressChanged);
                mtdRelease.StatusChanged += new FirmwareRelease.StatusChangedEventHandler(relLogic_StatusChanged);
                mtdRelease.UpdateCompleted += new FirmwareRelease.UpdateCompletedEventHandler(relLogic_UpdateCompleted);
                this.SetVersionInfo(mtdRelease.ConnectedDevice);

                //Connected success.
                switch (mtdRelease.Mode)
                {
                    // Mode comes from RecognizeGCType during Connect. UNKNOWN, or any mode not
                    // listed, shows the plain success text.
                    case EumGCType.M5975T:
                        this.StatusLabel = Properties.MtdResource.M_ConnectSuccessful + " (5975T)";
                        break;
                    case EumGCType.M78XX:
                        this.StatusLabel = Properties.MtdResource.M_ConnectSuccessful + " (78XX GC)";
                        break;
                    default:
                        this.StatusLabel = Properties.MtdResource.M_ConnectSuccessful;
                        break;
                }

                // Locks the channel controls in the same way a sub-page connection does.
                subpage_Connected(this, null);
            }
            else 
            {
                // FirmwareFile is not an MTD release, so the connection is dropped and reported as
                // an invalid device.
                this.Disconnect();
                this.StatusLabel = ResourceManager.GetString("InvalidDeviceSpecified");

            }
        }

        private void On_Disconnected(object sender, EventArgs e)
        {
            FirmwareReleaseMTD mtdRelease = FirmwareFile as FirmwareReleaseMTD;
            if (mtdRelease != null)
            {
                mtdRelease.ProgressChanged -= new FirmwareRelease.ProgressChangedEventHandler(relLogic_ProgressChanged);
                mtdRelease.StatusChanged -= new FirmwareRelease.StatusChangedEventHandler(relLogic_StatusChanged);
                mtdRelease.UpdateCompleted -= new FirmwareRelease.UpdateCompletedEventHandler(relLogic_UpdateCompleted);
            }

            if (_mtd != null)
            {
                _mtd.BeginUpdateX -= new FirmwareComponentItem.BeginUpdateEventHandler(this.BeginUpdate);
            }

            subpage_Disconnected(this, null);
        }

        #region Event Handle & invoke to async from thread to ui
        
        /// <summary>
        /// These three handlers are first raised on the release's worker thread. Each one calls
        /// itself again on the UI thread, and all of them rely on _mtd having been set by
        /// SetVersionInfo.
        /// </summary>
        private void relLogic_StatusChanged(object Sender, StatusEventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new FirmwareRelease.StatusChangedEventHandler(relLogic_StatusChanged), new object[] { Sender, e });
                return;
            }

            _mtd.SetStatusX(e.Status);
        }

        private void relLogic_ProgressChanged(object Sender, ProgressEventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new FirmwareRelease.ProgressChangedEventHandler(relLogic_ProgressChanged), new object[] { Sender, e });
                return;
            }

            _mtd.SetProgressX(e.Progress);
        }

        private void relLogic_UpdateCompleted(object Sender, UpdateCompletedEventArgs e)
        {
            if (this.InvokeRequired)
            {
                // Only the result flag is passed on, through a delegate that takes a bool.
                this.Invoke(new On_UpdateCompletedUIThread(On_UpdateCompleted), new object[] { e.UpdateResult });
                return;
            }

            this.On_UpdateCompleted(e.UpdateResult);
        }

        private delegate void On_UpdateCompletedUIThread(bool result);
        private void On_UpdateCompleted(bool result)
        {
            //UI needs to be updated.
            this.Unlock();
            // Together with the Unlock above, this releases the locks BeginUpdate took, on success
            // and failure alike.
            _mtd.UnlockAll();

            if (result)
            {
                this.StatusLabel = Properties.MtdResource.M_UpdateCompleted + " " + Properties.MtdResource.C_RebootInfo;
                return;
            }

            this.StatusLabel = Properties.MtdResource.M_UpdateFailed;
        }

        private void BeginUpdate(object sender, FirmwareUpdateRequestEventArgs args)
        {
            // UserAcceptsReleaseNotes runs first in the condition below. It loads the file into
            // the release's fwf, which the worker started by mtdRelease.BeginUpdate reads, so the
            // load has to come before the update starts. A refused or unreadable file leaves the
            // UI unlocked and starts nothing.
            FirmwareReleaseMTD mtdRelease = FirmwareFile as FirmwareReleaseMTD;

            //Loading Nodes information.
            if (UserAcceptsReleaseNotes(args.FilePath) && mtdRelease != null)
            {
                this.Lock();
                _mtd.LockAll();
                this.StatusLabel = Properties.MtdResource.M_Updating;
                _mtd.SetProgressX(0);

                //Update all components.
                mtdRelease.isForceAll = _mtd.isForceAll;
                // isForceAll is copied just above, before the worker starts, because the worker
                // reads it in every stage.
                mtdRelease.BeginUpdate(args.FilePath);
            }

        }

        private delegate void SetMainStatusUIThread(string str);
        /// <summary>
        /// Can be called from any thread. Off the UI thread it runs itself again there through
        /// Invoke before setting the label.
        /// </summary>
        private void SetMainStatus(string str) 
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new SetMainStatusUIThread(SetMainStatus), new object[] { str });
                return;
            }

            this.StatusLabel = str;
        }

        #endregion
        /// <summary>
        /// This method loads the release file and shows its release notes to the user.
        /// </summary>
        /// <param name="releaseFile">full path to the release file.</param>
        /// <returns>true if Upgrade should take place.</returns>
        private bool UserAcceptsReleaseNotes(string releaseFile)
        {
            FirmwareReleaseMTD release = this.FirmwareFile as FirmwareReleaseMTD;
            Agilent.Analytical.FirmwareReleaseMTD.FirmwareReleaseMTD mtdReleaseFile = release.LoadRelease(releaseFile);


            // LoadRelease returns null when the file is not a valid release or names a type the
            // binder refuses.
            if (mtdReleaseFile == null)
            {
                MessageBox.Show(Properties.MtdResource.S_FileFormatWrong, "Loading error",
                   MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return false;
            }
            else 
            {
                if (!String.IsNullOrEmpty(mtdReleaseFile.ReleaseNote))
                {

                    // The notes are also stored on FirmwareFile.ReleaseNotes before the dialog
                    // shows them.
                    this.FirmwareFile.ReleaseNotes = mtdReleaseFile.ReleaseNote;
                    using (ReleaseNotesForm releaseNotes = new ReleaseNotesForm())
                    {
                        releaseNotes.StartPosition = FormStartPosition.CenterParent;
                        releaseNotes.ReleaseNotes = this.FirmwareFile.ReleaseNotes;
                        // Only OK starts the update; closing the dialog any other way cancels it.
                        return releaseNotes.ShowDialog() == DialogResult.OK;
                    }
                }
                else 
                {
                    // A release with no notes is accepted without asking the user.
                    return true;
                }
            }
           
        }

        /// <summary>
        /// Always returns false.
        /// </summary>
        /// <param name="firmwareFile"></param>
        protected bool ConfirmPotentialDowngrade(string firmwareFile)
        {
            return false;
        }

        protected bool HasReleaseNotes
        {
            get { return false; }
        }

        #endregion

        #region Sensor Control
        /// <summary>
        /// TD/ GC switch.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Channel_Changed(object sender, EventArgs e)
        {
            if (cbxChannel.SelectedIndex == 0)
            {
                pgCom.Visible = false;
                pgLan.Visible = false;
                grbTD.Visible = false;

            }                
            else   if (cbxChannel.SelectedIndex == 1)
            {
                // Which page shows follows the radio buttons' current state.
                grbTD.Visible = true;               
                if (rdbCom.Checked == true)
                {
                    pgCom.Visible = true;
                    pgLan.Visible = false;
                }
                else
                {
                    pgCom.Visible = false;
                    pgLan.Visible = true;
                }
            }                          
        }

        /// <summary>
        /// COM / LAN
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void rdbCom_CheckedChanged(object sender, EventArgs e)
        {
            // Both radio buttons raise this event when checked and when unchecked. The branch is
            // chosen by sender alone, and pages only change while the TD channel (index 1) is
            // selected.
            if (sender == rdbCom)
            {
                if (cbxChannel.SelectedIndex == 1)
                {
                    pgCom.Visible = true;
                    pgLan.Visible = false;
                }        
            }
            else if (sender == rdbLan)
            {
                if (cbxChannel.SelectedIndex == 1)
                {
                    pgCom.Visible = false;
                    pgLan.Visible = true;
                }
            }
        }
        #endregion


        #region MTD Property
        /// <summary>
        /// Port number for connecting to instrument.
        /// </summary>
        protected override int PortNumber
        {
            // Fixed TCP port, which CreateRelease passes to FirmwareReleaseMTD.
            get { return 9101; }
        }
        
        #endregion
    }
}
