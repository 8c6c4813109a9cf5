// Stand-in for the module (MTD): its TCP console on port 9101. Each step is answered in one
// write, since the panel reads most steps with one receive.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MtdDevice
{
    static class ModuleConsole
    {
        const string Prompt = "MANUF> ";

        public static void Serve(IPAddress address)
        {
            TcpListener listener = new TcpListener(address, 9101);
            listener.Start();
            Console.WriteLine("MtdDevice: console on {0}:9101, probe on {0}:55055", address);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Session(client)) { IsBackground = true }.Start();
            }
        }

        static void Session(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    Write(stream, "Say the magic word! ");
                    if (ReadLine(stream) != "go")
                    {
                        return;
                    }
                    Write(stream, Prompt);
                    string line;
                    while ((line = ReadLine(stream)) != null)
                    {
                        if (line == "dlInjF" || line == "dlInjB")
                        {
                            Download(stream, line);
                        }
                        else if (line == "dlVers")
                        {
                            Write(stream, Versions() + Prompt);
                        }
                        else if (line == "setMTDType M" || line == "setMTDType A")
                        {
                            Console.WriteLine(line);
                            Write(stream, line + " 0\n" + Prompt);
                        }
                        else
                        {
                            Write(stream, (line == "" ? "" : line + ": unknown command\n") + Prompt);
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// The seventh line carries the module's type and its logic, UI, resource and FPGA
        /// versions from character 26 on.
        /// </summary>
        static string Versions()
        {
            StringBuilder lines = new StringBuilder("dlVers\n");
            for (int slot = 1; slot <= 5; slot++)
            {
                lines.AppendFormat("%% CPTD43{0}0:  Versions :  not present\n", slot);
            }
            lines.AppendFormat("%% CPTD4370:  Versions :  {0} {1} {2} {3} {4}\n", Program.Setting("type"),
                Program.Setting("logic"), Program.Setting("ui"), Program.Setting("resource"), Program.Setting("fpga"));
            return lines.ToString();
        }

        /// <summary>
        /// Tag, size, the image's bytes and install, as dlInjF and dlInjB take them.
        /// </summary>
        static void Download(NetworkStream stream, string command)
        {
            Write(stream, command + " + tag> ");
            string tag = ReadLine(stream);
            Write(stream, command + " + size> ");
            long size = long.Parse(ReadLine(stream));
            Write(stream, command + " + go!");

            byte[] chunk = new byte[4096];
            long received = 0, checksum = 0;
            while (received < size)
            {
                int count = stream.Read(chunk, 0, (int)Math.Min(chunk.Length, size - received));
                if (count == 0)
                {
                    return;
                }
                if (received == 0)
                {
                    Write(stream, command + " + " + size + " bytes to receive\n");
                }
                for (int i = 0; i < count; i++)
                {
                    checksum += chunk[i];
                }
                received += count;
                Write(stream, command + " + " + received + " downloaded\n");
            }
            Write(stream, command + " + checksum " + checksum + "\n");
            Console.WriteLine("{0} {1} {2} bytes checksum {3}", command, tag, received, checksum);

            if (ReadLine(stream) == "install")
            {
                Write(stream, command + " + Done\n");
            }
        }

        internal static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b < 0)
                {
                    return null;
                }
                if (b != '\r')
                {
                    line.Append((char)b);
                }
            }
            return line.ToString();
        }

        static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
