/*
 * Static helpers for talking to an instrument controller over line-based text protocols, plus a
 * small console session tool. BuildConnection opens the TCP link and works through the login
 * prompt. ReadFirmwareVer, WriteToMTD and SetMTDType each call it first and then run their own
 * command exchange. The shared flag Helper.ConnectSign is set by ConnectCallback, polled by
 * BuildConnection, and cleared by WriteToMTD when it fails. WriteToMTD reports progress through
 * UtilMessageEvent, so a handler must be subscribed before it runs. Replies are read into byte
 * buffers and checked as text through ASC2String.
 */
namespace RenbeVan
{
    using System;
    using System.Linq;
    using System.Text;
    using System.Windows.Forms;

    using RenbeVan.Properties;
    using System.Threading;

    public class Utilities
    {
        /// <summary>
        /// Receives a message and its kind. For MTD_Downloaded the string is a whole percentage
        /// such as "0", "52" or "100". For MTD_Message it is status text.
        /// </summary>
        public delegate void UtilMessageHandler(string str, UtilMessageType type);
        /// <summary>
        /// One static handler list shared by every caller in the process. Subscribers add to it and
        /// remove from it only through UtilMessageEvent.
        /// </summary>
        private static UtilMessageHandler UtilMessage;
        public static event UtilMessageHandler UtilMessageEvent
        {
            add { UtilMessage += value; }
            remove { UtilMessage -= value; }
        }

        /// <summary>
        /// Tells a handler whether the string it receives is a progress percentage or a status
        /// message.
        /// </summary>
        public enum UtilMessageType
        {
            MTD_Downloaded,
            MTD_Message
        }

        /// <summary>
        /// Runs when the asynchronous connect started by BuildConnection completes. It signals the
        /// result only through Helper.ConnectSign, which BuildConnection polls. The flag ends up
        /// true only if EndConnect returns without throwing.
        /// </summary>
        private static void ConnectCallback(IAsyncResult ar)
        {
            Helper.ConnectSign = false;
            TCPConnection m_tcpConnection = (TCPConnection)ar.AsyncState;
            if (m_tcpConnection != null)
            {
                try
                {
                    m_tcpConnection.getSocket.EndConnect(ar);
                    Helper.ConnectSign = true;
                }
                catch
                {
                    Helper.ConnectSign = false;
                }
            }
        }

        /// <summary>
        /// Returns true when the socket is connected and sitting at the "MANUF&gt; " prompt. It
        /// succeeds either directly or after answering the "Say the magic word! " challenge with
        /// "go". On every false return the connection is closed. A socket that is already connected
        /// returns true at once, without reading any prompt.
        /// </summary>
        public static bool BuildConnection(TCPConnection m_tcpconnection)
        {
            // The first reply is read with a limit of 50 bytes.
            byte[] buf = new byte[50]; 

            if (m_tcpconnection.getSocket.Connected)
            {
                Helper.ConnectSign = true;
                return true;
            }

            // A flag left true by an earlier connection must not end the wait below early.
            Helper.ConnectSign = false;
            try
            {
                m_tcpconnection.BeginTCPConnect(new AsyncCallback(Utilities.ConnectCallback), m_tcpconnection);
            }
            catch (Exception)
            {
                m_tcpconnection.TCPClose();
                return false;
            }

            // Polls the flag every 100 ms. The connect is abandoned on the 101st empty check,
            // which is about 100 ms + 101 × 100 ms ≈ 10.2 s after starting.
            System.Threading.Thread.Sleep(100);
            int timeout = 0;
            while (!Helper.ConnectSign)
            {
                System.Threading.Thread.Sleep(100);
                timeout++;
                if (timeout > 100)
                {
                    m_tcpconnection.TCPClose();
                    return false;
                }
            }

            // Reading 20 bytes inside the try also sends a reply shorter than 20 bytes to the
            // catch, because ASC2String then indexes past the array.
            m_tcpconnection.getSocket.ReceiveTimeout = 5000;
            try
            {
                buf = m_tcpconnection.TCPDataReceive(buf.Length);
                ASC2String(buf, 0, 20);
            }
            catch (Exception)
            {
                m_tcpconnection.TCPClose();
                return false;
            }

            if (ASC2String(buf, 0, 7) == "MANUF> ")
            {
                return true;
            }
            else if (ASC2String(buf, 0, 20) == "Say the magic word! ")
            {
                // Answers the challenge, then expects the prompt in the next reply.
                m_tcpconnection.DataSend(String2ASC( "go\n"));
                System.Threading.Thread.Sleep(100);
                Array.Clear(buf, 0, buf.Length); 
                try
                {
                    buf = m_tcpconnection.TCPDataReceive(buf.Length);
                    ASC2String(buf, 0, 7);
                }
                catch (Exception)
                {
                    m_tcpconnection.TCPClose();
                    return false;
                }

                if (ASC2String(buf, 0, 7) != "MANUF> ")
                {
                    m_tcpconnection.TCPClose();
                    return false;
                }
                else
                {
                    // A receive timeout of 0 means no limit. It is set only on this challenge
                    // path, while the direct-prompt path keeps the 5000 ms limit.
                    m_tcpconnection.getSocket.ReceiveTimeout = 0;
                    return true;
                }
            }

            m_tcpconnection.TCPClose();
            return false;
        }


