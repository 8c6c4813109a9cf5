using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// A module's serial side for one test, at the far end of a pseudo-terminal: PortName is the
    /// port to open. It answers each line it reads from a table and keeps the lines it got; a line
    /// the table lacks gets no answer.
    /// </summary>
    sealed class SerialPeer : IDisposable
    {
        [DllImport("libc", SetLastError = true)]
        static extern int posix_openpt(int flags);
        [DllImport("libc")]
        static extern int grantpt(int fd);
        [DllImport("libc")]
        static extern int unlockpt(int fd);
        [DllImport("libc")]
        static extern IntPtr ptsname(int fd);
        [DllImport("libc")]
        static extern int open(string path, int flags);
        [DllImport("libc")]
        static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")]
        static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")]
        static extern int close(int fd);

        const int O_RDWR = 2, O_NOCTTY = 0x100;
        readonly int master;
        // Held open so that the master does not read as hung up while the port is closed.
        readonly int slave;
        readonly Dictionary<string, string> answers;
        readonly Thread thread;
        public readonly List<string> Received = new List<string>();

        public SerialPeer(Dictionary<string, string> answers)
        {
            this.answers = answers;
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
            {
                throw new InvalidOperationException("no pseudo-terminal: " + Marshal.GetLastWin32Error());
            }
            PortName = Marshal.PtrToStringAnsi(ptsname(master));
            slave = open(PortName, O_RDWR | O_NOCTTY);
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        public string PortName { get; private set; }

        void Serve()
        {
            StringBuilder line = new StringBuilder();
            byte[] b = new byte[1];
            while ((long)read(master, b, (IntPtr)1) == 1)
            {
                if (b[0] == '\r')
                {
                    continue;
                }
                if (b[0] != '\n')
                {
                    line.Append((char)b[0]);
                    continue;
                }
                string answer;
                lock (Received)
                {
                    Received.Add(line.ToString());
                }
                if (answers.TryGetValue(line.ToString(), out answer))
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(answer);
                    write(master, bytes, (IntPtr)bytes.Length);
                }
                line.Clear();
            }
        }

        /// <summary>
        /// The reader ends once no one holds the port open; only then is the master closed, so
        /// that it never reads from a pseudo-terminal that reuses the number.
        /// </summary>
        public void Dispose()
        {
            close(slave);
            thread.Join(5000);
            close(master);
        }
    }
}
