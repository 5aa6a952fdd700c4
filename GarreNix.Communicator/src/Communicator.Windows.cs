/*
 * Sends and receives messages over UDP multicast, encoded with SharpSerializer in binary mode.
 * Publish serializes one message and sends it as a single datagram to the configured group and
 * port. Listen joins the group once and starts an asynchronous receive. Each received datagram
 * starts the next receive, then is deserialized and raised through a private event.
 * GenerateObservable turns that event into a stream filtered to one message type, so subscribers
 * only see messages handled after Listen has run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using Polenter.Serialization;
using GarreNix.Communicator.Messages;

namespace GarreNix.Communicator
{
    [DataContract]
    public class MessageContainer
    {
        [DataMember]
        public BaseMessage Message { get; set; }
    }

    public sealed class Communicator
    {
        private readonly IPAddress _multicastAddress;

        private readonly int _multicastPort;

        private IDisposable _networkObserver;

        private Func<IObservable<byte[]>> _networkObserverFactory;

        public void Publish(BaseMessage message)
        {
            using (var memory = new MemoryStream())
            using (var client = new UdpClient())
            {
                // Passing true selects binary mode, and OnReceive must use the same mode to read
                // these bytes back.
                var serializer = new SharpSerializer(true);

                serializer.Serialize(message, memory);
                memory.Flush();
                // Rewinding is required because serializing leaves the position at the end, where
                // Read would copy nothing.
                memory.Position = 0;

                var buffer = new byte[memory.Length];
                memory.Read(buffer, 0, buffer.Length);

                client.Send(buffer, buffer.Length, new IPEndPoint(_multicastAddress, _multicastPort));
                client.Close();
            }
        }

        /// <summary>
        /// Each subscription attaches its own handler and detaches it on dispose, and messages of
        /// other types are filtered out.
        /// </summary>
        public IObservable<T> GenerateObservable<T>() where T : BaseMessage
        {
            return
                Observable.FromEventPattern<BaseMessageEventArgs>(handler => OnMessageReceived += handler,
                                                                  handler => OnMessageReceived -= handler)
                          .Where(
                              args => args.EventArgs.Message is T)
                          .Select(
                              args =>
                              args.EventArgs.Message as T);
        }

        public void Listen()
        {
            // Repeat calls return early, so the socket is bound and the group joined only once.
            if (_networkObserver != null)
            {
                return;
            }

            var client = new UdpClient();
            // ReuseAddress lets several sockets on one machine bind the same port and all receive
            // the group's traffic.
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);

            client.Client.Bind(new IPEndPoint(IPAddress.Any, _multicastPort));
            client.JoinMulticastGroup(_multicastAddress, 50);

            // Each call of this factory starts one BeginReceive/EndReceive pair and yields a
            // single datagram.
            _networkObserverFactory =
                Observable.FromAsyncPattern<byte[]>(client.BeginReceive, r =>
                    {
                        var endpoint = new IPEndPoint(IPAddress.Any, 0);
                        return client.EndReceive(r, ref endpoint);
                    });

            _networkObserver = _networkObserverFactory().Subscribe(OnReceive);
        }

        private event EventHandler<BaseMessageEventArgs> OnMessageReceived;

        /// <summary>
        /// The next receive is started before the payload is handled, so listening continues even
        /// when deserialization throws.
        /// </summary>
        private void OnReceive(byte[] received)
        {
            if (_networkObserver != null)
            {
                _networkObserver.Dispose();
            }
            _networkObserver = _networkObserverFactory().Subscribe(OnReceive);

            if (received == null)
            {
                return;
            }

            try
            {
                using (var memory = new MemoryStream())
                {
                    memory.Write(received, 0, received.Length);
                    memory.Flush();
                    memory.Position = 0;

                    // BaseType makes the result deserialize as BaseMessage, matching what Publish
                    // serialized.
                    var serializer = new SharpSerializer(true) {BaseType = typeof(BaseMessage)};
                    var message = (BaseMessage) serializer.Deserialize(memory);

                    if (OnMessageReceived != null)
                    {
                        OnMessageReceived(this, new BaseMessageEventArgs {Message = message});
                    }
                }
            }
            catch (Exception)
            {
                // Malformed datagrams are dropped silently, and execution only pauses here when a
                // debugger is attached.
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
            }
        }

        public Communicator() : this(new byte[] {224, 1, 2, 3}, 1234)
        {
        }

        public Communicator(byte[] multicastAddress, int multicastPort)
        {
            // Only 4-byte IPv4 addresses are accepted, and other lengths throw before any field is
            // set.
            if (multicastAddress.Length != 4)
            {
                throw new ArgumentException("Multicast Adress must be 4 bytes", "multicastAddress");
            }

            _multicastAddress = new IPAddress(multicastAddress);
            _multicastPort = multicastPort;
        }

        private class BaseMessageEventArgs : EventArgs
        {
            public BaseMessage Message { get; set; }
        }
    }
}
