using Xunit;
using static CANNEX_Control.Tests.MonitorFixture;

namespace CANNEX_Control.Tests
{
    [Collection("Monitor")]
    public class CommandTests
    {
        readonly MonitorFixture f;
        readonly Ethernet eth;

        public CommandTests(MonitorFixture fixture)
        {
            f = fixture;
            eth = fixture.Ethernet;
            f.Reset();
        }

        [Fact]
        public void CommandsReachTheMonitorInTheirWireLayout()
        {
            eth.Send_RUN(true, Ethernet.アービトレーションボーレート.BAUD_500k, Ethernet.データフェーズボーレート.BAUD_2M);
            Assert.Equal(Tagged("RUN", 1, 2, 4), f.NextCommand());
            eth.Send_SHOT(0x12345678, 2, new byte[] { 0xAA, 0xBB, 0xCC });
            Assert.Equal(Tagged("SHOT", 0x56, 0x78, 0x12, 0x34, 2, 0xAA, 0xBB), f.NextCommand());
            eth.Send_STTX(3, 1, 1000, 0x123, 1, new byte[] { 0x11 });
            Assert.Equal(Tagged("STTX", 3, 1, 0x03, 0xE8, 0x01, 0x23, 0, 0, 1, 0x11), f.NextCommand());
            eth.Send_STSP(0x1234);
            Assert.Equal(Tagged("STSP", 0x12, 0x34), f.NextCommand());
        }

        [Fact]
        public void MailboxCommandsOutsideTheirRangeSendNothing()
        {
            eth.Send_DEL(16);
            eth.Send_TSTOP(98);
            eth.Send_TACTV(100);
            eth.Send_CS(16, 1);
            eth.Send_CS(1, 5);
            eth.Send_CS(99, 4);
            Assert.Equal(Tagged("CS", 99, 4), f.NextCommand());
            eth.Send_DEL(15);
            Assert.Equal(Tagged("DEL", 15), f.NextCommand());
            eth.Send_TSTOP(0);
            Assert.Equal(Tagged("TSTOP", 0), f.NextCommand());
            eth.Send_TACTV(99);
            Assert.Equal(Tagged("TACTV", 99), f.NextCommand());
        }

        [Fact]
        public void RepliesOnTheSettingsPortReachTheDelegate()
        {
            byte[]? got = null;
            eth.Send_GETMBX(2, 1, bytes => got = bytes);
            Assert.Equal(Tagged("GETMBX", 2, 1), f.NextCommand(out var from));
            f.Monitor.Send(Tagged("GETMBX", 2, 1, 0), 9, from);
            WaitUntil(() => got is not null);
            Assert.Equal(Tagged("GETMBX", 2, 1, 0), got);

            got = null;
            eth.BeginReceive(bytes => got = bytes);
            eth.Send_FMIF();
            Assert.Equal(Tagged("FMIF"), f.NextCommand(out from));
            f.Monitor.Send(Tagged("info"), 4, from);
            WaitUntil(() => got is not null);
            Assert.Equal(Tagged("info"), got);
        }
    }
}
