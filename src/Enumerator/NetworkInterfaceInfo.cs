namespace Cyteza.EibnetIp.Enumerator
{
    /// <summary>
    /// Tcp/Ip information about a network interface
    /// </summary>
    public class NetworkInterfaceInfo
    {
        #region ======== *** Fields & Properties *** ========
        /// <summary>
        /// False, if the ip address is blank or a LoopBack address (127.x.x.x)
        /// </summary>
        private bool _isValid;
        /// <summary>
        /// No rule ties IsValid to IpAddress here; the setter stores whatever the caller decides,
        /// so validity must be kept in step by whoever fills the object.
        /// </summary>
        private string _interfaceName;
        private string _ipAddress;
        /// <summary>
        /// Network interface / adapter name
        /// </summary>
        public string InterfaceName
        {
            get { return _interfaceName; }
            set { _interfaceName = value; }
        }
        /// <summary>
        /// Network ip address
        /// </summary>
        public string IpAddress
        {
            get { return _ipAddress; }
            set { _ipAddress = value; }
        }
        /// <summary>
        /// False, if the ip address is blank or a LoopBack address (127.x.x.x)
        /// </summary>
        public bool IsValid
        {
            get { return _isValid; }
            set { _isValid = value; }
        }
        #endregion
    }
}
