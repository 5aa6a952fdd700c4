/*
 * Exchanges BaseMessage objects over UDP multicast. Publish serializes a message with
 * SharpSerializer and sends the bytes to the group. Listen creates the client, joins the group and
 * then starts a receive loop. Each datagram is deserialized and raised through a private event,
 * which GenerateObservable turns into a stream of one message type. Publish does nothing until the
 * join callback has set _joined, so Listen must be called first.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Phone.Reactive;
using Polenter.Serialization;
using GarreNix.Communicator.Messages;

namespace GarreNix.Communicator
{
	public sealed class Communicator
	{
		class BaseMessageEventArgs: EventArgs
		{
			public BaseMessage Message { get; set; }
		}

		private readonly IPAddress _multicastAddress;
		private readonly int _multicastPort;

		private UdpAnySourceMulticastClient _client;
		private bool _joined;

		private IDisposable _networkObserver;
		private Func<IObservable<byte[]>> _networkObserverFactory;
		private event EventHandler<BaseMessageEventArgs> OnMessageReceived;

		public void Publish(BaseMessage message)
		{
			if(!_joined)
				return;

			using (MemoryStream stream = new MemoryStream())
			{
				SharpSerializer serializer = new SharpSerializer(true);

				serializer.Serialize(message, stream);

				stream.Flush();
				stream.Position = 0;
				byte[] buffer = new byte[stream.Length];
				stream.Read(buffer, 0, buffer.Length);

				// EndSendToGroup is passed straight in as the completion callback, so the send
				// finishes asynchronously with no state.
				_client.BeginSendToGroup(buffer, 0, buffer.Length, _client.EndSendToGroup, null);
			}
		}

		public IObservable<T> GenerateObservable<T>() where T : BaseMessage
		{
			// Every subscriber attaches its own handler to the event. Messages of other types are
			// filtered out, so the cast in Select cannot fail.
			return Observable.FromEvent<BaseMessageEventArgs>(h => OnMessageReceived += h, h => OnMessageReceived -= h)
				.Where(args => args.EventArgs.Message is T)
				.Select(x => (T)x.EventArgs.Message);
		}

		#region Lifetime Management

		/// <summary>
		/// Start listening
		/// </summary>
		public void Listen()
		{
			// A non-null observer means the join completed and the receive loop is running, so a
			// repeated call does nothing.
			if(_networkObserver != null)
				return;

			if(_client != null)
				_client.Dispose();

			_joined = false;
			_client = new UdpAnySourceMulticastClient(_multicastAddress, _multicastPort);

			// One 10 KB buffer serves every receive, so each completion copies only its bytesRead
			// bytes out before the buffer is reused.
			byte[] buffer = new byte[10 * 1024];

			// Each call of the factory yields a new observable that starts a single
			// BeginReceiveFromGroup.
			_networkObserverFactory = Observable.FromAsyncPattern<byte[]>
				(
					(callback, obj) => _client.BeginReceiveFromGroup(buffer, 0, buffer.Length, callback, obj),
					r =>
					{
						IPEndPoint endpoint;
						int bytesRead = _client.EndReceiveFromGroup(r, out endpoint);
						byte[] data = new byte[bytesRead];
						Array.Copy(buffer, data, bytesRead);
						return data;
					}
				);


			_client.BeginJoinGroup(result =>
				{
					_client.EndJoinGroup(result);
					_joined = true;

					// Loopback lets this device also receive the messages it publishes itself.
					_client.MulticastLoopback = true;

					_networkObserver = _networkObserverFactory().Subscribe(OnReceive);
				},
				null);
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="Communicator"/> class.
		/// Uses the default Multicast Address (224.1.2.3)
		/// </summary>
		public Communicator() : this(new byte[] {224, 1, 2, 3}, 1234)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Communicator"/> class.
		/// </summary>
		/// <param name="multicastAddress">The multicast address.</param>
		/// <param name="multicastPort">The multicast port.</param>
		public Communicator(byte[] multicastAddress, int multicastPort)
		{
			// Only four-byte IPv4 addresses are accepted, for example {224, 1, 2, 3}.
			if(multicastAddress.Length != 4)
				throw new ArgumentException("Multicast Adress must be 4 bytes", "multicastAddress");

			_multicastAddress = new IPAddress(multicastAddress);
			_multicastPort = multicastPort;
		}

		#endregion

		#region Private Methods

		private void OnReceive(byte[] received)
		{
			// setup holding condition on the next set of input messages.
			if(_networkObserver != null)
				_networkObserver.Dispose();

			// Each observable delivers one datagram, so the code subscribes again before handling
			// this one to keep listening.
			_networkObserver = _networkObserverFactory().Subscribe(OnReceive);

			if (received == null)
				return;

			// NOTE: we have to do a try/catch here just in case the buffer that
			// was received is not complete / proper.
			try
			{
				// parse the stream as a proper -- serializable object
				using(MemoryStream stream = new MemoryStream())
				{
					stream.Write(received, 0, received.Length);
					stream.Flush();
					stream.Position = 0;

					SharpSerializer serializer = new SharpSerializer(true) { BaseType = typeof(BaseMessage) };

					BaseMessage message = (BaseMessage)serializer.Deserialize(stream);

					if(OnMessageReceived != null)
						OnMessageReceived.Invoke(this, new BaseMessageEventArgs() { Message = message });
				}
			}
			catch(Exception)
			{
				// A malformed datagram is dropped silently, and the code breaks into the debugger
				// only when one is attached.
				if(System.Diagnostics.Debugger.IsAttached)
					System.Diagnostics.Debugger.Break();
			}
		}

		#endregion
	}
}
