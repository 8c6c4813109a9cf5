/*
 * Tests the serial-port update path: the PageComUpdate page's connect and disconnect buttons,
 * ComUtility's writing of a release package, its checks of the module's replies, and the page's
 * loading of package files. Each test talks to a SerialPeer built from a table of replies, keyed
 * by the line the code under test sends. Page puts that peer's port into the page's port list, and
 * Utility opens a ComConnection on it and collects every trace text and progress value that
 * ComUtility reports. Tests that open a connection themselves close it inside the peer's using
 * block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using Agilent.Analytical.FirmwareUpdate;
using FwComWriter;
using Xunit;
using Package = Agilent.Analytical.FirmwareReleaseMTD.FirmwareReleaseMTD;

namespace Tests
{
    public class ComTests
    {
        /// <summary>
        /// These are the module's replies the tests treat as good. The dvcVer reply carries the
        /// versions, with L1 first, and the dvcConfig reply carries the type letter A. A test can
        /// drop a reply or replace it to drive a failure.
        /// </summary>
        static Dictionary<string, string> Module()
        {
            return new Dictionary<string, string>
            {
                { "dvcVer", "rp:dvcVer L1 U1 R1 0 F1.\n" },
                { "dvcConfig", "rp:dvcConfig 0 A 0\n" },
                { "00XXflash_Reset", "XX00flash_Reset\n" },
                { "00XXflash_Init", "XX00flash_Init 0\n" },
                { "00XXflash_Check", "XX00flash_Check,0\n" },
                { "00XXflash_Program", "XX00flash_Program 0\n" },
            };
        }

        /// <summary>
        /// Items.Add returns the new item's index, so the given port ends up selected. A null port
        /// gives -1, which leaves nothing selected; the failure test relies on this for its
        /// "Connection error!" path.
        /// </summary>
        static PageComUpdate Page(string port)
        {
            PageComUpdate page = new PageComUpdate();
            ComboBox ports = PanelTests.Find<ComboBox>(page, "cmbComname");
            ports.SelectedIndex = port == null ? -1 : ports.Items.Add(port);
            return page;
        }

        /// <summary>
        /// Opens the port at 19200 baud with no parity, 8 data bits and one stop bit before
        /// ComUtility is built on it. The handlers are attached here so that every trace and
        /// progress value from the first command on is captured.
        /// </summary>
        static ComUtility Utility(ComConnection connection, SerialPeer peer, List<string> traces, List<int> progress)
        {
            connection.Reset(peer.PortName, 19200, "None", 8, "One");
            connection.Open();
            ComUtility utility = new ComUtility(connection);
            utility.traceEvent += traces.Add;
            utility.progressEvent += progress.Add;
            return utility;
        }

        [Fact]
        public void ViaTdComConnectsShowsTheModuleAndClosesThePort()
        {
            using (SerialPeer peer = new SerialPeer(Module()))
            {
                PageComUpdate page = Page(peer.PortName);
                Label status = PanelTests.Find<Label>(page, "lblGeneralStatus");
                Control components = PanelTests.Find<Control>(page, "flwComponent");
                // The shown name and version must match the peer's replies: type letter A from
                // dvcConfig gives G4370A, and the first field of dvcVer gives L1.
                PanelTests.Find<Button>(page, "btnConnect").PerformClick();
                Assert.Equal("Connected to device!", status.Text);
                FirmwareComponentItem item = (FirmwareComponentItem)components.Controls.Cast<Control>().Single();
                Assert.Equal("G4370A", item.ComponentName);
                Assert.Equal("L1", item.CurrentVersion);

                PanelTests.Find<Button>(page, "btnDisconnect").PerformClick();
                Assert.Equal("Disconnect from device!", status.Text);
                Assert.Empty(components.Controls.Cast<Control>());
                // The page keeps its connection in a private static field, shared by every
                // PageComUpdate. Reflection is the only way to check that Disconnect closed the
                // port.
                ComConnection port = (ComConnection)typeof(PageComUpdate)
                    .GetField("comconnection", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                Assert.False(port.Alive);
            }
        }

        [Fact]
        public void ViaTdComConnectFailuresHaveThePagesTexts()
        {
            // With no port selected the click fails before any serial traffic. Only the fixed
            // prefix of the status is checked, since the rest of the text varies.
            PageComUpdate page = Page(null);
            Label status = PanelTests.Find<Label>(page, "lblGeneralStatus");
            PanelTests.Find<Button>(page, "btnConnect").PerformClick();
            Assert.StartsWith("Connection error!: ", status.Text);

            // A peer with an empty table never replies. The connect therefore fails at the version
            // query with the page's own message.
            using (SerialPeer peer = new SerialPeer(new Dictionary<string, string>()))
            {
                page = Page(peer.PortName);
                PanelTests.Find<Button>(page, "btnConnect").PerformClick();
                Assert.Equal("Failed to get device version via serial port. Disconnected!",
                    PanelTests.Find<Label>(page, "lblGeneralStatus").Text);
            }
        }

        [Fact]
        public void UpdateSendsTheSRecordsAndChecksAndProgramsThem()
        {
            FirmwareUpdateControlMTD.SetCulture("en");
            // Nine S1 records that differ only in one data byte, joined with newlines, form the
            // logic image. The test expects each record on the wire as a line of its own, prefixed
            // with 00XX.
            string[] records = Enumerable.Range(0, 9).Select(i => "S1050000" + i.ToString("X2") + "00").ToArray();
            Package package = new Package
            {
                UITag = "U1",
                UIBin = new byte[0],
                LogicTag = "L2",
                LogicBin = System.Text.Encoding.ASCII.GetBytes(string.Join("\n", records)),
            };
            List<string> traces = new List<string>();
            List<int> progress = new List<int>();
            bool? result = null;
            ComConnection connection = new ComConnection();
            using (SerialPeer peer = new SerialPeer(Module()))
            {
                ComUtility utility = Utility(connection, peer, traces, progress);
                utility.updateCompletedEvent += yn => result = yn;
                // The device's UI version equals the package's UI tag while its logic version, L1,
                // differs from L2. The assertions below expect only the logic records and a Logic
                // trace.
                utility.UpdateMTDAll(new UpdateableMTDDevice { uiVersion = "U1", logicVersion = "L1" }, package);
                connection.Close();
                // Only the record lines are compared, in order. The commands sent around them are
                // checked separately, by the last two lines the peer received.
                Assert.Equal(records.Select(r => "00XX" + r), peer.Received.Where(line => line.StartsWith("00XXS")));
                Assert.Equal(new[] { "00XXflash_Check", "00XXflash_Program" }, peer.Received.Skip(peer.Received.Count - 2));
            }
            Assert.True(result);
            // 0, a flash_Reset at the eighth record (7 * 95 / 9 = 73), 95, 98, 99 and 100 percent
            // in the logic band 50..75.
            Assert.Equal(new[] { 50, 68, 73, 74, 74, 75 }, progress);
            Assert.Contains("Prepare to update Logic…\n\n: Downloading Successful!!", traces);
            Assert.Equal("Successfully updated!", traces.Last());
        }

        /// <summary>
        /// Each row removes the reply to one command and, unless the answer is null, puts a
        /// different one in its place. Expected holds one or more final trace lines joined by '|'.
        /// For example, an Init reply with the codes 1, 103 and 104 must give the last three traces
        /// in that order, and a missing Reset reply gives the no-response text.
        /// </summary>
        [Theory]
        [InlineData("00XXflash_Reset", "XX00flash_Rest\n", "Unknown!")]
        [InlineData("00XXflash_Init", "XX00flash_Init 1 103 104\n", ": Flash program failed|: Receive length error|: Checksum error")]
        [InlineData("00XXflash_Reset", null, "No response from MSS unit!")]
        [InlineData("00XXflash_Reset", " ,\n", "Unknown!")]
        public void ValidateResponseRefusesWrongAnswers(string command, string answer, string expected)
        {
            Dictionary<string, string> answers = Module();
            answers.Remove(command);
            if (answer != null)
            {
                answers[command] = answer;
            }
            List<string> traces = new List<string>();
            ComConnection connection = new ComConnection();
            using (SerialPeer peer = new SerialPeer(answers))
            {
                // StartWriting is given no records, so only the handshake replies decide the false
                // result.
                Assert.False(Utility(connection, peer, traces, new List<int>()).StartWriting(new string[0]));
                connection.Close();
            }
            string[] lines = expected.Split('|');
            Assert.Equal(lines, traces.Skip(traces.Count - lines.Length));
        }

        /// <summary>
        /// A serializable type that is not a release package. Its OnDeserialized callback sets
        /// Built, which lets the test see whether any instance was ever rebuilt from the file.
        /// </summary>
        [Serializable]
        public class Foreign
        {
            internal static bool Built;

            [OnDeserialized]
            void OnBuilt(StreamingContext context)
            {
                Built = true;
            }
        }

        /// <summary>
        /// The same temporary file first holds a package and then a Foreign object. The finally
        /// block removes it even when an assertion fails.
        /// </summary>
        [Fact]
        public void ComPageLoadsPackagesAndBuildsNoOtherType()
        {
            string path = Path.GetTempFileName();
            try
            {
                PanelTests.Write(path, new Package { LogicTag = "L2" });
                Assert.Equal("L2", Page(null).LoadRelease(path).LogicTag);

                PanelTests.Write(path, new Foreign());
                // For a file holding another type, LoadRelease gives null. Built staying false
                // shows that no Foreign object was even constructed while reading it.
                Assert.Null(Page(null).LoadRelease(path));
                Assert.False(Foreign.Built);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
