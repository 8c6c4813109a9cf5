/*
 * Writes firmware images to a device over a line-based serial protocol, and reads the device's
 * version and configuration replies. UpdateMTDAll goes through up to four image sections in a
 * fixed order. It unpacks each section into text lines and hands them to StartWriting, which sends
 * every line with a "00XX" prefix and wraps the download in reset, init, check and program
 * commands whose replies ValidateResponse checks. Progress, trace and completion are reported
 * through three events. current_prog_min/max and status_prefix must be set for a section before
 * StartWriting runs, so that its percentages fall in that section's band and its messages carry
 * its label.
 */
using RenbeVan.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Agilent.Analytical.FirmwareUpdate
{
    class ComUtility
    {
        /// <summary>
        /// All sends and receives go through this connection. Several methods change its Timeout,
        /// and the last value set stays in force for later calls.
        /// </summary>
        FwComWriter.ComConnection port;

        public delegate void TraceEventHandler(string msg);
        public event TraceEventHandler traceEvent;
        public delegate void ProgressEventHandler(int progress);
        public event ProgressEventHandler progressEvent;
        public delegate void UpdateCompletedEventHandler(bool yn);
        public event UpdateCompletedEventHandler updateCompletedEvent;

        /// <summary>
        /// Lower and upper bounds of the overall progress band for the section being written.
        /// EmitProgressEvent scales step percentages into this band.
        /// </summary>
        private int current_prog_min,current_prog_max;
        /// <summary>
        /// When true, UpdateMTDAll writes every section that has a tag, even if the tag matches the
        /// version already on the device.
        /// </summary>
        public bool isForceAll;

        /// <summary>
        /// One receive buffer shared by ValidateResponse, readVersions and readConfig.
        /// </summary>
        byte[] readbuf = new byte[512];
        /// <summary>
        /// Holds the latest trace text without its prefix, so EmitUpdateFailed can append the
        /// message that came just before the failure.
        /// </summary>
        private string last_util_message = "";

        /// <summary>
        /// Label of the section being written. When it is not empty, each trace message is sent as
        /// "label: message".
        /// </summary>
        private string status_prefix = "";

        public ComUtility(FwComWriter.ComConnection _port) 
        {
            port = _port;
        }

        public void EmitTraceEvent(string str)
        {
            // When no handler is attached, nothing is sent and last_util_message is not updated.
            if (traceEvent != null)
            {
                traceEvent((String.IsNullOrEmpty(status_prefix) ? "" : status_prefix + ": ") + str);
                last_util_message = str;
            }
        }

        public void EmitProgressEvent(int progress)
        {
            // Maps a step percentage 0..100 into the current section's band, e.g. band 25..50 with
            // progress = 40 gives 25 + 25 * 0.40 = 35.
            double scale = current_prog_min + 
                (current_prog_max-current_prog_min)*progress/100.0;
            if (progressEvent != null)
            {
                // The cast truncates, so a scaled value of 1.5 is reported as 1.
                progressEvent((int)scale);
            }
        }

        public void EmitCompletedEvent(bool yn)
        {
            if (updateCompletedEvent != null)
            {
                updateCompletedEvent(yn);
            }
        }



        #region UpdateMethods_MTD
        /// <summary>
        /// Writes one image, sending each string as one framed command. It returns false as soon as
        /// a reset, init, check or program reply fails validation. With an empty array no lines are
        /// sent, but the four control commands still run. Progress runs 0..95 during the download,
        /// then 95, 98, 99 and 100.
        /// </summary>
        public bool StartWriting(string[] strarray)
        {
            // Reading under a short timeout drains bytes left over from earlier traffic, so they
            // are not taken as the reply to the first flash_Reset.
            port.Timeout = 200;
            port.ComDataReceive(readbuf); //clearing buffer

            port.Timeout = 10 * 1000;

            EmitProgressEvent(0);
            if (!FlashReset()) return false;
            EmitTraceEvent("Initialization check...");
            if (!FlashInit()) return false;

            EmitTraceEvent("Downloading...");

            for (int i = 0; i < strarray.Length; i++)
            {
                // Before every eighth line (indexes 7, 15, 23, ...) a flash_Reset is sent and its
                // echo must come back. For example, with 100 lines the step at i = 7 is 7 * 95 /
                // 100 = 6, which becomes 1 in the 0..25 band.
                if ((i % 8) == 7)
                {
                    if (!FlashReset()) return false;
                    int progress = (i * 95) / strarray.Length;
                    EmitProgressEvent(progress);
                }

                // Data lines are sent 20 ms apart and no reply is read for them. Only the periodic
                // resets and the final commands are validated.
                System.Threading.Thread.Sleep(20);
                SendCommand(strarray[i]);
            }
            EmitProgressEvent(95);
           // Checking gets a 40 s timeout and programming gets 300 s. FlashCheck and FlashProgram
           // include these figures in their trace messages.
           port.Timeout = 40 * 1000;
            if (!FlashCheck()) return false;
            EmitProgressEvent(98);
            port.Timeout = 300 * 1000;
            if (!FlashProgram()) return false;
            EmitTraceEvent("Wait for 20 sec.");
            EmitProgressEvent(99);
            // A fixed 20 s pause follows programming before success is reported.
            System.Threading.Thread.Sleep(20000);
            EmitTraceEvent("Downloading Successful!!");
            EmitProgressEvent(100);
            return true;
        }
        #endregion

        #region RawComMethods_MTD


        /// <summary>
        /// Sends the text plus a newline without the "00XX" frame. It returns false only when the
        /// port is not alive, and reads no reply.
        /// </summary>
        private bool SendRawCommand(string cmd)
        {
            byte[] bytes = Encoding.Default.GetBytes(cmd + "\n");
            if (port.Alive)
            {
                port.DataSend(bytes);
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adds the prefix used by the flash commands, so "flash_Init" goes out as
        /// "00XXflash_Init\n".
        /// </summary>
        private bool SendCommand(string cmd)
        {
            byte[] bytes = Encoding.Default.GetBytes("00XX" + cmd + "\n");
            if (port.Alive)
            {
                port.DataSend(bytes);
            }
            else
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Passes false for hascode, so only the echo of the reset is checked and no result code is
        /// required.
        /// </summary>
        private bool FlashReset()
        {
            SendCommand("flash_Reset");
            if (!ValidateResponse("flash_Reset", false)) return false;
            return true;
        }

        private bool FlashInit()
        {
            SendCommand("flash_Init");
            if (!ValidateResponse("flash_Init", true)) return false;
            return true;
        }

        private bool FlashCheck()
        {
            SendCommand("flash_Check");
            EmitTraceEvent(String.Format("Wait for flash checking... (<{0}sec.)",
                port.Timeout / 1000));
            if (!ValidateResponse("flash_Check", true)) return false;
            return true;
        }

        private bool FlashProgram()
        {
            SendCommand("flash_Program");
            EmitTraceEvent(String.Format("Wait for flash programing...(<{0}sec.)",
                port.Timeout / 1000));
            if (!ValidateResponse("flash_Program", true)) return false;
            return true;
        }

        /// <summary>
        /// Reads one reply and returns true when its first token is the expected echo and, if
        /// hascode is set, every token after it is "0". For example, "XX00flash_Check,0\r\n" splits
        /// into ["XX00flash_Check", "0"] and passes, while "XX00flash_Check 104" traces the
        /// checksum message and fails.
        /// </summary>
        private bool ValidateResponse(string command, bool hascode)
        {
            int len = port.ComDataReceive(readbuf);

            if (len < 1)
            {
                EmitTraceEvent("No response from MSS unit!");
                return false;
            }

            string res = Encoding.Default.GetString(readbuf, 0, len);

            char[] sp = { ' ', '\n', '\r', ',' };//response of flash_Check has no spaces.

            // The split keeps at most six entries, so at most five codes are checked. Any further
            // text stays joined in the sixth entry and then falls to the unknown-code case.
            string[] resparray = res.Split(sp, 6, StringSplitOptions.RemoveEmptyEntries);


            // The unit echoes the command with its "00XX" prefix turned into "XX00"; a reply of
            // separators alone has no echo.
            if (resparray.Length < 1 || !resparray[0].Equals("XX00" + command))
            {
                EmitTraceEvent("Unknown!");
                return false;
            }

            if (hascode)
            {
                if (resparray.Length < 2)
                {
                    EmitTraceEvent("Response length wrong!");
                    return false;
                }
                bool err = false;

                // All codes are traced before the method returns, so one reply can produce several
                // error messages.
                for (int i = 1; i < resparray.Length; i++)
                {
                    switch (resparray[i])
                    {
                        case "0":
                            break;
                        case "1":
                            EmitTraceEvent(": Flash program failed");
                            err = true;
                            break;
                        case "103":
                            EmitTraceEvent(": Receive length error");
                            err = true;
                            break;
                        case "104":
                            EmitTraceEvent(": Checksum error");
                            err = true;
                            break;
                        default:
                            EmitTraceEvent(": Unknown code");
                            err = true;
                            break;

                    }
                }
                if (err)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sends an unframed "dvcVer" and returns the reply split on spaces and newlines, with
        /// "rp:dvcVer" as the first entry. It returns null when the send fails, nothing arrives, or
        /// the reply starts differently.
        /// </summary>
        public string[] readVersions()
        {
            if (!SendRawCommand("dvcVer"))
            {
                return null;
            }
            // The one-second timeout stays on the port afterwards. StartWriting sets its own
            // timeouts before it uses the port.
            port.Timeout = 1000;// time out change to avoid waiting for reply from Firmware Version 0.23
            int len = port.ComDataReceive(readbuf);

            if (len < 1)
            {
                return null;
            }
            string resp = Encoding.ASCII.GetString(readbuf, 0, len);

            if(resp.StartsWith("rp:dvcVer"))
            {
                string[] resparray = resp.Split(new char[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                return resparray;
            }
            return null;
        }

        /// <summary>
        /// Works like readVersions, but sends "dvcConfig" and requires the reply to start with
        /// "rp:dvcConfig".
        /// </summary>
        public string[] readConfig()
        {
            if (!SendRawCommand("dvcConfig"))
            {
                return null;
            }
            port.Timeout = 1000;// time out change to avoid waiting for reply from Firmware Version 0.23
            int len = port.ComDataReceive(readbuf);

            if (len < 1)
            {
                return null;
            }
            string resp = Encoding.ASCII.GetString(readbuf, 0, len);

            if (resp.StartsWith("rp:dvcConfig"))
            {
                string[] resparray = resp.Split(new char[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                return resparray;
            }
            return null;
        }

        #endregion

        #region MTD_ManytypeUpdate
        /// <summary>
        /// Splits the image bytes into text lines. ReadLine drops the line endings, and SendCommand
        /// adds "\n" back. Empty input gives an empty array.
        /// </summary>
        private string[] UnpackSrec(byte[] bin)
        {
            List<string> array = new List<string>();
            using (MemoryStream ms = new MemoryStream(bin))
            {
                StreamReader sr = new StreamReader(ms);
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    array.Add(line);
                }
            }
            return array.ToArray();

        }

        /// <summary>
        /// The completion event fires first, then the failure trace, which joins the failure label
        /// with the message recorded just before the failure.
        /// </summary>
        private void EmitUpdateFailed()
        {
            EmitCompletedEvent(false);
            EmitTraceEvent(MtdResource.P_Failed + ": " + last_util_message);
        }

        /// <summary>
        /// MTD unit update. Continue to the next item until one of the item fails.
        /// </summary>
        /// <param name="device">MTD device object</param>
        /// <param name="fwf">MTD release object</param>
        public void UpdateMTDAll(UpdateableMTDDevice device, Agilent.Analytical.FirmwareReleaseMTD.FirmwareReleaseMTD fwf)
        {
            // Set once any section is written, so that "nothing needed writing" can be told apart
            // from success.
            bool attempted = false;

            // The bands are 0..25 for UI, 25..50 for resource, 50..75 for logic and 75..95 for
            // FPGA. Each band is set even when its section is skipped.
            current_prog_min = 0;
            current_prog_max = 25;

            
            string[] strarr;
            string tag;

            //--------UI----------

            tag = fwf.UITag;
            if (!string.IsNullOrEmpty(tag)) //"Firmware file does not have UI release."
            {
                // A section is written when its tag differs from the version reported for the
                // device, or when isForceAll is set. A section with an empty tag is skipped either
                // way.
                if (tag != device.uiVersion || isForceAll)
                {
                    attempted = true;

                    strarr = UnpackSrec(fwf.UIBin);
                    status_prefix = MtdResource.P_start_UI;
                    // A failure stops the remaining sections, and status_prefix keeps the label of
                    // the section that failed.
                    if (!StartWriting(strarr))
                    {
                        EmitUpdateFailed();
                        return;
                    }
                }
            }

            //--------Resource-------
            current_prog_min = 25;
            current_prog_max = 50;
            
            tag = fwf.ResourceTag;
            if (!string.IsNullOrEmpty(tag))
            {
                if (tag != device.ResourceVersion || isForceAll)
                {
                    attempted = true;

                    strarr = UnpackSrec(fwf.ResourceBin);
                    status_prefix = MtdResource.P_start_Resource;
                    if (!StartWriting(strarr))
                    {
                        EmitUpdateFailed();
                        return;
                    }
                }
            }

            //--------Logic-------
            current_prog_min = 50;
            current_prog_max = 75;
            
            tag = fwf.LogicTag;
            if (!string.IsNullOrEmpty(tag))
            {
                if (tag != device.logicVersion || isForceAll)
                {
                    attempted = true;

                    strarr = UnpackSrec(fwf.LogicBin);
                    status_prefix = MtdResource.P_start_Logic;
                    if (!StartWriting(strarr))
                    {
                        EmitUpdateFailed();
                        return;
                    }
                }
            }

            //--------FPGA------
            current_prog_min = 75;
            current_prog_max = 95;
            
            tag = fwf.HardwareTag;
            if (!string.IsNullOrEmpty(tag))
            {
                if (tag != device.fpgaVersion || isForceAll)
                {
                    attempted = true;

                    strarr = UnpackSrec(fwf.HardwareBin);
                    status_prefix = MtdResource.P_start_FPGA;
                    if (!StartWriting(strarr))
                    {
                        EmitUpdateFailed();
                        return;
                    }
                }
            }
            // Cleared so that the final messages carry no section label.
            status_prefix = "";
            // When no section was written, completion is reported as false with the no-selection
            // message rather than as success.
            if (!attempted)
            {
                //no firmware update was selected!
                EmitCompletedEvent(false);
                EmitTraceEvent(MtdResource.P_NoSelection);
            }
            else
            {
                //success
                EmitCompletedEvent(true);
                EmitTraceEvent(MtdResource.U_UpdateFinish);
            }
            return;
        }

        #endregion
    }
}
