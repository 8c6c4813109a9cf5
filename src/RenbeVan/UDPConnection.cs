/*
 * Wraps a UdpClient tied to one remote address and port, for sending datagrams and receiving them
 * with a blocking call.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace RenbeVan
{
	public class UDPConnection
	{
		private int port;

		private string ipaddress;

		private UdpClient udpclient;

		public UdpClient getUdpClient => udpclient;

		public bool messageReceived;

		private int receiveTimeout = 30;

		public UDPConnection(string address, int portnum)
		{
			try
			{
				IPEndPoint iPEndPoint = new IPEndPoint(IPAddress.Parse(address), portnum);
				port = portnum;
				ipaddress = address;
				// The host/port constructor connects the client to this endpoint, so Send needs no
				// destination; IPAddress.Parse above throws first on a malformed address.
				udpclient = new UdpClient(ipaddress, port);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		public int UDPDataSend(byte[] buf)
		{
			try
			{
				return getUdpClient.Send(buf, buf.Length);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		public byte[] UDPDataReceive(int bufSize)
		{
			IPEndPoint remoteEP = new IPEndPoint(IPAddress.Parse(ipaddress), port);

			try
			{
				// Blocks until a datagram arrives; remoteEP is then overwritten with the sender's
				// endpoint.
				return getUdpClient.Receive(ref remoteEP);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}
	}
}
