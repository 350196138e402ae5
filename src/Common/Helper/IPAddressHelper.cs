/*
 * Lists this host's unicast IP addresses from System.Net.NetworkInformation. One method returns
 * every address on every interface. The other keeps only IPv4 non-loopback addresses on interfaces
 * that are up, and pairs each with its subnet broadcast address. Both call the same flattening
 * helper and return lists built at call time, so later network changes do not affect a result
 * already returned.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Mivolix.PrintAdmin.Common.Helper
{
    /// <summary>
    /// このホストのIPアドレス情報
    /// </summary>
    public static class IPAddressHelper
    {
        /// <summary>
        /// IPv4アドレスとそのサブネットのブロードキャストアドレス
        /// </summary>
        public class Ipv4AddressInfo
        {
            public IPAddress IPv4Address { get; set; }

            public IPAddress BroadCastAddress { get; set; }
        }

        /// <summary>
        /// 稼働中のループバック以外のインターフェースにある、各サブネットのIPv4アドレスとブロードキャストアドレスを列挙する
        /// </summary>
        public static IEnumerable<Ipv4AddressInfo> EnumLocalBroadcastIPAddresses()
        {
            return UnicastAddresses(NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic.OperationalStatus == OperationalStatus.Up))
                .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork &&
                                  !IPAddress.IsLoopback(address.Address))
                .Select(address => new Ipv4AddressInfo
                {
                    IPv4Address = address.Address,
                    BroadCastAddress = new IPAddress(
                        address.Address.GetAddressBytes()
                            .Zip(address.IPv4Mask.GetAddressBytes(), (ip, mask) => (byte)(ip | ~mask))
                            .ToArray())
                })
                .ToList();
        }

        /// <summary>
        /// このホストの全てのIPアドレスを列挙する
        /// </summary>
        public static IEnumerable<IPAddress> EnumIPAddresses()
        {
            // No filter is applied here, so the result includes down interfaces, loopback and IPv6
            // addresses.
            return UnicastAddresses(NetworkInterface.GetAllNetworkInterfaces())
                .Select(address => address.Address)
                .ToList();
        }

        /// <summary>
        /// Flattens the unicast address collections of all the given interfaces into one sequence.
        /// </summary>
        private static IEnumerable<UnicastIPAddressInformation> UnicastAddresses(IEnumerable<NetworkInterface> interfaces)
        {
            return interfaces.SelectMany(nic => nic.GetIPProperties().UnicastAddresses);
        }
    }
}
