/*
 * A WinForms control that connects to an MTD module over a serial port, reads its version data and
 * starts a firmware update from a release file. Connect opens the port through the static
 * ComConnection, reads versions and config through ComUtility, and fills m_device; On_Connected
 * then subscribes to ComUtility events and SetVersionInfo adds one FirmwareComponentItemForMTD to
 * the panel. Picking a file on that item raises BeginUpdateX, which loads the release, shows its
 * notes, locks the buttons and runs the update on a background thread. Progress, trace and
 * completion events are brought back to the UI thread with Invoke, and On_Disconnected closes the
 * port and undoes the subscriptions.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows.Forms;
using System.ComponentModel;
using Agilent.Analytical.FirmwareUpdate;
using RenbeVan.Properties;
using FwComWriter;

namespace Agilent.Analytical.FirmwareUpdate
{
    /// <summary>
    /// 当前控件用于升级MTD固件，提供此控件的程序将获得MTD固件升级功能
    /// </summary>
    public class PageComUpdate : UserControl
    {
        /// <summary>
        /// The component item for the connected device; null while disconnected, and recreated on
        /// each connect by SetVersionInfo.
        /// </summary>
        private FirmwareComponentItemForMTD _mtd;
        /// <summary>
        /// Static, so every PageComUpdate instance shares one port connection; closing it anywhere
        /// closes it for all of them.
        /// </summary>
        private static ComConnection comconnection = new ComConnection();
        private ComUtility utilitytool;
        /// <summary>
        /// Set from the device config during Connect and used as the item's ComponentName; it stays
        /// at its last value when the config has four or fewer entries.
        /// </summary>
        private string MTD_type = "";
        private UpdateableMTDDevice m_device;
        /// <summary>
        /// Written by LoadRelease on the UI thread and read by UpdateMTDAll on the worker thread;
        /// null after a failed load.
        /// </summary>
        private Agilent.Analytical.FirmwareReleaseMTD.FirmwareReleaseMTD new_release = null;
        private Thread m_thread = null; 

        private IContainer components = null;
        private Label label3;
        private ComboBox cmbBaud;
        private Label label2;
        private ComboBox cmbComname;
        private Label lblGeneralStatus;
        private Button btnConnect;
        private FlowLayoutPanel flwComponent;
        private Button btnDisconnect;

        /// <summary>
        /// MTD构造函数
        /// </summary>
        public PageComUpdate()
        {
            InitializeComponent();

            // Puts Disconnect over Connect; On_Connected and On_Disconnected keep exactly one of
            // them visible.
            this.btnDisconnect.Location = this.btnConnect.Location;

            // Index 1 is "19200" in the designer list, and the baud box is disabled below, so the
            // rate stays 19200 unless code changes it.
            this.cmbBaud.SelectedIndex = 1;
            foreach (string port in SerialPort.GetPortNames())
            {
                this.cmbComname.Items.Add(port);
            }
            // With no ports found nothing is selected, so ConnectCom's SelectedItem.ToString()
            // throws and its catch reports a connection error.
            if (this.cmbComname.Items.Count > 0)
            {
                this.cmbComname.SelectedIndex = 0;
            }
            this.cmbComname.Enabled = true;
            this.cmbBaud.Enabled = false;
            this.flwComponent.Visible = false;
            this.utilitytool = new ComUtility(comconnection);
        }

        /// <summary>
        /// MTD析构函数
        /// </summary>
        ~PageComUpdate()
        {
            //如果串口处于打开状态，则需要关闭
            if (comconnection.Alive)
            {
                comconnection.Close();
            }
        }

        /// <summary>
        /// things done when connected to the COM port
        /// </summary>
        private void On_Connected(object sender, EventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new ConnectionEventHandler(On_Connected), null);
                return;
            }

            // Handlers are added on every connect and removed in On_Disconnected; removing them
            // when none were added is a no-op, so a failed connect followed by On_Disconnected is
            // harmless.
            this.utilitytool.traceEvent += new ComUtility.TraceEventHandler(Utility_traceEvent);
            this.utilitytool.progressEvent += new ComUtility.ProgressEventHandler(Utility_progressEvent);
            this.utilitytool.updateCompletedEvent += new ComUtility.UpdateCompletedEventHandler(this.On_UpdateCompletedEvent);

            this.cmbComname.Enabled = false;
            // Clears the panel so SetVersionInfo adds the only item.
            this.flwComponent.Controls.Clear();
            this.btnDisconnect.Visible = this.flwComponent.Visible = true;
            this.btnConnect.Visible = false;
            // Depends on m_device and MTD_type having been filled by Connect, so On_Connected must
            // follow a successful Connect.
            SetVersionInfo(m_device);

            if (evtConnected != null)
            {
                this.evtConnected(sender, e);
            }
        }

        /// <summary>
        /// 资源初始化，在程序断开连接时载入
        /// </summary>
        private void On_Disconnected(object sender, EventArgs e)
        {
            //同步到界面线程
            if (this.InvokeRequired)
            {
                this.Invoke(new ConnectionEventHandler(On_Disconnected), null);
                return;
            }

            //如果串口处于打开，则调用方法关闭串口
            if (comconnection.Alive)
            {
                comconnection.Close();
            }

            if (_mtd != null)
            {
                // Unsubscribed before disposal so the disposed item holds no reference back to
                // this control.
                _mtd.BeginUpdateX -= new FirmwareComponentItem.BeginUpdateEventHandler(BeginUpdate);
                // Disposing the item also takes it off flwComponent.
                _mtd.Dispose();
                _mtd = null;
            }

            this.utilitytool.traceEvent -= new ComUtility.TraceEventHandler(Utility_traceEvent);
            this.utilitytool.progressEvent -= new ComUtility.ProgressEventHandler(Utility_progressEvent);
            this.utilitytool.updateCompletedEvent -= new ComUtility.UpdateCompletedEventHandler(this.On_UpdateCompletedEvent);

            this.cmbComname.Enabled = true;
            this.flwComponent.Controls.Clear();
            this.btnDisconnect.Visible = this.flwComponent.Visible = false;
            this.btnConnect.Visible = true;

            if (this.evtDisconnected != null)
            {
                this.evtDisconnected(sender, e);
            }
        }

        /// <summary>
        /// yn is true when the update succeeded; the buttons and item are unlocked on either
        /// outcome.
        /// </summary>
        private void On_UpdateCompletedEvent(bool yn)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new ComUtility.UpdateCompletedEventHandler(On_UpdateCompletedEvent), new Object[] { yn });
                return;
            }

            UnlockAll();

            if (yn)
            {
                this.lblGeneralStatus.Text = MtdResource.M_UpdateCompleted + " " + MtdResource.C_RebootInfo;
            }
            else
            {
                this.lblGeneralStatus.Text = MtdResource.M_UpdateFailed;
            }
        }

        /// <summary>
        /// triggered to display the update process
        /// </summary>
        private void Utility_progressEvent(int progress)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new ComUtility.ProgressEventHandler(Utility_progressEvent), new Object[] { progress });
                return;
            }
            // Progress values are forwarded unchanged to the item's progress display.
            _mtd.SetProgressX(progress);
        }

        /// <summary>
        /// triggered to display the update status
        /// </summary>
        private void Utility_traceEvent(string msg)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new ComUtility.TraceEventHandler(Utility_traceEvent), new Object[] { msg });
                return;
            }
            _mtd.SetStatusX(msg);
        }

        /// <summary>
        /// display the update status along with the response of the module
        /// </summary>
        private void SetGeneralLabel(string msg)
        {
            this.lblGeneralStatus.Text = msg;
        }

        /// <summary>
        /// connect to MTD module via serial port
        /// </summary>
        public bool Connect()
        {
            // Only opens the port and reads device data; the UI switch and event subscriptions
            // happen in On_Connected, which the caller must invoke when this returns true.
            try
            {

                //connect to com
                if (!ConnectCom())
                {
                    return false;
                }

                SetGeneralLabel("Getting device version...");
                //retrieve the device version information
                string[] versions = utilitytool.readVersions();

                // At least two entries are needed because index 1 holds the logic version; index 0
                // is not read.
                if (versions != null && versions.Length > 1)
                {
                    //initial the member of device
                    FillDeviceInformation(versions);

                    SetGeneralLabel("Connected to device!");

                    // Only config[2] is read, though more than three entries are required before
                    // it is used.
                    string[] config = utilitytool.readConfig();
                    if (config != null && config.Length > 3)
                    {
                        MTD_type = "G4370" + config[2];
                    }

                    return true;
                }
                else
                {
                    // The port opened by ConnectCom is closed here through On_Disconnected.
                    SetGeneralLabel("Failed to get device version via serial port. Disconnected!");
                    On_Disconnected(this, null);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // If a read throws, the port may still be open; btnConnect_Click calls
                // On_Disconnected on a false result, which closes it.
                SetGeneralLabel("Connection error!: " + ex.Message + "\n");
                return false;
            }
        }

        /// <summary>
        /// Maps version entries by position: 1 logic, 2 UI, 3 resource, 5 FPGA; index 4 is skipped.
        /// m_device is replaced even when false is returned, and Connect ignores the result.
        /// </summary>
        private bool FillDeviceInformation(string[] versions)
        {
            this.m_device = new UpdateableMTDDevice();
            if (versions.Length <= 1)
            {
                return false;
            }
            if (versions.Length > 1)
            {
                this.m_device.Type = "G4370";
                this.m_device.logicVersion = versions[1];
            }
            if (versions.Length > 2)
            {
                this.m_device.uiVersion = versions[2];
            }
            if (versions.Length > 3)
            {
                this.m_device.ResourceVersion = versions[3];
            }
            if (versions.Length > 5)
            {
                //去掉末尾的'.'字符
                this.m_device.fpgaVersion = versions[5].TrimEnd(new char[] { '.' });
            }
            return true;
        }

        #region private function
        /// <summary>
        /// Blocks both buttons and the item so no second connect, disconnect or update starts while
        /// one is running.
        /// </summary>
        private void LockAll()
        {
            this.btnConnect.Enabled = false;
            this.btnDisconnect.Enabled = false;
            if (_mtd != null)
            {
                _mtd.LockAll();
            }
        }

        private void UnlockAll()
        {
            this.btnConnect.Enabled = true;
            this.btnDisconnect.Enabled = true;
            if (_mtd != null)
            {
                _mtd.UnlockAll();
            }
        }

        private bool ConnectCom()
        {
            try
            {
                // Fixed framing of no parity, 8 data bits and one stop bit; only port name and
                // baud come from the UI, e.g. "19200" parses to 19200. Reset is applied before
                // Open so the new settings take effect.
                comconnection.Reset(this.cmbComname.SelectedItem.ToString(), Int32.Parse(this.cmbBaud.SelectedItem.ToString()), "None", 8, "One");
                SetGeneralLabel("Com settings: " + this.cmbComname.SelectedItem.ToString() + "," + this.cmbBaud.SelectedItem.ToString() + ",None,8,1" + "\n");
                if (comconnection.Open())
                {
                    SetGeneralLabel("Serial port is connected!!" + "\n");
                    return true;
                }
                else
                {
                    SetGeneralLabel("Connection failed, please check the com settings" + "\n");
                    return false;
                }
            }
            catch (Exception ex)
            {
                SetGeneralLabel("Connection error!: " + ex.Message + "\n");
                return false;
            }
        }
        #endregion
        #region COMUpdate
        protected void SetVersionInfo(UpdateableDevice device)
        {
            UpdateableMTDDevice mtd = device as UpdateableMTDDevice;
            // Without a logic version no item is added, so the panel stays empty and no update can
            // be started.
            if (mtd != null && !string.IsNullOrEmpty(mtd.logicVersion))
            {
                this._mtd = new FirmwareComponentItemForMTD();
                this._mtd.AcceptableFileTypes = "*.bin";
                this._mtd.Image = MtdResource.MTD_main;
                this._mtd.ComponentName = MTD_type;
                this._mtd.CurrentVersion = mtd.logicVersion;
                this._mtd.BeginUpdateX += new FirmwareComponentItem.BeginUpdateEventHandler(this.BeginUpdate);
                this.flwComponent.Controls.Add(this._mtd);
            }
        }

        /// <summary>
        /// Runs on the UI thread; the dialog and release loading happen before the worker starts,
        /// so new_release is set before UpdateMTDAll reads it. IsBackground lets the process exit
        /// without waiting for the update thread.
        /// </summary>
        private void BeginUpdate(object sender, FirmwareUpdateRequestEventArgs args)
        {
            if (UserAcceptsReleaseNotes(args.FilePath))
            {
                LockAll();
                this.lblGeneralStatus.Text = MtdResource.M_Updating;
                _mtd.SetProgressX(0);
                m_thread = new Thread(new ThreadStart(UpdateMTDAll));
                m_thread.IsBackground = true;
                m_thread.Start();
            }
        }

        private void UpdateMTDAll()
        {
            // Copies the item's force-all choice into the utility right before the update runs.
            utilitytool.isForceAll = _mtd.isForceAll;
            utilitytool.UpdateMTDAll(this.m_device, this.new_release);
        }

        /// <summary>
        /// Returns false when the file cannot be deserialized, true without a dialog when the
        /// release note is empty, and otherwise whether the user pressed OK.
        /// </summary>
        private bool UserAcceptsReleaseNotes(string releaseFile)
        {
            LoadRelease(releaseFile);
            if (this.new_release != null)
            {
                if (this.new_release.ReleaseNote != "")
                {
                    using (ReleaseNotesForm form = new ReleaseNotesForm())
                    {
                        form.StartPosition = FormStartPosition.CenterParent;
                        form.ReleaseNotes = this.new_release.ReleaseNote;
                        return form.ShowDialog() == DialogResult.OK;
                    }
                }
                else
                {
                    return true;
                }
            }
            else
            {
                MessageBox.Show(MtdResource.S_FileFormatWrong, "Loading error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// The stream is opened outside the try, so a missing or locked file throws to the caller
        /// instead of returning null.
        /// </summary>
        public Agilent.Analytical.FirmwareReleaseMTD.FirmwareReleaseMTD LoadRelease(string filePath)
        {
            FileStream fileStream = new FileStream(filePath, FileMode.Open);
            BinaryFormatter formatter = new BinaryFormatter();
            formatter.Binder = new FirmwareReleaseMTD.ReleaseBinder();
            try
            {
                object obj = formatter.Deserialize(fileStream);
                // A wrong object type fails this cast and is caught below, giving the same null
                // result as a corrupt file.
                new_release = (Agilent.Analytical.FirmwareReleaseMTD.FirmwareReleaseMTD)obj;

                return this.new_release;
            }
            catch (Exception)
            {
                new_release = null;
                return null;
            }
            finally
            {
                // Closes the file on success and failure alike.
                fileStream.Close();
            }
        }
        #endregion COMUpdate

        #region event handler

        /// <summary>
        /// Connect to user's ComPort with certain settings.
        /// </summary>
        private void btnConnect_Click(object sender, EventArgs e)
        {
            // Connect runs synchronously on the UI thread, so the control stays locked and
            // unresponsive until the reads finish; UnlockAll restores it either way.
            LockAll();
            
            if (Connect())
            {
                On_Connected(this, null);
            }
            else
            {
                On_Disconnected(this, null);
            }
            UnlockAll();
        }
        
        /// <summary>
        /// Disable flwComponent.
        /// </summary>
        private void btnDisconnect_Click(object sender, EventArgs e)
        {
            // On_Disconnected also works when already disconnected: the port is not alive and _mtd
            // is null, so only the UI reset runs.
            On_Disconnected(this, null);
            SetGeneralLabel("Disconnect from device!");
        }

        /// <summary>
        /// associated with the connect event
        /// </summary>
        public event ConnectionEventHandler evtConnected;
        /// <summary>
        /// associated with the disconnect event
        /// </summary>
        public event ConnectionEventHandler evtDisconnected;
        #endregion

        /// <summary>
        /// Only the designer container is disposed here; the shared port is closed by
        /// On_Disconnected or the finalizer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout; the baud list order fixes what SelectedIndex 1 in the constructor
        /// means.
        /// </summary>
        private void InitializeComponent()
        {
            this.label3 = new Label();
            this.cmbBaud = new ComboBox();
            this.label2 = new Label();
            this.cmbComname = new ComboBox();
            this.lblGeneralStatus = new Label();
            this.btnConnect = new Button();
            this.flwComponent = new FlowLayoutPanel();
            this.btnDisconnect = new Button();
            this.SuspendLayout();
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(259, 21);
            this.label3.Name = "label3";
            this.label3.Size = new Size(35, 13);
            this.label3.TabIndex = 19;
            this.label3.Text = "Baud:";
            // 
            // cmbBaud
            // 
            this.cmbBaud.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbBaud.FormattingEnabled = true;
            this.cmbBaud.Items.AddRange(new object[] {
            "9600",
            "19200",
            "28800",
            "38400",
            "115200"});
            this.cmbBaud.Location = new Point(300, 17);
            this.cmbBaud.Name = "cmbBaud";
            this.cmbBaud.Size = new Size(94, 21);
            this.cmbBaud.TabIndex = 18;
            this.cmbBaud.TabStop = false;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(24, 20);
            this.label2.Name = "label2";
            this.label2.Size = new Size(57, 13);
            this.label2.TabIndex = 17;
            this.label2.Text = "COM Port:";
            // 
            // cmbComname
            // 
            this.cmbComname.BackColor = SystemColors.ControlLightLight;
            this.cmbComname.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbComname.FlatStyle = FlatStyle.Flat;
            this.cmbComname.FormattingEnabled = true;
            this.cmbComname.Location = new Point(87, 16);
            this.cmbComname.Name = "cmbComname";
            this.cmbComname.Size = new Size(138, 21);
            this.cmbComname.TabIndex = 16;
            // 
            // lblGeneralStatus
            // 
            this.lblGeneralStatus.AutoSize = true;
            this.lblGeneralStatus.Location = new Point(24, 45);
            this.lblGeneralStatus.Name = "lblGeneralStatus";
            this.lblGeneralStatus.Size = new Size(147, 13);
            this.lblGeneralStatus.TabIndex = 20;
            this.lblGeneralStatus.Text = "Please choose the COM port.";
            // 
            // btnConnect
            // 
            this.btnConnect.FlatStyle = FlatStyle.Flat;
            this.btnConnect.Location = new Point(432, 10);
            this.btnConnect.Name = "btnConnect";
            this.btnConnect.Size = new Size(154, 31);
            this.btnConnect.TabIndex = 21;
            this.btnConnect.Text = "Connect";
            this.btnConnect.UseVisualStyleBackColor = true;
            this.btnConnect.Click += new EventHandler(this.btnConnect_Click);
            // 
            // flwComponent
            // 
            this.flwComponent.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
            | AnchorStyles.Left)
            | AnchorStyles.Right)));
            this.flwComponent.Location = new Point(27, 70);
            this.flwComponent.Name = "flwComponent";
            this.flwComponent.Size = new Size(568, 304);
            this.flwComponent.TabIndex = 22;
            // 
            // btnDisconnect
            // 
            this.btnDisconnect.FlatStyle = FlatStyle.Flat;
            this.btnDisconnect.Location = new Point(432, 16);
            this.btnDisconnect.Name = "btnDisconnect";
            this.btnDisconnect.Size = new Size(154, 31);
            this.btnDisconnect.TabIndex = 23;
            this.btnDisconnect.Text = "Disconnect";
            this.btnDisconnect.UseVisualStyleBackColor = true;
            this.btnDisconnect.Visible = false;
            this.btnDisconnect.Click += new EventHandler(this.btnDisconnect_Click);
            // 
            // PageComUpdate
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.btnDisconnect);
            this.Controls.Add(this.flwComponent);
            this.Controls.Add(this.btnConnect);
            this.Controls.Add(this.lblGeneralStatus);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.cmbBaud);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.cmbComname);
            this.Font = new Font("Tahoma", 8.25F);
            this.Name = "PageComUpdate";
            this.Size = new Size(627, 392);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }

    /// <summary>
    /// extend UpdateableDevice
    /// </summary>
    internal class UpdateableMTDDevice : UpdateableDevice
    {
        /// <summary>
        /// Parameterless form used by FillDeviceInformation, which then sets the properties one by
        /// one.
        /// </summary>
        public UpdateableMTDDevice()
        {}

        public UpdateableMTDDevice(string model, string serial) : 
            base(model, serial)
        { }
        public string logicChecksum { get; set; }
        public string logicVersion { get; set; }
        public string uiChecksum { get; set; }
        public string uiVersion { get; set; }
        public string ResourceChecksum { get; set; }
        public string ResourceVersion { get; set; }
        public string fpgaChecksum { get; set; }
        public string fpgaVersion { get; set; }
        public string Type { get; set; }

        /// <summary>
        /// Joins the four versions with colons, e.g. "MTD device: 1.0:2.0:3.0:4.0"; unset values
        /// appear as empty text.
        /// </summary>
        public override string ToString()
        {
            return "MTD device: " + this.logicVersion + ":" + this.uiVersion + ":" + this.ResourceVersion + ":" + this.fpgaVersion;
        }
    }
}
