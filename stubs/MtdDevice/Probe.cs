// Stand-in for the module (MTD): the GC's UDP probe on port 55055.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MtdDevice
{
    static class Probe
    {
        /// <summary>
        /// Answers "hello" with 84 bytes that carry the GC's model name at bytes 52..83.
        /// </summary>
        public static void Serve(IPAddress address)
        {
            using (UdpClient udp = new UdpClient(new IPEndPoint(address, 55055)))
            {
                while (true)
                {
                    IPEndPoint sender = null;
                    byte[] request = udp.Receive(ref sender);
                    if (Encoding.ASCII.GetString(request).Trim() != "hello")
                    {
                        continue;
                    }
                    byte[] reply = new byte[84];
                    byte[] model = Encoding.ASCII.GetBytes(Program.Setting("model"));
                    Array.Copy(model, 0, reply, 52, Math.Min(model.Length, 32));
                    udp.Send(reply, reply.Length, sender);
                }
            }
        }
    }
}
