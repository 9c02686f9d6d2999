// Stand-in of the phone's Microsoft.Phone.Net.NetworkInformation.NetworkInterface: the connection
// type: Ethernet while the host says Zune (the desktop sync) is connected, else from this machine's
// network (real System.Net.NetworkInformation): wireless, or none when it is down.

namespace Microsoft.Phone.Net.NetworkInformation
{
    public enum NetworkInterfaceType
    {
        None = 0,
        Ethernet = 6,
        Wireless80211 = 71
    }

    public class NetworkInterface
    {
        protected NetworkInterface()
        {
        }

        public static NetworkInterfaceType NetworkInterfaceType
        {
            get {
                if (WindowsPhone.Host.Devices.ZuneConnected) {
                    return NetworkInterfaceType.Ethernet;
                }
                return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()
                    ? NetworkInterfaceType.Wireless80211 : NetworkInterfaceType.None;
            }
        }
    }
}
