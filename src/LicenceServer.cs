/*
 * Answers UDP datagrams that carry this installation's licence key. The constructor binds the
 * listening port and starts an asynchronous receive. Each ReceiveSameLicence callback decodes the
 * datagram as ASCII. When it matches the current non-empty key and comes from a non-local address,
 * the callback echoes the same bytes to the sender, then starts the next receive. Dispose closes
 * the socket and sets disposed, which the callback checks first.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Mivolix.PrintAdmin.Common.Helper;
using Mivolix.PrintAdmin.Common.Logger;
using Mivolix.PrintAdmin.Common.Exception;

namespace Mivolix.PrintAdmin.Licence
{
    public class LicenceServer : IDisposable
    {
        #region const
        /// <summary>
        /// Listening port; replies go back to each datagram's source endpoint instead.
        /// </summary>
        private const int ReceivedPortNumber = 58301;
        #endregion

        #region
        private bool disposed;

        private UdpClient udpClient;
        #endregion

        #region constructor
        public LicenceServer()
        {
            DebugLog.Write().Invoke();
            try
            {
                udpClient = new UdpClient(ReceivedPortNumber);
                udpClient.BeginReceive(ReceiveSameLicence, null);
                DebugLog.Write().Invoke();
            }
            catch (Exception e)
            {
                DebugLog.Write().Invoke(e);
                throw new PrintAdminException(null, e);
            }
        }
        #endregion

        #region public
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region protected
        public void ReceiveSameLicence(IAsyncResult ar)
        {
            DebugLog.Write().Invoke(ar);
            // Closing the socket completes a pending receive, so the callback can still run after
            // Dispose and must stop here.
            if (disposed)
            {
                DebugLog.Write().Invoke();
                return;
            }
            try
            {
                IPEndPoint fromEndPoint = null;
                byte[] receivedBytes = udpClient.EndReceive(ar, ref fromEndPoint);
                string receivedKey = Encoding.ASCII.GetString(receivedBytes);

                LicenceManager manager = new LicenceManager();

                // Each check builds a new LicenceManager. An empty stored key disables echoing,
                // and datagrams from any of this host's own addresses are ignored.
                if (!string.IsNullOrEmpty(manager.GetCurrentLicenceKey().Key) &&
                    !IsLocalAddress(fromEndPoint.Address) &&
                    receivedKey != null &&
                    receivedKey.Equals(manager.GetCurrentLicenceKey().Key))
                {
                    udpClient.Send(receivedBytes, receivedBytes.Length, fromEndPoint);
                }

                if (!disposed && udpClient != null)
                {
                    udpClient.BeginReceive(ReceiveSameLicence, null);
                }
            }
            catch (Exception e)
            {
                // Any exception in the try block, including EndReceive after Close, is only logged
                // and leaves no receive pending, so listening stops.
                DebugLog.Write().Invoke(e);
            }
            DebugLog.Write().Invoke();
        }

        private static bool IsLocalAddress(IPAddress ipAddress)
        {
            var local = IPAddressHelper.EnumIPAddresses().FirstOrDefault(ip => ip.Equals(ipAddress));
            return (local != null);
        }
        #endregion

        #region private
        /// <summary>
        /// A second call returns at the null check. A SocketException from Close is swallowed, and
        /// finally still clears the client and sets disposed.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (udpClient == null)
                {
                    return;
                }
                try
                {
                    udpClient.Close();
                }
                catch (SocketException)
                {/* Ignore */
                }
                finally
                {
                    udpClient = null;
                    disposed = true;
                }
            }
        }
        #endregion
    }
}
