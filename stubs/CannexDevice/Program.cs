// Stand-in for the CAN / CAN FD monitor device, not its firmware: there is no bus behind it.
// It answers CANNEX_Control's commands on 127.0.0.1:20000 and sends the frames that the commands
// ask for, the bus-load and logging messages to 127.0.0.1:40000, in the layouts Ethernet.cs decodes.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 20000));
var pcReceivePort = new IPEndPoint(IPAddress.Loopback, 40000);
string[] tags = { "GETMBX", "TSTOP", "TACTV", "RUN", "STOP", "SHOT", "STTX", "STSP", "DEL", "CS", "FMIF", "FMBL", "FMST", "FMED" };
int[] ticksPerBit = { 40, 20, 10, 5 };   // 5 MHz ticks of one bit at 125k, 250k, 500k, 1M
var mailboxes = new Dictionary<byte, Mailbox>();
var clock = new Stopwatch();
object gate = new object();
bool busOn = false;
int arbRate = 0;
uint frameIndex = 0, messageIndex = 0;
ushort stepNo = 0;
long busTicks = 0, nextLoadMs = 500, nextLoggingMs = 1000;

Console.WriteLine("CannexDevice stand-in: listening on 127.0.0.1:20000, sending to 127.0.0.1:40000");
new Thread(Schedule) { IsBackground = true }.Start();
while (true)
{
    IPEndPoint? from = null;
    byte[] b = udp.Receive(ref from);
    string tag = tags.FirstOrDefault(t => b.Length >= t.Length && Encoding.ASCII.GetString(b, 0, t.Length) == t)
        ?? new string(Encoding.ASCII.GetString(b).TakeWhile(char.IsAsciiLetterUpper).ToArray());
    Console.WriteLine($"{tag} {string.Join(" ", b.Select(x => x.ToString("X2")))}");
    lock (gate)
    {
        switch (tag)
        {
            case "RUN":
                busOn = true;
                arbRate = b[4];
                frameIndex = 0;
                messageIndex = 0;
                busTicks = 0;
                nextLoadMs = 500;
                nextLoggingMs = 1000;
                clock.Restart();
                foreach (var m in mailboxes.Values) m.NextMs = 0;
                SendMessage(0x0004);
                break;
            case "STOP": busOn = false; break;
            case "SHOT": if (busOn) SendFrame(b[4..8], b[8], b[9..(9 + b[8])]); break;
            case "STTX":
                mailboxes[b[4]] = new Mailbox { Sweep = b[5], Period = (ushort)(b[6] << 8 | b[7]), Id = b[8..12], Dlc = b[12], Data = b[13..(13 + b[12])], NextMs = clock.ElapsedMilliseconds };
                break;
            case "TSTOP": if (mailboxes.TryGetValue(b[5], out var paused)) paused.Stop = 1; break;
            case "TACTV": if (mailboxes.TryGetValue(b[5], out var resumed)) resumed.Stop = 0; break;
            case "DEL": mailboxes.Remove(b[3]); break;
            case "CS":
                if (mailboxes.TryGetValue(b[2], out var cs))
                {
                    cs.CsType = b[3];
                    if (b[3] == 4 && busOn) SendFrame(cs.Id, cs.Dlc, cs.Data);
                }
                break;
            case "STSP": stepNo = (ushort)(b[4] << 8 | b[5]); break;
            case "GETMBX":
                var reply = new byte[17];
                Encoding.ASCII.GetBytes("GETMBX").CopyTo(reply, 0);
                reply[6] = b[6];
                reply[7] = b[7];
                if (mailboxes.TryGetValue(b[6], out var mbx))
                {
                    reply = reply.Concat(mbx.Data).ToArray();
                    (reply[7], reply[8], reply[9], reply[10], reply[11], reply[16]) = (mbx.Sweep, mbx.Stop, mbx.CsType, (byte)(mbx.Period >> 8), (byte)mbx.Period, mbx.Dlc);
                    mbx.Id.CopyTo(reply, 12);
                }
                udp.Send(reply, reply.Length, from);
                break;
            case "FMIF":
            case "FMBL":
            case "FMST":
                var line = Encoding.ASCII.GetBytes($"CannexDevice stand-in: {tag}");
                udp.Send(line, line.Length, from);
                break;
        }
    }
}

// Periodic mailboxes every period ms, the bus-load message every 500 ms, the logging trigger every second.
void Schedule()
{
    while (true)
    {
        Thread.Sleep(1);
        lock (gate)
        {
            if (!busOn) continue;
            long now = clock.ElapsedMilliseconds;
            foreach (var m in mailboxes.Values.Where(m => m.Stop == 0 && m.Period > 0 && now >= m.NextMs))
            {
                SendFrame(m.Id, m.Dlc, m.Data);
                m.NextMs = Math.Max(m.NextMs + m.Period, now);
            }
            if (now >= nextLoadMs)
            {
                uint idle = (uint)Math.Max(2_500_000 - busTicks, 1) - 1;
                SendMessage(0x0003, (byte)(idle >> 8), (byte)idle, (byte)(idle >> 24), (byte)(idle >> 16));
                busTicks = 0;
                nextLoadMs += 500;
            }
            if (now >= nextLoggingMs)
            {
                SendMessage(0x0001);
                nextLoggingMs += 1000;
            }
        }
    }
}

// Index and time: low word first, each word high byte first; time in hundredths of a millisecond.
void PutSwapped(byte[] b, int at, uint value)
{
    (b[at], b[at + 1], b[at + 2], b[at + 3]) = ((byte)(value >> 8), (byte)value, (byte)(value >> 24), (byte)(value >> 16));
}

void SendFrame(byte[] id, byte dlc, byte[] data)
{
    var b = new byte[26 + dlc];
    PutSwapped(b, 0, ++frameIndex);
    PutSwapped(b, 4, (uint)(clock.Elapsed.TotalMilliseconds * 100));
    (b[10], b[11]) = ((byte)(stepNo >> 8), (byte)stepNo);
    id.CopyTo(b, 20);
    b[25] = dlc;
    data.CopyTo(b, 26);
    busTicks += (47 + 8 * dlc) * ticksPerBit[Math.Min(arbRate, 3)];
    udp.Send(b, b.Length, pcReceivePort);
}

void SendMessage(uint id, params byte[] data)
{
    var b = new byte[24 + data.Length];
    PutSwapped(b, 0, ++messageIndex);
    PutSwapped(b, 4, (uint)(clock.Elapsed.TotalMilliseconds * 100));
    b[9] = 1;
    PutSwapped(b, 18, id);
    b[23] = (byte)data.Length;
    data.CopyTo(b, 24);
    udp.Send(b, b.Length, pcReceivePort);
}

class Mailbox
{
    public byte Sweep, Stop, CsType, Dlc;
    public ushort Period;
    public byte[] Id = new byte[4], Data = Array.Empty<byte>();
    public long NextMs;
}