        /// <summary>
        /// Sends "dlVers" and returns the whole reply buffer, command echo included, or null. The
        /// first 7 characters, trimmed, must equal "dlVers". The connection is closed on every
        /// return after BuildConnection.
        /// </summary>
        public static byte[] ReadFirmwareVer(TCPConnection m_tcpconnection)
        {
            byte[] buf = new byte[5000]; 

            if (!BuildConnection(m_tcpconnection))
            {
                return null;
            }

            m_tcpconnection.DataSend(String2ASC( "dlVers\n"));
            System.Threading.Thread.Sleep(100);
            Array.Clear(buf, 0, buf.Length); 
            try
            {
                buf = m_tcpconnection.TCPDataReceive(buf.Length);
                ASC2String(buf, 0, 7);
            }
            catch (Exception)
            {
                m_tcpconnection.TCPClose();
                return null;
            }
            if (ASC2String(buf, 0, 7).Trim() != "dlVers")
            {
                m_tcpconnection.TCPClose();
                return null;
            }
            m_tcpconnection.TCPClose();

            return buf;
        }

        public static EumGCType RecognizeGCType(string ipAddress)
        {
            // A UDP "hello" probe on port 55055 with 2-second send and receive limits. Any failure
            // gives UNKNOWN instead of an exception, and the socket is closed on every return.
            UDPConnection m_udpconnection = new UDPConnection(ipAddress, 55055);
            m_udpconnection.getUdpClient.Client.SendTimeout = 2000;
            m_udpconnection.getUdpClient.Client.ReceiveTimeout = 2000;
            try
            {
                m_udpconnection.UDPDataSend(String2ASC("hello\n"));
            }
            catch(Exception)
            {
                m_udpconnection.getUdpClient.Close();
                return EumGCType.UNKNOWN;
            }
            byte[] buf = new byte[1024];
            try
            {
                buf = m_udpconnection.UDPDataReceive(1024);
                // The model text is taken from bytes 52 to 83 of the reply. A reply shorter than
                // 84 bytes throws and so gives UNKNOWN.
                string model = ASC2String(buf, 52, 32);
                // "78" is tested first, so a model string containing both "78" and "5975T" is
                // classed as M78XX.
                if (model.Contains("78"))
                {
                    return EumGCType.M78XX;
                }
                else if (model.Contains("5975T"))
                {
                    return EumGCType.M5975T;
                }
                else
                {
                    return EumGCType.UNKNOWN;
                }

            }
            catch(Exception)
            {
                return EumGCType.UNKNOWN;
            }
            finally
            {
                m_udpconnection.getUdpClient.Close();
            }
        }

