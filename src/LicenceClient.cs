/*
 * Checks whether another host on the local networks already uses a licence key. It sends the key
 * as an ASCII UDP broadcast to port 58301 from each local IPv4 address and counts a reply equal to
 * that same string as a match. ProbeSameLicence starts one GetReceivedData task per broadcast
 * address and waits a bounded time for the replies.
 */
using Mivolix.PrintAdmin.Common.Helper;
using Mivolix.PrintAdmin.Common.Logger;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Mivolix.PrintAdmin.Licence
{
    /// <summary>
    /// 認証情報クライアント
    /// </summary>
    public static class LicenceClient
    {
        /// <summary>ポート番号</summary>
        private const int TargetPortNumber = 58301;

        /// <summary>
        /// 同一ライセンスが存在するかを確認する
        /// </summary>
        /// <param name="licenceKey">認証キー文字列</param>
        /// <returns>判定結果</returns>
        public static bool ProbeSameLicence(string licenceKey)
        {
            DebugLog.Method(licenceKey);

            try
            {
                // One task per local address; each sends once and then blocks in Receive until a
                // datagram arrives.
                var tasks = IPAddressHelper.EnumLocalBroadcastIPAddresses()
                    .Select(ip => Task.Run(() => GetReceivedData(licenceKey, ip))).ToArray();

                // Waits at most three seconds in total; tasks still waiting for a reply are left
                // running and ignored below.
                Task.WaitAll(tasks, TimeSpan.FromSeconds(3));

                // Only finished tasks are read, and a reply equal to the sent key means a match;
                // with no local broadcast addresses the array is empty and the result is false.
                bool result = tasks.Any(task => task.IsCompleted && task.Result.Equals(licenceKey));
                DebugLog.Return(result);

                return result;
            }
            catch (Exception)
            {
                DebugLog.Return(false);
                return false;
            }
        }


        /// <summary>
        /// 認証キーをブロードキャスト送信し、応答を受信する
        /// </summary>
        /// <param name="licenceKey">認証キー文字列</param>
        /// <param name="ipAddress">送信元およびブロードキャストのアドレス情報</param>
        /// <returns>受信した文字列</returns>
        private static string GetReceivedData(string licenceKey, IPAddressHelper.Ipv4AddressInfo ipAddress)
        {
            var localEndPoint = new IPEndPoint(ipAddress.IPv4Address, 0);
            // Port 0 lets the system choose a free local port on that interface, and the reply is
            // read from this same socket.
            var client = new UdpClient(localEndPoint) { EnableBroadcast = true };
            var data = Encoding.ASCII.GetBytes(licenceKey);
            client.Send(data, data.Length, new IPEndPoint(ipAddress.BroadCastAddress, TargetPortNumber));

            IPEndPoint remoteEndPoint = null;

            var responseData = client.Receive(ref remoteEndPoint);

            return Encoding.ASCII.GetString(responseData);
        }
    }
}
