/*
 * Checks the multicast communicator: a published message reaches every listener on a group, its
 * sender included, only on the stream of its own type; a datagram that is no message does not stop
 * later delivery; and the communicator under the phone alias exchanges messages with the desktop
 * one. Each test uses its own port.
 */
extern alias phone;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using GarreNix.Communicator;
using GarreNix.Communicator.Messages;
using Polenter.Serialization;
using Xunit;

namespace Tests
{
    [DataContract]
    public class TextMessage : BaseMessage
    {
        [DataMember]
        public string Text { get; set; }
    }

    [DataContract]
    public class OtherMessage : BaseMessage
    {
    }

    /// <summary>
    /// Not a BaseMessage; Made turns true as soon as any instance starts being deserialized, which
    /// the last test checks never happens.
    /// </summary>
    [DataContract]
    public class NotAMessage
    {
        internal static bool Made;

        [OnDeserializing]
        void Making(StreamingContext context) => Made = true;
    }

    public class CommunicatorTests
    {
        internal static readonly byte[] Group = { 224, 1, 2, 3 };

        /// <summary>
        /// ToTask subscribes at once, so call this before publishing; the task faults if no item
        /// arrives within five seconds.
        /// </summary>
        internal static Task<T> Next<T>(IObservable<T> messages)
        {
            return messages.FirstAsync().Timeout(TimeSpan.FromSeconds(5)).ToTask();
        }

        [Fact]
        public async Task PublishedMessageArrivesTypedAtEveryListener()
        {
            var sender = new Communicator(Group, 4101);
            var other = new Communicator(Group, 4101);
            sender.Listen();
            other.Listen();
            var wrongType = new List<OtherMessage>();
            sender.GenerateObservable<OtherMessage>().Subscribe(wrongType.Add);
            other.GenerateObservable<OtherMessage>().Subscribe(wrongType.Add);
            var atSender = Next(sender.GenerateObservable<TextMessage>());
            var atOther = Next(other.GenerateObservable<TextMessage>());

            sender.Publish(new TextMessage { Text = "hello" });

            Assert.Equal("hello", (await atSender).Text);
            Assert.Equal("hello", (await atOther).Text);
            Assert.Empty(wrongType);
        }

        [Fact]
        public async Task DatagramThatIsNoMessageIsSkipped()
        {
            var communicator = new Communicator(Group, 4102);
            communicator.Listen();
            var received = Next(communicator.GenerateObservable<TextMessage>());

            using (var raw = new UdpClient())
            {
                // Five bytes that are no serialized message go straight to the group ahead of the
                // real one.
                raw.Send(new byte[] { 1, 2, 3, 4, 5 }, 5, new IPEndPoint(new IPAddress(Group), 4102));
            }
            communicator.Publish(new TextMessage { Text = "after" });

            Assert.Equal("after", (await received).Text);
        }

        [Fact]
        public async Task PhoneAndDesktopReceiveWhatTheOtherPublishes()
        {
            // Both share group and port, so each hears the other's messages; the Where filters
            // make each wait only for the other side's text.
            var phoneCommunicator = new phone::GarreNix.Communicator.Communicator(Group, 4104);
            var desktop = new Communicator(Group, 4104);
            phoneCommunicator.Listen();
            desktop.Listen();
            var atPhone = Next(phoneCommunicator.GenerateObservable<TextMessage>().Where(m => m.Text == "from desktop"));
            var atDesktop = Next(desktop.GenerateObservable<TextMessage>().Where(m => m.Text == "from phone"));

            var notAMessage = new MemoryStream();
            new SharpSerializer(true).Serialize(new NotAMessage(), notAMessage);
            var raw = new UdpClient();

            // the phone drops what it publishes before its join completes, so publish until both arrive
            var both = Task.WhenAll(atPhone, atDesktop);
            // Each round resends all three datagrams and waits at most 100 ms; both completes once
            // each task has its message or has timed out after five seconds, and a timeout then
            // throws at the awaits below.
            while (!both.IsCompleted)
            {
                raw.Send(notAMessage.ToArray(), (int)notAMessage.Length, new IPEndPoint(new IPAddress(Group), 4104));
                phoneCommunicator.Publish(new TextMessage { Text = "from phone" });
                desktop.Publish(new TextMessage { Text = "from desktop" });
                await Task.WhenAny(both, Task.Delay(100));
            }

            Assert.Equal("from desktop", (await atPhone).Text);
            Assert.Equal("from phone", (await atDesktop).Text);
            // Allows half a second for late NotAMessage datagrams to be handled; Made is static,
            // so a deserialization by either communicator sets it.
            await Task.Delay(500);
            Assert.False(NotAMessage.Made);
        }
    }
}
