/*
 * Exercises the LAN side of firmware update against ModulePeer instances on loopback. It covers
 * connecting and disconnecting the panel and the LAN page, a full update through the release
 * class, the message for each failing step of WriteToMTD, the reply check in SetMTDType and the
 * framing of TCPConnection. The Update helper loads a package, records progress and status events
 * into the caller's lists and blocks until UpdateCompleted fires. Tests pick English first because
 * the culture is static and texts are compared verbatim.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Agilent.Analytical.FirmwareUpdate;
using RenbeVan;
using Xunit;
using Package = Agilent.Analytical.FirmwareReleaseMTD.FirmwareReleaseMTD;

namespace Tests
{
    public class LanTests
    {
        /// <summary>
        /// Clicks the first button of that name found anywhere under root; Find throws when there
        /// is none.
        /// </summary>
        static void Click(Control root, string button)
        {
            PanelTests.Find<Button>(root, button).PerformClick();
        }

        [Fact]
        public void ViaGcConnectsShowsTheModuleAndDisconnects()
        {
            FirmwareUpdateControlMTD.SetCulture("en");
            FirmwareUpdateControlMTD panel = new FirmwareUpdateControlMTD();
            panel.InstrumentAddress = ModulePeer.Address;
            // Given a model, the peer also answers the UDP probe on port 55055, and the panel
            // shows that model in parentheses in its status.
            using (new ModulePeer(ModulePeer.Console(), 9101, "78XX GC"))
            {
                // The versions are read during the click, so the peer can be disposed before the
                // asserts.
                Click(panel, "btnInstrumentConnect");
            }
            Assert.Equal("Successfully connected! (78XX GC)", panel.StatusLabel);
            // The default version line yields exactly one component, at version L1.
            FirmwareComponentItem item = Assert.Single(panel.FirmwareUpdateComponents);
            Assert.Equal("G4370A", item.ComponentName);
            Assert.Equal("L1", item.CurrentVersion);
            // The channel selector stays locked while connected and unlocks on disconnect.
            Assert.False(PanelTests.Find<ComboBox>(panel, "cbxChannel").Enabled);

            Click(panel, "btnInstrumentDisconnect");
            Assert.Empty(panel.FirmwareUpdateComponents);
            Assert.True(PanelTests.Find<ComboBox>(panel, "cbxChannel").Enabled);
        }

        [Fact]
        public void ViaGcConnectFailuresHaveTheirOwnStatus()
        {
            FirmwareUpdateControlMTD.SetCulture("en");
            FirmwareUpdateControlMTD panel = new FirmwareUpdateControlMTD();
            // An octet of 300 is out of range, which the panel reports with its own text.
            panel.InstrumentAddress = "300.1.2.3";
            Click(panel, "btnInstrumentConnect");
            Assert.Equal("The address does not specify a valid instrument.", panel.StatusLabel);

            panel.InstrumentAddress = ModulePeer.Address;
            // A version line naming another model still answers, but the panel reports the module
            // as not installed.
            using (new ModulePeer(ModulePeer.Console("G4310A L1"), 9101))
            {
                Click(panel, "btnInstrumentConnect");
            }
            Assert.StartsWith("The Module is not installed!", panel.StatusLabel);

            // The peer is gone now, so the same address is refused and no components remain
            // listed.
            Click(panel, "btnInstrumentConnect");
            Assert.Equal("Could not connect to the instrument at this address.", panel.StatusLabel);
            Assert.Empty(panel.FirmwareUpdateComponents);
        }

        [Fact]
        public void ViaTdLanConnectsToTheSettingsAddressAndDisconnects()
        {
            FirmwareUpdateControlMTD.SetCulture("en");
            // No address is set on the page, yet it reaches the peer listening on port 9101.
            PageLanUpdate page = new PageLanUpdate();
            Label status = PanelTests.Find<Label>(page, "lblGeneralStatus");
            Control components = PanelTests.Find<Control>(page, "flwComponent");
            using (new ModulePeer(ModulePeer.Console(), 9101))
            {
                Click(page, "btnConnect");
            }
            Assert.Equal("Successfully connected!", status.Text);
            Assert.Equal("L1", ((FirmwareComponentItem)components.Controls[0]).CurrentVersion);

            Click(page, "btnDisconnect");
            Assert.Equal("Disconnected from device", status.Text);
            Assert.Empty(components.Controls.Cast<Control>());
        }

        /// <summary>
        /// Connects a release to the peer, loads the package and runs the update to its end.
        /// </summary>
        static bool Update(ModulePeer peer, Package package, bool forceAll, List<int> progress, List<string> statuses)
        {
            // The peer's address and port go both to the constructor and to Connect, which must
            // succeed.
            FirmwareReleaseMTD release = new FirmwareReleaseMTD(ModulePeer.Address, peer.Port);
            Assert.True(release.Connect(ModulePeer.Address, peer.Port));
            string path = Path.GetTempFileName();
            // The package is written with BinaryFormatter, the format LoadRelease reads; a null
            // load fails the test.
            PanelTests.Write(path, package);
            Assert.NotNull(release.LoadRelease(path));
            File.Delete(path);

            bool? result = null;
            ManualResetEvent completed = new ManualResetEvent(false);
            release.ProgressChanged += (sender, e) => progress.Add(e.Progress);
            release.StatusChanged += (sender, e) => statuses.Add(e.Status);
            // result is assigned before the event is signalled, so the waiting thread sees it once
            // WaitOne returns.
            release.UpdateCompleted += (sender, e) => { result = e.UpdateResult; completed.Set(); };
            release.isForceAll = forceAll;
            release.BeginUpdate(path);
            // Waits at most 60 seconds; a hung update fails the assert instead of blocking the
            // run.
            Assert.True(completed.WaitOne(60000));
            Thread.Sleep(100);
            return result.Value;
        }

        [Fact]
        public void UpdateFlashesOnlyChangedPartsInTheirBand()
        {
            FirmwareUpdateControlMTD.SetCulture("en");
            List<int> progress = new List<int>();
            List<string> statuses = new List<string>();
            Package package = new Package
            {
                UITag = "U1",
                UIBin = new byte[4],
                LogicTag = "L2",
                LogicBin = new byte[] { 1, 2, 3, 4 },
                HardwareTag = "F1",
                HardwareBin = new byte[4],
            };
            // The peer's version line holds L1, U1 and F1, so of the package's tags only L2
            // differs and only the logic part is flashed; its 4 bytes match the size line the
            // flash table expects.
            using (ModulePeer peer = new ModulePeer(ModulePeer.Flash("L2")))
            {
                // In the band 50..75, 52 percent maps to 50 + 0.52 × 25 = 63 and 95 percent to
                // 73.75, kept as 73.
                Assert.True(Update(peer, package, false, progress, statuses));
            }
            // WriteToMTD's 0, 3, 5, 10, 52, 95, 98 and 100 percent in the logic band 50..75.
            Assert.Equal(new[] { 50, 50, 51, 52, 63, 73, 74, 75 }, progress);
            Assert.Contains("Prepare to update Logic…\n\n: Start", statuses);
            Assert.Equal("Successfully updated!", statuses.Last());
        }

        [Fact]
        public void UpdateSkipsMatchingPartsUnlessForcedAndReportsTheFailure()
        {
            FirmwareUpdateControlMTD.SetCulture("en");
            List<string> statuses = new List<string>();
            // Both tags equal what the peer reports, so an unforced update selects nothing and
            // ends with the single status No Selection.
            Package package = new Package { UITag = "U1", UIBin = new byte[4], LogicTag = "L1", LogicBin = new byte[4] };
            Dictionary<string, string> answers = ModulePeer.Console();
            // Replacing the dlInjF answer makes the first flash attempt meet a missing controller.
            answers["dlInjF"] = "dlInjF: controller not present\n";
            using (ModulePeer peer = new ModulePeer(answers))
            {
                Assert.False(Update(peer, package, false, new List<int>(), statuses));
                Assert.Equal(new[] { "No Selection" }, statuses);

                statuses.Clear();
                // Forcing sends the matching parts anyway; the UI part is attempted and its
                // failure ends the update.
                Assert.False(Update(peer, package, true, new List<int>(), statuses));
            }
            // The failure reason appears both in the part's status and in the final FAILED line.
            Assert.Equal("Prepare to update UI…\n\n: Corresponded controller is not present.", statuses[statuses.Count - 2]);
            Assert.Equal("FAILED : Corresponded controller is not present.", statuses.Last());
        }

        /// <summary>
        /// Each row replaces one answer in the flash table for tag T1: a null answer makes the peer
        /// reset the connection, and a data answer reporting transfer failed lacks the download
        /// lines.
        /// </summary>
        [Theory]
        [InlineData("dlInjF", "dlInjF: controller not present\n", "Corresponded controller is not present.")]
        [InlineData("dlInjF", null, "Update failed (no response)")]
        [InlineData("data", "dlInjF + 4 bytes\ndlInjF + transfer failed\n", "Updating firmware FAILED!")]
        [InlineData("install", "dlInjF + Install failed\n", "Failed to write firmware to the module!")]
        public void WriteToMtdReportsEachFailure(string step, string answer, string message)
        {
            FirmwareUpdateControlMTD.SetCulture("en");
            Dictionary<string, string> answers = ModulePeer.Flash("T1");
            answers[step] = answer;
            List<string> messages = new List<string>();
            // Messages arrive through a static event, so the handler is removed in finally to keep
            // later tests unaffected.
            Utilities.UtilMessageHandler handler = (text, type) => messages.Add(text);
            Utilities.UtilMessageEvent += handler;
            try
            {
                using (ModulePeer peer = new ModulePeer(answers))
                {
                    Assert.False(Utilities.WriteToMTD(new TCPConnection(ModulePeer.Address, peer.Port), new byte[4], "T1", "dlInjF"));
                }
            }
            finally
            {
                Utilities.UtilMessageEvent -= handler;
            }
            Assert.Equal(message, messages.Last());
        }

        [Fact]
        public void SetMtdTypeTrustsOnlyAZeroReply()
        {
            Dictionary<string, string> answers = ModulePeer.Console();
            // The number after the type in the reply decides: 0 counts as accepted, 1 as rejected.
            answers["setMTDType M"] = "setMTDType M 0\nMANUF> ";
            answers["setMTDType A"] = "setMTDType A 1\nMANUF> ";
            using (ModulePeer peer = new ModulePeer(answers))
            {
                Assert.True(Utilities.SetMTDType(new TCPConnection(ModulePeer.Address, peer.Port), Utilities.MTDType.typeM));
                Assert.False(Utilities.SetMTDType(new TCPConnection(ModulePeer.Address, peer.Port), Utilities.MTDType.typeA));
            }
        }

        [Fact]
        public void TcpConnectionSendsTheSliceAndReadsOneLineAtATime()
        {
            // Port 0 lets the system choose a free port, read back from LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Parse(ModulePeer.Address), 0);
            listener.Start();
            try
            {
                TCPConnection connection = new TCPConnection(ModulePeer.Address, ((IPEndPoint)listener.LocalEndpoint).Port);
                connection.Connect();
                // A timeout makes a missing line fail the test instead of hanging it.
                connection.getSocket.ReceiveTimeout = 5000;
                using (Socket peer = listener.AcceptSocket())
                {
                    // Offset 4 and count 4 send only the bytes of "sent"; the callback completes
                    // the asynchronous send.
                    connection.TCPDataBeginSend(connection, Encoding.ASCII.GetBytes("skipsent"), 4, 4,
                        result => connection.getSocket.EndSend(result), null);
                    byte[] sent = new byte[4];
                    peer.ReceiveTimeout = 5000;
                    Assert.Equal(4, peer.Receive(sent));
                    Assert.Equal("sent", Encoding.ASCII.GetString(sent));

                    // The first line ends in CR LF and the second in LF alone; TCPReadline must
                    // return each without its ending.
                    peer.Send(Encoding.ASCII.GetBytes("one\r\ntwo\n"));
                    Assert.Equal("one", connection.TCPReadline());
                    Assert.Equal("two", connection.TCPReadline());
                }
                connection.TCPClose();
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
