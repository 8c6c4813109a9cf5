/*
 * Wraps one IPv4 TCP socket to an instrument at a fixed address and port. The socket is created
 * with the object, connected by Connect or BeginTCPConnect, used by the send and receive methods,
 * and closed by TCPClose. After that close, another session needs a new TCPConnection, which is
 * why FirmwareReleaseMTD builds a new one for its update thread. Every method except TCPClose
 * passes socket errors on to its caller.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RenbeVan
{
    /// <summary>
    /// TCP connection to the instrument.
    /// </summary>
    public class TCPConnection
    {
        private int port;
        private IPAddress ipaddress;
        /// <summary>
        /// Created together with the object as an IPv4 stream socket, so an IPv6 address cannot be
        /// connected with it.
        /// </summary>
        private Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

        public TCPConnection(string address, int portnum)
        {
            try
            {
                // Only trailing whitespace is trimmed; a string that does not parse throws
                // FormatException to the caller.
                ipaddress = IPAddress.Parse(address.TrimEnd());
                port = portnum;
            }
            catch 
            {
                throw;
            }
        }

        public Socket getSocket
        {
            get { return s; }
        }

        /// <summary>
        /// Starts an asynchronous connect to the stored endpoint; callback runs with state when the
        /// connect finishes.
        /// </summary>
        public void BeginTCPConnect(AsyncCallback callback, object state)
        {
            IPEndPoint ipep = new IPEndPoint(ipaddress, port);
            try
            {
                s.BeginConnect(ipep, callback, state);
            }
            catch (Exception ie)
            {
                throw ie;
            }
        }

        public void Connect()
        {
            IPEndPoint ipep = new IPEndPoint(ipaddress, port);
            try
            {
                s.Connect(ipep);
            }
            catch (Exception ie)
            {
                throw ie;
            }
        }


        /// <summary>
        /// Close and free resources
        /// </summary>
        public void TCPClose()
        {
            // On a socket that is already closed, SetSocketOption throws and the empty catch
            // swallows it, leaving Helper.ConnectSign as it was. A second call therefore does
            // nothing.
            if (s != null)
            {
                try
                {
                    s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 1000);



                    s.Close();
                    Helper.ConnectSign = false;
                }
                catch { }
            }
        }

        /// <summary>
        /// Send 
        /// </summary>
        /// <param name="sendbuf"></param>
        public void DataSend(byte[] sendbuf)
        {
            IPEndPoint ipep = new IPEndPoint(ipaddress, port);

            try
            {
                s.SendTo(sendbuf, ipep);
            }
            catch (Exception ie)
            {
                throw ie;
            }
        }

        public void TCPDataBeginSend(TCPConnection connection, byte[] buf, int offset, int size, AsyncCallback callback, object state)
        {
            try
            {
                s.BeginSend(buf, offset, size, SocketFlags.None, callback, state);
            }
            catch (Exception ie)
            {
                throw ie;
            }
        }

        /// <summary>
        /// Receive data until the flag character is met.
        /// </summary>
        /// <param name="bufSize">Length of Data</param>
        /// <returns></returns>
        public byte[] TCPDataReceiveUntilCharMeet(int bufSize, char flag)
        {
            // Reads one byte per call. For example, with bufSize 8, incoming "OK\n" and flag '\n',
            // buf becomes 'O','K','\n' followed by five zeros. The flag byte is stored but offset
            // does not move past it, and a char flag above 255 can never match a byte.
            byte[] buf = new byte[bufSize];

            try
            {
                int resp = -1;
                int offset = 0;
                // Stops once bufSize − 1 bytes are stored, so the last byte of buf is never
                // written by this loop.
                while (offset < bufSize - 1)
                {
                    resp = s.Receive(buf, offset, 1, SocketFlags.None);
                    if (resp <= 0)
                    {
                        break;
                    }
                    if (buf[offset] == flag)
                    {
                        break;
                    }
                    offset += resp;
                }
            }
            catch (Exception ie)
            {
                throw ie;
            }
            return buf;
        }

        public String TCPReadline()
        {
            try
            {
                // Reads one byte at a time, so nothing past the line is taken from the socket. The
                // line comes without its "\n" or "\r\n"; null means the peer closed first.
                NetworkStream ns = new NetworkStream(s);
                MemoryStream line = new MemoryStream();
                int b;
                while ((b = ns.ReadByte()) != -1 && b != '\n')
                {
                    line.WriteByte((byte)b);
                }
                if (b == -1 && line.Length == 0)
                {
                    return null;
                }
                // The bytes are decoded together once the line ends, so a multi-byte UTF-8
                // character is never split.
                return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Receive a specific length of data.
        /// </summary>
        /// <param name="bufSize">Length of Data</param>
        /// <returns></returns>
        public byte[] TCPDataReceive(int bufSize)
        {
            byte[] buf = new byte[bufSize];

            try
            {
                // A single Receive call may fill less than bufSize. The rest of buf stays zero,
                // and the count read is not returned.
                s.Receive(buf, 0, bufSize, SocketFlags.None);
            }
            catch (Exception ie)
            {
                throw ie;
            }
            return buf;
        }

        /// <summary>
        /// Receive from the server into buf, up to its length.
        /// </summary>
        /// <param name="buf"></param>
        /// <returns></returns>
        public int TcpDataReceive(byte[] buf)
        {
            // Returns the number of bytes read, which is 0 when the peer has closed the
            // connection.
            return TcpDataReceive(buf, 0);
        }

        public int TcpDataReceive(byte[] buf, int offset)
        {
            if (buf == null) return -1;

            try
            {
                // Fills from offset to the end of buf. For example, a 10-byte buffer with offset 4
                // takes at most 6 bytes.
                int resp = s.Receive(buf, offset, buf.Length - offset, SocketFlags.None);
                return resp;
            }
            catch (Exception ie)
            {
                throw ie;
            }
        }
    }

}
