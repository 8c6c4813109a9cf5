// Stand-in for the module (MTD): its serial side, on standard input and output (a pty that socat
// hands on stands for the wire). Each answer is one line in one write; it reports on standard
// error, since standard output is the wire.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace MtdDevice
{
    static class SerialSide
    {
        public static void Serve()
        {
            Stream input = Console.OpenStandardInput();
            Stream output = Console.OpenStandardOutput();
            int records = 0, bytes = 0;
            bool checksumError = false;
            string line;
            while ((line = ModuleConsole.ReadLine(input)) != null)
            {
                string answer = null;
                if (line == "dvcVer")
                {
                    answer = string.Format("rp:dvcVer {0} {1} {2} 0 {3}.", Program.Setting("logic"),
                        Program.Setting("ui"), Program.Setting("resource"), Program.Setting("fpga"));
                }
                else if (line == "dvcConfig")
                {
                    string type = Program.Setting("type");
                    answer = "rp:dvcConfig 0 " + type.Substring(type.Length - 1) + " 0";
                }
                else if (line == "00XXflash_Reset")
                {
                    answer = "XX00flash_Reset";
                }
                else if (line == "00XXflash_Init")
                {
                    records = bytes = 0;
                    checksumError = false;
                    answer = "XX00flash_Init 0";
                }
                else if (line == "00XXflash_Check")
                {
                    Console.Error.WriteLine("flash_Check: {0} records, {1} data bytes{2}", records, bytes,
                        checksumError ? ", checksum error" : "");
                    answer = "XX00flash_Check," + (checksumError ? "104" : "0");
                }
                else if (line == "00XXflash_Program")
                {
                    answer = "XX00flash_Program 0";
                }
                else if (line.StartsWith("00XXS"))
                {
                    records++;
                    int dataBytes = DataBytes(line.Substring(4));
                    checksumError |= dataBytes < 0;
                    bytes += Math.Max(dataBytes, 0);
                }
                if (answer != null)
                {
                    byte[] reply = Encoding.ASCII.GetBytes(answer + "\n");
                    output.Write(reply, 0, reply.Length);
                    output.Flush();
                }
            }
        }

        /// <summary>
        /// The data bytes of an S-record, or -1 when its length or checksum is wrong: the count,
        /// address, data and checksum bytes add up to 0xFF.
        /// </summary>
        static int DataBytes(string record)
        {
            int type = record.Length >= 4 ? "0123456789".IndexOf(record[1]) : -1;
            int count;
            if (type < 0 || !int.TryParse(record.Substring(2, 2), NumberStyles.HexNumber, null, out count)
                || record.Length != 4 + 2 * count)
            {
                return -1;
            }
            int sum = 0;
            for (int i = 2; i < record.Length; i += 2)
            {
                int value;
                if (!int.TryParse(record.Substring(i, 2), NumberStyles.HexNumber, null, out value))
                {
                    return -1;
                }
                sum += value;
            }
            // Address bytes of S0 to S9.
            int addressBytes = "2234023432"[type] - '0';
            return (sum & 0xFF) == 0xFF ? count - addressBytes - 1 : -1;
        }
    }
}
