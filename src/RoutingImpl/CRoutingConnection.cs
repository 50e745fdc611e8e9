using System;
using System.Net;
using System.Threading;
using System.Net.Sockets;
using Cyteza.EibnetIp.CoreImpl;
using Cyteza.EibnetIp.Types;
using Cyteza.cEMI;

namespace Cyteza.EibnetIp.RoutingImpl
{
	/// <summary>
	/// Implementation of client side of a EIBnet/IP Routing connection.
	/// 
	/// This class is not intended for direct use! For usage hints
	/// see InstanceRouting.
	/// </summary>
	public class CRoutingConnection
	{
		#region EventHandler Declarations 
		public delegate void cEmiDataHandler(System.Net.IPEndPoint SourceIPEP, cEmiTelegram Telegram);
		public delegate void RoutingLostMessageHandler(System.Net.IPEndPoint SourceIPEP, byte DeviceState, int NumberOfLostMessages);
		#endregion

		#region Declarations and Constructors



		#region Attributes and Properties for common properties independent of connection wether open or closed

		protected System.Threading.Thread m_ReceiveThread;
		protected System.Net.Sockets.Socket m_RoutingSocket;
		protected System.Net.IPEndPoint m_groupEP;

		protected IPAddress m_LocalInterfaceAddress = CEibnetIpConnection.GetDefaultLocalIpAddress();

		/// <summary>
		/// Long-form IP address of interface to bind to, e.g. "192.168.1.2"
		/// Default is the default local IP address.
		/// </summary>
		public IPAddress LocalInterfaceAddress
		{
			get{return m_LocalInterfaceAddress;}
			set{m_LocalInterfaceAddress = value;}
		}

		protected IPAddress m_RoutingMulticastAddress = Constants.EibnetMCAddr;

		/// <summary>
		/// Multicast IP address of this Routing Connection
		/// </summary>
		public IPAddress RoutingMulticastAddress
		{
			get{return m_RoutingMulticastAddress;}
			set{
				// The group address is used only in Enable, so a change while enabled takes effect
				// only through a restart.
				if(!m_RoutingMulticastAddress.Equals(value))
				{
					/* Reopen connection if IP address needs change */
					if(Enabled)
					{
						Disable();
						m_RoutingMulticastAddress = value;
						Enable();
					}
					else
					{
						m_RoutingMulticastAddress = value;
					}
				}
			}
		}


		#endregion
		#region Attributes and Properties for private use only

		protected bool m_bOpen;

		/// <summary>
		/// Gets bool if connection to router/server is opened
		/// </summary>
		public bool Enabled
		{
			get{return m_bOpen;}
		}
		#endregion



		#endregion

		#region Access Methods / Events

		/// <summary>
		/// Raised OnRoutingInd
		/// </summary>
		public event cEmiDataHandler OnRoutingInd;

		/// <summary>
		/// Raised OnRoutingLostMessageInd
		/// </summary>
		public event RoutingLostMessageHandler OnRoutingLostMessageInd;

		#endregion

		#region Methods
		public CRoutingConnection() {}

		public CRoutingConnection(System.Net.IPAddress RoutingMulticastAddress)
		{
			this.m_RoutingMulticastAddress = RoutingMulticastAddress;
		}

		public CRoutingConnection(System.Net.IPAddress RoutingMulticastAddress, System.Net.IPAddress LocalInterfaceAddressParam)
		{
			this.m_RoutingMulticastAddress = RoutingMulticastAddress;
			this.LocalInterfaceAddress = LocalInterfaceAddressParam;
		}

		/// <summary>
		/// Disposes EIBnet/IP Routing connection
		/// </summary>
		public void Dispose()
		{
			// Safe to call when already disabled; it does nothing then.
			if (m_bOpen)
			{Disable();}
		}

