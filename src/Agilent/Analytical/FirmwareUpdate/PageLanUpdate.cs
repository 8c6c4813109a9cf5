/*
 * Connects over the LAN to a device on port 9101 and updates its firmware from a chosen file. The
 * address comes from the TdAddress setting or the text box default, and the constructor builds
 * FirmwareFile from it, leaving it null if anything fails. A connect click calls Connect and
 * routes to On_Connected or On_Disconnected. On_Connected subscribes to FirmwareFile's progress,
 * status and completion events and builds the _mtd item through SetVersionInfo; that item's
 * BeginUpdateX event drives BeginUpdate. Handlers called off the UI thread re-run themselves
 * through Invoke before touching controls, and On_Disconnected undoes the subscriptions and
 * disposes _mtd.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using System.Windows.Forms;
using System.Net.NetworkInformation;

using Agilent.Analytical.FirmwareReleaseMTD;
using Agilent.Analytical.FirmwareUpdate;
using System.Net;

namespace Agilent.Analytical.FirmwareUpdate
{
    public partial class PageLanUpdate : UserControl
    {
        /// <summary>
        /// The component item shown in flwComponent; it stays null until SetVersionInfo finds an
        /// MTD device with a logic version, and goes back to null on disconnect.
        /// </summary>
        private FirmwareComponentItemForMTD _mtd = null;
        /// <summary>
        /// The release last loaded by UserAcceptsReleaseNotes; its release note is shown to the
        /// user and copied onto FirmwareFile.
        /// </summary>
        Agilent.Analytical.FirmwareReleaseMTD.FirmwareReleaseMTD new_release;
        MTDComponentFlag update_parts;
        /// <summary>
        /// Connects, loads releases and runs the update; null when the constructor failed, in which
        /// case the Connect button does nothing.
        /// </summary>
        FirmwareReleaseMTD FirmwareFile;

        /****Events****/
        public event ConnectionEventHandler evtConnected;
        /// <summary>
        /// Both events fire at the end of On_Connected and On_Disconnected, after the controls have
        /// switched, passing on the sender and args given to those methods.
        /// </summary>
        public event ConnectionEventHandler evtDisconnected;

        public PageLanUpdate()
            : base()
        {
            InitializeComponent();

            lblGeneralStatus.Text = RenbeVan.Properties.MtdResource.M_TdAddress;
            pictureBox1.Image = RenbeVan.Properties.MtdResource.Settingreq_MTD_update;
            // The TD's address comes from the TdAddress setting when it is set.
            string tdAddress = ConfigurationManager.AppSettings["TdAddress"];
            if (!string.IsNullOrEmpty(tdAddress))
            {
                tbxIP.Text = tdAddress;
            }

            try
            {
                // Used only as a check: Parse throws on text that is not an address, which sends
                // control to the catch. The trimmed text is checked, but the untrimmed text is
                // passed on.
                IPAddress.Parse(tbxIP.Text.TrimEnd());
                FirmwareFile = new FirmwareReleaseMTD(tbxIP.Text, 9101);
                FirmwareFile.checkGCType = false;   // MTD should not consider this condition.
            }
            catch
            {
                FirmwareFile = null;
            }
        }

        #region EventHandler Process

        private void On_Connected(object sender, EventArgs e)
        {
            // Off the UI thread the call is re-run on the UI thread through Invoke, and this
            // invocation returns without touching controls.
            if (this.InvokeRequired)
            {
                this.Invoke(
                    new ConnectionEventHandler(On_Connected),
                    null
                );
                return;
            }

            // These subscriptions must match the removals in On_Disconnected, or the handlers
            // would be attached again on every reconnect.
            if (FirmwareFile != null)
            {
                FirmwareFile.ProgressChanged += new FirmwareRelease.ProgressChangedEventHandler(relLogic_ProgressChanged);
                FirmwareFile.StatusChanged += new FirmwareRelease.StatusChangedEventHandler(relLogic_StatusChanged);
                FirmwareFile.UpdateCompleted += new FirmwareRelease.UpdateCompletedEventHandler(relLogic_UpdateCompleted);
            }

            // Clears the panel before SetVersionInfo adds a fresh item, so a reconnect never shows
            // two items.
            flwComponent.Controls.Clear();
            btnDisconnect.Visible = flwComponent.Visible = true;

            pictureBox1.Visible = false;
            btnConnect.Visible = false;
            lblGeneralStatus.Text = RenbeVan.Properties.MtdResource.M_ConnectSuccessful;
            // If the device is not an UpdateableMTDDevice with a non-empty logicVersion, no item
            // is added and the panel stays empty.
            SetVersionInfo(FirmwareFile.ConnectedDevice);

            if (evtConnected != null)
            {
                evtConnected(sender, e);
            }
        }

        private void On_Disconnected(object sender, EventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(
                    new ConnectionEventHandler(On_Disconnected),
                    null
                );
                return;
            }

            // To prohibit memory leak, remove function connections and dispose the item, which
            // also takes it off flwComponent.
            if (_mtd != null)
            {
                _mtd.BeginUpdateX -= BeginUpdate;
                _mtd.Dispose();
                _mtd = null;
            }

            // To prohibit memory leak, remove function connections.
            if (null != FirmwareFile)
            {
                // Removing a newly built delegate works because delegate removal matches on target
                // and method, not on the instance.
                FirmwareFile.ProgressChanged -= new FirmwareRelease.ProgressChangedEventHandler(relLogic_ProgressChanged);
                FirmwareFile.StatusChanged -= new FirmwareRelease.StatusChangedEventHandler(relLogic_StatusChanged);
                FirmwareFile.UpdateCompleted -= new FirmwareRelease.UpdateCompletedEventHandler(relLogic_UpdateCompleted);
            }

            flwComponent.Controls.Clear();
            btnDisconnect.Visible = flwComponent.Visible = false;

            // Restores the layout from before the connect; the status label is left alone, so a
            // connect-failure message set beforehand stays visible.
            pictureBox1.Visible = true;
            btnConnect.Visible = true;

            if (evtDisconnected != null)
            {
                evtDisconnected(sender, e);
            }
        }

        void relLogic_UpdateCompleted(Object Sender, UpdateCompletedEventArgs e)
        {
            if (this.InvokeRequired)
            {
                // Only the bool result crosses to the UI thread, through the
                // On_UpdateCompletedUIThread delegate.
                this.Invoke(new On_UpdateCompletedUIThread(On_UpdateCompleted), new Object[] { e.UpdateResult });
            }
            else
            {
                On_UpdateCompleted(e.UpdateResult);
            }
        }

        private delegate void On_UpdateCompletedUIThread(Boolean result);

        private void On_UpdateCompleted(bool result)
        {
            // Runs on success and failure alike, re-enabling the buttons and the item that
            // BeginUpdate locked.
            UnlockAll();

            if (result)
            {
                lblGeneralStatus.Text =
                    RenbeVan.Properties.MtdResource.M_UpdateCompleted + " " +
                    RenbeVan.Properties.MtdResource.C_RebootInfo;
            }
            else
            {
                lblGeneralStatus.Text = RenbeVan.Properties.MtdResource.M_UpdateFailed;
            }
        }

        void relLogic_StatusChanged(Object Sender, StatusEventArgs e)
        {
            if (this.InvokeRequired)
            {
                // Re-invokes itself with the same arguments, so the else branch then runs on the
                // UI thread.
                this.Invoke(new FirmwareRelease.StatusChangedEventHandler(relLogic_StatusChanged),
                    new object[] { Sender, e });
            }
            else
            {
                _mtd.SetStatusX(e.Status);
            }
        }

        void relLogic_ProgressChanged(Object Sender, ProgressEventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new FirmwareRelease.ProgressChangedEventHandler(relLogic_ProgressChanged),
                    new object[] { Sender, e });
            }
            else
            {
                _mtd.SetProgressX(e.Progress);
            }
        }
        #endregion

        private void SetGeneralLabel(string msg)
        {
            lblGeneralStatus.Text = msg;
        }



        #region 功能操作函数
        /// <summary>
        /// Locks during a connect attempt and during an update; UnlockAll undoes it after the
        /// attempt and in On_UpdateCompleted.
        /// </summary>
        private void LockAll()
        {
            btnConnect.Enabled = false;
            btnDisconnect.Enabled = false;

            if (_mtd != null)
                _mtd.LockAll();
        }

        private void UnlockAll()
        {
            btnConnect.Enabled = true;
            btnDisconnect.Enabled = true;

            if (_mtd != null)
                _mtd.UnlockAll();
        }

        protected void SetVersionInfo(UpdateableDevice device)
        {
            // MTD
            UpdateableMTDDevice mtdDevice = device as UpdateableMTDDevice;

            if ((mtdDevice != null) && !string.IsNullOrEmpty(mtdDevice.logicVersion))
            {
                _mtd = new FirmwareComponentItemForMTD();

                // The file picker of the item only offers .bin files.
                _mtd.AcceptableFileTypes = "*.bin";
                _mtd.Image = RenbeVan.Properties.MtdResource.MTD_main;
                _mtd.ComponentName = mtdDevice.Type;
                _mtd.CurrentVersion = mtdDevice.logicVersion;

                _mtd.BeginUpdateX += BeginUpdate;

                flwComponent.Controls.Add(_mtd);
            }
        }

        private void BeginUpdate(object sender, FirmwareUpdateRequestEventArgs args)
        {

            // 사용자가 진행을 결정하면,
            if (UserAcceptsReleaseNotes(args.FilePath))
            {
                // Order matters: controls are locked and progress reset to 0 before the update
                // starts, and isForceAll is copied from the item first so FirmwareFile sees the
                // user's choice.
                LockAll();

                lblGeneralStatus.Text = RenbeVan.Properties.MtdResource.M_Updating;
                _mtd.SetProgressX(0);
                FirmwareFile.isForceAll = _mtd.isForceAll;
                FirmwareFile.BeginUpdate(args.FilePath);
            }
        }

        /// <summary>
        /// Returns true when the file loads and either has an empty release note or the user closes
        /// the notes dialog with OK. It returns false after a format error message, or when the
        /// dialog ends any other way.
        /// </summary>
        private Boolean UserAcceptsReleaseNotes(string releaseFile)
        {
            bool userAccepted = false;
            new_release = FirmwareFile.LoadRelease(releaseFile);
            if (new_release != null)
            {
                if (new_release.ReleaseNote != "")
                {
                    // The note is copied onto FirmwareFile before the user decides, so it stays
                    // there even if the update is declined.
                    FirmwareFile.ReleaseNotes = new_release.ReleaseNote;

                    using (ReleaseNotesForm dlgReleaseNotes = new ReleaseNotesForm())
                    {
                        dlgReleaseNotes.StartPosition = FormStartPosition.CenterParent;
                        dlgReleaseNotes.ReleaseNotes = new_release.ReleaseNote;

                        if (dlgReleaseNotes.ShowDialog() == DialogResult.OK)
                            userAccepted = true;
                    }
                }
                else
                {
                    userAccepted = true;
                }
            }
            else
            {
                MessageBox.Show(RenbeVan.Properties.MtdResource.S_FileFormatWrong,
                    "Loading error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            return userAccepted;
        }
        #endregion

        // Connect
        private void btnConnect_Click(object sender, EventArgs e)
        {
            if (FirmwareFile != null)
            {
                LockAll();
                lblGeneralStatus.Text = "Connect to " + tbxIP.Text + " ...";
                // Connects to the text box address on the same port 9101 used by the constructor;
                // the text box is disabled, so that address is the one set at construction.
                if (FirmwareFile.Connect(tbxIP.Text, 9101))
                {
                    On_Connected(this, null);
                }
                else
                {
                    lblGeneralStatus.Text = RenbeVan.Properties.MtdResource.M_ConnectionFailed;
                    // On failure the page returns to its disconnected layout while keeping the
                    // failure message, since On_Disconnected does not touch the label.
                    On_Disconnected(this, null);
                }
                // Runs after either branch, so after a successful connect it also unlocks the new
                // _mtd item.
                UnlockAll();
            }
        }

        // Disconnect
        private void btnDisconnect_Click(object sender, EventArgs e)
        {
            // The Disconnect button is only visible after On_Connected, which needs FirmwareFile
            // to have connected.
            FirmwareFile.Disconnect();
            lblGeneralStatus.Text = "Disconnected from device";
            On_Disconnected(this, null);
        }
    }
}
