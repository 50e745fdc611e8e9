/*
 * Builds a tunneling variant of the EIBNet/IP connection. Each constructor picks the remote
 * control endpoint and the local interface address from its arguments. It then calls Initialize,
 * which attaches a tunneling connection request object that the TunnelingLayer property reads and
 * writes. Constructors without a local address get one from
 * CEibnetIpConnection.GetDefaultLocalIpAddress. The DeviceInfo-based constructors also keep that
 * DeviceInfo, so ToString can describe the device rather than the bare endpoint.
 */
using System;
using Cyteza.EibnetIp.Types;
using System.Net;
using System.Net.Sockets;


namespace Cyteza.EibnetIp.CoreImpl
{
    /// <summary>
    /// This class represents a logical connection via EIBNet/IP that managed
    /// the control endpoint, data connection endpoint and channel id.
    /// </summary>
    public class CTunnelingConnection : CEibnetIpConnection
    {
        /// <summary>
        /// Sets neither the remote endpoint nor the local address; only the tunneling request
        /// object is created, so both stay as the base class leaves them.
        /// </summary>
        public CTunnelingConnection()
        {
            Initialize();
        }

       
        public CTunnelingConnection(IPAddress LocalInterfaceAddressParam, CIpv4Hpai remoteConfigEP)
        {
            this.m_remoteConfigEP = remoteConfigEP;
            this.LocalInterfaceAddress = LocalInterfaceAddressParam;
            this.Initialize();

        }

        public CTunnelingConnection(IPAddress LocalInterfaceAddressParam, DeviceInfo remoteDeviceInfo)
        {
            this.m_DeviceInfo = remoteDeviceInfo;
            // The endpoint comes from the search response held by the DeviceInfo, so
            // remoteDeviceInfo must not be null here.
            this.m_remoteConfigEP = this.m_DeviceInfo.RemoteConfigEP;
            this.LocalInterfaceAddress = LocalInterfaceAddressParam;
            this.Initialize();

        }

        
        public CTunnelingConnection(IPAddress LocalInterfaceAddressParam, UInt32 nIpAddress, UInt16 nPortNumber)
        {
            // The numeric address and port are packed into an HPAI endpoint here, while the other
            // overloads receive one ready-made.
            this.m_remoteConfigEP = new CIpv4Hpai(nIpAddress, nPortNumber);
            this.LocalInterfaceAddress = LocalInterfaceAddressParam;
            this.Initialize();

        }

        public CTunnelingConnection(CIpv4Hpai remoteConfigEP)
        {
            this.m_remoteConfigEP = remoteConfigEP;
            this.LocalInterfaceAddress = CEibnetIpConnection.GetDefaultLocalIpAddress();
            this.Initialize();

        }

        /// <summary>
        /// Same as the single-HPAI overload, but also sets NatMode on the base connection before
        /// the endpoint is stored.
        /// </summary>
        public CTunnelingConnection(CIpv4Hpai remoteConfigEP, Boolean natMode)
        {
            this.NatMode = natMode;
            this.m_remoteConfigEP = remoteConfigEP;
            this.LocalInterfaceAddress = CEibnetIpConnection.GetDefaultLocalIpAddress();
            this.Initialize();

        }


        public CTunnelingConnection(DeviceInfo remoteDeviceInfo , Boolean natMode)
        {
            this.NatMode = natMode;
            this.m_DeviceInfo = remoteDeviceInfo;
            this.m_remoteConfigEP = this.m_DeviceInfo.RemoteConfigEP;
            this.LocalInterfaceAddress = CEibnetIpConnection.GetDefaultLocalIpAddress();
            this.Initialize();

        }

        public CTunnelingConnection(UInt32 nIpAddress, UInt16 nPortNumber)
        {
            this.m_remoteConfigEP = new CIpv4Hpai(nIpAddress,nPortNumber);
            this.LocalInterfaceAddress = CEibnetIpConnection.GetDefaultLocalIpAddress();
            this.Initialize();
           
        }

       


        #region private help methods

        private void Initialize()
        {
            // Every constructor calls this as its last step, so m_cri holds a CTunnelingCri once
            // construction ends; the casts in TunnelingLayer depend on that.
            this.m_cri  = new CTunnelingCri();
        }

        public override string ToString()
        {
            // Prefers the device description when the connection was built from a DeviceInfo, so
            // the text follows that object's DisplayType; otherwise the HPAI endpoint's own text
            // is used.
            if (null != m_DeviceInfo)
                return "Tunneling Connection to " + m_DeviceInfo.ToString();
            else 
                return "Tunneling Connection to "  + m_remoteConfigEP.ToString();
        }

        #endregion private help methods

        #region Properties




        public TunnelingCytezaLayer TunnelingLayer
        {
           // The value is stored in the request object rather than in a field of this class; if
           // m_cri were replaced by another type, both accessors would throw InvalidCastException.
           set
            {
                ((CTunnelingCri)m_cri).TunnelingLayer = value;
            }
           get
            {
                return ((CTunnelingCri)m_cri).TunnelingLayer;
            }
        }

      
        #endregion //Properties

     
    }
}
