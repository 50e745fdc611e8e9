using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

using Cyteza.EibnetIp.Types;
using Cyteza.EibnetIp.Enumerator;
using Cyteza.Auxiliary;

namespace Cyteza.EibnetIp.CoreImpl
{
    #region Auxiliary classes
    /// <summary>
    /// Discovers gateways by sending one multicast search per local address and gathering the
    /// search responses into m_DeviceList. The enumerator interface returns this same object, so
    /// only one enumeration can run at a time, and each search clears the results of the previous
    /// one.
    /// </summary>
    [Guid("C374EE88-849E-4dcb-8D0E-9D874B403957")]
    public class CDeviceEnumerator : IEnumerator, IEnumerable
    {
        /// <summary>
        /// stop enumerating and return on the first device found
        /// </summary>
        protected Boolean m_stopOnFirstDeviceFound;
        /// <summary>
        /// look for a specific device
        /// </summary>
        protected IPAddress m_SpecificDevice;
        /// <summary>
        /// look for a specific device
        /// </summary>
        protected byte[] m_SpecificMacAddress;
        /// <summary>
        /// Set by a discovery thread when the wanted device or the first device has been found.
        /// This wakes the coordinating thread before its wait ends.
        /// </summary>
        protected AutoResetEvent m_SpecificDeviceFound = new AutoResetEvent(false);
        
        protected IPAddress   m_localIpAddressToSearchFrom = IPAddress.Any;


        /// <summary>
        /// private members
        /// </summary>
        private ManualResetEvent deviceDiscoveryThreadEndEvent = new ManualResetEvent(false);

        /// <summary>
        /// the log object
        /// </summary>
        public CytezaLogHelper Log = new CytezaLogHelper();

        /// <summary>
        /// the interface address to use, if there are more then 1
        /// </summary>
        protected IPAddress m_LocalInterfaceAddress = CEibnetIpConnection.GetDefaultLocalIpAddress();

        /// <summary>
        /// network adapter enumerator
        /// </summary>
        NetworkAdapterEnumerator m_NetworkAdapterEnumerator = new NetworkAdapterEnumerator();

        /// <summary>
        /// Guards m_AddressList. Each discovery thread removes exactly one entry from it, so the
        /// number of threads started must equal the number of entries.
        /// </summary>
        protected Mutex         m_AddressListAccess = new Mutex();
        protected ArrayList     m_AddressList = new ArrayList();
        protected ArrayList     m_ThreadList = new ArrayList();
        /// <summary>
        /// Guards m_SocketList, which is shared between the discovery threads adding and removing
        /// their sockets and CheckSocketsReleased closing them.
        /// </summary>
        protected Mutex         m_SocketListAccess = new Mutex();
        protected ArrayList     m_SocketList = new ArrayList();
        protected SvcFamily     m_eRequiredServiceFamily;
        protected ArrayList     m_DeviceList;
        protected int           m_nSearchTimeout;
        protected Socket        m_sockMc;

        protected CytezaLogWriter  _log = new CytezaLogWriter("EibnetEnumDevices");

        /// <summary>
        /// This field is static, so every instance shares it. Starting an async search with a
        /// positive timeout therefore changes the receive timeout of all enumerators.
        /// </summary>
        public static int m_nReceiveTimeout;

        /// <summary>
        /// instantiate a database containing all devices that can be found using EIBnet/IP
        /// </summary>
        public CDeviceEnumerator()
        {
            // initialize to "unused"
            m_eRequiredServiceFamily = (SvcFamily)( -1 );
            // Initialize resets the interface address to the default local address.
            Initialize();
        }
    
        /// <summary>
        /// instantiate a database containing all devices that can be found using EIBnet/IP
        /// </summary>
        public CDeviceEnumerator(SvcFamily eRequiredServiceFamily) 
        {
            // array indizes match the CEMILConstants.SVC_FAMILY_* numbers
            m_eRequiredServiceFamily =  eRequiredServiceFamily;
            Initialize();
        }

        /// <summary>
        /// instantiate a database containing all devices that can be found using EIBnet/IP
        /// </summary>
        public CDeviceEnumerator(IPAddress InterfaceIpAddress) 
        {
            // initialize to "unused"
            m_eRequiredServiceFamily = (SvcFamily)( -1 );
            Initialize();
            // This must come after Initialize, which would otherwise overwrite the chosen
            // interface with the default one.
            m_LocalInterfaceAddress = InterfaceIpAddress;
        }
    
        /// <summary>
        /// instantiate a database containing all devices that can be found using EIBnet/IP
        /// </summary>
        public CDeviceEnumerator(IPAddress InterfaceIpAddress, SvcFamily eRequiredServiceFamily) 
        {
            // array indizes match the CEMILConstants.SVC_FAMILY_* numbers
            m_eRequiredServiceFamily =  eRequiredServiceFamily;
            Initialize();
            // This must come after Initialize for the same reason: it would otherwise overwrite
            // the chosen interface.
            m_LocalInterfaceAddress = InterfaceIpAddress;
        }
    
