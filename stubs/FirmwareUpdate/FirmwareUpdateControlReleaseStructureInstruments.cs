// Stand-in for the firmware-update host program that loads the panel: the base of an instrument's
// panel, its "via GC" part. The host itself is not part of this project.
using System;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;

namespace Agilent.Analytical.FirmwareUpdate
{
    public abstract class FirmwareUpdateControlReleaseStructureInstruments : UserControl
    {
        private TextBox tbxAddress;
        private Button btnInstrumentConnect;
        private Button btnInstrumentDisconnect;
        private Label lblStatus;
        private FlowLayoutPanel flwComponents;
        private FirmwareComponentItem[] components = new FirmwareComponentItem[0];
        private ResourceManager resourceManager = new ResourceManager(
            "Agilent.Analytical.FirmwareUpdate.HostResource", typeof(FirmwareRelease).Assembly);

        public event ConnectionEventHandler Connected;
        public event ConnectionEventHandler Disconnected;

        protected FirmwareUpdateControlReleaseStructureInstruments()
        {
            this.tbxAddress = new TextBox();
            this.btnInstrumentConnect = new Button();
            this.btnInstrumentDisconnect = new Button();
            this.lblStatus = new Label();
            this.flwComponents = new FlowLayoutPanel();
            this.SuspendLayout();

            this.tbxAddress.Location = new Point(12, 12);
            this.tbxAddress.Name = "tbxAddress";
            this.tbxAddress.Size = new Size(150, 21);

            this.btnInstrumentConnect.Location = new Point(170, 10);
            this.btnInstrumentConnect.Name = "btnInstrumentConnect";
            this.btnInstrumentConnect.Size = new Size(75, 25);
            this.btnInstrumentConnect.Text = "Connect";
            this.btnInstrumentConnect.Click += delegate { Connect(); };

            this.btnInstrumentDisconnect.Location = new Point(251, 10);
            this.btnInstrumentDisconnect.Name = "btnInstrumentDisconnect";
            this.btnInstrumentDisconnect.Size = new Size(80, 25);
            this.btnInstrumentDisconnect.Text = "Disconnect";
            this.btnInstrumentDisconnect.Click += delegate { Disconnect(); };

            this.lblStatus.Location = new Point(12, 45);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(676, 45);

            this.flwComponents.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.flwComponents.AutoScroll = true;
            this.flwComponents.Location = new Point(12, 95);
            this.flwComponents.Name = "flwComponents";
            this.flwComponents.Size = new Size(676, 373);

            this.Controls.Add(this.tbxAddress);
            this.Controls.Add(this.btnInstrumentConnect);
            this.Controls.Add(this.btnInstrumentDisconnect);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.flwComponents);
            this.Size = new Size(700, 480);
            this.ResumeLayout(false);
        }

        public string StatusLabel
        {
            get { return lblStatus.Text; }
            set { lblStatus.Text = value; }
        }

        public FirmwareRelease FirmwareFile { get; protected set; }

        public string InstrumentAddress
        {
            get { return tbxAddress.Text; }
            set { tbxAddress.Text = value; }
        }

        public FirmwareComponentItem[] FirmwareUpdateComponents
        {
            get { return components; }
            set
            {
                components = value;
                flwComponents.Controls.Clear();
                flwComponents.Controls.AddRange(value);
            }
        }

        /// <summary>
        /// The host's own strings, such as "InvalidDeviceSpecified".
        /// </summary>
        protected ResourceManager ResourceManager
        {
            get { return resourceManager; }
        }

        protected abstract int PortNumber { get; }

        protected abstract FirmwareRelease CreateRelease();

        protected abstract void SetVersionInfo(UpdateableDevice device);

        /// <summary>
        /// Connects a new release to InstrumentAddress and raises Connected on success; a panel
        /// refines the failure status.
        /// </summary>
        protected virtual bool Connect()
        {
            FirmwareFile = CreateRelease();
            if (FirmwareFile != null && FirmwareFile.Connect(InstrumentAddress, PortNumber))
            {
                if (Connected != null)
                {
                    Connected(this, EventArgs.Empty);
                }
                return true;
            }
            StatusLabel = ResourceManager.GetString("ConnectionFailed");
            return false;
        }

        public void Disconnect()
        {
            if (FirmwareFile != null)
            {
                FirmwareFile.Disconnect();
            }
            FirmwareUpdateComponents = new FirmwareComponentItem[0];
            if (Disconnected != null)
            {
                Disconnected(this, EventArgs.Empty);
            }
        }

        public void Lock()
        {
            tbxAddress.Enabled = btnInstrumentConnect.Enabled = btnInstrumentDisconnect.Enabled = false;
        }

        public void Unlock()
        {
            tbxAddress.Enabled = btnInstrumentConnect.Enabled = btnInstrumentDisconnect.Enabled = true;
        }
    }
}
