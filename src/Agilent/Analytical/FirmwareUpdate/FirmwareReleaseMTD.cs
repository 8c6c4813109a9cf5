/*
 * Updates a device's firmware over TCP. Connect opens a TCPConnection, reads the device's version
 * lines and fills an UpdateableMTDDevice from them. LoadRelease deserializes a release package
 * into fwf, through a binder that limits which types may appear. BeginUpdate then starts a worker
 * thread that downloads up to four images in a fixed order: UI, resource, logic and FPGA. Connect
 * and LoadRelease must both succeed first, because the worker reads m_device, fwf, m_IP and
 * m_port. Progress and text from the static Utilities.UtilMessageEvent are rescaled into the
 * current stage's band and raised again as ProgressChanged and StatusChanged; the worker ends by
 * raising UpdateCompleted and closing its connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Agilent.Analytical.FirmwareUpdate;
using RenbeVan;
using Properties = RenbeVan.Properties;

using Agilent.Analytical.FirmwareReleaseMTD;

namespace Agilent.Analytical.FirmwareUpdate
{
    public class FirmwareReleaseMTD : FirmwareRelease
    {
        TCPConnection m_tcp;
        UpdateableMTDDevice m_device;
        System.Threading.Thread m_thread;
        string m_IP;
        int m_port;
        /// <summary>
        /// Release package from the last successful LoadRelease. UpdateMTDAll reads its four
        /// Bin/Tag pairs, so it must be set before BeginUpdate.
        /// </summary>
        Agilent.Analytical.FirmwareReleaseMTD.FirmwareReleaseMTD fwf;

        /// <summary>
        /// Bounds, in percent of the whole update, of the stage that is downloading now.
        /// Utilities_UtilMessageEvent maps each stage's own 0–100 progress into this band.
        /// </summary>
        int current_prog_min;
        int current_prog_max;
        /// <summary>
        /// Latest Utilities status text, which ReportUpdateFailed appends to the failure message.
        /// UpdateMTDAll clears it at the start of each run, so it only holds text from that run.
        /// </summary>
        string last_util_message = "";

        /// <summary>
        /// Instrument family found by Connect. In every stage it picks either the 5975T or the 7820
        /// download type. It keeps its earlier value, initially UNKNOWN, when checkGCType is false.
        /// </summary>
        EumGCType m_mode = EumGCType.UNKNOWN;

        /// <summary>
        /// Stage name put in front of each status message while that stage downloads; cleared once
        /// all stages are done.
        /// </summary>
        string status_prefix = "";

        /// <summary>
        /// When true, each stage whose tag is non-empty downloads even if the device already
        /// reports that same version.
        /// </summary>
        public bool isForceAll { get; set; }
        /// <summary>
        /// When false, Connect skips RecognizeGCType and m_mode keeps whatever it held before.
        /// </summary>
        public bool checkGCType = true;

        public FirmwareReleaseMTD(string ipAddress, int portNumber)
        {
            // Utilities raises a static event, so every connected instance hears messages from any
            // Utilities call; Disconnect lets go of it, so the finalizer can run.
            Utilities.UtilMessageEvent += new Utilities.UtilMessageHandler(Utilities_UtilMessageEvent);
        }

        ~FirmwareReleaseMTD()
        {
            Utilities.UtilMessageEvent -= new Utilities.UtilMessageHandler(Utilities_UtilMessageEvent);
        }

        public override Agilent.Analytical.FirmwareUpdate.UpdateableDevice ConnectedDevice
        {
            get 
            {
                return m_device;
            }
        }

        public override bool RebootAfterUpdate
        {
            get { return false; }
        }

        //Start update.
        public override void BeginUpdate(string fwUpdateFile)
        {
            // The download runs on a new thread so the caller returns at once. Results come back
            // only through the ProgressChanged, StatusChanged and UpdateCompleted events.
            m_thread = new System.Threading.Thread(UpdateMTDAll);
            m_thread.Start();
        }

        public override bool Connect(string ipAddress, int portNum)
        {
            // Removing the handler before adding it keeps a single subscription even if the
            // constructor or an earlier Connect already added it, so messages are not reported
            // twice.
            Utilities.UtilMessageEvent -= new Utilities.UtilMessageHandler(Utilities_UtilMessageEvent);
            Utilities.UtilMessageEvent += new Utilities.UtilMessageHandler(Utilities_UtilMessageEvent);
            try
            {
                m_tcp = new TCPConnection(ipAddress, portNum);
                m_IP = ipAddress;
                m_port = portNum;
                // Cleared so a flag left by an earlier Connect does not stick;
                // FillDeviceInformation sets it again if the version line lacks the module.
                this.MTDnotInstalled = false;
                if (Utilities.BuildConnection(m_tcp) == false)
                {
                    return false;
                }

                List<string> splitedList;
                byte[] firmwareVer = Utilities.ReadFirmwareVer(m_tcp);
                if (firmwareVer != null)
                {
                    splitedList = this.UnPack_dlVers(firmwareVer);
                    if (splitedList != null && this.FillDeviceInformation(splitedList))
                    {
                        // Only reached after the version text has parsed. The mode chosen here
                        // decides the download types UpdateMTDAll uses.
                        if (checkGCType) { m_mode = Utilities.RecognizeGCType(ipAddress); }
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                // Any exception ends as a failed connect. Examples are an address TCPConnection
                // cannot parse, or a seventh version line shorter than FillDeviceInformation's
                // Substring needs.
                return false;
            }
        }

        public override void Disconnect()
        {
            if (m_tcp != null)
            {
                // UpdateMTDAll replaces m_tcp with its own connection, so after an update this
                // closes the worker's connection.
                m_tcp.TCPClose();
            }
            Utilities.UtilMessageEvent -= new Utilities.UtilMessageHandler(Utilities_UtilMessageEvent);

            OnDisconnected(new DisconnectedEventArgs(true));
        }

        public EumGCType Mode
        {
            get { return m_mode; }
        }

        public Agilent.Analytical.FirmwareReleaseMTD.FirmwareReleaseMTD ReleaseStructure
        {
            get { return fwf; }
        }

        #region


        /// <summary>
        /// Set by FillDeviceInformation when the seventh version line lacks 4370. The control reads
        /// it after connecting and shows a "not installed" status.
        /// </summary>
        public bool MTDnotInstalled { get; set; }

        //Operation info.
        void Utilities_UtilMessageEvent(string str, Utilities.UtilMessageType type)
        {

            //Progress change.
            if (type == Utilities.UtilMessageType.MTD_Downloaded)
            {
                // str carries the stage's percentage. For example, in the resource stage (25–50) a
                // value of 40 gives 25 + (50 − 25) × 40 / 100 = 35, and 35 is sent on.
                double prog = Double.Parse(str);
                double scale = current_prog_min + (current_prog_max - current_prog_min) * prog / 100.0;
                
                OnProgressChanged(new ProgressEventArgs((int)scale));
            }
            else if (type == Utilities.UtilMessageType.MTD_Message)
            {
                // The stage name, when set, goes in front of the text, as in "prefix: message".
                OnStatusChanged(new StatusEventArgs( (String.IsNullOrEmpty(status_prefix)?"":status_prefix+": ") + str));
                last_util_message = str;
            }
        }
        

        public Agilent.Analytical.FirmwareReleaseMTD.FirmwareReleaseMTD LoadRelease(string filePath)
        {
            BinaryFormatter bf = new BinaryFormatter();
            bf.Binder = new ReleaseBinder();
            // The file is opened before the try, so a missing or unreadable file throws to the
            // caller instead of returning null.
            FileStream s = new FileStream(filePath, FileMode.Open);
            try
            {
                // A type the binder refuses throws SerializationException, which the catch below
                // turns into null; fwf then keeps its previous value.
                fwf = (Agilent.Analytical.FirmwareReleaseMTD.FirmwareReleaseMTD)bf.Deserialize(s);
                return fwf;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                s.Close();
            }
        }

        //Only allows types of the release assembly and plain data and collection types of the core library.
        internal sealed class ReleaseBinder : SerializationBinder
        {
            /// <summary>
            /// Called by the formatter for each type named in the stream.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                string name = new AssemblyName(assemblyName).Name;
                if (name == typeof(Agilent.Analytical.FirmwareReleaseMTD.FirmwareReleaseMTD).Assembly.GetName().Name)
                {
                    // Returning null lets the formatter resolve the type itself, so every type
                    // from the release assembly is accepted at this level.
                    return null;
                }
                if (name == typeof(object).Assembly.GetName().Name)
                {
                    // The name is looked up only inside the core library. A type from any other
                    // assembly falls through to the exception, even if its namespace is
                    // System.Collections.Generic.
                    Type t = typeof(object).Assembly.GetType(typeName, false);
                    if (t != null && IsPermitted(t))
                    {
                        return t;
                    }
                }
                // LoadRelease catches this exception and returns null.
                throw new SerializationException("Unexpected type in release file: " + typeName);
            }

            /// <summary>
            /// Checks a type and, for arrays and generic types, every type inside it. For example,
            /// Dictionary&lt;string, int[]&gt; passes: string is listed, and int[] recurses to the
            /// primitive int. List&lt;object&gt; fails because object matches none of the listed
            /// kinds.
            /// </summary>
            private static bool IsPermitted(Type t)
            {
                if (t.IsArray)
                {
                    return IsPermitted(t.GetElementType());
                }
                // Reached for release-assembly types that appear as array elements or generic
                // arguments.
                if (t.Assembly == typeof(Agilent.Analytical.FirmwareReleaseMTD.FirmwareReleaseMTD).Assembly)
                {
                    return true;
                }
                if (t.Assembly != typeof(object).Assembly)
                {
                    return false;
                }
                if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)
                    || t == typeof(DateTime) || t == typeof(TimeSpan) || t == typeof(Guid))
                {
                    return true;
                }
                if (t.IsGenericType && (t.Namespace == "System.Collections.Generic"
                    || t.GetGenericTypeDefinition() == typeof(Nullable<>)))
                {
                    foreach (Type arg in t.GetGenericArguments())
                    {
                        if (!IsPermitted(arg))
                        {
                            return false;
                        }
                    }
                    return true;
                }
                return false;
            }
        }

        //Split content to a List.
        private List<String> UnPack_dlVers(byte[] p_dlVers)
        {
            byte[] line;
            List<String> splitedList = new List<String>();

            int last = 0;
            // Each 0x0A byte ends a line. Bytes after the last 0x0A that come before a 0 byte or
            // the array's end are not added.
            for (int i = 0; i < p_dlVers.Length; i++)
            {
                if (p_dlVers[i] == 0x0A) //Test 0x0A
                {
                    // The copy runs from last up to and including the newline, so its length is i
                    // − last + 1. For example, last = 0 and a newline at i = 4 give 5 bytes, and
                    // last moves to 5.
                    line = new byte[i - last + 1];
                    Array.Copy(p_dlVers, last, line, 0, i - last + 1);
                    last = last + (i - last + 1);
                    splitedList.Add(Utilities.ASC2String(line, 0, line.Length - 1));
                }
                // A 0 byte ends the data even if more bytes follow it.
                if (p_dlVers[i] == 0) //Terminated
                {
                    break;
                }
            }
            return splitedList;
        }

        //Fill instrument info.
        private bool FillDeviceInformation(List<String> versions)
        {
            if (versions.Count < 7) //Normally 7 Lines at least
            {
                return false;
            }

            //Line 7  %% CPTD4370:  Versions :
            String realVersionList = versions[6].Substring(26, versions[6].Length - 26);
            // The module counts as present only if the rest of that line contains 4370.
            if (realVersionList.Contains("4370"))
            {
                //Fill device information.
                //Sequence: Type Logic UI Res Fpga

                string[] sArray = realVersionList.Split(new char[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                // m_device is replaced before the field count is checked. A line with fewer than
                // two fields therefore leaves an empty device here while Connect reports failure.
                m_device = new UpdateableMTDDevice();
                if (sArray.Length <= 1) {
                    return false;
                }
                
                if  (sArray.Length > 1) 
                {
                    // Example: remaining text "X L U R F" gives Type X, logic L, UI U, resource R
                    // and FPGA F. With only "X L", the UI, resource and FPGA versions stay unset.
                    m_device.Type = sArray[0];
                    m_device.logicVersion = sArray[1];
                }
                if (sArray.Length > 2)
                {
                    m_device.uiVersion = sArray[2];
                }
                if (sArray.Length > 3)
                {
                    m_device.ResourceVersion = sArray[3];
                }
                if (sArray.Length > 4)
                {
                    m_device.fpgaVersion = sArray[4];
                }
                return true;
            }
            else {
                // Only this branch sets the flag; Connect then returns false, but the control
                // still learns the module is absent.
                this.MTDnotInstalled = true;
                return false;
            }

            
        }

        #region ThreadFunctions

        /// <summary>
        /// Stages run in a fixed order, each with its own progress band. A stage downloads only if
        /// its tag is non-empty and either differs from the device's reported version or isForceAll
        /// is set. The first failed WriteToMTD reports the failure and returns, so the later stages
        /// never run. ok records whether any stage was attempted.
        /// </summary>
        void UpdateMTDAll()
        {
            bool ok = false;
            

            // A fresh connection to the address and port saved by Connect. m_tcp now refers to it,
            // so Disconnect and ReportUpdateFailed close this one.
            m_tcp = new TCPConnection(m_IP, m_port);

            last_util_message = "";
            //Ui update.
            current_prog_min = 0;
            current_prog_max = 25;
            byte[] data = fwf.UIBin;
            string tag = fwf.UITag;

            if (!string.IsNullOrEmpty(tag))
            {
                if (tag != m_device.uiVersion || isForceAll)
                {
                    ok = true;

                    status_prefix = Properties.MtdResource.P_start_UI;
                    // M5975T picks the 75T download type; every other mode, UNKNOWN included,
                    // picks the 7820 one. The three stages below follow the same rule.
                    if (!Utilities.WriteToMTD(m_tcp, data, tag, m_mode == EumGCType.M5975T ? Utilities.DownloadType.MTDUI75T : Utilities.DownloadType.MTDUI7820))
                    {
                        ReportUpdateFailed();
                        return;
                    }
                }
            }

            //Resource
            current_prog_min = 25;
            current_prog_max = 50;
            data = fwf.ResourceBin;
            tag = fwf.ResourceTag;

            if (!string.IsNullOrEmpty(tag))
            {
                if (tag != m_device.ResourceVersion || isForceAll)
                {
                    ok = true;

                    status_prefix = Properties.MtdResource.P_start_Resource;
                    if (!Utilities.WriteToMTD(m_tcp, data, tag, m_mode == EumGCType.M5975T ? Utilities.DownloadType.MTDRes75T : Utilities.DownloadType.MTDRes7820))
                    {
                        ReportUpdateFailed();
                        return;
                    }
                }
            }

            //Logic
            current_prog_min = 50;
            current_prog_max = 75;
            data = fwf.LogicBin;
            tag = fwf.LogicTag;

            if (!string.IsNullOrEmpty(tag))
            {
                if (tag != m_device.logicVersion || isForceAll)
                {
                    ok = true;

                    status_prefix = Properties.MtdResource.P_start_Logic;
                    if (!Utilities.WriteToMTD(m_tcp, data, tag, m_mode == EumGCType.M5975T ? Utilities.DownloadType.MTDLogic75T : Utilities.DownloadType.MTDLogic7820))
                    {
                        ReportUpdateFailed();
                        return;
                    }
                }
            }

            //FPGA
            current_prog_min = 75;
            // The last band ends at 95, so a finishing stage reports 95, not 100.
            current_prog_max = 95;
            data = fwf.HardwareBin;
            tag = fwf.HardwareTag;

            if (!string.IsNullOrEmpty(tag))
            {
                if (tag != m_device.fpgaVersion || isForceAll)
                {
                    ok = true;

                    status_prefix = Properties.MtdResource.P_start_FPGA;
                    if (!Utilities.WriteToMTD(m_tcp, data, tag, m_mode == EumGCType.M5975T ? Utilities.DownloadType.MTDFPGA75T : Utilities.DownloadType.MTDFPGA7820))
                    {
                        ReportUpdateFailed();
                        return;
                    }
                }
            }

            status_prefix = "";
            // No stage ran: each tag was empty or matched the device, and isForceAll was false.
            // This is raised as an unsuccessful completion with its own status text.
            if (ok == false)
            {
                //Inform update completed that theres no update available.
                OnUpdateCompleted(new UpdateCompletedEventArgs(false));
                OnStatusChanged(new StatusEventArgs(Properties.MtdResource.P_NoSelection));
                m_tcp.TCPClose();
            }
            else
            {
                OnUpdateCompleted(new UpdateCompletedEventArgs(true));
                //Notify Completed.
                OnStatusChanged(new StatusEventArgs(Properties.MtdResource.U_UpdateFinish));
                m_tcp.TCPClose();
            }
        }

        //Failed
        void ReportUpdateFailed()
        {
            // Appends the last Utilities status text from this run, or nothing if none came, to
            // the failure message.
            OnUpdateCompleted(new UpdateCompletedEventArgs(false));
            OnStatusChanged(new StatusEventArgs(Properties.MtdResource.P_Failed + " : " + last_util_message));
            m_tcp.TCPClose();
        }

        #endregion
        #endregion

    }
}
