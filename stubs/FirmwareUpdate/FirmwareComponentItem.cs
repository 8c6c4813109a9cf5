// Stand-in for the firmware-update host program that loads the panel: one updatable part of a
// device, shown with its picture, name and version at the left. The host itself is not part of
// this project.
using System.Drawing;
using System.Windows.Forms;

namespace Agilent.Analytical.FirmwareUpdate
{
    public class FirmwareComponentItem : UserControl
    {
        public delegate void BeginUpdateEventHandler(object sender, FirmwareUpdateRequestEventArgs args);

        private PictureBox picImage;
        private Label lblName;
        private Label lblVersion;

        public FirmwareComponentItem()
        {
            this.picImage = new PictureBox();
            this.lblName = new Label();
            this.lblVersion = new Label();

            this.picImage.Location = new Point(3, 3);
            this.picImage.Size = new Size(64, 64);
            this.picImage.SizeMode = PictureBoxSizeMode.Zoom;

            this.lblName.AutoSize = true;
            this.lblName.Font = new Font(this.Font, FontStyle.Bold);
            this.lblName.Location = new Point(72, 8);

            this.lblVersion.AutoSize = true;
            this.lblVersion.Location = new Point(72, 28);

            this.Controls.Add(this.picImage);
            this.Controls.Add(this.lblName);
            this.Controls.Add(this.lblVersion);
        }

        /// <summary>
        /// File pattern that the item's file dialog offers, e.g. "*.bin".
        /// </summary>
        public string AcceptableFileTypes { get; set; }

        public Image Image
        {
            get { return picImage.Image; }
            set { picImage.Image = value; }
        }

        public string ComponentName
        {
            get { return lblName.Text; }
            set { lblName.Text = value; }
        }

        public string CurrentVersion
        {
            get { return lblVersion.Text; }
            set { lblVersion.Text = value; }
        }

        /// <summary>
        /// The item takes no input while an update runs.
        /// </summary>
        public void Lock()
        {
            this.Enabled = false;
        }

        public void Unlock()
        {
            this.Enabled = true;
        }
    }
}