        /// <summary>
        /// initialization - to be called by constructors
        /// </summary>
        void Initialize()
        {
            m_DeviceList = new ArrayList();
            // The plain-enumeration wait is this value times 1000 ms. A search for one specific
            // device waits a fixed 2000 ms instead.
            m_nSearchTimeout = 2;      // in sec. 2 is already long in LAN enviroment
            m_nReceiveTimeout = 2;		// in sec.
            m_LocalInterfaceAddress = CEibnetIpConnection.GetDefaultLocalIpAddress();
            m_stopOnFirstDeviceFound = false;
        }

        #region Event handling
        /// <summary>
        /// Delegate method for calling by device discovery callback
        /// </summary>
        /// <param name="devInfo"></param>
        public delegate void DeviceFound(DeviceInfo devInfo);

        /// <summary>
        /// Callback function to report device found events.
        /// </summary>
        DeviceFound deviceFoundCallbackClient;

        /// <summary>
        /// Thread asynchronosly searching for devices.
        /// </summary>
        Thread AsyncEnumerateDevicesThread;

        #region OnPreTransmitConfigRawData
        /// <summary>
        /// represents the signature of methods called prior to sending
        /// a raw buffer. Use this if you want to modify what is sent.
        /// </summary>
        public delegate void PreTransmitConfigRawDataHandler(ref Byte[] abyData);

        /// <summary>
        /// do work once prior to sending a buffer
        /// </summary>
        public event PreTransmitConfigRawDataHandler OnPreTransmitConfigRawData;
        #endregion
        #region OnReceiveConfigRawData
        /// <summary>
        /// represents the signature of methods that can be called
        /// when a raw buffer is received under ConfigChannel.
        /// </summary>
        public delegate void ReceiveConfigRawDataHandler(IPEndPoint ep, Byte[] abyData);

        /// <summary>
        /// do work once a message has been received on the data channel
        /// </summary>
        public event ReceiveConfigRawDataHandler OnReceiveConfigRawData;
        #endregion
        #endregion

        #region Public and protected methods for external access 
        /// <summary>
        /// start thread enumerating devices by calling EnumerateDevices()
        /// </summary>
        public void Enumerate()
        {
            // Clearing both targets selects the full timed search, which collects every responding
            // device.
            m_SpecificDevice = null;
            m_SpecificMacAddress = null;
            m_stopOnFirstDeviceFound = false;
            
            EnumerateDevices();
        }

        /// <summary>
        /// start thread enumerating devices by calling EnumerateDevices()
        /// </summary>
        public void AsyncEnumerateDevices(DeviceFound deviceFoundCallback, int searchTimeout)
        {
            // set delegate which will be called on any device found event
            if (deviceFoundCallback != null)
            {
                // A null callback leaves any callback registered earlier in place.
                this.deviceFoundCallbackClient = deviceFoundCallback;
            }

            // Initialize runs again here, so the timeouts and interface address return to their
            // defaults before this call's arguments are applied.
            Initialize();
            if (searchTimeout>0)
            {
                // For example, a value of 5 gives a 5000 ms overall wait and a 5000 ms socket
                // receive timeout.
                m_nSearchTimeout = searchTimeout;
                m_nReceiveTimeout = m_nSearchTimeout;
            }
            else if (searchTimeout==0) 
            {
                // A timeout of zero means stop at the first device found, for this search only. A
                // negative timeout keeps the defaults.
                m_stopOnFirstDeviceFound = true;
            }          
               
            AsyncEnumerateDevicesThread = new Thread(new ThreadStart(EnumerateDevicesAsync));
            AsyncEnumerateDevicesThread.Start();
        }
    
        /// <summary>
        /// stop thread enumerating devices by calling EnumerateDevices()
        /// </summary>
        public void StopAsyncEnumerateDevices()
        {
            if (AsyncEnumerateDevicesThread != null)
            {
                // abort all devicediscovery threads
                this.deviceDiscoveryThreadEndEvent.Set();
                // The pause gives the discovery threads time to see the end event and leave their
                // loops before their sockets are closed.
                Thread.Sleep(200);
                // Closing the sockets makes any thread blocked in ReceiveFrom fail, so it can
                // leave its loop.
                CheckSocketsReleased();
                CancelAllThreads(m_ThreadList);
                
                // abort asynchronous device discovery thread creator thread
                if (AsyncEnumerateDevicesThread.ThreadState == ThreadState.Running)
                {
                    // Only a thread that is actually running is aborted. EnumerateDevicesAsync
                    // catches the abort and resets it.
                    AsyncEnumerateDevicesThread.Abort();
                    AsyncEnumerateDevicesThread.Join(5000);
                }
                
                AsyncEnumerateDevicesThread = null;
            }
        }
        
