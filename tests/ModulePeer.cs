/*
 * Stands in for a module's network side on loopback. A background thread accepts one TCP
 * connection at a time and runs a session on it from a shared answer table, and an optional second
 * thread answers one UDP probe with a model name. Console builds the table for the banner and
 * version queries, and Flash extends it with the image download dialogue. Disposing stops the
 * listener, which makes the blocked accept throw and ends the serving thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// A module's console on a loopback port for one test: it sends the banner, then answers each
    /// line it reads from a table. After an answer ending in "go!" it reads as many bytes as the
    /// last number it was sent and answers "data". A line the table maps to null resets the
    /// connection; a line the table lacks gets no answer.
    /// </summary>
    sealed class ModulePeer : IDisposable
    {
        public const string Address = "127.0.0.2";
        readonly TcpListener listener;
        readonly UdpClient probe;
        readonly Dictionary<string, string> answers;

        public ModulePeer(Dictionary<string, string> answers, int port = 0, string model = null)
        {
            this.answers = answers;
            listener = new TcpListener(IPAddress.Parse(Address), port);
            // ReuseAddress lets a later test bind the fixed port 9101 again while an earlier
            // connection's socket still lingers.
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            // Background threads do not keep the test process alive while blocked in accept or
            // receive.
            new Thread(Serve) { IsBackground = true }.Start();
            if (model != null)
            {
                probe = new UdpClient(new IPEndPoint(IPAddress.Parse(Address), 55055));
                new Thread(() => AnswerProbe(model)) { IsBackground = true }.Start();
            }
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// The banner's "go", the version list with the given seventh line, and the empty line.
        /// </summary>
        public static Dictionary<string, string> Console(string versions = "G4370A L1 U1 R1 F1")
        {
            // The empty key answers a bare newline with the prompt.
            return new Dictionary<string, string>
            {
                { "go", "MANUF> " },
                { "dlVers", "dlVers\n%% 1\n%% 2\n%% 3\n%% 4\n%% 5\n%% CPTD4370:  Versions :  " + versions + "\nMANUF> " },
                { "", "MANUF> " },
            };
        }

        /// <summary>
        /// The console that also takes one 4-byte image with this tag through dlInjF.
        /// </summary>
        public static Dictionary<string, string> Flash(string tag)
        {
            Dictionary<string, string> answers = Console();
            answers["dlInjF"] = "dlInjF + tag> ";
            answers[tag] = "dlInjF + size> ";
            answers["4"] = "dlInjF + go!";
            answers["data"] = "dlInjF + 4 bytes\ndlInjF + 2 downloaded\ndlInjF + 4 downloaded\ndlInjF + checksum 10\n";
            answers["install"] = "dlInjF + Done\n";
            return answers;
        }

        void Serve()
        {
            try
            {
                while (true)
                {
                    using (Socket socket = listener.AcceptSocket())
                    {
                        Session(socket);
                    }
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        void Session(Socket socket)
        {
            socket.Send(Encoding.ASCII.GetBytes("Say the magic word! "));
            long size = 0;
            string line;
            while ((line = ReadLine(socket)) != null)
            {
                long.TryParse(line, out size);
                if (!Answer(socket, line))
                {
                    // Returning disposes the socket, which with zero linger resets the connection.
                    return;
                }
                if (answers.ContainsKey(line) && answers[line].EndsWith("go!"))
                {
                    byte[] data = new byte[size];
                    // Receive may return fewer bytes than asked, so it loops until all size bytes
                    // have arrived.
                    for (int read = 0; read < size; read += socket.Receive(data, read, data.Length - read, SocketFlags.None))
                    {
                    }
                    if (!Answer(socket, "data"))
                    {
                        return;
                    }
                }
            }
        }

        bool Answer(Socket socket, string key)
        {
            string answer;
            if (!answers.TryGetValue(key, out answer))
            {
                return true;
            }
            if (answer == null)
            {
                // A zero-timeout linger makes closing the socket send a reset instead of a normal
                // shutdown.
                socket.LingerState = new LingerOption(true, 0);
                return false;
            }
            socket.Send(Encoding.ASCII.GetBytes(answer));
            return true;
        }

        static string ReadLine(Socket socket)
        {
            // Reading one byte at a time never consumes bytes past the newline, so raw image data
            // after go! stays for Session to read.
            StringBuilder line = new StringBuilder();
            byte[] b = new byte[1];
            while (socket.Receive(b) == 1)
            {
                if (b[0] == '\n')
                {
                    return line.ToString();
                }
                line.Append((char)b[0]);
            }
            // Reached when the client has closed its side.
            return null;
        }

        void AnswerProbe(string model)
        {
            try
            {
                IPEndPoint sender = null;
                probe.Receive(ref sender);
                // The reply is 84 bytes, zero apart from the model's ASCII text starting at offset
                // 52; only the first probe is answered.
                byte[] reply = new byte[84];
                Encoding.ASCII.GetBytes(model).CopyTo(reply, 52);
                probe.Send(reply, reply.Length, sender);
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            // Stopping the listener ends Serve; closing the probe ends a receive that is still
            // waiting.
            listener.Stop();
            if (probe != null)
            {
                probe.Close();
            }
        }
    }
}