        /// <summary>
        /// Pushes a binary image to the controller in stages. It sends dType and waits for
        /// "&lt;dType&gt; + tag&gt; ", sends tag and waits for "+ size&gt; ", sends the image
        /// length and waits for "+ go!", then sends the bytes, follows the download lines, and
        /// finally sends "install". Each failure raises a status message, closes the connection,
        /// clears Helper.ConnectSign and returns false. Progress events are fired at 0, 3, 5, 10 to
        /// 95, 98 and 100.
        /// </summary>
        public static bool WriteToMTD(TCPConnection m_tcpconnection, byte[] bin, string tag, string dType)
        {

            byte[] buf = new byte[5000]; 
            string s = "";
            // The image length is sent as decimal text followed by a newline, for example
            // "123456\n".
            string strLength = bin.Length.ToString();

            if (!BuildConnection(m_tcpconnection))
            {
                return false;
            }
            
            UtilMessage("Start", UtilMessageType.MTD_Message);
            UtilMessage("0", UtilMessageType.MTD_Downloaded);

            // This 100-second limit covers the handshake and the download phase, which can take a
            // long time.
            m_tcpconnection.getSocket.ReceiveTimeout = 100000;

            m_tcpconnection.DataSend(String2ASC(dType + "\n"));
            System.Threading.Thread.Sleep(100);
            Array.Clear(buf, 0, buf.Length); 
            try
            {
                buf = m_tcpconnection.TCPDataReceive(buf.Length);
                s = ASC2String(buf, 0, 40);
            }
            catch (Exception)
            {
                UtilMessage(MtdResource.U_NoResponse, UtilMessageType.MTD_Message);
                m_tcpconnection.TCPClose();
                Helper.ConnectSign = false;
                return false;
            }

            // Only the first 30 characters are searched for the tag prompt. "not present" is
            // searched for in the first 100.
            if (!ASC2String(buf, 0, 30).Contains(dType + " + tag> "))
            {
                if (ASC2String(buf, 0, 100).Contains("not present")) 
                {
                    UtilMessage(MtdResource.U_ControllerNotPresent, UtilMessageType.MTD_Message);
                    m_tcpconnection.TCPClose();
                    Helper.ConnectSign = false;
                    return false;
                }
                else 
                {
                    UtilMessage(MtdResource.U_Unknown, UtilMessageType.MTD_Message);
                    m_tcpconnection.TCPClose();
                    Helper.ConnectSign = false;
                    return false;
                }
            }

            m_tcpconnection.DataSend(String2ASC(tag + "\n")); 
            UtilMessage("3", UtilMessageType.MTD_Downloaded);
            System.Threading.Thread.Sleep(50);
            Array.Clear(buf, 0, buf.Length); 
            try
            {
                buf = m_tcpconnection.TCPDataReceive(buf.Length);
                s = ASC2String(buf, 0, 30);
            }
            catch (Exception)
            {
                UtilMessage(MtdResource.U_NoResponse, UtilMessageType.MTD_Message);
                m_tcpconnection.TCPClose();
                Helper.ConnectSign = false;
                return false;
            }

            if (!ASC2String(buf, 0, 30).Contains(dType + " + size> ")) 
            {
                UtilMessage(MtdResource.U_Unknown, UtilMessageType.MTD_Message);
                m_tcpconnection.TCPClose();
                Helper.ConnectSign = false;
                return false;
            }

            m_tcpconnection.DataSend(String2ASC(strLength + "\n"));
            UtilMessage("5", UtilMessageType.MTD_Downloaded);
            System.Threading.Thread.Sleep(50);
            Array.Clear(buf, 0, buf.Length); 
            try
            {
                buf = m_tcpconnection.TCPDataReceive(buf.Length);
                s = ASC2String(buf, 0, 30);
            }
            catch (Exception)
            {
                UtilMessage(MtdResource.U_NoResponse, UtilMessageType.MTD_Message);
                m_tcpconnection.TCPClose();
                Helper.ConnectSign = false;
                return false;
            }

            if (!ASC2String(buf, 0, 30).Contains(dType + " + go!"))  
            {
                UtilMessage(MtdResource.U_Unknown, UtilMessageType.MTD_Message);
                m_tcpconnection.TCPClose();
                Helper.ConnectSign = false;
                return false;
            }

            UtilMessage(MtdResource.U_TransferData, UtilMessageType.MTD_Message);
            m_tcpconnection.DataSend(bin); 
            System.Threading.Thread.Sleep(100);

            try
            {
                // length is the total that the first line after the data reports, and current is
                // the latest "downloaded" count.
                long length = 0, current = 0;

                Array.Clear(buf, 0, buf.Length); 
                buf = m_tcpconnection.TCPDataReceiveUntilCharMeet(buf.Length, '\n');
                s = ASC2String(buf, 0, 100);
                string[] tmpStrs = s.Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries);
                // The total is the third space-separated token. A line with fewer tokens, or a
                // total of 0 (which divides by zero at the percentage step), ends in the generic
                // catch as a failed download.
                length = Int64.Parse(tmpStrs[2]);
                UtilMessage(MtdResource.U_Downloading, UtilMessageType.MTD_Message);
                UtilMessage("10", UtilMessageType.MTD_Downloaded);

                // Reads one newline-terminated line per pass. "failed" aborts, "checksum" ends the
                // transfer, and "downloaded" updates progress. Any other line is ignored.
                while(true)
                {
                    Array.Clear(buf, 0, buf.Length); 
                    buf = m_tcpconnection.TCPDataReceiveUntilCharMeet(buf.Length, '\n');
                    s = ASC2String(buf, 0, 100);
                    if (s.Contains("failed"))
                    {
                        throw new Exception();
                    }
                    else if (s.Contains("checksum"))
                    {
                        break;
                    }
                    else if (s.Contains("downloaded"))
                    {
                        string[] ss = s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        current = Int64.Parse(ss[2]);
                        // Maps download progress onto the 10–95 range using integer division. For
                        // example, current 500 of length 1000 gives 85×500/1000 = 42, plus 10, so
                        // 52. A complete download gives 95.
                        int percent = (int)((85*current/length) + 10);
                        UtilMessage(percent.ToString(), UtilMessageType.MTD_Downloaded);
                    }
                }

            }
            catch (System.Net.Sockets.SocketException)
            {
                // The SocketException catch comes first so that a socket error is reported as a
                // lost connection rather than as a general download failure.
                UtilMessage(MtdResource.U_DownloadFailedNoConnection, UtilMessageType.MTD_Message);
                m_tcpconnection.TCPClose();
                Helper.ConnectSign = false;
                return false;
            }
            catch (Exception)
            {
                UtilMessage(MtdResource.U_DonwloadFailed, UtilMessageType.MTD_Message);
                m_tcpconnection.TCPClose();
                Helper.ConnectSign = false;
                return false;
            }