        /// <summary>
        /// cancels all threads in given thread list - ArrayList is cleared afterwards
        /// </summary>
        /// <param name="threadList">the list of thread handles</param>
        private void CancelAllThreads(ArrayList threadList)
        {
            Thread aThread = null;
            for (int i = 0; i < threadList.Count; i++)
            {
                aThread = (Thread) threadList[i];
                
                // is still running?
                if (aThread != null && aThread.ThreadState == ThreadState.Running)
                {
                    // wait for the search timeout
                    aThread.Join(m_nSearchTimeout * 1000);

                    // abort if not yet finished
                    if (aThread != null && aThread.ThreadState == ThreadState.Running)
                    {
                        aThread.Abort();
                        aThread.Join(5000);
                    }
                }
                aThread = null;
            }
            // clear ArrayList
            threadList.Clear();
        }
        
        /// <summary>
        /// enumerate devices asynchronosly
        /// </summary>
        protected void EnumerateDevicesAsync()
        {
            // Any earlier search is torn down before its shared lists are reused.
            CheckSocketsReleased();
            CancelAllThreads(m_ThreadList);
            m_DeviceList.Clear();
            m_SpecificDeviceFound.Reset();
            m_AddressList.Clear();
            m_ThreadList.Clear();
            m_SocketList.Clear();
            this.deviceDiscoveryThreadEndEvent.Reset();

            Thread aThread = null;
            try
            {
                // This fills m_AddressList. The EnumDevices threads each take one entry, so the
                // list must be filled before they start.
                SearchAdapterAddresses();        
                int Threads = m_AddressList.Count; 
                for (int i=0; i < Threads; i++)
                {
                    aThread = new Thread(new ThreadStart(EnumDevices));
                    aThread.Start();
                    m_ThreadList.Add(aThread);
                }
                
                // If neither a target address nor a MAC address is set, the full timeout is waited
                // out, or until the first device when the search stops there. Otherwise the wait
                // ends when the device is signalled, or after 2000 ms.
                if (m_SpecificDevice==null && m_SpecificMacAddress==null)
                    // undefined result
                    m_SpecificDeviceFound.WaitOne(m_nSearchTimeout * 1000, true);
                else
                    // search for specific device and exit on the first found
                    if (m_SpecificDevice!=null)
                    {
                        try
                        {
                            // wait two seconds
                            m_SpecificDeviceFound.WaitOne(2000, true);
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        // wait until the device was found or a timeout occurs
                        try
                        {
                            // wait two seconds
                            m_SpecificDeviceFound.WaitOne(2000, true);
                        }
                        catch
                        {
                        }
                    }

                // stop all threads waiting for more responses
                this.deviceDiscoveryThreadEndEvent.Set();
                // A short pause lets the threads notice the end event before their sockets are
                // closed under them.
                Thread.Sleep(50);
                CheckSocketsReleased();
                CancelAllThreads(m_ThreadList);
            }
            catch (ThreadAbortException e)
            {
                Log.InfoLog("EnumerateDevices: thread aborted: " + e.ToString());
                // ResetAbort lets the thread end normally instead of rethrowing the abort. The
                // same pattern is used in EnumDevices.
                Thread.ResetAbort();
            }
        }
    
        private void CheckSocketsReleased()
        {
            // release all multicast sockets
            m_SocketListAccess.WaitOne();
            // go through all sockets
            for (int j=0; j < m_SocketList.Count; j++)
            {
                Socket sck = (Socket)m_SocketList[j];
                if (sck != null) 
                {
                    try
                    {
                        // Shutdown is only called for non-UDP sockets. Every socket created in
                        // this file is UDP, so only Close actually runs here.
                        if (sck.ProtocolType != ProtocolType.Udp)
                        {
                            sck.Shutdown(SocketShutdown.Both);
                        }
                        sck.Close();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            }
            m_SocketListAccess.ReleaseMutex();
        }
    
        private void SearchAdapterAddresses()
        {
            // When no specific search address is set, every adapter address is collected.
            // Otherwise only the configured address is used.
            if (m_localIpAddressToSearchFrom.Equals(IPAddress.Any))
            {
                bool isWin9x = CytezaAux.Is95NT();
                if (isWin9x)
                {
                    // get all adresses
                    IPHostEntry localAddrs = Dns.Resolve("");
                    // Each address is stored as a string. EnumDevices parses it back with
                    // IPAddress.Parse.
                    IPAddress[] lAddress = localAddrs.AddressList;
                    // put them into the list
                    for (int i = 0; i < lAddress.Length; i++)
                    {
                        m_AddressList.Add(lAddress[i].ToString());
                    }
                }
                else
                {
                    List<NetworkAdapterInfo> adapterInfos = m_NetworkAdapterEnumerator.GetNetworkAdapterInfos(true, true, true);
                    foreach (NetworkAdapterInfo adapterInfo in adapterInfos)
                    {
                        foreach (IPAddress ipAddr in adapterInfo.IpAddresses)
                        {
                            // exclude IPAddress.Any: generic local adapter
                            // exclude IPAddress.Loopback: loopback not used here
                            if (!ipAddr.Equals(IPAddress.Any) &&
                                !ipAddr.Equals(IPAddress.Loopback))
                            {
                                String sIp = ipAddr.ToString();
                                String sInterface = adapterInfo.InterfaceDescription;

                                _log.LogInfo("adapter addr = " + sIp +
                                    ", name = " + sInterface);
                                m_AddressList.Add(sIp);
                            }
                        }
                    }
                }
            }
            else
                m_AddressList.Add(m_localIpAddressToSearchFrom.ToString());
        }
            
        /// <summary>
        /// get IP EndPoint of given device
        /// </summary>
        /// <param name="ipaddr">device'c configuration address by type</param>
        /// <returns></returns>
        public CIpv4Hpai GetEndPoint(IPAddress ipaddr)
        {
            // The address filter in EnumDevices keeps only the matching response, so a found
            // device is always at index 0.
            m_SpecificDevice = ipaddr;
            m_SpecificMacAddress = null;
            
            CIpv4Hpai endPoint = null;
            
            int Devices = EnumerateDevices();
            if (Devices>0)
            {
                endPoint = GetDeviceInfo(0).RemoteConfigEP;
            }
            return endPoint;
        }

        /// <summary>
        /// get IP EndPoint of given device
        /// </summary>
        /// <param name="MacAddress">device'c MAC address</param>
        /// <returns></returns>
        public CIpv4Hpai GetEndPoint(byte [] MacAddress)
        {
            m_SpecificDevice = null;
            m_SpecificMacAddress = MacAddress;

            CIpv4Hpai endPoint = null;
            
            int Devices = EnumerateDevices();
            if (Devices>0)
            {
                endPoint = GetDeviceInfo(0).RemoteConfigEP;
            }
            
            // The MAC filter is cleared afterwards, so a later Enumerate call is not affected by
            // it.
            m_SpecificMacAddress = null;
            
            return endPoint;
        }
        
        /// <summary>
        /// Synchronous device discovery
        /// </summary>
        /// <returns>Number of devices found for string Enumerator</returns>
        
        protected int EnumerateDevices()
        {            
            // The lists are reset but the old threads are not cancelled here. This relies on the
            // previous search having already finished.
            m_DeviceList.Clear();
            m_SpecificDeviceFound.Reset();
            m_AddressList.Clear();
            m_ThreadList.Clear();
            m_SocketList.Clear();
            this.deviceDiscoveryThreadEndEvent.Reset();

            Thread aThread = null;

            // get network device references of all network client devices
            SearchAdapterAddresses();

            int Threads = m_AddressList.Count; 
            for (int i=0; i < Threads; i++)
            {
                aThread = new Thread(new ThreadStart(EnumDevices));
                aThread.Start();
                m_ThreadList.Add(aThread);
            }
            
            if (m_SpecificDevice==null && m_SpecificMacAddress==null)
                // undefined result
                Thread.Sleep(m_nSearchTimeout * 1000);
            else
                // search for specific device and exit on the first found
                if (m_SpecificDevice!=null)
                {
                    try
                    {
                        // wait two seconds
                        m_SpecificDeviceFound.WaitOne(2000, true);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // wait until the device was found or a timeout occurs
                    try
                    {
                        // wait two seconds
                        m_SpecificDeviceFound.WaitOne(2000, true);
                    }
                    catch
                    {
                    }
                }

            // stop all threads waiting for more responses
            this.deviceDiscoveryThreadEndEvent.Set();
            // The sockets are closed before the threads are joined, so a thread blocked in
            // ReceiveFrom is woken up.
            CheckSocketsReleased();
            CancelAllThreads(m_ThreadList);

            // The result is the number of devices collected. In a specific-device search it is 1
            // once a match is found and 0 otherwise.
            return this.Count;
        }

        // see: http://support.microsoft.com/kb/821251/en-us
        // Microsoft KB Article ID:     : 821251 
        // Microsoft KB Article Title   : FIX: A Non-blocking Socket Still Blocks Unexpectedly for 500 Milliseconds in the .NET Framework 
        private static void WorkaroundDotNet20BlockingProblem(ref Socket sck)
        {
            // Toggling Blocking off and back on is the workaround for the issue cited above.
            sck.Blocking = false;
            sck.Blocking = true;
        }

        #endregion
        
           
        #region Implementation of private methods

        /// <summary>
        /// operates a UDP communication cycle to find one device
        /// </summary>
        
        protected void EnumDevices()
        {
            // Runs on one thread per local address. It sends one search and then collects
            // responses until the end event is set, a socket error closes the loop, or a match
            // stops it.
            Socket sock = null;

            string sLocalIp = "0.0.0.0";
            IPAddress ipaLocal = IPAddress.Any;
            m_AddressListAccess.WaitOne();
            // If the list is already empty, the address stays 0.0.0.0. Later checks then skip the
            // send, and the thread ends straight away.
            if (m_AddressList.Count>0) 
            {
                sLocalIp = (string)m_AddressList[0];
                m_AddressList.RemoveAt(0);
                ipaLocal = IPAddress.Parse(sLocalIp);
            }
            m_AddressListAccess.ReleaseMutex();

            //
            // find out address
            //
            IPAddress ipaForced = null;
             
            try 
            {
                IPEndPoint ServerEP = new IPEndPoint(Constants.EibnetMCAddr, Constants.EibnetMCPort);

                // Loopback cannot reach multicast devices, so it is replaced with the default
                // local address.
                if (!ipaLocal.Equals(IPAddress.Loopback)) 
                {                    
                    ipaForced = ipaLocal;
                }
                else
                {
                    try
                    {
                        ipaForced = CEibnetIpConnection.GetDefaultLocalIpAddress();
                    }
                    catch (Exception ex)
                    {
                        throw new CytezaIpException(
                            "CEibnetIpConnection.GetDefaultLocalIpAddress() failed",
                            ex);
                    }
                }

                // Nothing is sent from loopback or 0.0.0.0. The thread simply ends in that case.
                if (!(ipaForced.Equals(IPAddress.Loopback) ||
                    ipaForced.Equals(IPAddress.Any)))
                {

                    // create a non-blocking UDP client socket
                    sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, 
                                        ProtocolType.Udp);
                    // Address reuse lets several enumerators or applications bind side by side
                    // while multicasting.
                    sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                    sock.ExclusiveAddressUse = false;
       					    
                    // for .net v2.0: workaround for non-blocking bug
                    WorkaroundDotNet20BlockingProblem(ref sock);
            
                    // bind the device enumerator to an appropriate network interface
                    sock.Bind(new IPEndPoint(ipaForced, 0));

                    // add to socket list to control when closing
                    this.m_SocketListAccess.WaitOne();
                    // The socket is registered before any blocking call, so CheckSocketsReleased
                    // can close it from another thread.
                    m_SocketList.Add(sock);
                    this.m_SocketListAccess.ReleaseMutex();

                    // create the multicast request options object with interface not set to default
                    MulticastOption mcastOption = new MulticastOption(Constants.EibnetMCAddr, ipaForced);
                                        
                    // add this client socket to the group
                    // Joining the group on ipaForced ties the multicast membership to this
                    // adapter instead of the system default.
                    sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                        mcastOption);

                    // set timeout
                    sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 
                        m_nReceiveTimeout * 1000);
        
                    // set non-blocking mode
                    sock.Blocking = false;
            
                    // The search carries this socket's own address and port, so devices reply
                    // directly to this socket.
                    CSearchRequest SearchReq = new CSearchRequest(ipaForced, 
                        ((IPEndPoint)(sock.LocalEndPoint)).Port);
                            
                    /* create request to enumerate devices, request body is not needed but
                    referinng EndPoint must be HPA configuration endpoint */
                    byte[] abyData = SearchReq.ToProtocolRep();

                    // inform listeners that a packet is about to be sent
                    if (OnPreTransmitConfigRawData != null) 
                    {
                        // Passed by reference: a handler may replace the whole buffer that is then
                        // sent.
                        OnPreTransmitConfigRawData(ref abyData);
                    }
                  
                    sock.SendTo(abyData, ServerEP);
            
                    byte[] abyReceiveBytes = new byte[1024];
                    int iReceiveBytes = 0;

                    // ReceiveFrom overwrites this with the sender of each datagram.
                    EndPoint RemoteDevEP = new IPEndPoint(0, 0);

                    // start the loop
                    while (true) 
                    {
                        // check shutdown signal
                        if (this.deviceDiscoveryThreadEndEvent.WaitOne(0, true)) 
                        {
                            // Checked once per iteration with a zero wait, so a stop request takes
                            // effect within one receive cycle.
                            break;
                        }
                            
                        try 
                        {
                            if (sock != null) 
                            {
                                // The socket is non-blocking, so an empty queue raises a
                                // SocketException. That is handled as "no data", and the loop then
                                // sleeps for 10 ms.
                                iReceiveBytes = sock.ReceiveFrom(abyReceiveBytes, ref RemoteDevEP);
                                if (OnReceiveConfigRawData != null) 
                                {
                                    // Handlers get a copy of just the received bytes, because the
                                    // 1024-byte buffer is reused on every pass.
                                    Byte [] myBytes = new byte[iReceiveBytes];
                                    for (int i=0; i < iReceiveBytes; i++) 
                                    {
                                        myBytes[i] = abyReceiveBytes[i];
                                    }
                                    OnReceiveConfigRawData((IPEndPoint) RemoteDevEP, myBytes);
                                }
                            }
                            else
                            {
                                iReceiveBytes = 0;
                                Thread.Sleep(10);
                            }
                        }
			            
                        catch (SocketException) 
                        {
                            // for async sockets this exception means, read timeout
                            iReceiveBytes = 0;
                        }
                    
                        // process received data
                        if (iReceiveBytes > 0)
                        {
                            CEibnetIpMsg WholeMessage = null;
                            CSearchResponse SearchResponse = null;
                            // The whole 1024-byte buffer is parsed, not only iReceiveBytes, so
                            // leftover bytes from an earlier, longer datagram may remain after the
                            // message. A datagram that does not parse is skipped.
                            try
                            {
                                WholeMessage = new CEibnetIpMsg(abyReceiveBytes);
                            }
                            catch (FormatException)
                            {
                                continue;
                            }
                            // search response
                            if (WholeMessage.Body.ServiceType != SvcType.SearchResponse) continue;
                            SearchResponse = new CSearchResponse(WholeMessage);

                            // have to make sure the family is supported when we need it
                            // if not, discard the received packet
                            if (m_eRequiredServiceFamily!=(SvcFamily)( -1)) 
                            {
                                if (!SearchResponse.Body.SupportedServiceFamilies.
                                    IsSvcFamilySupported(m_eRequiredServiceFamily)) 
                                    continue;
                            }

                            // we do not want to take over all devices when looking for a specific device
                            if (this.m_SpecificDevice != null &&
                                !this.m_SpecificDevice.Equals(IPAddress.Any) &&
                                this.m_SpecificDevice.Equals(SearchResponse.Body.ControlEndpoint.IpAddress))
                            {
                                // The list is cleared so that the matching device alone is at
                                // index 0, which is where GetEndPoint reads it.
                                lock (m_DeviceList)
                                {
                                    m_DeviceList.Clear();
                                    m_DeviceList.Add(SearchResponse);
                                }
                                if (deviceFoundCallbackClient != null) 
                                {
                                    DeviceInfo myDeviceInfo = new DeviceInfo(
                                        SearchResponse, ipaForced);
                                    deviceFoundCallbackClient(myDeviceInfo);
                                }
                                // signal waiting thread
                                m_SpecificDeviceFound.Set();
                                // This stops only this thread. Other adapter threads keep running
                                // until the end event is set.
                                break;
                            }

                            // or, check mac address
                            if (this.m_SpecificMacAddress != null &&
                                SearchResponse.Body.DeviceHardware.MacAddress.CompareTo(this.m_SpecificMacAddress))
                            {
                                lock (m_DeviceList)
                                {
                                    m_DeviceList.Clear();
                                    m_DeviceList.Add(SearchResponse);
                                }
                                if (deviceFoundCallbackClient != null) 
                                {
                                    DeviceInfo myDeviceInfo = new DeviceInfo(
                                        SearchResponse, ipaForced);
                                    deviceFoundCallbackClient(myDeviceInfo);
                                }
                                // signal waiting thread
                                m_SpecificDeviceFound.Set();
                                break;
                            }
              					
                            // A search for one device keeps no other device.
                            if (this.m_SpecificDevice != null || this.m_SpecificMacAddress != null) continue;

                            // Several adapter threads can add to the list at the same time.
                            lock (m_DeviceList) m_DeviceList.Add(SearchResponse);
                            // fire event for early device found notification
                            if (deviceFoundCallbackClient != null)
                            {
                                // client wants notification with deviceinfo ASAP
                                DeviceInfo myDeviceInfo = new DeviceInfo(SearchResponse, ipaForced);
                                deviceFoundCallbackClient(myDeviceInfo);
                            }
                      	    
                            if (this.m_stopOnFirstDeviceFound)
                            {
                                // signal waiting thread
                                m_SpecificDeviceFound.Set();
                                break;							
                            }
                       	}
		                else
                        {
                            Thread.Sleep(10);
                        }
                    }
                }
            } 
            catch (ThreadAbortException e)
            {
                Log.InfoLog("EnumDevices: thread aborted: " + e.ToString());
                Thread.ResetAbort();
            }
            catch (ObjectDisposedException)
            {
                // we assume that the socket was closed in other thread
            }
            catch (Exception e) 
            {
                // Non-abort failures are logged together with the adapter address. The socket is
                // closed here and again in finally.
                if (sock != null) 
                {
                    if (sock.ProtocolType != ProtocolType.Udp)
                    {
                        sock.Shutdown(SocketShutdown.Both);
                    }
                    sock.Close();
                }

                // in some cases you may get "object disposed" when work is over, so skip
                // logging for this type
                if (e.GetType() != typeof(ObjectDisposedException))
                {
                    _log.LogError("Unexpected exception while enumerating devices on " + 
                        ipaForced.ToString() + ": " + e.ToString());
                }
            }
            finally
            {
                if (sock != null) 
                {
                    // remove from socket list to control when closing
                    m_SocketListAccess.WaitOne();
                    // Deregistering happens before Close, so CheckSocketsReleased never sees a
                    // socket that this thread has already disposed.
                    m_SocketList.Remove(sock);
                    m_SocketListAccess.ReleaseMutex();
                        
                    if (sock.ProtocolType != ProtocolType.Udp)
                    {
                        sock.Shutdown(SocketShutdown.Both);
                    }
                    sock.Close();
                    sock = null;
                }
            }
        }
                            
        /// <summary>
        /// gets device description data
        /// </summary>
        /// <param name="DeviceAddress">IP address used for sending message</param>
        /// <returns>Device description binary data</returns>
        public CDescriptionResponseBody GetDeviceDescription(IPAddress DeviceAddress) 
        {
            // check if device list is initialized
            if (m_DeviceList.Count==0) throw new ApplicationException("Device list not initialized.");

            // find out port knowing device address
            foreach(CSearchResponse DevInfo in m_DeviceList) 
            {
                    if (DevInfo.Body.ControlEndpoint.IpAddress.Equals(DeviceAddress)) 
                    {
                        // The request goes out from m_LocalInterfaceAddress, not from the adapter
                        // that received the response.
                        return GetDeviceDescription(m_LocalInterfaceAddress, DeviceAddress, 
                            DevInfo.Body.ControlEndpoint.PortNumber);
                    }
            }
            return null;
        }
    
        /// <summary>
        /// gets device description data using MAC address as reference
        /// </summary>
        /// <param name="MacAddress">address of device</param>
        /// <returns>Device description binary data</returns>
        public CDescriptionResponseBody GetDeviceDescription(byte [] MacAddress) 
        {
            CMacAddr theAddr = new CMacAddr(MacAddress);
      
            // check if device list is initialized
            if (m_DeviceList.Count==0) throw new ApplicationException("Device list not initialized.");

            // find out port knowing device address
            foreach(CSearchResponse DevInfo in m_DeviceList) 
            {
                if (theAddr.CompareTo(DevInfo.Body.DeviceHardware.MacAddress.Address)) 
                {
                    return GetDeviceDescription(m_LocalInterfaceAddress, DevInfo.Body.ControlEndpoint.IpAddress,
                        DevInfo.Body.ControlEndpoint.PortNumber);
                }
            }
            // Returns null when no device found has this MAC address.
            return null;
        }
    
        /// <summary>
        /// obtains description of device that sent search response to address indicated
        /// </summary>
        /// <param name="LocalInterfaceAddress">local interface to use</param>
        /// <param name="DeviceAddress">address to send description request to</param>
        /// <param name="nPortNumber">port to send description request to</param>
        /// <returns>Description response body, if available, if received, null otherwise</returns>
        public static CDescriptionResponseBody GetDeviceDescription(IPAddress LocalInterfaceAddress,
            IPAddress DeviceAddress, Int32 nPortNumber)
        {
            CIpv4Hpai ConfigEndpoint = new CIpv4Hpai(DeviceAddress, nPortNumber);
            return GetDeviceDescription(LocalInterfaceAddress, ConfigEndpoint);
        }

        /// <summary>
        /// obtains description of device that sent search response to address indicated
        /// </summary>
        /// <param name="LocalInterfaceAddress">local interface to use</param>
        /// <param name="ConfigEndpoint">address to send description request to</param>
        /// <returns>Description response body, if available, if received, null otherwise</returns>
        public static CDescriptionResponseBody GetDeviceDescription(IPAddress LocalInterfaceAddress, 
            CIpv4Hpai ConfigEndpoint)
        {
            // don't do retries here because setting up a socket locally can't fail. Therefore,
            // same-time launching of two getdevicedescr. commands simultaneously only makes one fail!
            Socket sock =    new Socket(AddressFamily.InterNetwork, SocketType.Dgram, 
                ProtocolType.Udp);

            // The receive wait is the connection-state timeout in seconds plus half a second,
            // expressed in milliseconds.
            Int32 nReceiveTimeout = Timeouts.CONNECTIONSTATE_REQUEST_TIMEOUT * 1000 + 500;
            sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 
                nReceiveTimeout);

            // for .net v2.0: workaround for non-blocking bug
            WorkaroundDotNet20BlockingProblem(ref sock);
            
            // Connect fixes the local endpoint, whose port is then placed into the request so the
            // device knows where to reply.
            sock.Connect(new IPEndPoint(ConfigEndpoint.IpAddress, ConfigEndpoint.PortNumber));
            
            CIpv4Hpai epLocalHostHpai = new CIpv4Hpai(LocalInterfaceAddress, 
                ((IPEndPoint)(sock.LocalEndPoint)).Port);
            
            // have to prepare a destination endpoint for receiving async responses
            IPEndPoint epRemoteConfigEP = new IPEndPoint(ConfigEndpoint.IpAddress, 
                ConfigEndpoint.PortNumber);
            
            CDescriptionRequest descrReq = new CDescriptionRequest();
            descrReq.Body.ControlEndpoint = epLocalHostHpai;
            
            CDescriptionResponse response = null;
            
            Byte[] abyData = descrReq.ToProtocolRep();
            
            sock.SendTo(abyData, epRemoteConfigEP);
            Byte[] abyReceiveBytes = new byte[1024];
            EndPoint RemoteDevEP = new IPEndPoint(0, 0);

            int nReceiveBytes = 0;
            
            try 
            {
                // The socket is blocking with the timeout set above. A timeout or any other
                // failure counts as no reply.
                nReceiveBytes = sock.ReceiveFrom(abyReceiveBytes, ref RemoteDevEP);
            }
			    
            catch (Exception )
            {
                // for async sockets this exception means, read timeout
                nReceiveBytes = 0;
            }
            sock.Close();
	
            // process received data
            if (nReceiveBytes > 0)
            {
                // check if we received from where we sent
                if(epRemoteConfigEP.Address.Equals(((IPEndPoint)RemoteDevEP).Address) 
                    && (epRemoteConfigEP.Port == ((IPEndPoint)RemoteDevEP).Port))
                {
                    // we've got something
                    // throws exception if, for example, an invalid type--ignore the response.
                    // this also catches "connection reset by peer" exceptions of .NET
                    try
                    {
                        // A reply that cannot be parsed as a description response gives null
                        // rather than an exception.
                        response = new CDescriptionResponse(abyReceiveBytes);
                    }
                    catch (Exception )
                    {
                        response = null;
                    }
                }
            }
            
            if (response != null)
            {
                return response.Body;
            }
            else
            {
                return null;
            }
        }
    
