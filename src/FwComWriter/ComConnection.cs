/*
 * Wraps a serial port so callers can configure it, open it, write byte frames and read a reply
 * frame that ends with a newline. Settings come from the two-argument constructor or Reset, and
 * Open must succeed before DataSend or ComDataReceive. Timeout sets the port's read timeout only.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

namespace FwComWriter
{
    public class ComConnection
    {
        private SerialPort _serialport;

        public ComConnection()
        {
            _serialport = new SerialPort();
        }

        public string Portname { get { return _serialport.PortName; } }
        public bool Alive { get { return _serialport.IsOpen; } }
        public int Timeout { get { return _serialport.ReadTimeout; } set { _serialport.ReadTimeout = value; } }

        public ComConnection(string name, int baudrate)
        {
            _serialport = new SerialPort();
            _serialport.PortName = name;
            _serialport.BaudRate = baudrate;
        }

        /// <summary>
        /// Parity and stop bits are given as enum member names, such as "None" or "One". An unknown
        /// name makes Enum.Parse throw.
        /// </summary>
        public void Reset(string name, int baud, string parity, int dbits, string sbits)
        {
            _serialport.PortName = name;
            _serialport.BaudRate = baud;
            _serialport.Parity = (Parity)Enum.Parse(typeof(Parity), parity);
            _serialport.DataBits = dbits;
            _serialport.StopBits = (StopBits)Enum.Parse(typeof(StopBits), sbits);
        }

        /// <summary>
        /// If the port is already open, Open skips opening it and still returns true. Failures when
        /// opening pass to the caller.
        /// </summary>
        public Boolean Open()
        {
            try
            {
                if (!_serialport.IsOpen)
                {
                    _serialport.Open();
                }
                return true;
            }
            catch 
            {
                throw;
            }
        }

        /// <summary>
        /// Any exception from closing is swallowed, so Close never reports a failure.
        /// </summary>
        public void Close()
        {
            if (_serialport != null)
            {
                try
                {
                    if (_serialport.IsOpen)
                    {
                        _serialport.Close();
                    }
                }
                catch
                {
                }
            }
        }

        public void DataSend(byte[] sendbuf)
        {
            try
            {
                _serialport.Write(sendbuf, 0, sendbuf.Length);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Reads at most two chunks. If the first read ends in byte 10, it returns at once.
        /// Otherwise it waits 200 ms and appends a second read after the first. For example, with a
        /// 64-byte buffer, 10 bytes without a newline followed by 6 more returns 16.
        /// </summary>
        public Int32 ComDataReceive(byte[] buf)
        {
            int length = buf.Length;  //get buf length
            int n1 = -1;
            int n2 = -1;
            try
            {
                n1 = _serialport.Read(buf, 0, length);  //the first message from MTD
                //judge whether is the final character of a frame
                //we set buf[] use '\n' for the frame end indicator
                if (buf[n1 - 1] == 10)
                    return n1;

                Thread.Sleep(200);
                n2 = _serialport.Read(buf, n1, length - n1);      //the second message from MTD
                if (n2 > 0)
                    return (n1 + n2);
                else
                    return n1;
            }
            catch (Exception)
            {
                // If the second read times out, the bytes from the first read are still returned.
                // A failure before any data arrives returns -1.
                if (n1 > 0)
                    return n1;
                else
                    return -1;
            }
        }
    }
}