            m_tcpconnection.DataSend(String2ASC("install\n"));
            UtilMessage(MtdResource.U_Install, UtilMessageType.MTD_Message);
            System.Threading.Thread.Sleep(200);

            // Installing is given up to 300 seconds per line.
            m_tcpconnection.getSocket.ReceiveTimeout = 300000;
            Array.Clear(buf, 0, buf.Length); 
            try
            {
                buf = m_tcpconnection.TCPDataReceiveUntilCharMeet(buf.Length, '\n');
                s = ASC2String(buf, 0, 30);
            }
            catch (Exception)
            {
                UtilMessage(MtdResource.U_NoResponse, UtilMessageType.MTD_Message);
                m_tcpconnection.TCPClose();
                Helper.ConnectSign = false;
                return false;
            }

            int cnt = 0;
            // Waits for up to 10 more lines for "<dType> + Done". A tenth line without it is
            // reported as a firmware error, not a timeout.
            while (!s.Contains(dType + " + Done") && cnt < 10)
            {
                // CheckPackageEnd searches the whole buffer from the previous read, not only its
                // end, for "Install failed".
                if (TelnetUtilities.CheckPackageEnd(buf, "Install failed"))
                {
                    UtilMessage(MtdResource.U_InstallFailed, UtilMessageType.MTD_Message);
                    m_tcpconnection.TCPClose();
                    Helper.ConnectSign = false;
                    return false;
                }
                Array.Clear(buf, 0, buf.Length); 
                try
                {
                    buf = m_tcpconnection.TCPDataReceiveUntilCharMeet(buf.Length, '\n');
                    s = ASC2String(buf, 0, 30);
                    cnt++;
                    if (cnt >= 10 && !s.Contains(dType + " + Done"))
                    {
                        UtilMessage(MtdResource.U_FirmwareError, UtilMessageType.MTD_Message);
                        m_tcpconnection.TCPClose();
                        Helper.ConnectSign = false;
                        return false;
                    }
                }
                catch (Exception)
                {
                    UtilMessage(MtdResource.U_NoResponse, UtilMessageType.MTD_Message);
                    m_tcpconnection.TCPClose();
                    Helper.ConnectSign = false;
                    return false;
                }
            }