        /// <summary>
        /// convenience method: returns a structure of device infos per index. These
        /// correspond to the public properties named below.
        /// </summary>
        public DeviceInfo GetDeviceInfo(int Index)
        {
            // An index outside 0..Count-1 throws. On an empty list the message reports the range
            // as 0..-1.
            if (Index > this.Count - 1 || Index < 0) 
            {
                Int32 nHigh = this.Count - 1;
                throw(new IndexOutOfRangeException("Index=" + Index.ToString() + ", Range=0.." + nHigh.ToString()));
            }
            
            CSearchResponse SearchResponse = (CSearchResponse)(m_DeviceList[Index]);
            
            // The interface address passed here is loopback, not the adapter that received the
            // response.
            DeviceInfo Info = new DeviceInfo(SearchResponse, IPAddress.Loopback);
            return Info;
        }
    
        // update the ServiceFamily
        public SvcFamily RequiredServiceFamily
        {
            get
            {
                return m_eRequiredServiceFamily;
            }
    
            set
            {
                m_eRequiredServiceFamily = value;
            }
        }

        public String LocalIpAddressToSearchFrom
        {
            get
            {
                return m_localIpAddressToSearchFrom.ToString();
            }
            
            set
            {
                m_localIpAddressToSearchFrom = System.Net.IPAddress.Parse(value);
            }
        }

