// Stand-in for the Windows Phone SDK's UdpAnySourceMulticastClient, on a real UdpClient.
using System.Threading.Tasks;

namespace System.Net.Sockets
{
    public class UdpAnySourceMulticastClient : IDisposable
    {
        private readonly UdpClient _client = new UdpClient();
        private readonly IPEndPoint _group;

        public UdpAnySourceMulticastClient(IPAddress groupAddress, int localPort)
        {
            _group = new IPEndPoint(groupAddress, localPort);
        }

        /// <summary>
        /// Write-only here, while the Windows Phone class lets MulticastLoopback be read as well.
        /// </summary>
        public bool MulticastLoopback
        {
            set { _client.MulticastLoopback = value; }
        }

        public IAsyncResult BeginJoinGroup(AsyncCallback callback, object state)
        {
            Task join = Task.Factory.StartNew(s =>
            {
                _client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _client.Client.Bind(new IPEndPoint(IPAddress.Any, _group.Port));
                _client.JoinMulticastGroup(_group.Address);
            }, state);
            join.ContinueWith(t => callback(t));
            return join;
        }

        public void EndJoinGroup(IAsyncResult result)
        {
            ((Task)result).GetAwaiter().GetResult();
        }

        public IAsyncResult BeginReceiveFromGroup(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            EndPoint source = new IPEndPoint(IPAddress.Any, 0);
            return _client.Client.BeginReceiveFrom(buffer, offset, count, SocketFlags.None, ref source, callback, state);
        }

        public int EndReceiveFromGroup(IAsyncResult result, out IPEndPoint source)
        {
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            int received = _client.Client.EndReceiveFrom(result, ref from);
            source = (IPEndPoint)from;
            return received;
        }

        public IAsyncResult BeginSendToGroup(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            return _client.Client.BeginSendTo(buffer, offset, count, SocketFlags.None, _group, callback, state);
        }

        public void EndSendToGroup(IAsyncResult result)
        {
            _client.Client.EndSendTo(result);
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