            // An empty line is sent and its reply is read and discarded before the final wait.
            m_tcpconnection.DataSend(String2ASC("\n")); 
            System.Threading.Thread.Sleep(50);
            m_tcpconnection.TCPDataReceive(buf.Length);  
   
            UtilMessage(MtdResource.U_UpdateBeforeFinish, UtilMessageType.MTD_Message);
            UtilMessage("98", UtilMessageType.MTD_Downloaded);
            // Blocks the calling thread for a fixed 40 seconds before reporting completion.
            System.Threading.Thread.Sleep(40000);
            UtilMessage(MtdResource.U_UpdateFinish, UtilMessageType.MTD_Message);
            UtilMessage("100", UtilMessageType.MTD_Downloaded);

            return true;
        }

        /// <summary>
        /// Sends mtd_type_str exactly as given, so it must carry its own newline, as the MTDType
        /// constants do. The reply must begin with the Header token and have "0" as its third
        /// token. For example, typeM is 13 characters long, so 17 are read, and a reply beginning
        /// "setMTDType M 0" splits into [setMTDType, M, 0] and passes. The connection is closed on
        /// every return after BuildConnection.
        /// </summary>
        public static bool SetMTDType(TCPConnection m_tcpconnection, string mtd_type_str)
        {
            byte[] buf = new byte[5000]; 
            string s = "";

            if (!BuildConnection(m_tcpconnection))
            {
                return false;
            }

            m_tcpconnection.getSocket.ReceiveTimeout = 5000;
            try
            {
                m_tcpconnection.DataSend(String2ASC(mtd_type_str));
                System.Threading.Thread.Sleep(100);

                buf = m_tcpconnection.TCPDataReceive(buf.Length);
                // If the reply holds fewer than Length + 4 bytes, ASC2String throws, and the catch
                // turns this into false.
                s = ASC2String(buf, 0, mtd_type_str.Length + 4);

                string[] ss = s.Split(new char[]{' ', '\n', '\r', '\0'},
                    StringSplitOptions.RemoveEmptyEntries);
                if ( ss.Length < 3 
                    || ss[0] != MTDType.Header
                    || ss[2] != "0")  
                {
                    m_tcpconnection.TCPClose();
                    return false;
                }
            }
            catch(Exception)
            {
                m_tcpconnection.TCPClose();
                return false;
            }
            m_tcpconnection.TCPClose();
            return true;
        }

