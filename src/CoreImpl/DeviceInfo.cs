/*
 * Wraps the search response for a discovered EIBNet/IP device, together with the local address it
 * was found on. Its properties expose the control endpoint, hardware description and service
 * families by reading straight from that response on each call. A second constructor fills a
 * minimal response from a name and an endpoint, so a device known only by name and address can be
 * handled like a discovered one. ToString builds a display string whose layout is chosen by the
 * settable DisplayType, which starts as name plus IP address.
 */
using System;
using System.Net;
using Cyteza.EibnetIp.Types;

namespace Cyteza.EibnetIp.CoreImpl
{
    // ************************************************************************************************************************
    // Class DeviceInfo
    //  
    // This class is the public object, that is sent, when a device is discovered 
    //
    // ************************************************************************************************************************

    /// <summary>
    /// Public class with the information of the discovered device
    /// </summary>
    public class DeviceInfo
    {
        #region Protected Members

        // 
        // store the display type
        //
        protected DispType m_DisplayType;

        //
        // store the search response dib
        //
        protected CSearchResponse m_sresp;

        //
        // store the local IP

        protected IPAddress m_LocalIpAddress = new IPAddress(0);

        #endregion
        #region Constructor

        public DeviceInfo (CSearchResponse sresp, IPAddress localIpAddress)
        {
            this.m_sresp = sresp;
            this.m_DisplayType = DispType.NameAndIpAddress;
            this.m_LocalIpAddress = localIpAddress;
        }

        public DeviceInfo(String Name, CIpv4Hpai remoteControlEP, IPAddress localIpAddress)
        {
            // Fills only the control endpoint and a device information block carrying the name;
            // other hardware fields and the service families keep whatever a new CSearchResponse
            // and CDeviceInformationDib hold.
            this.m_sresp = new CSearchResponse();
            this.m_sresp.Body.ControlEndpoint = remoteControlEP;
            this.m_sresp.Body.DeviceHardware = new CDeviceInformationDib();
            this.m_sresp.Body.DeviceHardware.DeviceFriendlyName = Name;
            this.m_DisplayType = DispType.NameAndIpAddress;
            this.m_LocalIpAddress = localIpAddress;
        }

        #endregion


        #region Override from Object
        public override String ToString()
        {
            string retVal = "";
            // Each case adds a part only when the block it needs is present; an empty result is
            // replaced by the fallback text after the switch.
            switch (DisplayType)
            {
                case DispType.Name:
                    {
                        if (m_sresp.Body.DeviceHardware != null)
                            retVal = m_sresp.Body.DeviceHardware.DeviceFriendlyName;

                        break;
                    }
                case DispType.IpAddress:
                    {
                        if (m_sresp.Body.ControlEndpoint != null)
                            return m_sresp.Body.ControlEndpoint.IpAddress.ToString();
                        
                        break;
                    }

                case DispType.NameAndIpAddress:
                    {

                        if (m_sresp.Body.DeviceHardware != null)
                            retVal = m_sresp.Body.DeviceHardware.DeviceFriendlyName;
                        if (m_sresp.Body.ControlEndpoint!=null)
                            retVal = retVal + " (" + m_sresp.Body.ControlEndpoint.IpAddress.ToString() + ")";

                        break;
                    }

                case DispType.MacAddress:
                    {
                        if (m_sresp.Body.DeviceHardware != null)
                            retVal = m_sresp.Body.DeviceHardware.MacAddress.ToString();
                       
                        break;
                    }
                case DispType.NameAndMacAddress:
                    {
                        if (m_sresp.Body.DeviceHardware != null)
                            retVal = m_sresp.Body.DeviceHardware.DeviceFriendlyName + " (" + m_sresp.Body.DeviceHardware.MacAddress.ToString() + ")";

                        break;
                    }

                case DispType.NameAndMacAddressAndIpAddress:
                    {
                        
                        if (m_sresp.Body.DeviceHardware != null)
                                retVal = m_sresp.Body.DeviceHardware.DeviceFriendlyName + " (" + m_sresp.Body.DeviceHardware.MacAddress.ToString() ;
                        if (m_sresp.Body.ControlEndpoint != null)
                        {
                            retVal += (retVal == "") ? "(" : ", ";
                            retVal += m_sresp.Body.ControlEndpoint.IpAddress.ToString();
                            retVal += ":";
                            retVal += m_sresp.Body.ControlEndpoint.PortNumber.ToString();
              
                        }
                        // Closes the parenthesis opened by either branch; it is skipped when
                        // neither block was present, so the fallback text is used instead.
                        if (retVal != "")
                        {
                            retVal += ")";
                        }

                        break;
                    }
                default:
                    {
                        // Reached only for values outside the six declared DispType members, such
                        // as an integer cast to the enum.
                        retVal = "undefined viewtype";
                        break;
                    }
            }

            // in case nothing to display
            
            if (retVal == "")
                retVal = "object values null";

            return retVal;
        }
        #endregion