		/// <summary>
		/// Establish EIBnet/IP Routing connection. Will automatically disconnect
		/// if already connected.
		/// 
		/// Throws ApplicationExceptions when errors with the socket or communication occur.
		/// </summary>
		public void Enable()
		{
			// A second Enable restarts the connection, so the socket and receive thread are
			// rebuilt rather than duplicated.
			if (m_bOpen)
			{
				Disable();
			}
			lock (this)
			{
				if (m_bOpen == false)
				{
					m_groupEP = new IPEndPoint(m_RoutingMulticastAddress, Cyteza.EibnetIp.Types.Constants.EibnetMCPort);

					IPAddress lia = m_LocalInterfaceAddress;

					// A loopback address means no usable network adapter, so the method throws
					// instead of opening a socket.
					if(!lia.Equals(System.Net.IPAddress.Loopback))	// else: no connection -> return
					{
						m_RoutingSocket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
						try
						{
							// ReuseAddress lets other routing clients on this computer bind the same
							// multicast port at the same time.
							m_RoutingSocket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReuseAddress,true);
							m_RoutingSocket.Bind(new IPEndPoint(LocalInterfaceAddress, Cyteza.EibnetIp.Types.Constants.EibnetMCPort));
							// Membership is taken on the configured interface, so multicast traffic
							// arrives only through that adapter.
							m_RoutingSocket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.IP, System.Net.Sockets.SocketOptionName.AddMembership, new System.Net.Sockets.MulticastOption(m_RoutingMulticastAddress, lia));
							// A TTL of 4 lets routing packets cross up to four IP routers before being
							// dropped.
							m_RoutingSocket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.IP, System.Net.Sockets.SocketOptionName.MulticastTimeToLive, 4);
						}
						catch
						{
							// A socket that cannot be set up is closed, not left open.
							m_RoutingSocket.Close();
							m_RoutingSocket = null;
							throw;
						}
						m_ReceiveThread = new Thread(new System.Threading.ThreadStart(ReceiveThread));
						m_ReceiveThread.Start();
						// Set only after the socket and thread exist; if any socket call above
						// throws, the connection stays disabled.
						m_bOpen = true;
					}
					else
					{
						throw new System.ApplicationException("Local IP address is localhost, maybe computer is not connected to a network.");
					}
				}
			}
		}

		/// <summary>
		/// Disables EIBnet/IP Routing connection
		/// </summary>
		public void Disable()
		{
			lock (this)
			{
				if (m_bOpen == true)
				{
					// Cleared first so the receive loop stops acting on the socket before it is
					// closed and nulled.
					m_bOpen = false;
					if(this.m_RoutingSocket.ProtocolType != System.Net.Sockets.ProtocolType.Udp)
					{m_RoutingSocket.Shutdown(System.Net.Sockets.SocketShutdown.Both);}
					m_RoutingSocket.Close();
					// Short pause gives a blocked ReceiveFrom time to fail on the closed socket
					// before the thread is aborted.
					System.Threading.Thread.Sleep(50);
					m_ReceiveThread.Abort();
					// Waits at most 5000 ms; if the thread has not ended by then, Disable still
					// returns and clears the fields.
					m_ReceiveThread.Join(5000);
					m_ReceiveThread = null;
					m_RoutingSocket = null;
					m_groupEP = null;
				}
			}
		}

		/// <summary>
		/// Write telegram to bus with an EIBnet/IP Routing connection
		/// </summary>
		/// <param name="Telegram"></param>
		public void Write(cEmiTelegram Telegram)
		{
			Write(Telegram.Data);
		}

		/// <summary>
		/// Write data to bus with an EIBnet/IP Routing connection
		/// </summary>
		/// <param name="abyData"></param>
		public void Write(byte[] abyData)
		{
			if(m_bOpen)
			{
				Types.CRoutingIndication RoutingPkg = new Types.CRoutingIndication();
				RoutingPkg.Body.cEMIData.Data = abyData;
				// Wraps the cEMI bytes in a routing indication frame; the result goes to the
				// multicast group, not to one device.
				byte[] abySendData = RoutingPkg.ToProtocolRep();
				if(m_RoutingSocket != null)
				{
					m_RoutingSocket.SendTo(abySendData, m_groupEP);
				}
			}
			else
			{
				// Writing while disabled throws rather than silently dropping the data.
				throw new System.ApplicationException("Routing not enabled!");
			}
		}

		/// <summary>
		/// Thread to receive data from EIBnet/IP Routing connection
		/// </summary>
		protected void ReceiveThread()
		{
			System.Net.EndPoint senderEP = new System.Net.IPEndPoint(0, 0);
			int nBytesReceived = 0;

			// Datagrams longer than 1024 bytes do not fit this buffer and cause ReceiveFrom to
			// throw, which the loop treats as nothing received.
			byte[] rawbuffer = new byte[1024];	// Maximal length of the EIBnet/IP packet can be 65535 bytes in general, but is limited by underlying data link layer protocols to 1024 bytes (strange coincidence?!)
			byte[] ReceivedData = null;

			// Runs until Disable aborts the thread; socket errors only pause for 1 ms and the loop
			// retries, and a socket closed by Disable counts as nothing received.
			while(true)		// Endlossschleife, gestoppt durch Thread.Abort
			{
				if (! m_bOpen)
				{
					System.Threading.Thread.Sleep(50);
					continue;
				}

				try
				{
					// Read once: Disable may null the field after the open flag was checked.
					System.Net.Sockets.Socket routingSocket = m_RoutingSocket;
					if(routingSocket != null)
						nBytesReceived = routingSocket.ReceiveFrom(rawbuffer, ref senderEP);
				}
				catch(System.Net.Sockets.SocketException)
				{
					nBytesReceived = 0;
					System.Threading.Thread.Sleep(1);
				}
				catch(System.ObjectDisposedException)
				{
					// Disable closed the socket after the open flag was checked.
					nBytesReceived = 0;
				}

				if(nBytesReceived > 0)
				{
					// Multicast loopback returns this host's own sends, so any packet from the
					// local interface address is dropped.
					if(!((System.Net.IPEndPoint)senderEP).Address.Equals(this.m_LocalInterfaceAddress)) /* loopback: discard own messages */
					{
						// Copies exactly the received length so the parsers never see leftover
						// bytes from an earlier, longer packet.
						ReceivedData = new byte[nBytesReceived];
						for(int i=0; i<nBytesReceived; i++)
						{
							ReceivedData[i]=rawbuffer[i];
						}
						try
						{
							CEibnetIpMsg eibdata = new CEibnetIpMsg(ReceivedData);

							CEibnetIpMsgHeader10 eibdata_header10 = null;
							switch(eibdata.Header.MsgHeaderVersion)
							{
								case EibnetIpMsgHeaderVersion.HEADER_10:
									eibdata_header10 = (CEibnetIpMsgHeader10)eibdata.Header;
									break;
							}
							try
							{
								// For a header version other than 1.0 this field is null, and the
								// inner catch silently drops the packet.
								switch (eibdata_header10.ServiceType)
								{
									case SvcType.ROUTING_INDICATION:
										Types.CRoutingIndication RoutingIndPkg = new Types.CRoutingIndication(ReceivedData);
										if(OnRoutingInd != null)
										{
											// Handlers run on the receive thread; while they run,
											// no further packets are read.
											this.OnRoutingInd((System.Net.IPEndPoint)senderEP, RoutingIndPkg.Body.cEMIData.cEmiTel);
										}
										break;
									case SvcType.ROUTING_LOST_MESSAGE:
										Types.CRoutingLostMessage RoutingLostMessagePkg = new Types.CRoutingLostMessage(ReceivedData);
										if(OnRoutingLostMessageInd != null)
										{
											this.OnRoutingLostMessageInd((System.Net.IPEndPoint)senderEP, RoutingLostMessagePkg.Body.LostMessageInfo.DeviceState, RoutingLostMessagePkg.Body.LostMessageInfo.LostMessageCount);
										}
										break;
								}
							}
							catch(System.Exception)
							{
							}
						}
						catch(System.Exception)
						{
						}
					}
				}
			}
		}
		#endregion
	}
}
