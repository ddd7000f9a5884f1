using System.Net;
using System.Net.Sockets;
using Xunit;

namespace CANNEX_Control.Tests
{
    /// <summary>
    /// Ethernet binds UDP 39999 for good, so the whole run shares one. The fixture plays the
    /// monitor on 127.0.0.1: it sends frames and messages to the receive port and reads the
    /// commands that reach port 20000.
    /// </summary>
    public sealed class MonitorFixture
    {
        public const int ReceivePort = 40000;
        public readonly Ethernet Ethernet = new Ethernet();
        public readonly UdpClient Monitor = new UdpClient(new IPEndPoint(IPAddress.Loopback, 20000));

        public MonitorFixture()
        {
            Monitor.Client.ReceiveTimeout = 5000;
            Ethernet.StartReceive(ReceivePort);
        }

        public void Reset()
        {
            Ethernet.Start();
            Ethernet.ClearList();
            Ethernet.ClearCount();
            Ethernet.ClearLoggingRequest();
            while (Monitor.Available > 0)
                NextCommand();
        }

        public void Send(byte[] datagram) => Monitor.Send(datagram, datagram.Length, "127.0.0.1", ReceivePort);

        public byte[] NextCommand() => NextCommand(out _);

        public byte[] NextCommand(out IPEndPoint from)
        {
            IPEndPoint? ep = null;
            var bytes = Monitor.Receive(ref ep);
            from = ep!;
            return bytes;
        }

        public static void WaitUntil(Func<bool> condition)
        {
            var end = DateTime.UtcNow.AddSeconds(5);
            while (!condition() && DateTime.UtcNow < end)
                Thread.Sleep(10);
            Assert.True(condition());
        }

        /// <summary>A 32-bit value as the monitor sends it: low word first, each word high byte first.</summary>
        static void PutSwapped(byte[] b, int at, uint value)
        {
            b[at] = (byte)(value >> 8);
            b[at + 1] = (byte)value;
            b[at + 2] = (byte)(value >> 24);
            b[at + 3] = (byte)(value >> 16);
        }

        public static byte[] Tagged(string tag, params byte[] rest) => System.Text.Encoding.ASCII.GetBytes(tag).Concat(rest).ToArray();

        public static byte[] Frame(uint index, uint time, ushort step, ushort err, uint id, params byte[] data)
        {
            var b = new byte[26 + data.Length];
            PutSwapped(b, 0, index);
            PutSwapped(b, 4, time);
            b[10] = (byte)(step >> 8);
            b[11] = (byte)step;
            b[16] = (byte)(err >> 8);
            b[17] = (byte)err;
            b[19] = 2;
            PutSwapped(b, 20, id);
            b[25] = (byte)data.Length;
            data.CopyTo(b, 26);
            return b;
        }

        public static byte[] Message(uint index, uint id, params byte[] data)
        {
            var b = new byte[24 + data.Length];
            PutSwapped(b, 0, index);
            b[9] = 1;
            PutSwapped(b, 18, id);
            b[23] = (byte)data.Length;
            data.CopyTo(b, 24);
            return b;
        }
    }

    [CollectionDefinition("Monitor")]
    public class MonitorCollection : ICollectionFixture<MonitorFixture> { }
}