        #region External Use

        public DispType DisplayType
        {
            get
            {
                return this.m_DisplayType;
            }
            set
            {
                this.m_DisplayType = value;
            }
        }

       

        /// <summary>
        /// Remote config endpoint (IP Addr + Port in Hpai format)
        /// </summary>
        public CIpv4Hpai RemoteConfigEP
        {
            get
            {
                // Returns null when the response carries no control endpoint; the
                // CTunnelingConnection constructors that take a DeviceInfo use this value as their
                // remote endpoint.
                return this.m_sresp.Body.ControlEndpoint;
            }
        }

        #region enhancement for directed search
        /// <summary>
        /// IpAddress of the device
        /// </summary>
        public IPAddress IpAddress
        {
            get
            {
                // IpAddress, IpAddressValue and PortNumber dereference the control endpoint
                // without a null check, so they throw NullReferenceException when the response has
                // none.
                return this.m_sresp.Body.ControlEndpoint.IpAddress;
            }
        }
        /// <summary>
        /// IpAddressValue of the device, as value (iinstead of byte[])
        /// </summary>
        public UInt32 IpAddressValue
        {
            get
            {
                // Takes the same endpoint address as IpAddress, passes it through IpFam.v4 and
                // converts the result with Convert.ToUInt32 to give a single number.
                return Convert.ToUInt32 (IpFam.v4(this.m_sresp.Body.ControlEndpoint.IpAddress));
            }
        }
        /// <summary>
        /// Port number of the device
        /// </summary>
        public UInt16 PortNumber
        {
            get
            {
                return this.m_sresp.Body.ControlEndpoint.PortNumber;
            }
        }
        #endregion

        /// <summary>
        /// MAC Addr (from device info dib)
        /// </summary>
        public byte[] MacAddress
        {
            get
            {
                // Like DeviceFriendlyName and Status, this throws NullReferenceException when
                // DeviceHardware is null, whereas DeviceInformation simply returns null.
                return this.m_sresp.Body.DeviceHardware.MacAddress.Address; 
            }
        }

        /// <summary>
        /// DeviceInformation (as retrieved via discovery)
        /// </summary>
        public CDeviceInformationDib DeviceInformation
        {
            get
            {
                return this.m_sresp.Body.DeviceHardware;
            }
        }

        /// <summary>
        /// Friendly name of the device
        /// </summary>
        public String DeviceFriendlyName
        {
            get
            {
                return this.m_sresp.Body.DeviceHardware.DeviceFriendlyName;
            }
        }

        #region enhancement for directed search
        /// <summary>
        /// Service families supported by the device, in CSuppSvcFamiliesDib format
        /// </summary>
        public CSuppSvcFamiliesDib ServiceFamilies
        {
            get
            {
                // The name-and-endpoint constructor never sets this block, so it returns whatever
                // a newly created CSearchResponse holds.
                return this.m_sresp.Body.SupportedServiceFamilies;
            }
        }

        /// <summary>
        /// Device Status, 0x00 -> device fully functional, 0x01 -> device time not set
        /// </summary>
        public Byte Status
        {
            get
            {
                return this.m_sresp.Body.DeviceHardware.DeviceStatus;
            }
        }

        /// <summary>
        /// Lokal IpAddress to be used optionally for directed search
        /// </summary>
        public IPAddress LokalIpAddress
        {
            get
            {
                // Returns the address passed at construction; it is not taken from the search
                // response.
                return this.m_LocalIpAddress;
            }
        }
        #endregion

        /// <summary>
        /// Selects the ToString layout; a value outside these six members falls to the default case
        /// and gives "undefined viewtype".
        /// </summary>
        public enum DispType {Name, IpAddress, NameAndIpAddress, MacAddress, NameAndMacAddress, NameAndMacAddressAndIpAddress}

        #endregion
    }
}
