/*
 * Checks the update panel's initial state, page switching and Chinese texts, and that LoadRelease
 * accepts only serialized packages; it also holds the Find and Write helpers the LAN tests use.
 * Parallel runs are disabled for the assembly, as tests share the console, the static culture and
 * message event, and the fixed port 9101.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using Agilent.Analytical.FirmwareUpdate;
using Xunit;
using Package = Agilent.Analytical.FirmwareReleaseMTD.FirmwareReleaseMTD;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class PanelTests
    {
        internal static T Find<T>(Control root, string name) where T : Control
        {
            // Searches all descendants and takes the first match; no match throws
            // IndexOutOfRangeException and a wrong type an invalid cast.
            return (T)root.Controls.Find(name, true)[0];
        }

        [Fact]
        public void PanelOpensViaGcAndSwitchesPages()
        {
            FirmwareUpdateControlMTD.SetCulture("en");
            FirmwareUpdateControlMTD panel = new FirmwareUpdateControlMTD();
            ComboBox channel = Find<ComboBox>(panel, "cbxChannel");
            Control lan = Find<Control>(panel, "pgLan");
            Control com = Find<Control>(panel, "pgCom");

            Assert.Equal("Please enter validate IP address of M1310A module.", panel.StatusLabel);
            Assert.Equal(0, channel.SelectedIndex);
            // Before a channel is chosen, neither page nor the grbTD group is shown.
            Assert.False(lan.Visible || com.Visible || Find<Control>(panel, "grbTD").Visible);

            // Choosing the second channel shows the LAN page; checking rdbCom then swaps it for
            // the COM page.
            channel.SelectedIndex = 1;
            Assert.True(lan.Visible);
            Assert.False(com.Visible);

            Find<RadioButton>(panel, "rdbCom").Checked = true;
            Assert.True(com.Visible);
            Assert.False(lan.Visible);
        }

        [Fact]
        public void ChineseCultureShowsChineseTexts()
        {
            FirmwareUpdateControlMTD.SetCulture("zh");
            try
            {
                Assert.Equal("请输入 M1310A 模块的有效 IP 地址。", new FirmwareUpdateControlMTD().StatusLabel);
            }
            finally
            {
                // Restored in finally because the culture is static and the other tests expect
                // English.
                FirmwareUpdateControlMTD.SetCulture("en");
            }
        }

        [Fact]
        public void LoadReleaseReadsPackagesOnly()
        {
            FirmwareReleaseMTD release = new FirmwareReleaseMTD("127.0.0.1", 9101);
            string path = Path.GetTempFileName();
            try
            {
                Write(path, new Package { LogicTag = "L2", LogicBin = new byte[] { 1, 2 }, ReleaseNote = "notes" });
                Package package = release.LoadRelease(path);
                Assert.Equal("L2", package.LogicTag);
                Assert.Equal(new byte[] { 1, 2 }, package.LogicBin);

                Write(path, new List<string> { "not a package" });
                // Any other serialized object loads as null rather than throwing.
                Assert.Null(release.LoadRelease(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        internal static void Write(string path, object graph)
        {
            // File.Create truncates the existing temporary file before the graph is written.
            using (FileStream stream = File.Create(path))
            {
                new BinaryFormatter().Serialize(stream, graph);
            }
        }
    }
}
