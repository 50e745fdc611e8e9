/*
 * Runs one client connection to an EIBnet/IP server over two UDP sockets, a control (config)
 * socket and a data socket. Connect sends a connect request and blocks until the config receive
 * thread parses the response, records the channel id and remote data endpoint and signals
 * m_ConnectedEvent; a heartbeat thread and, outside NAT mode, a data receive thread are then
 * started. Write sends one cEMI frame at a time and waits for a receive thread to signal the
 * matching ack. Incoming requests are acked, checked against the inbound sequence counter and
 * passed to OnReceiveData or queued for Read. Disconnect stops the threads, closes the sockets and
 * raises OnDisconnect.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Collections.Generic;
using Cyteza.EibnetIp.Types;
using Cyteza.EibnetIp.Enumerator;
using Cyteza.cEMI;
using Cyteza.Auxiliary;
using System.Runtime;
using System.Runtime.CompilerServices;

namespace Cyteza.EibnetIp.CoreImpl
{
	/// <summary>
	/// Connect and Disconnect lock on the instance, which is the same lock the synchronized event
	/// accessors take, so these calls serialize against each other. The receive, heartbeat,
	/// auto-disconnect and server-disconnect threads share fields with them through auto-reset
	/// events, two mutexes and m_localSocketsLock.
	/// </summary>
	public class CEibnetIpConnection
	{
		/// <summary>
		/// Connection state of this object.
		/// </summary>
		public enum ConnectionState
		{
			/// <summary>
			/// Unknown state.
			/// </summary>
			Undefined = 0,
			/// <summary>
			/// Disconnected by user.
			/// </summary>
			Disconnected = 1,
			/// <summary>
			/// Disconnected automatically by API.
			/// </summary>
			AutoDisconnected = 2,
			/// <summary>
			/// Manual disconnect, initiated by the server.
			/// </summary>
			ServerDisconnected = 3,
			/// <summary>
			/// This object is connected to the EIBnet/IP server.
			/// </summary>
			Connected = 4,
		};

		/// <summary>
		/// Notification delegates. Handlers run on the thread that detects the event: OnReceiveData
		/// runs on a receive thread while m_ReceivedDataMutex is held, and OnDisconnect runs inside
		/// Disconnect's lock on the instance.
		/// </summary>
		public delegate void DisconnectHandler(CEibnetIpConnection Source, ConnectionState ConnState);
		public delegate void ReceiveDataHandler(CEibnetIpConnection Source, cEmiTelegram Telegram);
		public delegate void HeartbeatHandler(CEibnetIpConnection Source, bool bConnectionOK);
		public delegate void DeviceConfigurationHandler(CEibnetIpConnection Source, cEmiTelegram Telegram);

		/// <summary>
		/// Tells an OnReceiveRawData handler which local socket delivered the datagram. In NAT mode
		/// all traffic is tagged socketConfig, because only the config receive thread runs.
		/// </summary>
		public enum ReceiveSocketType 
		{
			socketConfig = 0,
			socketData = 1,
		};
		public delegate void ReceiveConnectionstateResponseHandler(CEibnetIpConnection Source, IPEndPoint ep, CConnectionStateResponse cresp);
		public delegate void ReceiveConnectResponseHandler(CEibnetIpConnection Source, IPEndPoint ep, CConnectResponse cresp);
		public delegate void ReceiveDisconnectResponseHandler(CEibnetIpConnection Source, CDisconnectResponse dresp);
		/// <summary>
		/// The handler gets a byte array trimmed to the received length. It is raised before
		/// parsing and before the sender check, so it also sees datagrams that fail to parse or
		/// come from other hosts.
		/// </summary>
		public delegate void ReceiveRawDataHandler(CEibnetIpConnection Source, IPEndPoint ep, byte[] abyData, ReceiveSocketType sockType);
		public delegate void ReceiveTunnelingAckHandler(CEibnetIpConnection Source, CTunnelingAck tack);
		/// <summary>
		/// The Pre* delegates take their argument by ref, so a handler can modify or replace the
		/// request, telegram or byte array just before it is serialized or sent. The value the
		/// handler leaves behind is what goes on the wire.
		/// </summary>
		public delegate void PreTransmitConfigDataHandler(CEibnetIpConnection Source, ref cEmiTelegram Telegram);
		public delegate void PreTransmitConfigRawDataHandler(CEibnetIpConnection Source, ref byte[] abyData);
		public delegate void PreTransmitHeartbeatRawDataHandler(CEibnetIpConnection Source, ref byte[] abyData);
		public delegate void PreTransmitRawDataHandler(CEibnetIpConnection Source, ref byte[] abyData);
		public delegate void PreTransmitTunnelingRequestHandler(CEibnetIpConnection Source, ref CTunnelingRequest treq);
		public delegate void PreConnectRequestHandler(CEibnetIpConnection Source, ref CConnectRequest creq);
		public delegate void PreDisconnectRequestHandler(CEibnetIpConnection Source, ref CDisconnectRequest dreq);



		/// <summary>
		/// Heartbeat interval in seconds. HeartbeatThread multiplies it by 1000 for its wait, so
		/// with 15 a connectionstate request goes out every 15 s when nothing else triggers one
		/// earlier.
		/// </summary>
		private const int m_nDefaultHeartbeatTime		=	15;		// EIBnet/IP server hat 120s Timeout
		private NetworkAdapterEnumerator m_NetworkAdapterEnumerator = new NetworkAdapterEnumerator();

		public static IPAddress GetDefaultLocalIpAddress()
		{
			// When Is95NT() is true, the addresses come from the DNS resolver. Otherwise the
			// adapter list from NetworkAdapterEnumerator is walked in the order it is returned.
			if (CytezaAux.Is95NT())
			{
				IPHostEntry	h = Dns.Resolve("");
				foreach(IPAddress a in h.AddressList)
					if (!a.Equals(IPAddress.Any) && !a.Equals(IPAddress.Loopback)) return a; 
			}
			else
			{
				NetworkAdapterEnumerator adapterEnumerator = new NetworkAdapterEnumerator();
				List<NetworkAdapterInfo> adapterInfos = adapterEnumerator.GetNetworkAdapterInfos(true, true, false);
				foreach(NetworkAdapterInfo adapterInfo in adapterInfos)
				{
					foreach(IPAddress a in adapterInfo.IpAddresses)
					{
						if (!a.Equals(IPAddress.Any) && !a.Equals(IPAddress.Loopback))
						{
							return a;
						}
					}
				}
			}
			// Fallback when every address found was unspecified or loopback, or when none was
			// found.
			return IPAddress.Loopback;
		}

		private TestModeTypes _testMode;
		/// <summary>
		/// Test modes only change which HPAIs Connect advertises. SendRealIpHpaiAlsoIfNatEnabled
		/// sends the real socket addresses even in NAT mode. SendNullHpaiAlsoIfNatNotEnabled sends
		/// empty CIpv4Hpai values even outside NAT mode.
		/// </summary>
		public enum TestModeTypes
		{
			NoTestModeActive = 0,
			SendRealIpHpaiAlsoIfNatEnabled = 1,
			SendNullHpaiAlsoIfNatNotEnabled = 2,
		}

		public TestModeTypes TestMode
		{
			get {return _testMode;}
			set {_testMode = value;}
		}

		/// <summary>
		/// In NAT mode the connection runs over the config socket. The data socket is not connected
		/// during Connect and no data receive thread reads it. Empty HPAIs are advertised unless
		/// TestMode says otherwise. Acks and Write go out through the config socket.
		/// </summary>
		private bool m_bNatMode;
		public bool NatMode
		{
			get {return m_bNatMode;}
			set
			{
				// The change is refused while connected, because Connect already chose sockets,
				// advertised endpoints and threads based on this flag.
				if (m_bConnected) throw new System.Exception("NAT mode can not be changed while connected.");
				m_bNatMode = value;
			}
		}

		/// <summary>
		/// Public test switch. When true, incoming tunneling and device-management requests are
		/// delivered without any ack being sent, but the inbound counter still advances on an
		/// in-sequence request.
		/// </summary>
		public bool m_bDontAck;

		public CytezaLogHelper Log = new CytezaLogHelper();

		public IPAddress GetLocalIpAddress()
		{
			if (LocalInterfaceAddress == null || LocalInterfaceAddress.Equals(IPAddress.Any)) return GetDefaultLocalIpAddress();
			else return LocalInterfaceAddress;
		}

		protected IPAddress m_LocalInterfaceAddress = new IPAddress(0L);
		public IPAddress LocalInterfaceAddress
		{
			get{return m_LocalInterfaceAddress;}
			set{m_LocalInterfaceAddress = value;}
		}

		/// <summary>
		/// Remote control endpoint as an IPEndPoint, built in Connect. Config-type messages are
		/// accepted only from its address.
		/// </summary>
		protected IPEndPoint	m_remoteConfigIPEP;
		/// <summary>
		/// Remote data endpoint, set when a connect response is accepted. Data-type messages are
		/// accepted only from its address.
		/// </summary>
		protected IPEndPoint	m_remoteDataIPEP;
		/// <summary>
		/// HPAI advertised in the connect, connectionstate and disconnect requests. It and
		/// m_localDataEP are both empty HPAIs in NAT mode or under test mode 2.
		/// </summary>
		protected CIpv4Hpai		m_localConfigEP;
		/// <summary>
		/// Holds m_localConfigEP as it was when the last connect response was accepted. Only a
		/// confirmed Disconnect clears it, so it can later be passed to CloseBrokenConnection
		/// together with the saved channel id.
		/// </summary>
		protected CIpv4Hpai		m_savedLocalConfigEP;
		protected CIpv4Hpai		m_localDataEP;
		protected CIpv4Hpai		m_remoteConfigEP;
		protected CIpv4Hpai		m_remoteDataEP;
		/// <summary>
		/// True from an accepted connect response until a disconnect clears it. Write,
		/// HeartbeatCheck and CheckCommunication do nothing useful without it.
		/// </summary>
		protected bool			m_bConnected;
		/// <summary>
		/// Status byte of the most recent connect response. It is written only when a response
		/// arrives, so after a silent peer it still holds an earlier value.
		/// </summary>
		protected byte			m_nConnectResponseStatus;
		protected DeviceInfo	m_DeviceInfo;
		protected ConnectionState	m_ConnectionState;
		protected CConnectResponseBody m_LastConnectResponseBody;
		protected CDisconnectResponseBody m_LastDisconnectResponseBody;
		protected CConnectionStateResponseBody m_LastConnectionStateResponseBody;
		/// <summary>
		/// The out counter is placed into each sent request and advances only after its ack. The in
		/// counter holds the next sequence number expected from the server. Connect resets both.
		/// </summary>
		protected CSequenceCounter	m_SequenceCounterOut;
		protected CSequenceCounter	m_SequenceCounterIn;
		/// <summary>
		/// Channel id from the connect response, 0 while disconnected. It is put into every request
		/// and compared against connectionstate and disconnect responses.
		/// </summary>
		protected byte			m_byCommunicationChannelId;
		/// <summary>
		/// Kept through an unconfirmed Disconnect, because only a confirmed one zeroes it. The
		/// channel can therefore still be closed later through CloseBrokenConnection.
		/// </summary>
		protected byte			m_bySavedCommunicationChannelId;
		protected ushort			m_IndivAddr;
		/// <summary>
		/// The tunneling request currently awaiting an ack. The data processor compares each
		/// incoming ack's sequence number against it.
		/// </summary>
		protected CTunnelingRequest m_LastTunnelingRequest;
		protected CDeviceConfigurationRequest m_LastDeviceConfigurationRequest;
		/// <summary>
		/// Seconds between heartbeats. HeartbeatThread rereads it on every loop pass.
		/// </summary>
		protected int			m_nHeartbeatTime;
		/// <summary>
		/// Connection request information placed in the connect request. ConnectionType reads its
		/// type, which selects the tunneling or device-management path in Write and decides whether
		/// a connect response is accepted.
		/// </summary>
		protected CCri			m_cri;
		/// <summary>
		/// FIFO of cEmiData received while no OnReceiveData handler is subscribed. Receive threads
		/// fill it and Read drains it, both under m_ReceivedDataMutex.
		/// </summary>
		protected ArrayList		m_ReceivedData;
		protected System.Threading.Mutex	m_ReceivedDataMutex;
		/// <summary>
		/// Held for the whole of a Write, so only one request at a time waits on m_ServiceAckEvent
		/// and m_LastTunnelingRequest.
		/// </summary>
		protected System.Threading.Mutex	m_SendDataMutex;
		protected System.Threading.Thread	m_ConfigReceiveThread;
		protected System.Threading.Thread	m_HeartbeatThread;
		protected System.Threading.Thread	m_DataReceiveThread;
		protected System.Threading.Thread	m_AutoDisconnectThread;
		protected System.Threading.Thread	m_ServerDisconnectThread;
		/// <summary>
		/// Stop signals for the three worker threads, each polled or waited on by its own loop.
		/// Disconnect sets them before closing sockets and joining the threads.
		/// </summary>
		private System.Threading.ManualResetEvent _evConfigReceiveThread = new ManualResetEvent(false);
		private System.Threading.ManualResetEvent _evHeartbeatThread = new ManualResetEvent(false);
		private System.Threading.ManualResetEvent _evDataReceiveThread = new ManualResetEvent(false);

		/// <summary>
		/// Guards the socket fields, which CloseSockets sets to null. Receive loops check the
		/// socket under this lock but call ReceiveFrom outside it, so a blocked receive does not
		/// hold the lock and closing the socket wakes it.
		/// </summary>
		protected readonly object m_localSocketsLock = new object();

		protected Socket				m_localConfigSocket;
		protected Socket				m_localDataSocket;
		/// <summary>
		/// Handshake events. All are auto-reset, so each Set releases a single waiter.
		/// ConnectedEvent wakes Connect, DisconnectedEvent wakes Disconnect, ServiceAckEvent wakes
		/// Write, HeartbeatResponseEvent wakes the heartbeat checks, and
		/// HeartbeatRequestTriggerEvent wakes HeartbeatThread early.
		/// </summary>
		protected AutoResetEvent		m_ConnectResponseEvent;
		protected AutoResetEvent		m_ConnectedEvent;
		protected AutoResetEvent		m_ConnectionstateResponseEvent;
		protected AutoResetEvent		m_DisconnectResponseEvent;
		protected AutoResetEvent		m_DisconnectedEvent;
		protected AutoResetEvent		m_ServiceAckEvent;
		protected AutoResetEvent		m_HeartbeatResponseEvent;
		protected AutoResetEvent		m_HeartbeatRequestTriggerEvent;
		
		private DisconnectHandler		m_OnDisconnectHandler;
		private ReceiveDataHandler		m_OnReceiveDataHandler;
		private HeartbeatHandler			m_OnHeartbeatHandler;
		private DeviceConfigurationHandler	m_OnDeviceConfigurationHandler;
		private ReceiveConnectionstateResponseHandler	m_OnConnectionstateResponseHandler;
		private ReceiveConnectResponseHandler		m_OnConnectResponseHandler;
		private ReceiveDisconnectResponseHandler	m_OnDisconnectResponseHandler;
		private ReceiveRawDataHandler			m_OnReceiveRawDataHandler;
		private ReceiveTunnelingAckHandler			m_OnReceiveTunnelingAckHandler;
		private PreTransmitConfigDataHandler		m_OnPreTransmitConfigDataHandler;
		private PreTransmitConfigRawDataHandler		m_OnPreTransmitConfigRawDataHandler;
		private PreTransmitHeartbeatRawDataHandler	m_OnPreTransmitHeartbeatRawDataHandler;
		private PreTransmitRawDataHandler			m_OnPreTransmitRawDataHandler;
		private PreTransmitTunnelingRequestHandler	m_OnPreTransmitTunnelingRequestHandler;
		private PreConnectRequestHandler			m_OnPreConnectRequestHandler;
		private PreDisconnectRequestHandler			m_OnPreDisconnectRequestHandler;

		/// <summary>
		/// The accessors are synchronized on the instance, the same lock Connect and Disconnect
		/// take. Subscribing therefore blocks while a Connect waits for its response or a
		/// Disconnect runs.
		/// </summary>
		public event DisconnectHandler OnDisconnect
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add { m_OnDisconnectHandler += value; }

			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove { m_OnDisconnectHandler -= value; }
		}
		public event ReceiveDataHandler OnReceiveData
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add { m_OnReceiveDataHandler += value; }

			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove { m_OnReceiveDataHandler -= value; }
		}
		public event HeartbeatHandler OnHeartbeat
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add { m_OnHeartbeatHandler += value; }

			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove { m_OnHeartbeatHandler -= value; }
		}
		public event DeviceConfigurationHandler OnDeviceConfiguration
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add { m_OnDeviceConfigurationHandler += value; }

			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove { m_OnDeviceConfigurationHandler -= value; }
		}


		public event ReceiveConnectionstateResponseHandler OnConnectionstateResponse
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add { m_OnConnectionstateResponseHandler += value; }

			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove { m_OnConnectionstateResponseHandler -= value; }
		}
		public event ReceiveConnectResponseHandler OnConnectResponse
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add { m_OnConnectResponseHandler += value; }

			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove { m_OnConnectResponseHandler -= value; }
		}
		public event ReceiveDisconnectResponseHandler OnDisconnectResponse
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add { m_OnDisconnectResponseHandler += value; }

			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove { m_OnDisconnectResponseHandler -= value; }
		}
		public event ReceiveRawDataHandler OnReceiveRawData
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add { m_OnReceiveRawDataHandler += value; }

			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove { m_OnReceiveRawDataHandler -= value; }
		}
		public event ReceiveTunnelingAckHandler OnReceiveTunnelingAck
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add { m_OnReceiveTunnelingAckHandler += value; }

			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove { m_OnReceiveTunnelingAckHandler -= value; }
		}
		public event PreTransmitConfigDataHandler OnPreTransmitConfigData
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add { m_OnPreTransmitConfigDataHandler += value; }

			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove { m_OnPreTransmitConfigDataHandler -= value; }
		}
		public event PreTransmitConfigRawDataHandler OnPreTransmitConfigRawData
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add { m_OnPreTransmitConfigRawDataHandler += value; }

			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove { m_OnPreTransmitConfigRawDataHandler -= value; }
		}
		public event PreTransmitHeartbeatRawDataHandler OnPreTransmitHeartbeatRawData
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add { m_OnPreTransmitHeartbeatRawDataHandler += value; }

			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove { m_OnPreTransmitHeartbeatRawDataHandler -= value; }
		}
		public event PreTransmitRawDataHandler OnPreTransmitRawData
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add { m_OnPreTransmitRawDataHandler += value; }

			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove { m_OnPreTransmitRawDataHandler -= value; }
		}
		public event PreTransmitTunnelingRequestHandler OnPreTransmitTunnelingRequest
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add { m_OnPreTransmitTunnelingRequestHandler += value; }

			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove { m_OnPreTransmitTunnelingRequestHandler -= value; }
		}
		public event PreConnectRequestHandler OnPreConnectRequest
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add { m_OnPreConnectRequestHandler += value; }

			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove { m_OnPreConnectRequestHandler -= value; }
		}
		public event PreDisconnectRequestHandler OnPreDisconnectRequest
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add { m_OnPreDisconnectRequestHandler += value; }

			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove { m_OnPreDisconnectRequestHandler -= value; }
		}

		/// <summary>
		/// Initialize creates sockets, events and counters before the remote endpoints exist. The
		/// endpoints are created here empty, so ConfigIpAddress and ConfigPortNumber can be
		/// assigned right after construction.
		/// </summary>
		public CEibnetIpConnection()
		{
			Initialize();
			m_DeviceInfo = null;
			m_remoteConfigEP = new CIpv4Hpai();
			m_remoteDataEP = new CIpv4Hpai();
		}

		/// <summary>
		/// The finalizer sends a disconnect only when State reports Connected.
		/// </summary>
		~CEibnetIpConnection()
		{
			if (State == ConnectionState.Connected) Disconnect();
		}

				
		// Sometimes .Net Framework 2.0 seems to lock up on Socket.Close() if a Socket
		// has previously been in non-blocking mode...
		static private void WorkaroundDotNet20BlockingProblem(ref Socket sck)
		{
			// The toggle ends with Blocking set to true, which the receive loops rely on so that
			// ReceiveFrom waits for data.
			sck.Blocking = false;
			sck.Blocking = true;
		}

		/// <summary>
		/// Sets defaults for a new object. The sockets created here get no receive timeout, unlike
		/// those Connect creates after a disconnect has nulled them.
		/// </summary>
		private void Initialize()
		{
			m_nHeartbeatTime				=	m_nDefaultHeartbeatTime;
			m_localConfigSocket				=	new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			WorkaroundDotNet20BlockingProblem(ref m_localConfigSocket);
			m_localDataSocket				=	new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			WorkaroundDotNet20BlockingProblem(ref m_localDataSocket);
			m_ConnectResponseEvent			=	new AutoResetEvent(false);
			m_ConnectedEvent				=	new AutoResetEvent(false);
			m_ConnectionstateResponseEvent	=	new AutoResetEvent(false);
			m_DisconnectResponseEvent		=	new AutoResetEvent(false);
			m_DisconnectedEvent				=	new AutoResetEvent(false);
			m_ServiceAckEvent				=	new AutoResetEvent(false);
			m_HeartbeatResponseEvent		=	new AutoResetEvent(false);
			m_HeartbeatRequestTriggerEvent	=	new AutoResetEvent(false);
			m_SequenceCounterOut			=	new CSequenceCounter();
			m_SequenceCounterIn				=	new CSequenceCounter();
			m_ReceivedData					=	new ArrayList();
			m_ReceivedDataMutex				=	new System.Threading.Mutex();
			m_SendDataMutex					=	new System.Threading.Mutex();
			m_bConnected					=	false;
			m_byCommunicationChannelId		=	0;
			m_bySavedCommunicationChannelId	=	0;
			m_ConnectionState				=	ConnectionState.Disconnected;
		}

		/// <summary>
		/// Resets per-connection state, connects the UDP sockets to the server's control endpoint
		/// and starts the config receiver. It then sends a connect request with the local HPAIs and
		/// waits up to CONNECT_REQUEST_TIMEOUT seconds for the receiver to set m_bConnected. On
		/// failure the threads are stopped, the sockets closed and an EibnetIpConnectException
		/// carries the status. On success the heartbeat and data threads start. It also throws when
		/// already connected.
		/// </summary>
		public void Connect()
		{
			CConnectRequest	creq;
			byte[]	abyBodyData;

			lock (this)
			{
				Log.InfoLog("(Connect)");

				if (!m_bConnected)
				{
					try
					{
						// Clearing the last response bodies lets later code tell a refused connect
						// from a peer that never answered.
						m_LastConnectResponseBody		=	null;
						m_LastDisconnectResponseBody	=	null;
						m_SequenceCounterOut.Reset();
						m_SequenceCounterIn.Reset();
						m_byCommunicationChannelId		=	0;
						m_ReceivedData					=	new ArrayList();
						// Fresh events drop any signal left set from the previous connection, such
						// as a late ack. An auto-reset event would otherwise keep that signal for
						// the first wait.
						m_ConnectResponseEvent			=	new AutoResetEvent(false);
						m_ConnectedEvent				=	new AutoResetEvent(false);
						m_ConnectionstateResponseEvent	=	new AutoResetEvent(false);
						m_DisconnectResponseEvent		=	new AutoResetEvent(false);
						m_DisconnectedEvent				=	new AutoResetEvent(false);
						m_ServiceAckEvent				=	new AutoResetEvent(false);
						m_HeartbeatResponseEvent		=	new AutoResetEvent(false);
						m_HeartbeatRequestTriggerEvent	=	new AutoResetEvent(false);
						m_ReceivedDataMutex				=	new System.Threading.Mutex();
						m_SendDataMutex					=	new System.Threading.Mutex();

						if (m_remoteConfigEP != null) Log.InfoLog("(Connect) remoteConfigEP " + m_remoteConfigEP.IpAddress.ToString() + ":" + m_remoteConfigEP.PortNumber.ToString());
						else Log.ErrorLog("(Connect) remoteConfigEP is null!");
						// Sockets nulled by CloseSockets during an earlier disconnect are
						// recreated here, this time with a receive timeout.
						lock (m_localSocketsLock)
						{
							if (m_localConfigSocket == null)
							{
								m_localConfigSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
								try
								{
									m_localConfigSocket.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReceiveTimeout, 1000 * Timeouts.DEVICE_CONFIGURATION_REQUEST_TIMEOUT + 500);
								}
								catch(System.Exception)
								{}
							}

							if (m_localDataSocket == null)
							{
								m_localDataSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
								try
								{
									m_localDataSocket.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReceiveTimeout, 1000 * Timeouts.CONNECT_REQUEST_TIMEOUT + 500);
								}
								catch(System.Exception)
								{}
								WorkaroundDotNet20BlockingProblem(ref m_localDataSocket);
							}

							m_remoteConfigIPEP = new IPEndPoint(m_remoteConfigEP.IpAddress, m_remoteConfigEP.PortNumber);
							// Connecting a UDP socket fixes its default peer for Send and binds it
							// to a local port, so LocalEndPoint is readable below.
							m_localConfigSocket.Connect(m_remoteConfigIPEP);
							WorkaroundDotNet20BlockingProblem(ref m_localConfigSocket);
							
							if (!m_bNatMode)
							{
								// Outside NAT mode the data socket is first aimed at the control
								// endpoint only to obtain a local port to advertise. The
								// connect-response handler re-aims it at the server's data
								// endpoint.
								m_localDataSocket.Connect(m_remoteConfigIPEP);
								Log.InfoLog("(Connect) Local data endpoint: " + ((IPEndPoint)m_localDataSocket.LocalEndPoint).Address.ToString() + ":" + ((IPEndPoint)m_localDataSocket.LocalEndPoint).Port.ToString ());
							}
						}
	
						// Start the receiver thread, so we can receive the connect response during the
						// following fields initialisations.
						_evConfigReceiveThread.Reset();
						// The receiver must already be running, since only it processes the
						// response that ends the wait below. The 100 ms pause gives it time to
						// reach ReceiveFrom.
						m_ConfigReceiveThread = new Thread(new ThreadStart(this.ConfigReceiveThread));
						m_ConfigReceiveThread.Start();
						Thread.Sleep(100);

						// Get local endpoint
						if ((m_bNatMode && _testMode != TestModeTypes.SendRealIpHpaiAlsoIfNatEnabled) || _testMode == TestModeTypes.SendNullHpaiAlsoIfNatNotEnabled)
						{
							// Empty HPAIs are used when NAT mode is on without test mode 1, or
							// whenever test mode 2 is set. For example, NatMode false with
							// NoTestModeActive advertises the real socket addresses, while NatMode
							// true with NoTestModeActive advertises empty ones.
							m_localConfigEP = m_localDataEP = new CIpv4Hpai();
						}
						else
						{
							lock (m_localSocketsLock)
							{
								m_localConfigEP = new CIpv4Hpai(((IPEndPoint)m_localConfigSocket.LocalEndPoint).Address, ((IPEndPoint)m_localConfigSocket.LocalEndPoint).Port);
								if (!m_bNatMode) m_localDataEP = new CIpv4Hpai(((IPEndPoint)m_localDataSocket.LocalEndPoint).Address, ((IPEndPoint)m_localDataSocket.LocalEndPoint).Port);
							}

							if (m_localConfigEP.IpAddress.Equals(IPAddress.Any)) m_localConfigEP.IpAddress = GetDefaultLocalIpAddress();
							if (!m_bNatMode)
							{
								if (m_localDataEP.IpAddress.Equals(IPAddress.Any)) m_localDataEP.IpAddress = GetDefaultLocalIpAddress();
							}
							else
							{
								// In NAT mode with real HPAIs (test mode 1), both HPAIs name the
								// config socket, which carries all the traffic.
								m_localDataEP = m_localConfigEP;
							}
						}

						// Build connect request
						creq					=	new CConnectRequest();
						// m_cri must be set before Connect. The connection type inside it is what
						// the response handler compares against.
						creq.Body.ConnectRequestInformation	=	m_cri;
						creq.Body.ControlEndpoint			=	m_localConfigEP;
						creq.Body.DataEndpoint					=	m_localDataEP;

						// Handle OnPreConnectRequest operation
						if (m_OnPreConnectRequestHandler != null) m_OnPreConnectRequestHandler(this, ref creq); 

						// Convert CRequest to abyBodyData
                        abyBodyData = creq.ToProtocolRep();

						// Handle OnPreTransmitConfigData operation
						if (m_OnPreTransmitConfigRawDataHandler != null) m_OnPreTransmitConfigRawDataHandler(this, ref abyBodyData);

						Log.InfoLog("(Connect) Local endpoint: " + m_localConfigEP.IpAddress.ToString() + ":" + m_localConfigEP.PortNumber.ToString());
						Log.InfoLog("(Connect) Connecting to "   + m_remoteConfigEP.IpAddress.ToString() + ":" + m_remoteConfigEP.PortNumber.ToString());


						// Send connect request
						lock (m_localSocketsLock)
						{
							// The send is skipped if a concurrent CloseSockets has nulled the
							// socket. The wait below then simply times out.
							if (m_localConfigSocket != null) m_localConfigSocket.Send(abyBodyData);
						}

						// Wait for connect response
						m_ConnectedEvent.WaitOne(Timeouts.CONNECT_REQUEST_TIMEOUT * 1000, true);

						// The wait above ends early when the receiver has processed any connect
						// response, accepted or refused. After a timeout m_bConnected is still
						// false.
						if (!m_bConnected)
						{
							// Shutdown thread and terminate
							// Notify thread, so thread can abort itself correctly
							try
							{
								// Stop events are set first. Closing the sockets then makes a
								// blocked ReceiveFrom throw, so each thread notices its event.
								// Each thread gets 5 s to exit before it is aborted.
								if (m_ConfigReceiveThread != null) _evConfigReceiveThread.Set();
								if (m_DataReceiveThread != null) _evDataReceiveThread.Set();

								// Close down our local sockets
								CloseSockets();

								if (m_ConfigReceiveThread != null)
								{
									if (!m_ConfigReceiveThread.Join(5000))
									{
										Log.ErrorLog("config receive thread did not terminate, peform abort");
										m_ConfigReceiveThread.Abort();
									}
									m_ConfigReceiveThread = null;
								}
								if (m_DataReceiveThread != null)
								{
									if (!m_DataReceiveThread.Join(5000))
									{
										Log.ErrorLog("data receive thread did not terminate, peform abort");
										m_DataReceiveThread.Abort();
									}
									m_DataReceiveThread = null;
								}
							}
							catch(System.Exception ex)
							{
								Log.InfoLog("(Connect) Aborting: " + ex);
							}

							// Now throw exception with the status code so the caller knows what's going
							// on. For example, with a NAT firewall, the peer will silently drop our request
							// so this is the only way the caller can frigure out which error ocurred.
							throw new EibnetIpConnectException("Connect) Connect failed, aborting config receiver thread and closing sockets", m_nConnectResponseStatus);
						}

						// Start checking Heartbeat
						_evHeartbeatThread.Reset();
						Log.InfoLog("(Connect) Connect succeeded, starting heartbeat thread ("+ m_nHeartbeatTime.ToString() + "s cycle)");
						// The heartbeat thread starts only after a successful connect, so its
						// first connectionstate request goes out HeartbeatTime seconds later
						// unless Write triggers one earlier.
						m_HeartbeatThread = new Thread(new ThreadStart(this.HeartbeatThread));
						m_HeartbeatThread.Start();

						// For normal communication, receive the data received from the data socket	
						if (m_bNatMode == false)
						{
							_evDataReceiveThread.Reset();
							Log.InfoLog("(Connect) Starting data receive thread");
							// Started only outside NAT mode. In NAT mode data traffic arrives on
							// the config socket and the config receiver routes it to data
							// processing.
							m_DataReceiveThread = new Thread(new ThreadStart(this.DataReceiveThread));
							m_DataReceiveThread.Start();
						}

						Log.InfoLog("(Connect) Setting state to: " + ConnectionState.Connected.ToString());
						// State becomes Connected only here, after the worker threads have
						// started.
						m_ConnectionState = ConnectionState.Connected;

						// Evaluate connect result for errors or missing response information
						if (!m_bConnected)
						{
							// server has responded and refused to establish connection
							if (m_LastConnectResponseBody != null)
							{
								Log.ErrorLog("(Connect) Could not connect to target, last response error code: " + m_LastConnectResponseBody.Status.ToString());
								throw new EibnetIpConnectException("Could not connect to target.", m_LastConnectResponseBody.Status);
							}
								// peer is silent and doesn't respond
							else
							{
								Log.ErrorLog("(Connect) Could not connect to target; target did not respond");
								throw new EibnetIpConnectException("Could not connect to target.");
							}
						}
					}
					catch (EibnetIpConnectException ex)
					{
						Log.ErrorLog("(Connect) EIBnet/IP Error: " + ex.ToString());
						throw ex;
					}
					catch (System.Exception ex)
					{
						Log.ErrorLog("(Connect) Error: " + ex.ToString());
						throw ex;
					}
				}
				else
				{
					Log.ErrorLog("(Connect) Cannot connect because connection is already established");
					throw new EibnetIpConnectException("Cannot connect because connection is already established");
				}
			}
		}

		/// <summary>
		/// Runs on its own thread, started by HeartbeatThread or by the data processor. Disconnect
		/// joins both of those threads, so calling it from either one would make that thread wait
		/// for itself.
		/// </summary>
		private void AutoDisconnect()
		{
			try
			{			
				Log.InfoLog("(AutoDisconnect) Disconnecting...");
				// This is a self-initiated disconnect, so a disconnect request is sent, and the
				// final state is AutoDisconnected.
				Disconnect(false, true);
			}
			catch (System.Threading.ThreadAbortException)
			{
				Thread.ResetAbort();
			}	 
			finally
			{
				Log.InfoLog("(AutoDisconnect) End");
			}
		}

		/// <summary>
		/// Started from the config receiver when the server sends a disconnect request.
		/// Disconnect(true) sends no request of its own and always tears the connection down.
		/// </summary>
		private void ServerDisconnect()
		{
			Log.InfoLog("(ServerDisconnect) Server disconnected");

			try
			{			
				Disconnect(true);
				// State is assigned again after Disconnect has already set it.
				m_ConnectionState = ConnectionState.ServerDisconnected;
			}
			catch (System.Exception ex)
			{
				Log.ErrorLog("(ServerDisconnect) Server disconnect failed, ex = " + ex.ToString());
			}
			finally
			{
				Log.InfoLog("(ServerDisconnect) End");
			}
		}

		/// <summary>
		/// The overloads default to a user disconnect that tears down even without a confirmation.
		/// </summary>
		public bool Disconnect()
		{
			return Disconnect(false);
		}
		public bool Disconnect(bool bServerDisconnect)
		{
			return Disconnect(bServerDisconnect, false);
		}
		public bool Disconnect(bool bServerDisconnect, bool bAutoDisconnect)
		{
			return Disconnect(bServerDisconnect, bAutoDisconnect, true);
		}
		/// <summary>
		/// Returns true only when a self-initiated disconnect is confirmed within 2 s by a NoError
		/// response for our channel; a server disconnect returns false. With bDisconnectAlways true
		/// the connection is torn down right after sending. With false it stays up unless the
		/// response handler clears m_bConnected. OnDisconnect is raised in every case, even when
		/// nothing was connected.
		/// </summary>
		public bool Disconnect(bool bServerDisconnect, bool bAutoDisconnect, bool bDisconnectAlways)
		{
			bool					bTransmissionOk			=	false;
			bool					bReceiveConfirmation	=	false;
			CDisconnectRequest		dreq;
			byte[]					abyData;

			lock (this)
			{
				Log.InfoLog("(Disconnect) Trying to disconnect");
				if (m_bConnected)
				{
					// Stop checking Heartbeat
					Log.InfoLog("(Disconnect) Stopping heartbeat check");
					// The heartbeat thread is stopped first, so it cannot send connectionstate
					// requests or start an auto disconnect while the connection is being torn
					// down.
					if (m_HeartbeatThread != null)
					{
						_evHeartbeatThread.Set();
						if (!m_HeartbeatThread.Join(5000))
						{
							Log.ErrorLog("heartbeat thread did not terminate, peform abort");
							m_HeartbeatThread.Abort();
						}
						m_HeartbeatThread = null;
					}

					// Build disconnect request only for self-disconnect
					if (!bServerDisconnect)
					{
						dreq							=	new CDisconnectRequest();
						// The channel id and local control HPAI identify to the server which
						// connection is being closed.
						dreq.Body.ChannelId		=	m_byCommunicationChannelId;
						dreq.Body.ControlEndpoint			=	m_localConfigEP;
						try
						{
							// Handle OnPreDisconnectRequest operation
							if (m_OnPreDisconnectRequestHandler != null) m_OnPreDisconnectRequestHandler(this, ref dreq); 
							
							// Convert disconnect request into data
							abyData = dreq.ToProtocolRep();
							
							// Handle OnPreTransmitConfigRawData operation
							if (m_OnPreTransmitConfigRawDataHandler != null) m_OnPreTransmitConfigRawDataHandler(this, ref abyData);
					
							// Transmit disconnect request from config socket
							if (Log.IsInfoLogEnabled()) Log.InfoLog("(Disconnect) Transmitting disconnect request: " + CBufferConvert.ToString(abyData));
							lock (m_localSocketsLock)
							{
								if (m_localConfigSocket != null) m_localConfigSocket.Send(abyData);
							}

							// fixed issue #49: We dont have to wait for response because heartbeat thread might abort our socket.
							// So disconnect with status undefined by default.
							if (bDisconnectAlways) m_bConnected = false;
						}
						catch (SocketException socex)
						{
							Log.ErrorLog("(Disconnect) Socket exception trying to transmit disconnect request: " + socex.ToString());
							// A failed send skips the 2 s wait below, which leaves
							// bReceiveConfirmation false.
							bTransmissionOk = true;
						}

						// Wait 2s for receiving confirmation (evil hack to prevent peer rejecting sockets)
						if (!bTransmissionOk)
						{
							try
							{
								// Waits for the config receiver to set m_DisconnectedEvent, which
								// requires a matching channel id and NoError. The receiver is
								// still running at this point even if m_bConnected was already
								// cleared above.
								bReceiveConfirmation = m_DisconnectedEvent.WaitOne(2000, true);
							}
							catch (System.Exception)
							{
								bTransmissionOk = false;
							}
	
							// Disconnect must be always without error, else the device or driver had a mistake.
							bTransmissionOk = true;
						}
					}
					else
					{
						bTransmissionOk = true;
					}

					// Evaluate disconnect result
					if (!bReceiveConfirmation)
					{
						if (m_LastDisconnectResponseBody != null)
						{
							Log.ErrorLog("(Disconnect) Disconnect failed with error code." + m_LastDisconnectResponseBody.Status.ToString());
						}
						else
						{
							Log.ErrorLog("(Disconnect) Disconnect failed, no response from server");
						}
					}
					else
					{
						// Disconnected successfully
						m_bySavedCommunicationChannelId = 0;
						// Only a confirmed disconnect forgets the saved channel and endpoint.
						// Otherwise they remain available through SavedCommunicationChannelId and
						// SavedLocalConfigEP.
						m_savedLocalConfigEP = null;
						Log.InfoLog("(Disconnect) Disconnect succeeded, receive response from server");
					}

					// A server-initiated disconnect always tears down, whatever the flags say.
					if (bServerDisconnect) m_bConnected = false;

					if (!m_bConnected)
					{
						// Kill receiver thread
						if (m_ConfigReceiveThread != null)
						{
							Log.InfoLog("(Disconnect) Aborting config receiver thread");
							// Stop events are set before the sockets close. The receivers, woken
							// by the close, then see their event or the nulled socket and leave
							// their loops.
							_evConfigReceiveThread.Set();
						}
						if (m_DataReceiveThread != null)
						{
							Log.InfoLog("(Disconnect) Aborting data receiver thread");
							_evDataReceiveThread.Set();
						}

						// Close downd our local sockets
						Log.InfoLog("(Disconnect) Closing sockets");
						CloseSockets();

						if (m_ConfigReceiveThread != null)
						{
							if (!m_ConfigReceiveThread.Join(5000))
							{
								Log.ErrorLog("config receive thread did not terminate, peform abort");
								m_ConfigReceiveThread.Abort();
							}
							m_ConfigReceiveThread = null;
						}
						if (m_DataReceiveThread != null)
						{
							if (!m_DataReceiveThread.Join(5000))
							{
								Log.ErrorLog("data receive thread did not terminate, peform abort");
								m_DataReceiveThread.Abort();
							}
							m_DataReceiveThread = null;
						}

						// Initialize some variables
						m_bConnected					=	false;
						// The channel id goes back to 0, while the saved copy survives unless the
						// disconnect was confirmed.
						m_byCommunicationChannelId		=	0;

						// Set some status remarks
						if (bServerDisconnect)
						{
							Log.InfoLog("(Disconnect) Setting state to \"ServerDisconnected\"");
							m_ConnectionState				=	ConnectionState.ServerDisconnected;
						}
						else if (bAutoDisconnect)
						{
							Log.InfoLog("(Disconnect) Setting state to \"AutoDisconnected\"");
							m_ConnectionState				=	ConnectionState.AutoDisconnected;
						}
						else
						{
							Log.InfoLog("(Disconnect) Setting state to \"Disconnected\"");
							m_ConnectionState				=	ConnectionState.Disconnected;
						}
					}
				}
				else
				{
					Log.ErrorLog("(Disconnect) Cannot disconnect: connection not established");
				}

				// Call OnDisconnectHandler
				if (m_OnDisconnectHandler != null) 
				{
					Log.InfoLog("(Disconnect) Calling client OnDisconnect handler");
					m_OnDisconnectHandler(this, State);
				}
			}

			// Return disconnect result
			return bReceiveConfirmation;
		}

		/// <summary>
		/// Closes both sockets under m_localSocketsLock and nulls the fields in every case. Receive
		/// loops, Write, heartbeats and ack sending all check the fields for null under the same
		/// lock before using them.
		/// </summary>
		private void CloseSockets()
		{
			lock (m_localSocketsLock)
			{
				if (m_localConfigSocket != null)
				{
					try
					{
						// Shutdown is skipped for UDP sockets. Both sockets created in this class
						// are UDP, so they are only closed; an error is logged and does not stop
						// the other socket from closing.
						if( m_localConfigSocket.ProtocolType != ProtocolType.Udp ) m_localConfigSocket.Shutdown(SocketShutdown.Both);
						m_localConfigSocket.Close();
					}
					catch (System.Exception ex)
					{
						Log.InfoLog("(CloseSockets) Error on config socket: " + ex.ToString());
					}
					finally
					{
						m_localConfigSocket = null;
					}
				}
				if (m_localDataSocket != null)
				{
					try
					{
						if( m_localDataSocket.ProtocolType != ProtocolType.Udp ) m_localDataSocket.Shutdown(SocketShutdown.Both);
						m_localDataSocket.Close();
					}
					catch (System.Exception ex)
					{
						Log.InfoLog("(CloseSockets) Error on data socket: " + ex.ToString());
					}
					finally
					{
						m_localDataSocket = null;
					}
				}
			}
		}

		/// <summary>
		/// Loops until the stop event is set. Each pass checks the socket under lock, blocks in
		/// ReceiveFrom outside the lock and dispatches the parsed datagram. The loop also exits
		/// when the socket is null or unbound, when it is closed underneath the receive, or on any
		/// unexpected exception. A SocketException is only logged and the loop runs again.
		/// </summary>
		private void ConfigReceiveThread()
		{
			Log.InfoLog("(ConfigReceiveThread) Start");

			// One buffer is reused for every receive. Processing reads only its first nReceived
			// bytes, and each consumer that keeps data makes its own array.
			byte[]		rawbuffer		=	new byte[1024];
			int			nReceived		=	0;
			EndPoint	ep				=	new IPEndPoint(0L, 0);
			while (!_evConfigReceiveThread.WaitOne(0))
			{
				try
				{
					lock (m_localSocketsLock)
					{
						// A null socket means CloseSockets has already run, so the thread ends
						// instead of receiving.
						if (m_localConfigSocket == null)
						{
							Log.ErrorLog("(ConfigReceiveThread) Trying write on empty socket.");
							return;
						}

						if (m_localConfigSocket.IsBound==false)
						{
							Log.ErrorLog("(ConfigReceiveThread) socket unbound, returning");
							return;
						}
					}
	
					// Wait for data reception
					nReceived = m_localConfigSocket.ReceiveFrom(rawbuffer, ref ep);
	
					// If we received valid data...
					if (nReceived > 0)
					{
						if (m_OnReceiveRawDataHandler != null)
						{
							byte[] byData = new byte[nReceived];
							for (int i=0; i<nReceived; i++) byData[i] = rawbuffer[i];
							m_OnReceiveRawDataHandler(this, (IPEndPoint)ep, byData, ReceiveSocketType.socketConfig);
						}
						SvcType svctype = SvcType.Undefined;
						// Returns null for data that fails to parse or has an unexpected header
						// version. Such data is logged and skipped.
						CEibnetIpMsg EibnetIpMsg = GetEibnetIpMsgFromRawDataAndCheckHeader(nReceived, rawbuffer, ref svctype);
						if (EibnetIpMsg != null)
						{
							// Process received data
							try
							{
								// The four control services go to the config processor. Everything
								// else goes to the data processor, including tunneling requests
								// and acks, which arrive here in NAT mode.
								switch(svctype)
								{
									case SvcType.TunnelingConnection:
									case SvcType.TunnelingDisconnectRequest:
									case SvcType.TunnelingDisconnectResponse:
									case SvcType.TunnelingConnectionstateResponse:
										ProcessReceivedDataOfTypeConfig(nReceived, rawbuffer, ep, EibnetIpMsg);
										break;
									default:
										ProcessReceivedDataOfTypeData(nReceived, rawbuffer, ep, EibnetIpMsg);
										break;
								}
							}
							catch (System.Threading.ThreadAbortException)
							{
								// Abort and disposal are rethrown to the outer handlers, which end
								// the thread. Other processing errors are logged and the loop
								// continues.
								throw;
							}
							catch (ObjectDisposedException)
							{
								throw;
							}
							catch (System.Exception ex)
							{
								Log.ErrorLog("(ConfigReceiveThread) ex = " + ex.ToString());
							}
						}
						else
						{
							Log.ErrorLog("(ConfigReceiveThread) error creating EibnetIpMsg from rawbuffer");
						}
					}
				}
				catch (SocketException socex)
				{
					Log.InfoLog("ConfigReceiveThread aborted: socket error " + socex.ErrorCode);
					// After a WouldBlock error the socket is put back into blocking mode, so the
					// next ReceiveFrom waits again.
					if (socex.SocketErrorCode == SocketError.WouldBlock)
					{
						lock (m_localSocketsLock)
						{
							if (m_localConfigSocket != null) m_localConfigSocket.Blocking = true;
						}
					}
				}
				catch (System.Threading.ThreadAbortException)
				{
					Log.InfoLog("ConfigReceiveThread aborted");
					Thread.ResetAbort();
					return;
				}
				catch (ObjectDisposedException)
				{
					Log.InfoLog("ConfigReceiveThread aborted: socket was closed");
					return;
				}
				catch (System.Exception ex)
				{
					Log.ErrorLog("ConfigReceiveThread aborted: " + ex.ToString());
					return;
				}
			}

			Log.InfoLog("(ConfigReceiveThread) End");
		}
	
		/// <summary>
		/// Handles connect, connectionstate and disconnect responses and server disconnect
		/// requests, and stores what the blocked callers will read. The Set on each event comes
		/// after the fields it guards have been written.
		/// </summary>
		private void ProcessReceivedDataOfTypeConfig(int nReceived, byte[] rawbuffer, EndPoint ep, CEibnetIpMsg msg)
		{
			// Only the sender's address is compared, not its port. Datagrams from any other host
			// are logged and dropped.
			if (((IPEndPoint)ep).Address.Equals(m_remoteConfigIPEP.Address))
			{
				CEibnetIpMsgHeader10 hdr			= (CEibnetIpMsgHeader10)msg.Header;
				switch(hdr.ServiceType)
				{
					// connect response: save all the data for later and signal connect responded
					case(SvcType.TunnelingConnection):
					{
						try
						{
							CConnectResponseBody	cresbody	=	(CConnectResponseBody)msg.Body;
							
							// send event to listeners
							if (m_OnConnectResponseHandler != null)
							{
								CConnectResponse tmpConnectResponse = new CConnectResponse(msg.ToProtocolRep());
								m_OnConnectResponseHandler(this, (IPEndPoint)ep, tmpConnectResponse);
							}

							m_LastConnectResponseBody = cresbody;
							m_nConnectResponseStatus = cresbody.Status;
							// A response is accepted only with status 0 and the same connection
							// type as m_cri. Anything else, including status 0 with another type,
							// wakes Connect with m_bConnected false, so Connect throws.
							if(cresbody.Status == 0 && cresbody.ResponseData.ConnectionType == ConnectionType)
							{
								bool bUseIPEPForDataChannel = false;
								if(cresbody.DataEndpoint.IpAddress.Equals(IPAddress.Any))
								{
									bUseIPEPForDataChannel = true;
									m_remoteDataEP = new CIpv4Hpai(((IPEndPoint)ep).Address, ((IPEndPoint)ep).Port);
								}
								else
								{
									m_remoteDataEP = new CIpv4Hpai(cresbody.DataEndpoint.IpAddress, cresbody.DataEndpoint.PortNumber);
								}
								m_byCommunicationChannelId = cresbody.ChannelId;
								// Saving this value is a possible solution to #49
								m_bySavedCommunicationChannelId = m_byCommunicationChannelId;
								// Saving this value is a possible solution to #293 (where both the config socket and the data socket can be on different subnets)
								m_savedLocalConfigEP = m_localConfigEP;
								// Tunneling responses carry an individual address in their
								// response data, which is exposed as IndividualAddress.
								if (ConnectionType == ConnType.Tunneling)
								{
									m_IndivAddr = ((CTunnelingCrd)cresbody.ResponseData).IndAddress;
								}

								// When the server named its own data endpoint, the data socket is
								// re-aimed at it, so later Sends from that socket reach the
								// server's data endpoint.
								if (bUseIPEPForDataChannel == false)
								{
									m_remoteDataIPEP = new IPEndPoint(m_remoteDataEP.IpAddress, m_remoteDataEP.PortNumber);
									lock (m_localSocketsLock)
									{
										if (m_localDataSocket != null)
										{
											m_localDataSocket.Connect(m_remoteDataIPEP);
											Log.InfoLog("(data socket) Local endpoint: " + ((IPEndPoint)m_localDataSocket.LocalEndPoint).Address.ToString() + ":" + ((IPEndPoint)m_localDataSocket.LocalEndPoint).Port.ToString ());
										}
										else
										{
											Log.InfoLog("data socket was closed.");
										}
									}
								}
								else
								{
									m_remoteDataIPEP = m_remoteConfigIPEP;
								}

								// send event to blocking request methods
								m_bConnected = true;
								// Set only after the channel id, endpoints and m_remoteDataIPEP
								// are written, so Connect sees all of them when it wakes.
								m_ConnectedEvent.Set();

							}
							// error
							else
							{
								// send event to blocking request methods
								m_bConnected = false;
								// A refusal also wakes Connect at once, so it does not wait for
								// the full timeout.
								m_ConnectedEvent.Set();
							}
						}
						catch (ThreadAbortException)
						{
							Thread.ResetAbort();
						}
						catch(System.Exception ex)
						{
							throw new ApplicationException("Error in connection response handling.", ex);
						}
						
						break;
					}
					case(SvcType.TunnelingConnectionstateResponse):
					{
						// Stored before any event is set, because HeartbeatCheck and
						// CheckCommunication read this body once their wait ends.
						CConnectionStateResponseBody	csrbody = (CConnectionStateResponseBody)msg.Body;

						m_LastConnectionStateResponseBody		=	csrbody;

						// send event to listeners
						if (m_OnConnectionstateResponseHandler != null)
						{
							CConnectionStateResponse tmpResponse = new CConnectionStateResponse(msg.ToProtocolRep());
							m_OnConnectionstateResponseHandler(this, (IPEndPoint)ep, tmpResponse);
						}

						// Normal case
						if((csrbody.ChannelId == m_byCommunicationChannelId) && 
							(csrbody.Status == Convert.ToByte(CConnectionStateResponse.StatusCode.NoError)))
						{
							Log.InfoLog("(ConfigReceiveThread) Received heartbeat response on channel " + csrbody.ChannelId.ToString() + ", no error");
							// Only a NoError response for our channel, or a ConnectionID status,
							// sets m_HeartbeatResponseEvent. Any other status leaves it unset, so
							// the waiting check times out and sends again.
							m_HeartbeatResponseEvent.Set();
							if (m_OnHeartbeatHandler != null) m_OnHeartbeatHandler(this, true);
						}
						else
						{
							if (csrbody.ChannelId != m_byCommunicationChannelId)
							{
								Log.ErrorLog("(ConfigReceiveThread) Received connstate resp with wrong channel id: " + csrbody.ChannelId.ToString() + " instead of " + m_byCommunicationChannelId.ToString());
							}

							// Check response, when notNoError-> check response evil bits
							if (csrbody.Status != Convert.ToByte(CConnectionStateResponse.StatusCode.NoError))
							{
								switch((CConnectionStateResponse.StatusCode)csrbody.Status)
								{
									// Response from CytezaNetIPRouter: connection in the response is invalid.
									case CConnectionStateResponse.StatusCode.ConnectionID:
										Log.ErrorLog("(ConfigReceiveThread) Wrong connection ID, closing connection.");
										// Wakes the waiting check, which then reads the
										// ConnectionID status and reports the connection as dead.
										m_HeartbeatResponseEvent.Set();
										if (m_OnHeartbeatHandler != null) m_OnHeartbeatHandler(this, false);
										break;
									default:
										Log.ErrorLog("(ConfigReceiveThread) Connectionstate not OK: " + csrbody.Status.ToString());
										break;
								}
							}
						}
						break;
					}
					case(SvcType.TunnelingDisconnectResponse):
					{
						CDisconnectResponseBody dresbody	=	(CDisconnectResponseBody)msg.Body;
					
						// send event to listeners
						CDisconnectResponse tmpDisconnectResponse = new CDisconnectResponse(msg.ToProtocolRep());
						if (m_OnDisconnectResponseHandler != null)
						{
							m_OnDisconnectResponseHandler(this, tmpDisconnectResponse);
						}

						// m_DisconnectResponseEvent is set for every disconnect response.
						// m_DisconnectedEvent, which Disconnect waits on, is set only when both
						// channel and status match.
						m_LastDisconnectResponseBody			=	dresbody;

						// send event to blocking receiver
						// issue #36: do before eventually closing ourselves due to error
						m_DisconnectResponseEvent.Set();
						
						try
						{
							// received response ok
							if((dresbody.ChannelId == m_byCommunicationChannelId) &&
								(dresbody.Status == Convert.ToByte(CDisconnectResponse.StatusCode.NoError)))
							{
								// send event to blocking disconnector
								m_bConnected = false;
								// Clearing m_bConnected here is what lets a Disconnect called with
								// bDisconnectAlways false tear down once a confirmed response
								// arrives.
								m_DisconnectedEvent.Set();
							}
						}
						catch (ThreadAbortException)
						{
							Thread.ResetAbort();
						}
						catch(System.Exception ex)
						{
							throw new ApplicationException("Unexpected exception", ex);
						}

						break;
					}
					case(SvcType.TunnelingDisconnectRequest):
					{
						// start new thread to handle this, because Disconnect()
						// waits for the Disconnet response...
						m_ServerDisconnectThread = new Thread(new ThreadStart(this.ServerDisconnect));
						// The new thread runs Disconnect(true), which closes the sockets and joins
						// this receive thread. That cannot be done from the receive thread itself.
						m_ServerDisconnectThread.Start();
						
						break;
					}
				}
			}
			else
			{
				Log.ErrorLog("(ConfigReceiveThread) Received from unconnected endpoint: " + CytezaAux.GetEndpointString((IPEndPoint)ep));
			}
		}

		// check header and store into svctype
		// throws exception, when services type is unknown
		private CEibnetIpMsg	GetEibnetIpMsgFromRawDataAndCheckHeader(int nReceived, byte[] rawbuffer, ref SvcType svctype)
		{
			// get rawbuffer of correct length
			byte[]	data	=	new byte[nReceived];
			// Copies exactly nReceived bytes, so the parser does not see leftovers from an
			// earlier, longer datagram in the shared buffer.
			for(int i=0; i<nReceived; i++)
			{
				data[i]		=	rawbuffer[i];
			}
			
			// try parse
			CEibnetIpMsg	EibnetIpMsg =	null;
			// A parse failure gives null, which the callers log as an unparsable message; with
			// logging on it is logged here as well.
			if (Log.IsInfoLogEnabled() || Log.IsErrorLogEnabled())
			{
			
				try
				{
					EibnetIpMsg			=	new CEibnetIpMsg(data);
					byte[]	converted	=	EibnetIpMsg.ToProtocolRep();
					Log.InfoLog("(GetEibnetIpMsgFromRawData) Received telegram: " + CBufferConvert.ToString(converted));
				}
				catch(System.Exception ex)
				{
					Log.ErrorLog("(GetEibnetIpMsgFromRawData) Received NON CONVERTIBLE telegram: " + CBufferConvert.ToString(data) + ", error = " + ex.ToString());
				}
			}
			else
			{
				try
				{
					EibnetIpMsg	=	new CEibnetIpMsg(data);
				}
				catch(System.Exception)
				{}
			}
			if (EibnetIpMsg != null)
			{
				// Only header version 1.0 messages are returned; any other version becomes null,
				// and callers treat it like unparsable data. For a null result svctype keeps the
				// caller's initial value.
				if (EibnetIpMsg.Header.MsgHeaderVersion == EibnetIpMsgHeaderVersion.HEADER_10)
				{
					// extract header
					CEibnetIpMsgHeader10	hdr	=	(CEibnetIpMsgHeader10)EibnetIpMsg.Header;
					svctype	= hdr.ServiceType;
				}
				else
				{
					Log.ErrorLog("(GetEibnetIpMsgFromRawData) Received unexpected header version: " + EibnetIpMsg.Header.MsgHeaderVersion);
					EibnetIpMsg = null;
				}
			}
			return EibnetIpMsg;
		}

		/// <summary>
		/// Same loop as ConfigReceiveThread, but for the data socket, and every parsed message goes
		/// to data processing. Processing errors are not caught per message, so any exception that
		/// is not a SocketException ends this thread through the outer handlers.
		/// </summary>
		private void DataReceiveThread()
		{
			Log.InfoLog("(DataReceiveThread) Start");

			byte[]		rawbuffer		=	new byte[1024];
			int			nReceived		=	0;
			EndPoint	ep				=	new IPEndPoint(0L, 0);
			while (!_evDataReceiveThread.WaitOne(0))
			{
				try
				{
					lock (m_localSocketsLock)
					{
						if (m_localDataSocket == null)
						{
							Log.ErrorLog("(DataReceiveThread) socket is null, returning");
							return;
						}
						if (m_localDataSocket.IsBound == false)
						{
							Log.InfoLog("(DataReceiveThread) socket unbound, returning");
							return;
						}
					}

					// Wait for data reception
					nReceived = m_localDataSocket.ReceiveFrom(rawbuffer, ref ep);

					// If we received valid data...
					if (nReceived > 0)
					{
						if (m_OnReceiveRawDataHandler != null)
						{
							byte[] byData = new byte[nReceived];
							for (int i=0; i<nReceived; i++) byData[i] = rawbuffer[i];
							m_OnReceiveRawDataHandler(this, (IPEndPoint)ep, byData, ReceiveSocketType.socketData);
						}
						SvcType svctype = SvcType.Undefined;
						CEibnetIpMsg EibnetIpMsg = GetEibnetIpMsgFromRawDataAndCheckHeader(nReceived, rawbuffer, ref svctype);
						if (EibnetIpMsg != null)
						{
							// Process received data
							ProcessReceivedDataOfTypeData(nReceived, rawbuffer, ep, EibnetIpMsg);
						}
						else
						{
							Log.ErrorLog("(DataReceiveThread) error creating EibnetIpMsg from rawbuffer");
						}
					}
				}
				catch (System.Threading.ThreadAbortException)
				{
					Log.InfoLog("(DataReceiveThread) aborted");
					Thread.ResetAbort();
					return;
				}
				catch (SocketException socex)
				{
					Log.InfoLog("(DataReceiveThread) aborted: socket error " + socex.ErrorCode);
					if (socex.SocketErrorCode == SocketError.WouldBlock)
					{
						lock (m_localSocketsLock)
						{
							if (m_localDataSocket != null) m_localDataSocket.Blocking = true;
						}
					}
				}
				catch (ObjectDisposedException)
				{
					Log.InfoLog("(DataReceiveThread) aborted: socket was closed");
					return;
				}
				catch (System.Exception ex)
				{
					Log.ErrorLog("(DataReceiveThread) aborted: " + ex.ToString());
					return;
				}
			}

			Log.InfoLog("(DataReceiveThread) End");
		}
		
		/// <summary>
		/// Handles data-channel services. Messages whose sender address differs from
		/// m_remoteDataIPEP are dropped without logging, and unlisted service types pass through
		/// without action.
		/// </summary>
		private void ProcessReceivedDataOfTypeData(int nReceived, byte[] rawbuffer, EndPoint ep, CEibnetIpMsg msg)
		{
			if (((IPEndPoint)ep).Address.Equals(m_remoteDataIPEP.Address))
			{
				CEibnetIpMsgHeader10 hdr = (CEibnetIpMsgHeader10)msg.Header;
				switch(hdr.ServiceType)
				{
					case(SvcType.TunnelingRequest):
					{
						Log.InfoLog("(DataReceiveThread) Received tunneling request");
						bool bWriteToBuffer = false;
						bool bSendAck = false;
						CTunnelingRequestBody treqbody		=	(CTunnelingRequestBody)msg.Body;
						Log.InfoLog("(DataReceiveThread) Reference sequence counter = " + m_SequenceCounterIn.Value.ToString() + 
							", received sequence counter = " + treqbody.ConnectionHeader.SequenceCounter.Value.ToString());

						// The mutex covers the sequence check, the ack and the delivery. Both
						// receive threads can reach this code, and one request must not advance
						// m_SequenceCounterIn twice. Read also waits while a handler runs here.
						m_ReceivedDataMutex.WaitOne();
						try
						{
							if (m_bDontAck == true)
							{
								Log.InfoLog("(DataReceiveThread) WARNING: special \"no ACK\" test mode active");
								bWriteToBuffer = true;
								// raise seq counter also for NoAck mode, as it is necessary in CYTEZA certification test-mode (test cases for CYTEZA 1.0.6.2)
								if (treqbody.ConnectionHeader.SequenceCounter.Value == m_SequenceCounterIn.Value)
								{
									m_SequenceCounterIn.Inc();
								}
							}
							else
							{
								// Worked cases with an expected counter of 5: sequence 5 is acked
								// and delivered, and the counter becomes 6. Sequence 4 repeats the
								// previous request, so it is acked again but not delivered twice.
								// Any other value ends the connection. With an expected counter of
								// 0, the cast below makes 255 the repeat value.
								if (treqbody.ConnectionHeader.SequenceCounter.Value == m_SequenceCounterIn.Value)
								{
									Log.InfoLog("(DataReceiveThread) Telegram is ACKed and added to receive buffer");
									bWriteToBuffer = true;
									bSendAck = true;
									m_SequenceCounterIn.Inc();
								}
								else if (treqbody.ConnectionHeader.SequenceCounter.Value == (byte)(m_SequenceCounterIn.Value - 1))
								{
									Log.ErrorLog("(DataReceiveThread) Telegram is ACKed and discarded, as sequence counter is too small by 1");
									bSendAck = true;
								}
								else
								{
									// No ack is sent for the out-of-window request. The connection
									// ends through AutoDisconnect, which leaves the state
									// AutoDisconnected.
									Log.ErrorLog("(DataReceiveThread) Telegram is NOT ACKed and discarded, as sequence counter is off the mark. Connection is closed!");
									// send disconnect request. Disconnect() doesn't work while within thread context (receiveThread)
									m_AutoDisconnectThread = new Thread(new ThreadStart(this.AutoDisconnect));
									m_AutoDisconnectThread.Start();
									bSendAck = false;
								}
							}

							// The ack is built from the received header and body, so it echoes the
							// request's channel and sequence. It goes out on the data socket, or
							// on the config socket in NAT mode.
							if (bSendAck)
							{
								// Build tunnel acknowledge
								CTunnelingRequest		treq	=	new CTunnelingRequest();
								treq.Header			=		(CEibnetIpMsgHeader10)msg.Header;
								treq.Body			=		treqbody;					// copy by reference OK, just a pointer to the conn head
								CTunnelingAck			tack	=	new CTunnelingAck(treq);

								// Transmit tunnel acknowledge
								int nSent	=	0;
								try
								{
									byte[] abyData = tack.ToProtocolRep();
									if (Log.IsInfoLogEnabled()) Log.InfoLog("(DataReceiveThread) Transmitting ACK: " + CBufferConvert.ToString(abyData));

									// Handle OnPreTransmitConfigData operation
									if (m_OnPreTransmitRawDataHandler != null) m_OnPreTransmitRawDataHandler(this, ref abyData);
		
									// Transmit TunnelAck request
									lock (m_localSocketsLock)
									{
										if (m_bNatMode == false)
										{
											nSent = m_localDataSocket != null ? m_localDataSocket.Send(abyData) : -1;
											
										}
										else
										{
											nSent = m_localConfigSocket != null ? m_localConfigSocket.Send(abyData) : -1;
											
										}
									}
									// Send is replaced by -1 when the socket was already nulled,
									// which is logged as a short send.
									if (nSent != abyData.Length) 
									{
										Log.ErrorLog("(DataReceiveThread) Could not transmit all data: " + nSent.ToString() + "/" + abyData.Length.ToString());
									}
								}
								catch (System.Threading.ThreadAbortException)
								{
									Thread.ResetAbort();
									return;
								}
								catch (System.Exception ex)
								{
									Log.ErrorLog("(DataReceiveThread) Unexpected exception: " + ex.ToString());
									// The finally block still releases the mutex. In the data
									// receiver this exception ends the thread; in the config
									// receiver it is only logged.
									throw new ApplicationException("Unexpected exception", ex);
								}
							}

							// Buffer cEMI TPDU telegram
							if (bWriteToBuffer)
							{
								// send event to receiver
								if (m_OnReceiveDataHandler != null)
								{
									// With a handler subscribed, telegrams go only to the handler
									// and nothing is queued for Read. The handler runs on the
									// receive thread while m_ReceivedDataMutex is held.
									m_OnReceiveDataHandler(this, treqbody.cEmiData.GetcEmiTelegram());
								}
								else
								{
									Log.InfoLog("(DataReceiveThread) Adding telegram to buffer");
									m_ReceivedData.Add(treqbody.cEmiData);
								}
							}
						}
						finally
						{
							m_ReceivedDataMutex.ReleaseMutex();
						}

						break;
					}
					case(SvcType.TunnelingAck):
					{
						if (msg.Body != null)
						{
							if (msg.Body is CTunnelingAckBody)
							{
								CTunnelingAckBody	tackbody		=	(CTunnelingAckBody)msg.Body;
								Log.InfoLog("(DataReceiveThread) Received tunneling ACK, sequence " + tackbody.ConnectionHeader.SequenceCounter.Value.ToString() + ", expecting "  + (m_LastTunnelingRequest != null ? m_LastTunnelingRequest.Body.ConnectionHeader.SequenceCounter.Value.ToString() : "<empty>"));
					
								// send event to application
								if (m_OnReceiveTunnelingAckHandler != null)
								{
									m_OnReceiveTunnelingAckHandler(this, new CTunnelingAck(msg));
								}

								if (m_LastTunnelingRequest != null) 
								{
									// Only an ack whose sequence number equals that of the last
									// sent request releases Write. Other acks are logged and
									// ignored, and Write then retransmits after its timeout.
									if (m_LastTunnelingRequest.Body.ConnectionHeader.SequenceCounter.Value == tackbody.ConnectionHeader.SequenceCounter.Value)
									{
										Log.InfoLog("(DataReceiveThread) Recveived correct ACK sequence, signaling ACK to writing thread");
										m_ServiceAckEvent.Set();				// signal to correctly waiting writing thread
									}
									else
									{
										Log.ErrorLog("(DataReceiveThread) Received incorrect ACK sequence, ignoring ACK");
									}
								}
							}
							else
							{
								Log.ErrorLog("(DataReceiveThread) The message body is not of type CTunnelingAckBody. The type is: " + msg.Body.GetType().ToString());
							}
						}
						else
						{
							Log.ErrorLog("(DataReceiveThread) The message has no body");
						}
						break;
					}
					case(SvcType.DeviceManagementRequest):
					{
						Log.InfoLog("(DataReceiveThread) Received device configuration request");
						bool bWriteToBuffer = false;
						bool bSendAck = false;
						CDeviceConfigurationRequestBody treqbody		=	(CDeviceConfigurationRequestBody)msg.Body;

						m_ReceivedDataMutex.WaitOne();
						try
						{
							// for some reason TP1 *seems* to ignore the sequence counter here.
							// let's just ack any request that is in a 2-wide window, write non-duplicates to tp
							// but *do* increment our counter - otherwise we don't happen to receive the ack!
							if (m_bDontAck == true)
							{
								bWriteToBuffer = true;
								// raise seq counter also for NoAck mode, as it is necessary in CYTEZA certification test-mode (test cases for CYTEZA 1.0.6.2)
								if (treqbody.ConnectionHeader.SequenceCounter.Value == m_SequenceCounterIn.Value)
								{
									m_SequenceCounterIn.Inc();
								}
							}
							else
							{
								// Unlike tunneling, a request outside the two-value window is
								// dropped without an ack and without disconnecting.
								if (treqbody.ConnectionHeader.SequenceCounter.Value == m_SequenceCounterIn.Value)
								{
									bWriteToBuffer = true;
									bSendAck = true;
									m_SequenceCounterIn.Inc();
								}
								else if (treqbody.ConnectionHeader.SequenceCounter.Value == (byte)(m_SequenceCounterIn.Value - 1))
								{
									bSendAck = true;
								}
							}

							if (bSendAck)
							{
								// Build tunnel acknowledge
								CDeviceConfigurationRequest		creq	=	new CDeviceConfigurationRequest();
								creq.Header			=		(CEibnetIpMsgHeader10)msg.Header;
								creq.Body			=		treqbody;					// copy by reference OK, just a pointer to the conn head
								CDeviceConfigurationAck		tack	=	new CDeviceConfigurationAck(creq);

								// Transmit tunnel acknowledge
								try
								{
									lock (m_localSocketsLock)
									{
										// The device-management ack goes out on the same socket
										// choice as the tunneling ack. A null socket skips it
										// silently.
										if (m_bNatMode == false)
										{
											if (m_localDataSocket != null) m_localDataSocket.Send(tack.ToProtocolRep());
										}
										else
										{
											if (m_localConfigSocket != null) m_localConfigSocket.Send(tack.ToProtocolRep());
										}
									}
								}
								catch (System.Exception ex)
								{
									throw new ApplicationException("Unexpected exception", ex);
								}
							}
								
							// Issue #121: pass all received telegrams to clients
							if (bWriteToBuffer)
							{
								// send event to receiver
								if (m_OnReceiveDataHandler != null)
								{
									m_OnReceiveDataHandler(this, treqbody.cEmiData.GetcEmiTelegram());
								}
								else
								{
									m_ReceivedData.Add(treqbody.cEmiData);
								}
								// Device-management telegrams are also raised to
								// OnDeviceConfiguration, even when they were queued for Read.
								if (m_OnDeviceConfigurationHandler != null)
								{
									m_OnDeviceConfigurationHandler(this, treqbody.cEmiData.GetcEmiTelegram());
								}
							}
						}
						finally
						{
							m_ReceivedDataMutex.ReleaseMutex();
						}
						break;
					}
					case(SvcType.DeviceManagementAck):
					{
						Log.InfoLog("(DataReceiveThread) Received device configuration ACK");
						// Releases the waiting Write without comparing sequence numbers.
						m_ServiceAckEvent.Set();				// signal to correctly waiting writing thread
						break;
					}
				}
			}
		}

		/// <summary>
		/// Removes and returns the oldest queued telegram, or returns null when the queue is empty.
		/// It only sees telegrams that arrived while no OnReceiveData handler was subscribed.
		/// </summary>
		public cEmiData Read()
		{
			cEmiData	TelPart	= null;
			m_ReceivedDataMutex.WaitOne();
			try
			{
				if (m_ReceivedData != null)
				{
					if (m_ReceivedData.Count > 0)
					{
						TelPart	= (cEmiData)this.m_ReceivedData[0];
						m_ReceivedData.RemoveAt(0);
					}
				}
			}
			finally
			{
				m_ReceivedDataMutex.ReleaseMutex();
			}
			return	TelPart;
		}

		public void Write(cEmiTelegram Telegram)
		{
			Write(Telegram.Data);
		}

		public void Write(cEmiData Telegram)
		{
			Write(Telegram.Data);
		}

		/// <summary>
		/// Blocks the caller until the frame is acked or given up. A missing ack is logged, not
		/// thrown. Throws EibnetIpConnectException with status 0 when not connected, and errors
		/// while building or sending come out as ApplicationException.
		/// </summary>
		public void Write(byte[] abyData)
		{
			if (m_bConnected)
			{
				m_SendDataMutex.WaitOne();
				try
				{
					try
					{
						Socket s = null;
						lock (m_localSocketsLock)
						{
							// NAT mode writes through the config socket. A null socket means a
							// disconnect closed it: nothing is sent and the heartbeat thread is
							// woken to check the link.
							s = m_localDataSocket;
							if (m_bNatMode)
							{
								s = m_localConfigSocket;
							}
							if (s == null)
							{
								Log.ErrorLog("(Write) Trying write on empty socket, giving up writing & trigger heartbeat");
								m_HeartbeatRequestTriggerEvent.Set();
							}
						}

						// Only go on when we have have a socket to write to.
						if (s != null)
						{
							switch(ConnectionType)
							{
								case (ConnType.Tunneling):
								{
									CTunnelingRequest	treq			=	new CTunnelingRequest();
									treq.Body.ConnectionHeader.CommunicationChannelId	=	m_byCommunicationChannelId;
									// Uses the current out counter, which advances only after the
									// ack below.
									treq.Body.ConnectionHeader.SequenceCounter			=	m_SequenceCounterOut;
									treq.Body.cEmiData.Data	=	abyData;
									if (Log.IsInfoLogEnabled()) Log.InfoLog("(Write) Writing to channel " + m_byCommunicationChannelId.ToString() + ", sequence " + m_SequenceCounterOut.Value.ToString() + ", Data = " + CBufferConvert.ToString(abyData));
									
									// Handle OnPreTransmitTunnellingRequest operation
									if (m_OnPreTransmitTunnelingRequestHandler != null) m_OnPreTransmitTunnelingRequestHandler(this, ref treq); 
						
									// Handle OnPreTransmitConfigData operation
									if (m_OnPreTransmitConfigDataHandler != null) 
									{
										// The cEMI telegram is handed out by ref and written back,
										// so the handler can edit or replace the payload.
										cEmiTelegram tmpCemiTel = treq.Body.cEmiData.cEmiTel;
										m_OnPreTransmitConfigDataHandler(this, ref tmpCemiTel);
										treq.Body.cEmiData.cEmiTel = tmpCemiTel;
									}

									// Recorded before sending, so an ack that arrives immediately
									// can already be matched against it.
									m_LastTunnelingRequest				=	treq;

									// Convert CTunnelingRequest to ByteArray
									byte[] abySendData	=	treq.ToProtocolRep();

									// Transmit first try data
									lock (m_localSocketsLock)
									{
										if (s != null)
										{
											if (Log.IsInfoLogEnabled()) Log.InfoLog("(Write) Transmitting telegram to " + ((IPEndPoint)s.RemoteEndPoint).Address.ToString () + ":" + ((IPEndPoint)s.RemoteEndPoint).Port.ToString () + ", telegram data = " + CBufferConvert.ToString(abySendData));
											int n	=	s.Send(abySendData);
											if (n != abySendData.Length) Log.ErrorLog("(Write) Could not transmit all data: " + n.ToString () + "/" + abySendData.Length.ToString());
										}
									}

									// Worked timing: with a TUNNELING_REQUEST_TIMEOUT of T
									// seconds, the first wait and the wait after the single
									// retransmission each last up to T. A lost frame therefore
									// blocks Write for at most 2T seconds before it gives up.
									bool	bAckGot	=	m_ServiceAckEvent.WaitOne(Timeouts.TUNNELING_REQUEST_TIMEOUT * 1000, true);
									// No ACK -> get ready for retransmit
									if (!bAckGot)
									{
										// Retransmit data
										Log.ErrorLog("(Write) No ACK received, retransmitting telegram");
										lock (m_localSocketsLock)
										{
											// Resends the identical bytes with the same sequence
											// number.
											if (s != null) s.Send(abySendData);
										}
										// Wait for ACK
										bAckGot	=	m_ServiceAckEvent.WaitOne(Timeouts.TUNNELING_REQUEST_TIMEOUT * 1000, true);
									}
									
									// Evaluate second try
									if (bAckGot)
									{
										Log.InfoLog("(Write) ACK received, incrementing sequence counter");
										m_SequenceCounterOut.Inc();
									}
									else
									{
										// The code path can also be reached by "normal" functions, for example if
										// a device programming session was blocked for a too long time (Timeouts.TUNNELING_REQUEST_TIMEOUT*2 s).
										Log.ErrorLog("(Write) No ACK received, giving up writing & trigger heartbeat");
										// The counter is left unchanged, so the next Write reuses
										// this sequence number. The heartbeat thread is woken to
										// check at once whether the server still answers.
										m_HeartbeatRequestTriggerEvent.Set();
									}
									break;
								}
								case (ConnType.DeviceManagement):
								{
									CDeviceConfigurationRequest	creq		=	new CDeviceConfigurationRequest();
									creq.Body.ConnectionHeader.CommunicationChannelId	=	m_byCommunicationChannelId;
									creq.Body.ConnectionHeader.SequenceCounter			=	m_SequenceCounterOut;
									creq.Body.cEmiData.Data				=	abyData;

									// Transmit data
									bool	bAckGot		=	false;
									m_LastDeviceConfigurationRequest		=	creq;
									// Up to four transmissions. Each is rebuilt from creq, passed
									// through OnPreTransmitConfigRawData again and followed by a
									// wait of DEVICE_CONFIGURATION_REQUEST_TIMEOUT seconds. After
									// a fourth miss the counter stays as it is and Write returns
									// normally.
									for(int nTransmitCntr = 1; nTransmitCntr <= 4; nTransmitCntr++)
									{
										byte[] abyWriteBodyData = creq.ToProtocolRep();

										// Handle OnPreTransmitConfigRawData operation
										if (m_OnPreTransmitConfigRawDataHandler != null) m_OnPreTransmitConfigRawDataHandler(this, ref abyWriteBodyData);
							
										// Transmit ConfigurationRequest
										lock (m_localSocketsLock)
										{
											if (s != null) s.Send(abyWriteBodyData);
										}
										
										// Wait for ACK
										bAckGot	=	m_ServiceAckEvent.WaitOne(Timeouts.DEVICE_CONFIGURATION_REQUEST_TIMEOUT * 1000, true);
										if (bAckGot) break;
									}

									// Evaluate second try
									if (bAckGot) m_SequenceCounterOut.Inc();
									break;
								}
							}
						}
					}
					catch(System.Exception ex)
					{
						Log.ErrorLog("(Write) Unexpected exception: " + ex.ToString());
						throw new ApplicationException("Error writing on EIBnet/IP data channel", ex);
					}
				}
				finally
				{
					m_SendDataMutex.ReleaseMutex();	// run after release
				}
			}
			else
			{
				Log.ErrorLog("(Write) Trying write on unconnected connection object");
				throw new EibnetIpConnectException("Trying to write to unconnected connection", 0);
			}
		}

		/// <summary>
		/// Each pass waits on two events with a timeout of HeartbeatTime seconds. Index 0, the stop
		/// event, ends the loop. Index 1, the trigger from Write, and WaitHandle.WaitTimeout both
		/// run a check. A failed check starts AutoDisconnect on a separate thread and leaves the
		/// loop, so Disconnect's join of this thread returns quickly.
		/// </summary>
		private void HeartbeatThread()
		{
			Log.InfoLog("(HeartbeatThread) Start");

			try
			{
				try
				{
					// Wait until heartbeat has to be done or terminated
					while (true)
					{
						WaitHandle[] myHandles = new WaitHandle[2] {_evHeartbeatThread, m_HeartbeatRequestTriggerEvent} ;
						int nWaitReason			=	WaitHandle.WaitAny(myHandles, m_nHeartbeatTime*1000, true);

						if (nWaitReason != 0)
						{
							// Passes Constants.ConnectionstateRequestRetries, which HeartbeatCheck
							// treats as the number of retries after the first request.
							if (!HeartbeatCheck(Constants.ConnectionstateRequestRetries))
							{
								// Trigger a Disconnect due to communication problems
								m_AutoDisconnectThread = new Thread(new ThreadStart(this.AutoDisconnect));
								m_AutoDisconnectThread.Start();

								break;
							}
						}
						else
						{
							break;
						}
					}
				}
				catch (System.Threading.ThreadAbortException)
				{
					Thread.ResetAbort();
				}
			}
			finally
			{
				Log.InfoLog("(HeartbeatThread) End");
			}		
		}

		/// <summary>
		/// Sends connectionstate requests until one is answered acceptably; with requestRepeatCount
		/// 2, at most three requests go out, each waiting CONNECTIONSTATE_REQUEST_TIMEOUT seconds.
		/// A timed-out wait moves on to the next try. A send failure, a ConnectionID status or an
		/// unknown status fails the check. A set stop event counts as success, so a disconnect in
		/// progress does not start an auto disconnect. OnHeartbeat receives the result, which is
		/// false when not connected.
		/// </summary>
		private bool HeartbeatCheck(int requestRepeatCount)
		{
			// Initialize local variables
			bool bHeartbeatSucceeded	=	false;
			int i						=	0;

			if (m_bConnected)
			{
				CConnectionStateRequest		csreq		=	new CConnectionStateRequest();
				csreq.Body.CommunicationChannelId			=	m_byCommunicationChannelId;	
				csreq.Body.ControlEndpoint					=	m_localConfigEP;
				byte[] abyData;

				// Index 0 is the stop event and index 1 the response event set by the config
				// receiver. A timeout returns WaitHandle.WaitTimeout, which matches neither branch
				// below, so the loop tries again.
				WaitHandle[] myHandles = new WaitHandle[2] {_evHeartbeatThread, m_HeartbeatResponseEvent} ;

				// Waiting for heartbeat succeeded
				for(;(bHeartbeatSucceeded == false) && (i <= requestRepeatCount) && (_evHeartbeatThread.WaitOne(0) == false); i++)
				{
					// Transmit heartbeat
					try
					{
						abyData	=	csreq.ToProtocolRep();

						// Handle OnPreTransmitHeartbeatRawData operation
						if (m_OnPreTransmitHeartbeatRawDataHandler != null) m_OnPreTransmitHeartbeatRawDataHandler(this, ref abyData);

						if (abyData != null)
						{
							Log.InfoLog("(HeartbeatCheck) Transmitting heartbeat check on channel " + csreq.Body.CommunicationChannelId);
							lock (m_localSocketsLock)
							{
								// A missing socket or a short send fails the check at once,
								// without retrying.
								if (m_localConfigSocket == null || m_localConfigSocket.Send(abyData) != abyData.Length)
								{
									bHeartbeatSucceeded = false;
									break;
								}
							}
						}
						else
						{
							// A handler that nulls the data skips the send. Setting the response
							// event makes the wait below return index 1 at once, so the last
							// stored connectionstate response is evaluated instead.
							m_HeartbeatResponseEvent.Set();
						}

					}
					catch(System.Exception)
					{
						bHeartbeatSucceeded = false;
						break;
					}
					
					// Waiting for connectionstate response
					int	nWaitReason	=	WaitHandle.WaitAny(myHandles, Timeouts.CONNECTIONSTATE_REQUEST_TIMEOUT * 1000, true);
					
					// Received response
					if (nWaitReason == 0)
					{
						// connection aborted; successfull
						bHeartbeatSucceeded	=	true;
						break;
					}
					else if (nWaitReason == 1)
					{
						byte byStatus = m_LastConnectionStateResponseBody.Status;
						Log.InfoLog("Received heartbeat response on channel " + m_LastConnectionStateResponseBody.ChannelId.ToString() + ", state = " + byStatus.ToString());

						// Check response, when notNoError-> check response evil bits
						if (byStatus == Convert.ToByte(CConnectionStateResponse.StatusCode.ConnectionID))
						{
							Log.ErrorLog("Heartbeat response indicates a wrong connection ID. Set the current connection to \"not alive\".");
							bHeartbeatSucceeded = false;
							break;
						}
						else if (byStatus == Convert.ToByte(CConnectionStateResponse.StatusCode.Inactive) ||
							byStatus == Convert.ToByte(CConnectionStateResponse.StatusCode.NoMoreConnections) ||
							byStatus == Convert.ToByte(CConnectionStateResponse.StatusCode.NoError))
						{
							// Inactive and NoMoreConnections count as alive, just like NoError.
							Log.InfoLog("Heartbeat response indicates no or no severe error concerning the connection. Keep connection alive.");
							bHeartbeatSucceeded = true;
						}
						else
						{
							Log.ErrorLog("Heartbeat response indicates an unknown error code. Set the current connection to \"not alive\".");
							bHeartbeatSucceeded = false;
							break;
						}
					}
				}
			}
			
			// Throw OnHeartbeat event
			if (m_OnHeartbeatHandler != null) m_OnHeartbeatHandler(this, bHeartbeatSucceeded);
			
			// Return
			return bHeartbeatSucceeded;
		}

		// init a local heartbeat request and return 
		// true if communication partner is connected
		// false if the communication  partner is not connected
		public bool CheckCommunication()
		{
			// Initialize local variables
			bool bHeartbeatSucceeded	=	false;

			// Sends a single connectionstate request for callers outside the heartbeat thread. It
			// returns false without sending when not connected or when an endpoint or the socket
			// is missing or unbound. m_HeartbeatResponseEvent is auto-reset and is also waited on
			// by HeartbeatCheck, so one response releases only one of the two.
			if (m_bConnected)
			{
				lock (m_localSocketsLock)
				{
					if (m_remoteConfigEP == null)
					{
						Log.ErrorLog("(CheckCommunication) remoteConfigEP is null!");
						return false;
					}
					if (m_localConfigEP == null)
					{
						Log.ErrorLog("(CheckCommunication) localConfigEP is null!");
						return false;
					}
					if (m_localConfigSocket == null)
					{
						Log.ErrorLog("(CheckCommunication) config socket is null!");
						return false;
					}
					if (!m_localConfigSocket.IsBound)
					{
						Log.ErrorLog("(CheckCommunication) config socket is unbound!");
						return false;
					}
				}
				CConnectionStateRequest		csreq		=	new CConnectionStateRequest();
				csreq.Body.CommunicationChannelId			=	m_byCommunicationChannelId;	
				csreq.Body.ControlEndpoint					=	m_localConfigEP;
				byte[] abyData;

				// Waiting for heartbeat succeeded
				// Transmit connectionstate request
				try
				{
					abyData	=	csreq.ToProtocolRep();

					// Handle OnPreTransmitHeartbeatRawData operation
					if (m_OnPreTransmitHeartbeatRawDataHandler != null) m_OnPreTransmitHeartbeatRawDataHandler(this, ref abyData);

					if (abyData != null)
					{
						Log.InfoLog("(CheckCommunication) Transmitting heartbeat check on channel " + csreq.Body.CommunicationChannelId);
						lock (m_localSocketsLock)
						{
							if (m_localConfigSocket == null || m_localConfigSocket.Send(abyData) != abyData.Length)
							{
								return false;
							}
						}
					}
					else
					{
						// Unlike HeartbeatCheck, a handler that nulls the data makes this call
						// report failure.
						return false;
					}
				}
				catch(System.Exception)
				{
					return false;
				}

				// Wait for connectionstate response
				bool bResponse = m_HeartbeatResponseEvent.WaitOne(Timeouts.CONNECTIONSTATE_REQUEST_TIMEOUT * 1000, true);

				// Received response
				if (bResponse == false)
				{
					// Communication failure
					bHeartbeatSucceeded	=	false;
				}
				else
				{
					// Reads the body the config receiver stored before it set the event. The
					// status is evaluated the same way as in HeartbeatCheck.
					byte byStatus = m_LastConnectionStateResponseBody.Status;
					Log.InfoLog("(CheckCommunication) Received response on channel " + m_LastConnectionStateResponseBody.ChannelId.ToString() + ", state = " + byStatus.ToString());

					// Check response, when notNoError-> check response evil bits
					if (byStatus == Convert.ToByte(CConnectionStateResponse.StatusCode.ConnectionID))
					{
						Log.ErrorLog("(CheckCommunication) response indicates a wrong connection ID.");
						bHeartbeatSucceeded = false;
					}
					else if (byStatus == Convert.ToByte(CConnectionStateResponse.StatusCode.Inactive) ||
						byStatus == Convert.ToByte(CConnectionStateResponse.StatusCode.NoMoreConnections) ||
						byStatus == Convert.ToByte(CConnectionStateResponse.StatusCode.NoError))
					{
						Log.InfoLog("(CheckCommunication) Heartbeat response indicates no or no severe error concerning the connection.");
						bHeartbeatSucceeded = true;
					}
					else
					{
						Log.ErrorLog("(CheckCommunication) response indicates an unknown error code.");
						bHeartbeatSucceeded = false;
					}
				}
			}
			
			// Return
			return bHeartbeatSucceeded;
		}
		
		// send a disconnect request to close an existing connection
		public bool CloseBrokenConnection(byte byCommunicationChannelId, CIpv4Hpai localConfigEP)
		{
			// Sends a disconnect request for a given channel from a given local HPAI, such as the
			// saved values of an unconfirmed disconnect. It then reads the reply directly from the
			// socket instead of going through the receive threads. It returns true for channel 0
			// or when any disconnect response arrives.
			bool bReceiveConfirmation = false;
			Log.InfoLog("(CloseBrokenConnection) start");
			if (byCommunicationChannelId == 0)
			{
				Log.InfoLog("(CloseBrokenConnection) the ID is 0, nothing to do");
				return true;
			}
			IPEndPoint RemoteEndPoint = null;
			if (m_remoteConfigEP != null)
			{
				Log.InfoLog("(CloseBrokenConnection) remoteConfigEP " + m_remoteConfigEP.IpAddress.ToString() + ":" + m_remoteConfigEP.PortNumber.ToString());
				RemoteEndPoint = new IPEndPoint(m_remoteConfigEP.IpAddress, m_remoteConfigEP.PortNumber);
			}
			else
			{
				Log.ErrorLog("(CloseBrokenConnection) remoteConfigEP is null!");
				return false;
			}
			if (localConfigEP == null) localConfigEP = new CIpv4Hpai(IPAddress.Any, 0);
			IPEndPoint LocalEndPoint = new IPEndPoint(localConfigEP.IpAddress, localConfigEP.PortNumber);

			// check existing socket
			bool bNew = false;
			Socket NewLocalConfigSocket = null;
			lock (m_localSocketsLock)
			{
				if (m_localConfigSocket == null)
				{
					Log.InfoLog("(CloseBrokenConnection) Use new local config socket.");
					bNew = true;
				}
				else
				{
					if (m_localConfigSocket.IsBound == false)
					{
						Log.InfoLog("(CloseBrokenConnection) socket unbound, so use new local config socket.");
						bNew = true;
					}
					else
					{
						IPEndPoint ep = (IPEndPoint)m_localConfigSocket.LocalEndPoint;
						// The existing config socket is reused only when it is bound to exactly
						// the requested address and port. Otherwise a temporary socket is bound to
						// that endpoint, so the request leaves from it.
						if (!ep.Address.Equals(localConfigEP.IpAddress) || ep.Port != localConfigEP.PortNumber)
						{
							Log.InfoLog("(CloseBrokenConnection) socket has different ip address, so use new local config socket.");
							bNew = true;
						}
						else
						{
							// reuse local ep
							bNew = false;
							NewLocalConfigSocket = m_localConfigSocket;
						}
					}
				}
			}
			if (bNew)
			{
				NewLocalConfigSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				try
				{
					NewLocalConfigSocket.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReceiveTimeout, 1000 * Timeouts.DEVICE_CONFIGURATION_REQUEST_TIMEOUT + 500);
					// If binding fails, for example because the port is still in use, the error is
					// ignored. The Connect below then binds the socket to an ephemeral port
					// instead.
					NewLocalConfigSocket.Bind(LocalEndPoint);
				}
				catch(System.Exception)
				{}
            }

			if (localConfigEP != null)
			{
				if (NewLocalConfigSocket != null)
				{
					// build a disconnect request
					CDisconnectRequest dis = new CDisconnectRequest();
					dis.Body.ChannelId = byCommunicationChannelId;
					dis.Body.ControlEndpoint = localConfigEP;
					try
					{
						NewLocalConfigSocket.Connect(RemoteEndPoint);
						byte[] data = dis.ToProtocolRep();
						if (data != null)
						{
							if (Log.IsInfoLogEnabled()) Log.InfoLog("(CloseBrokenConnection) Transmitting disconnect request on channel " + byCommunicationChannelId + " data: " + CBufferConvert.ToString(data));
							if (NewLocalConfigSocket.Send(data) != data.Length)
							{
								Log.ErrorLog("(CloseBrokenConnection) Send failed");
							}
						}
					}
					catch (System.Exception ex)
					{
						Log.InfoLog("(CloseBrokenConnection) Sending failed: " + ex);
					}

					// receive a disconnect response
					byte[] rawbuffer = new byte[1024];
					int nReceived = 0;
					try
					{
						// Blocking receive. The new socket's receive timeout bounds the wait, and
						// a timeout arrives as a SocketException, which yields false.
						nReceived = NewLocalConfigSocket.Receive(rawbuffer);
						if (nReceived > 0)
						{
							SvcType svctype = SvcType.Undefined;
							CEibnetIpMsg EibnetIpMsg = GetEibnetIpMsgFromRawDataAndCheckHeader(nReceived, rawbuffer, ref svctype);
							if (EibnetIpMsg != null)
							{
								switch(svctype)
								{
									case(SvcType.TunnelingDisconnectResponse):
									{
										CDisconnectResponseBody errBody	=	(CDisconnectResponseBody)EibnetIpMsg.Body;
										new CDisconnectResponse(EibnetIpMsg.ToProtocolRep());
									
										// Any disconnect response counts as confirmation and marks
										// this object Disconnected, even with an error status or
										// another channel id; only the log line differs.
										if((errBody.ChannelId == byCommunicationChannelId) &&
											(errBody.Status == Convert.ToByte(CDisconnectResponse.StatusCode.NoError)))
										{
											Log.InfoLog("(CloseBrokenConnection) receive disconnect response without errors.");
										}
										else
										{
											Log.InfoLog("(CloseBrokenConnection) receive disconnect response with error = " + errBody.Status.ToString());
										}
										m_bConnected = false;
										m_DisconnectedEvent.Set();
										m_ConnectionState				=	ConnectionState.Disconnected;
										bReceiveConfirmation = true;
										break;
									}
									default:
									{
										Log.ErrorLog("(CloseBrokenConnection) receive disconnect response with invalid service type.");
										bReceiveConfirmation = false;
										break;
									}
								}
							}
							else
							{
								Log.ErrorLog("(CloseBrokenConnection) error creating EibnetIpMsg from rawbuffer.");
								bReceiveConfirmation = false;
							}
						}
						else
						{
							Log.ErrorLog("(CloseBrokenConnection) no receive data.");
							bReceiveConfirmation = false;
						}
					}
					catch (SocketException socex)
					{
						Log.InfoLog("(CloseBrokenConnection) on receive ignore socket error " + socex.ErrorCode);
						if (socex.SocketErrorCode == SocketError.WouldBlock)
						{
							NewLocalConfigSocket.Blocking = true;
						}
						bReceiveConfirmation = false;
					}
					catch (System.Threading.ThreadAbortException)
					{
						Log.InfoLog("(CloseBrokenConnection) aborted");
						Thread.ResetAbort();
						return false;
					}
					catch (ObjectDisposedException)
					{
						Log.InfoLog("(CloseBrokenConnection) socket was closed");
						return false;
					}
					catch (System.Exception ex)
					{
						Log.ErrorLog(" (CloseBrokenConnection) aborted: " + ex.ToString());
						return false;
					}
					finally
					{
						// Only a socket created here is closed. A reused config socket is left
						// open for the connection that owns it.
						if (bNew)
						{
							if (NewLocalConfigSocket != null)
							{
								NewLocalConfigSocket.Close();
								NewLocalConfigSocket = null;
							}
						}
						else NewLocalConfigSocket = null;
					}
				}
				else
				{
					bReceiveConfirmation = false;
				}
			}
			return bReceiveConfirmation;
		}

		public IPEndPoint ConfigIPEP
		{
			get
			{
				return m_remoteConfigIPEP;
			}
		}

		public DeviceInfo DevInfo
		{
			get
			{
				return m_DeviceInfo;
			}
		}

		public CIpv4Hpai ConfigEP
		{
			get
			{
				return m_remoteConfigEP;
			}
			set
			{
				m_remoteConfigEP = value;
			}
		}
	
		/// <summary>
		/// Reads and writes through m_remoteConfigEP, so ConfigEP must not have been set to null.
		/// The setter builds the address with the IPAddress(long) constructor.
		/// </summary>
		public long ConfigIpAddress
		{
			get
			{
				return IpFam.v4(m_remoteConfigEP.IpAddress);
			}
			set
			{
				m_remoteConfigEP.IpAddress = new IPAddress(value);
			}
		}
		
		public ushort ConfigPortNumber
		{
			get
			{
				return m_remoteConfigEP.PortNumber;
			}
			set
			{
				m_remoteConfigEP.PortNumber = value;
			}
		}

		public CIpv4Hpai DataEP
		{
			get
			{
				return m_remoteDataEP;
			}
			set
			{
				m_remoteDataEP = value;
			}
		}
		
		/// <summary>
		/// Like ConfigIpAddress, but for m_remoteDataEP, which an accepted connect response
		/// replaces with a new object.
		/// </summary>
		public long DataIpAddress
		{
			get
			{
				return IpFam.v4(m_remoteDataEP.IpAddress);
			}
			set
			{
				m_remoteDataEP.IpAddress = new IPAddress(value);
			}
		}

		public ushort DataPortNumber
		{
			get
			{
				return m_remoteDataEP.PortNumber;
			}
			set
			{
				m_remoteDataEP.PortNumber = value;
			}
		}

		public ushort IndividualAddress
		{
			get
			{
				return m_IndivAddr;
			}
		}

		/// <summary>
		/// In seconds. HeartbeatThread rereads it before each wait, so a change takes effect from
		/// the next cycle.
		/// </summary>
		public int HeartbeatTime
		{
			get
			{
				return m_nHeartbeatTime;
			}
			set
			{
				m_nHeartbeatTime	=	value;
			}
		}

		public byte ConnectResponseStatus
		{
			get
			{
				return m_nConnectResponseStatus;
			}
		}

		public ConnectionState State
		{
			get
			{
				return m_ConnectionState;
			}
		}
		/// <summary>
		/// Read from m_cri, so m_cri must be set before this property, Connect or Write is used.
		/// </summary>
		public ConnType ConnectionType
		{
			get
			{
				return m_cri.ConnectionType;
			}
		}
		public byte CommunicationChannelId
		{
			get
			{
				return m_byCommunicationChannelId;
			}
		}

		/// <summary>
		/// Stays nonzero after an unconfirmed disconnect. Together with SavedLocalConfigEP it is
		/// meant to be passed to CloseBrokenConnection.
		/// </summary>
		public byte SavedCommunicationChannelId
		{
			get
			{
				return m_bySavedCommunicationChannelId;
			}
		}

		public CIpv4Hpai SavedLocalConfigEP
		{
			get
			{
				return m_savedLocalConfigEP;
			}
		}

		public CIpv4Hpai LocalConfigEP
		{
			get
			{
				return m_localConfigEP;
			}
		}

		public CIpv4Hpai LocalDataEP
		{
			get
			{
				return m_localDataEP;
			}
		}

		/// <summary>
		/// Exposes the live sockets, which become null once CloseSockets has run.
		/// </summary>
		public Socket LocalConfigSocket
		{
			get
			{
				return m_localConfigSocket;
			}
		}
		public Socket LocalDataSocket
		{
			get
			{
				return m_localDataSocket;
			}
		}
		/// <summary>
		/// Sets the remote control endpoint from text. Any parse or range failure is rethrown as an
		/// ArgumentException that names both inputs.
		/// </summary>
		public void SetIPAddressAndPort(string sAddress, string sPort)
		{
			try
			{
				if (m_remoteConfigEP == null)
				{
					m_remoteConfigEP = new CIpv4Hpai();
				}
				// Both strings are parsed before either is set, so a bad port leaves the address as it was.
				IPAddress address				=	IPAddress.Parse(sAddress);
				// The decimal-to-ushort cast truncates and checks the range: "1234.9" becomes
				// 1234, while "70000" throws an OverflowException, which is reported as an
				// ArgumentException.
				m_remoteConfigEP.PortNumber		=	(ushort)Convert.ToDecimal(sPort);
				m_remoteConfigEP.IpAddress		=	address;
			}
			catch (System.Exception ex)
			{
				throw new ArgumentException("Invalid gateway address or port: " + sAddress + ":" + sPort, ex);
			}
		}
	}
}
