using System;
using System.Windows.Forms;
using Agilent.Analytical.FirmwareUpdate;

namespace Example
{
    /// <summary>
    /// Shows the panel in a form, as the firmware-update host does; the first argument (en or zh)
    /// picks the language.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            FirmwareUpdateControlMTD.SetCulture(args.Length > 0 ? args[0] : null);
            Application.EnableVisualStyles();
            FirmwareUpdateControlMTD panel = new FirmwareUpdateControlMTD();
            Form form = new Form();
            form.ClientSize = panel.Size;
            form.Text = "Firmware Update";
            panel.Dock = DockStyle.Fill;
            form.Controls.Add(panel);
            Application.Run(form);
        }
    }
}