        public Int32 Count
        {
            get
            {
                return m_DeviceList.Count;
            }
        }
        
        /// <summary>
        /// Timeout for device searching (in seconds)
        /// </summary>
        public int SearchTimeout
        {
            get
            {
                return m_nSearchTimeout;
            }
            set
            {
                // Capped at 600 seconds. Values of zero or below pass through unchanged.
                m_nSearchTimeout = Math.Min(value, 600);
            }
        }
        #endregion
        #region IEnumerator and IEnumerable interfaces
        /// <summary>
        /// Returns this same object, so there is no independent iterator. The position is shared
        /// and is not reset here.
        /// </summary>
        public IEnumerator GetEnumerator() 
        {
            return this;
        }

        public Boolean MoveNext() 
        {
            position++;
            // The list is read live on each call, so a search running during iteration changes how
            // many steps there are.
            return (position < (this.Count));
        }
    
        public void Reset() 
        {
            position = -1;
        }

        public Object Current
        {
            get 
            {
                return GetDeviceInfo(position);
            }
        }

        /// <summary>
        /// current position in enumerator
        /// </summary>
        private int position = -1;
        #endregion
    }
    
    #region CBufferConvert
    public class CBufferConvert
    {
        public CBufferConvert()
        {
        }
        
        /// <summary>
        /// convert the byte array to string representation in hex format with leading 0x
        /// and space between bytes
        /// </summary>
        /// <param name="abyData">byte array</param>
        /// <returns>string representation</returns>
        public static String ToString(Byte [] abyData)
        {
            String str = "";
            UInt32 i = 0;
            try
            {
                for (i = 0; i< abyData.Length; i++)
                {
                    // Bytes are written in hex without padding, for example 0x5 and 0xff, and each
                    // is followed by a space, including the last.
                    str = str + "0x" + Convert.ToString(abyData[i], 16) + " ";
                }
            }
            catch (Exception ex)
            {
                // A null array fails on Length and is wrapped in an ApplicationException.
                throw new ApplicationException("Could not convert byte array to string.", ex);
            }
            
            return str;
        }
    }
    #endregion
    #endregion
}