        /// <summary>
        /// Widens each byte to the char with the same numeric value, for the range from index to
        /// index+length−1. A length of 0 returns "". A range that runs past the array throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static string ASC2String(byte[] ASCArray, int index, int length) 
        {

            string str = "";
            for (int i = index; i < (length + index) ; i++)
            {
                str = str + (char)ASCArray[i];
            }
            return str;
        }

        /// <summary>
        /// Keeps only the low 8 bits of each char, so characters above U+00FF lose their high byte,
        /// for example U+0100 becomes 0. The result has one byte per char.
        /// </summary>
        public static byte[] String2ASC(string s)
        {
            char[] str = s.ToCharArray();
            byte[] ba = new byte[s.Length];

            for (int i = 0; i < s.Length; i++)
            {
                ba[i] = (byte)(str[i]);
            }
            return ba;
        }

        /// <summary>
        /// Header is the token a SetMTDType reply must start with. typeM and typeA are complete
        /// commands, newline included, to pass to SetMTDType.
        /// </summary>
        public class MTDType
        {
            public const string Header = "setMTDType";
            public const string typeM = "setMTDType M\n";
            public const string typeA = "setMTDType A\n";
        }

        /// <summary>
        /// Values passed as dType to WriteToMTD. All four 7820 names share one command and all four
        /// 75T names share another, so the choice between them only selects the device family.
        /// </summary>
        public class DownloadType
        {

            public const string MTDLogic7820 = "dlInjF";
            public const string MTDUI7820 = "dlInjF";
            public const string MTDRes7820 = "dlInjF";
            public const string MTDFPGA7820 = "dlInjF";

            public const string MTDLogic75T = "dlInjB";
            public const string MTDUI75T = "dlInjB";
            public const string MTDRes75T = "dlInjB";
            public const string MTDFPGA75T = "dlInjB";
        }

        /// <summary>
        /// An interactive console loop that relays typed lines to one TCP session on port 9101. It
        /// also holds the buffer search helpers that WriteToMTD uses.
        /// </summary>
        internal class TelnetUtilities
        {
            /// <summary>
            /// The single open session. null means no session, which CommandLine uses to decide
            /// whether to show the prompt and whether to forward unknown lines.
            /// </summary>
            private static TCPConnection tcpConn;
            /// <summary>
            /// Runs until "quit". Commands are matched after trimming and lowercasing. "upload" and
            /// "download" do nothing here. Any other line is sent raw only when a session is open.
            /// </summary>
            public static void CommandLine()
            {
                while (true)
                {
                    if (tcpConn == null)
                    {
                        Console.Write("Frit>");
                    }
                    string cmdLine = Console.ReadLine();
                    switch (cmdLine.ToLower().Trim())
                    {
                        case "quit":
                            return;
                        case "telnet":
                            Telnet();
                            break;
                        case "disconnect":
                            Disconnect();
                            break;
                        case "upload":
                            break;
                        case "download":
                            break;
                        default:
                            if (tcpConn != null)
                            {
                                SendCommand(cmdLine);
                            }
                            else
                            {
                                Console.WriteLine("Don't know how to deal with " + cmdLine);
                            }
                            break;
                    }
                }
            }

            /// <summary>
            /// Refuses to start while a session is open. tcpConn is assigned before Connect so that
            /// the catch can close a half-open connection and reset the field, which lets a later
            /// attempt start clean. The greeting is read once, up to 10 KB.
            /// </summary>
            public static void Telnet()
            {
                if (tcpConn != null)
                {
                    Console.WriteLine("Please disconnect from current session!");
                    return;
                }
                try
                {
                    Console.Write("Address: ");
                    tcpConn = new TCPConnection(Console.ReadLine(), 9101);
                    tcpConn.Connect();
                    byte[] buf = new Byte[1024 * 10];
                    int length = tcpConn.TcpDataReceive(buf);
                    string response = System.Text.Encoding.ASCII.GetString(buf, 0, length);
                    Console.Write(response);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error: " + e.Message);
                    if (tcpConn != null)
                    {
                        tcpConn.TCPClose();
                    }
                    tcpConn = null;
                }

            }

