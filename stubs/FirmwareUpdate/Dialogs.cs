// Stand-in for the firmware-update host program that loads the panel: its licence and release
// notes dialogs. The host itself is not part of this project.
using System.Drawing;
using System.Windows.Forms;

namespace Agilent.Analytical.FirmwareUpdate
{
    /// <summary>
    /// A text above two buttons that close the form with their own DialogResult.
    /// </summary>
    public class TextDialog : Form
    {
        protected TextBox tbxText;

        protected TextDialog(string title, DialogResult accept, DialogResult decline)
        {
            this.tbxText = new TextBox();
            this.tbxText.Location = new Point(12, 12);
            this.tbxText.Multiline = true;
            this.tbxText.ReadOnly = true;
            this.tbxText.ScrollBars = ScrollBars.Vertical;
            this.tbxText.Size = new Size(456, 270);
            this.Controls.Add(this.tbxText);
            this.AcceptButton = NewButton(accept, 312);
            this.CancelButton = NewButton(decline, 393);
            this.ClientSize = new Size(480, 325);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = this.MinimizeBox = false;
            this.Text = title;
        }

        private Button NewButton(DialogResult result, int x)
        {
            Button button = new Button();
            button.DialogResult = result;
            button.Location = new Point(x, 292);
            button.Name = "btn" + result;
            button.Size = new Size(75, 23);
            button.Text = result.ToString();
            this.Controls.Add(button);
            return button;
        }
    }

    /// <summary>
    /// The licence that the user accepts with Yes before an update starts.
    /// </summary>
    public class EULAForm : TextDialog
    {
        public EULAForm()
            : base("License Agreement", DialogResult.Yes, DialogResult.No)
        {
            this.tbxText.Text = "The firmware in the package you chose is licensed, not sold, for use with "
                + "this module only. Do you accept the license and go on with the update?";
        }
    }

    public class ReleaseNotesForm : TextDialog
    {
        public ReleaseNotesForm()
            : base("Release Notes", DialogResult.OK, DialogResult.Cancel)
        {
        }

        public string ReleaseNotes
        {
            get { return tbxText.Text; }
            set { tbxText.Text = value; }
        }
    }
}
