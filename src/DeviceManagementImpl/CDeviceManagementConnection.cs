using Cyteza.EibnetIp.Types;
using Cyteza.EibnetIp.CoreImpl;

namespace Cyteza.EibnetIp.DeviceManagementImpl
{
    /// <summary>
    /// A device management connection via EIBnet/IP: cEMI local device management frames
    /// (M_PropRead, M_PropWrite, ...) go out as device configuration requests.
    /// </summary>
    public class CDeviceManagementConnection : CEibnetIpConnection
    {
        public CDeviceManagementConnection(CIpv4Hpai remoteConfigEP)
        {
            this.m_remoteConfigEP = remoteConfigEP;
            this.LocalInterfaceAddress = CEibnetIpConnection.GetDefaultLocalIpAddress();
            this.m_cri = new CCri(ConnType.DeviceManagement);
        }
    }
}