            public static void Disconnect()
            {
                if (tcpConn != null)
                {
                    tcpConn.TCPClose();
                    tcpConn = null;
                }
            }

            /// <summary>
            /// Requires an open tcpConn, which CommandLine checks before calling. It appends a
            /// newline and prints a single reply read of up to 10 KB.
            /// </summary>
            public static void SendCommand(string cmdLine)
            {
                byte[] buf = System.Text.Encoding.ASCII.GetBytes(cmdLine + "\n");
                tcpConn.DataSend(buf);
                byte[] buf2 = new Byte[1024 * 10];
                int length = tcpConn.TcpDataReceive(buf2);
                string response = System.Text.Encoding.ASCII.GetString(buf2, 0, length);
                Console.Write(response);
            }

            /// <summary>
            /// Gathers up to 10 reads into one 10 KB buffer, passing the running byte total as the
            /// offset. It stops early once "ulFrit + checksum" appears anywhere in the buffer. The
            /// returned array is the full buffer, including any unused tail.
            /// </summary>
            public static byte[] Download(TCPConnection tcpConnection)
            {
                byte[] buf = new Byte[1024 * 10];
                int temp = 0;
                int cnt = 0;
                while (cnt < 10)
                {
                    int length = tcpConnection.TcpDataReceive(buf, temp);
                    temp += length;
                    cnt++;

                    if (CheckPackageEnd(buf, "ulFrit + checksum"))
                    {
                        break;
                    }
                }
                return buf;
            }

            /// <summary>
            /// Despite its name, it reports whether s occurs anywhere in buf. It tries each end
            /// position i from the last index downward and compares s right-aligned there. For
            /// example, with buf "abcX\0\0" and s "cX", positions 5 and 4 fail and position 3
            /// matches. An empty s never sets b and yields false. A buf shorter than s also yields
            /// false.
            /// </summary>
            public static bool CheckPackageEnd(byte[] buf, string s)
            {
                byte[] bufEnd = System.Text.Encoding.ASCII.GetBytes(s);
                if (bufEnd.Length > buf.Length)
                {
                    return false;
                }
                for (int i = buf.Length - 1; i >= 0; i--)
                {
                    bool b = false;
                    int j = i;
                    // Stops once fewer than s.Length bytes remain up to and including index i,
                    // because no match can fit.
                    if (j < bufEnd.Length - 1)
                    {
                        return false;
                    }
                    for (int k = bufEnd.Length - 1; k >= 0; k--)
                    {
                        if (bufEnd[k] != buf[j--])
                        {
                            b = false;
                            break;
                        }
                        else
                        {
                            b = true;
                        }
                    }
                    if (b)
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Uses the same backward scan as CheckPackageEnd but returns a number. For a match
            /// whose last byte is at index i, it returns i minus s.Length. For "cX" ending at index
            /// 3, that is 1.
            /// </summary>
            public static int CheckStringInPackage(byte[] buf, string s)
            {
                byte[] checkBuf = System.Text.Encoding.ASCII.GetBytes(s);
                int tmp = 0;
                for (int i = buf.Length - 1; i >= 0; i--)
                {
                    bool b = false;
                    int j = i;
                    if (j < checkBuf.Length - 1)
                    {
                        return tmp;
                    }
                    for (int k = checkBuf.Length - 1; k >= 0; k--)
                    {
                        if (checkBuf[k] != buf[j--])
                        {
                            b = false;
                            break;
                        }
                        else
                        {
                            b = true;
                            tmp = i - s.Length;
                        }
                    }
                    if (b)
                    {
                        return tmp;
                    }
                }
                return tmp;
            }
        }
    }
}
