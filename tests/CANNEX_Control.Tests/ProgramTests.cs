using Xunit;
using static CANNEX_Control.Tests.MonitorFixture;

namespace CANNEX_Control.Tests
{
    [Collection("Monitor")]
    public class ProgramTests
    {
        readonly MonitorFixture f;
        readonly Ethernet eth;

        public ProgramTests(MonitorFixture fixture)
        {
            f = fixture;
            eth = fixture.Ethernet;
            f.Reset();
            lock (Program.m_MBXTable) Program.m_MBXTable.Clear();
        }

        [Fact]
        public void GetMbxReplyReplacesThatMailboxRowInTheTable()
        {
            Program.m_MBXTable.AddRange(new[] { new MBXData() { 送信MBX = 4 }, new MBXData() { 送信MBX = 5, DLC = 8 } });
            Program.Command(eth, "GETMBX 5 1");
            Assert.Equal(Tagged("GETMBX", 5, 1), f.NextCommand(out var from));
            var reply = Tagged("GETMBX", 5, 1, 1, 3, 0x03, 0xE8, 0x56, 0x78, 0x12, 0x34, 2, 0x10, 0xAB);
            f.Monitor.Send(reply, reply.Length, from);
            WaitUntil(() => { lock (Program.m_MBXTable) return Program.m_MBXTable[1].DLC == 2; });
            var row = Program.m_MBXTable[1];
            Assert.Equal(2, Program.m_MBXTable.Count);
            Assert.Equal(((byte)5, (byte)1, (byte)1, (byte)3, (ushort)1000, 0x12345678u), (row.送信MBX, row.SWEEP, row.Stop, row.CS_TYPE, row.周期, row.CANID));
            Assert.Equal(((byte)0x10, (byte)0xAB, (byte)0), (row.D0, row.D1, row.D2));
        }

        [Fact]
        public void SaveThenLoadGivesTheRowsBackAndSendsThem()
        {
            var path = Path.GetTempFileName();
            try
            {
                Program.m_MBXTable.Add(new MBXData() { 送信MBX = 1, 周期 = 100, CANID = 0x123, DLC = 2, D0 = 0x10, D1 = 0xAB });
                Program.m_MBXTable.Add(new MBXData() { 送信MBX = 2, SWEEP = 1, Stop = 1, CS_TYPE = 3, 周期 = 50, CANID = 0x7FF, DLC = 64, D63 = 0xFF });
                Program.Command(eth, "SAVE " + path);
                Program.m_MBXTable.Clear();
                Program.Command(eth, "LOAD " + path);

                Assert.Equal(2, Program.m_MBXTable.Count);
                var (first, second) = (Program.m_MBXTable[0], Program.m_MBXTable[1]);
                Assert.Equal(((byte)1, (ushort)100, 0x123u, (ushort)2, (byte)0x10, (byte)0xAB), (first.送信MBX, first.周期, first.CANID, first.DLC, first.D0, first.D1));
                Assert.Equal(((byte)1, (byte)1, (byte)3, (ushort)64, (byte)0xFF), (second.SWEEP, second.Stop, second.CS_TYPE, second.DLC, second.D63));

                Assert.Equal(Tagged("STTX", 1, 0, 0, 100, 0x01, 0x23, 0, 0, 2, 0x10, 0xAB), f.NextCommand());
                var sttx = f.NextCommand();
                Assert.Equal((77, (byte)0xFF), (sttx.Length, sttx[76]));
                Assert.Equal(Tagged("TSTOP", 2), f.NextCommand());
                Assert.Equal(Tagged("CS", 2, 3), f.NextCommand());
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void LoggingBatchesAreAppendedWithOneHeader()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
            try
            {
                f.Send(Frame(1, 0, 0, 0, 0x100, 0xAB));
                f.Send(Message(1, 0x0001));
                WaitUntil(() => eth.LoggingRequest);
                Program.WriteLog(eth, path);
                Assert.False(eth.LoggingRequest);

                f.Send(Frame(2, 0, 0, 0, 0x200));
                f.Send(Message(2, 0x0001));
                WaitUntil(() => eth.LoggingRequest);
                Program.WriteLog(eth, path);

                var lines = File.ReadAllLines(path);
                Assert.Equal(3, lines.Length);
                Assert.StartsWith("Index,Time,StepNo,Dir_byte,Err,ID,DLC,D0,", lines[0]);
                Assert.StartsWith("1,0,0,2,0,256,1,AB,", lines[1]);
                Assert.StartsWith("2,0,0,2,0,512,0,0,", lines[2]);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
