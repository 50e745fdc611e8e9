/*
 * Holds one network adapter's identity, type, MAC address, speed and IP addresses; IpAddresses
 * starts as an empty list and InterfaceType as Unknown.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Collections.Generic;


namespace Cyteza.EibnetIp.Enumerator
{
    /// <summary>
    /// Informations about a network adapter
    /// </summary>
    public class NetworkAdapterInfo
    {
        public string InterfaceID;
        public string InterfaceName;
        public string InterfaceDescription;
        public NetworkInterfaceType InterfaceType = NetworkInterfaceType.Unknown;
        public PhysicalAddress MacAddress;
        public uint InterfaceSpeed;
        public List<IPAddress> IpAddresses = new List<IPAddress>(0);
    }
}
