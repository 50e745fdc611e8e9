/*
 * Collects the network interfaces that are up and of the chosen types, then hands them out either
 * one at a time through a cursor or all at once as NetworkAdapterInfo objects. Both Load overloads
 * clear the shared list and reset the cursor, so FindNext and FindNextInterface see only what the
 * latest Load found and start from the first entry. Those two methods advance the same cursor.
 * GetNetworkAdapterInfos and GetNetworkInterfaces call Load themselves, which resets it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using System.Collections;
using System.Net.Sockets;
using System.ComponentModel;

namespace Cyteza.EibnetIp.Enumerator
{
    /// <summary>
    /// Fixed GUID for the class when it is exposed to COM.
    /// </summary>
    [Guid("65a94867-d602-3de5-bcff-2f84eb47510d")]
    public class NetworkAdapterEnumerator
    {

        // Members
        // typeof (NetworkInterface)

        private int				m_nCurrentPosition = 0;
        /// <summary>
        /// Holds NetworkInterface objects. GetNetworkInterfaces returns this same list, so a later
        /// Load empties and refills the list the caller holds.
        /// </summary>
        private ArrayList		m_InterfaceList = new ArrayList();


        /// <summary>
        /// Keeps interfaces that are up and of type Ethernet or Wireless80211; loopback, tunnel and
        /// PPP interfaces are left out.
        /// </summary>
        public void Load()
        {
            m_InterfaceList.Clear();
            m_nCurrentPosition = 0;

            //
            // iterate over all available network interfaces
            //
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                // check availability
                if (ni.OperationalStatus == OperationalStatus.Up)
                {
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                        ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 )
                    {
                        m_InterfaceList.Add(ni);
                    }
                }
            }
        }
        /// <summary>
        /// Like Load(), but each accepted type is switched on by its flag, with PPP as a third
        /// choice; other types are never taken. Load(true, true, false) keeps the same types as
        /// Load().
        /// </summary>
        public void Load(bool bEthernet, bool bWlan, bool bPPP)
        {
            m_InterfaceList.Clear();
            m_nCurrentPosition = 0;

            //
            // iterate over all available network interfaces
            //
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                // check availability
                if (ni.OperationalStatus == OperationalStatus.Up)
                {
                    switch (ni.NetworkInterfaceType)
                    {
                        case NetworkInterfaceType.Ethernet:
                            if (bEthernet == true )
                                m_InterfaceList.Add (ni);
                            break;

                        case NetworkInterfaceType.Wireless80211:
                            if ( bWlan == true)
                                m_InterfaceList.Add (ni);
                            break;

                        case NetworkInterfaceType.Ppp:
                            if (bPPP == true)
                                m_InterfaceList.Add (ni);
                            break; 
                    }
                }
            }
        }

        /// <summary>
        /// Returns the current interface's first IPv4 unicast address and its description, then
        /// advances. An interface without IPv4 still returns true with an empty address. With two
        /// loaded interfaces the first two calls return true, and the third returns false with both
        /// outputs empty.
        /// </summary>
        public bool FindNext(out string outAddress, out string outName)
        {
            bool bRet = false;
            outAddress = "";
            outName = "";

            if (m_nCurrentPosition < m_InterfaceList.Count)
            {
                NetworkInterface ni = (NetworkInterface)m_InterfaceList[m_nCurrentPosition];

                // check availability
                IPInterfaceProperties adapterProperties = ni.GetIPProperties();
                UnicastIPAddressInformationCollection unicastAddresses = adapterProperties.UnicastAddresses;
                if (unicastAddresses.Count > 0)
                {
                    foreach (UnicastIPAddressInformation uni in unicastAddresses)
                    {
                        if (uni.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            outAddress = uni.Address.ToString();
                            break;
                        }
                    }
                }

           
                outName = ni.Description;

                m_nCurrentPosition++;
                bRet = true;
            }

            return bRet;
        }

        /// <summary>
        /// Like FindNext, but fills a NetworkInterfaceInfo and returns null once the list is used
        /// up.
        /// </summary>
        public NetworkInterfaceInfo FindNextInterface()
        {
            NetworkInterfaceInfo netInterface = null;

            if (m_InterfaceList.Count > m_nCurrentPosition)
            {
                netInterface = new NetworkInterfaceInfo();
                NetworkInterface ni = (NetworkInterface)m_InterfaceList[m_nCurrentPosition];

                // check availability
                IPInterfaceProperties adapterProperties = ni.GetIPProperties();
                UnicastIPAddressInformationCollection unicastAddresses = adapterProperties.UnicastAddresses;
                if (unicastAddresses.Count > 0)
                {
                    foreach (UnicastIPAddressInformation uni in unicastAddresses)
                    {
                        if (uni.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            netInterface.IpAddress = uni.Address.ToString();
                            break;
                        }
                    }
                }

                netInterface.InterfaceName = ni.Description;
                // valid as NetworkInterfaceInfo.IsValid says: an IPv4 address that is not loopback
                netInterface.IsValid = netInterface.IpAddress != null && !netInterface.IpAddress.StartsWith("127.");
                m_nCurrentPosition++;
            }

            return netInterface;
        }

        /// <summary>
        /// Calls Load first, so the result covers Ethernet and wireless interfaces that are up, and
        /// the cursor is reset.
        /// </summary>
        public List <NetworkAdapterInfo> GetNetworkAdapterInfos()
        {
            Load();
            return GetAllNetworkDeviceInfos();
        }

        public List <NetworkAdapterInfo> GetNetworkAdapterInfos(bool bEthernet, bool bWlan, bool bPPP)
        {
            Load(bEthernet, bWlan, bPPP);
            return GetAllNetworkDeviceInfos();
        }

        /// <summary>
        /// Get the network interfaces defined in of passed types
        /// </summary>
        public ArrayList GetNetworkInterfaces(bool bEthernet, bool bWlan, bool bPPP)
        {
            Load(bEthernet, bWlan, bPPP);

            return m_InterfaceList;
        }

        /// <summary>
        /// Builds one NetworkAdapterInfo per loaded interface, with all its IPv4 unicast addresses
        /// rather than only the first; the cursor is neither read nor moved.
        /// </summary>
        protected List<NetworkAdapterInfo> GetAllNetworkDeviceInfos()
        {
            List<NetworkAdapterInfo> networkAdapterInfos = new List<NetworkAdapterInfo>();

            for (int i=0; i<m_InterfaceList.Count; i++)
            {
                NetworkAdapterInfo networkAdapterInfo = new NetworkAdapterInfo();

                NetworkInterface ni = (NetworkInterface)m_InterfaceList[i];

                // check availability
                IPInterfaceProperties adapterProperties = ni.GetIPProperties();
                UnicastIPAddressInformationCollection unicastAddresses = adapterProperties.UnicastAddresses;
                if (unicastAddresses.Count > 0)
                {
                    foreach (UnicastIPAddressInformation uni in unicastAddresses)
                    {
                        if (uni.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            networkAdapterInfo.IpAddresses.Add (uni.Address);
                        }
                    }
                }

                networkAdapterInfo.InterfaceID = ni.Id;
                networkAdapterInfo.InterfaceType = ni.NetworkInterfaceType;
                networkAdapterInfo.MacAddress = ni.GetPhysicalAddress();
                networkAdapterInfo.InterfaceName = ni.Name;
                networkAdapterInfo.InterfaceDescription = ni.Description;
                // Speed is in bits per second, so dividing by 1000000 gives megabits: 100000000
                // becomes 100.
                networkAdapterInfo.InterfaceSpeed = (uint) (ni.Speed / 1000000);

                networkAdapterInfos.Add(networkAdapterInfo);

            } // for

            return networkAdapterInfos;
        }

    }
}
