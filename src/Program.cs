/*
 * Runs a console front end for the monitor. Main starts receiving on port 40000, starts a
 * background loop that appends logged frames to CANLog.csv every 100 ms, and then hands each stdin
 * line to Command until input ends. Command parses the arguments, with IDs and data bytes in hex,
 * and calls the matching Ethernet send or list method, printing any exception's message instead of
 * stopping. GETMBX replies go through ReceiveMBX into m_MBXTable. SAVE writes that table to CSV,
 * and LOAD reads a table back and resends every row; all three lock the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CsvHelper;
using CsvHelper.Configuration;

namespace CANNEX_Control
{
    /// <summary>
    /// Static, so the table and handlers below are shared by the console loop, the logging task and
    /// the reply callbacks for the life of the process.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Passed once to StartReceive before any command runs; RUN and STOP later call Start and
        /// StopReceiving without a port.
        /// </summary>
        const int ReceivePort = 40000;
        const string Usage = "commands: RUN CAN|FD <arb> <data>, STOP, SHOT <id> <dlc> <d0> ..., STTX <mbx> <sweep> <period> <id> <dlc> <d0> ...,\n" +
            "  DEL <mbx>, TSTOP <mbx>, TACTV <mbx>, CS <mbx> <type>, STSP <step>, GETMBX <mbx> <sweep>, FMIF, FMBL, FMST, FMED,\n" +
            "  FIRM <file>, SAVE <file>, LOAD <file>, LIST, IDS, FILTER, MSG, STAT, CLEAR   (IDs and data bytes in hex)";

        /// <summary>
        /// 送信MBXテーブル: GETMBXの応答で行を置き換え、SAVE/LOADでCSVに読み書きする
        /// </summary>
        internal static readonly List<MBXData> m_MBXTable = new List<MBXData>();

        static void Main(string[] args)
        {
            var ethernet = new Ethernet();
            ethernet.StartReceive(ReceivePort);

            // ロギング: 100 msごとにLoggingRequestを見て、CANLog.csvに追記する
            var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(100));
            // The task is not awaited and keeps ticking until the process exits; the try/catch
            // inside the loop keeps one failed write, such as a locked CSV file, from ending the
            // logging.
            _ = Task.Run(async () =>
            {
                while (await timer.WaitForNextTickAsync())
                {
                    try { WriteLog(ethernet, "CANLog.csv"); }
                    catch (Exception ex) { Console.WriteLine(ex.Message); }
                }
            });

            string? line;
            // ReadLine returns null at end of input, such as a closed pipe, which ends Main; the
            // thread-pool logging task does not keep the process alive.
            while ((line = Console.ReadLine()) is not null)
            {
                Command(ethernet, line);
            }
        }

        /// <summary>
        /// 1行のコマンドを実行する。失敗した行は例外のメッセージを表示する
        /// </summary>
        internal static void Command(Ethernet ethernet, string line)
        {
            // Empty entries are removed, so several spaces between arguments are fine; tabs are
            // not separators.
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A blank or all-space line is ignored without printing usage.
            if (w.Length == 0) return;
            // A missing argument throws IndexOutOfRangeException from w[n], and a bad number
            // throws FormatException or OverflowException; the catch prints the message and the
            // loop goes on.
            try
            {
                switch (w[0])
                {
                    case "RUN":
                        ethernet.Start();
                        // Only the exact word FD selects true; CAN or any other word selects
                        // false. Enum.Parse is case-sensitive and also accepts numbers, even ones
                        // no name has.
                        ethernet.Send_RUN(w[1] == "FD", Enum.Parse<Ethernet.アービトレーションボーレート>(w[2]), Enum.Parse<Ethernet.データフェーズボーレート>(w[3]));
                        break;
                    case "STOP":
                        ethernet.Send_STOP();
                        ethernet.StopReceiving();
                        break;
                    case "SHOT":
                        // The ID is hex but the DLC is decimal: SHOT 1A0 8 01 02 sends ID 0x1A0,
                        // DLC 8 and the two bytes 0x01 0x02. The byte count is not checked against
                        // DLC here.
                        ethernet.Send_SHOT(uint.Parse(w[1], NumberStyles.HexNumber), byte.Parse(w[2]), HexBytes(w, 3));
                        break;
                    case "STTX":
                        // Mailbox, sweep and period are decimal: STTX 2 0 100 7FF 2 AA 55 gives
                        // mailbox 2, sweep 0, period 100, ID 0x7FF, DLC 2 and data 0xAA 0x55.
                        ethernet.Send_STTX(byte.Parse(w[1]), byte.Parse(w[2]), ushort.Parse(w[3]), uint.Parse(w[4], NumberStyles.HexNumber), byte.Parse(w[5]), HexBytes(w, 6));
                        break;
                    case "DEL": ethernet.Send_DEL(byte.Parse(w[1])); break;
                    case "TSTOP": ethernet.Send_TSTOP(byte.Parse(w[1])); break;
                    case "TACTV": ethernet.Send_TACTV(byte.Parse(w[1])); break;
                    case "CS": ethernet.Send_CS(byte.Parse(w[1]), byte.Parse(w[2])); break;
                    case "STSP": ethernet.Send_STSP(ushort.Parse(w[1])); break;
                    case "GETMBX": ethernet.Send_GETMBX(byte.Parse(w[1]), byte.Parse(w[2]), ReceiveMBX); break;
                    // PrintText is registered before the request is sent, so the handler is
                    // already in place when the reply comes back.
                    case "FMIF": ethernet.BeginReceive(PrintText); ethernet.Send_FMIF(); break;
                    case "FMBL": ethernet.BeginReceive(PrintText); ethernet.Send_FMBL(); break;
                    case "FMST": ethernet.BeginReceive(PrintText); ethernet.Send_FMST(); break;
                    case "FMED": ethernet.Send_FMED(); break;
                    case "FIRM":
                        // Send_FIRM_dataは配列の先頭から送るので、1024バイトごとに別の配列へ写す
                        byte[] fileData = File.ReadAllBytes(w[1]);
                        // A 2500-byte file goes out in three calls, at offsets 0, 1024 and 2048
                        // with lengths 1024, 1024 and 452; an empty file sends nothing.
                        for (int index = 0; index < fileData.Length; index += 1024)
                        {
                            byte[] chunk = fileData[index..Math.Min(index + 1024, fileData.Length)];
                            ethernet.Send_FIRM_data(chunk, index, chunk.Length);
                        }
                        break;
                    case "SAVE":
                        // Without append, StreamWriter replaces an existing file. The lock stops
                        // ReceiveMBX from changing the list while it is enumerated.
                        using (var writer = new StreamWriter(w[1]))
                        using (var csv = new CsvWriter(writer, CultureInfo.InvariantCulture))
                        {
                            lock (m_MBXTable) csv.WriteRecords(m_MBXTable);
                        }
                        break;
                    case "LOAD": LoadMBXTable(ethernet, w[1]); break;
                    // 受信スレッドが追加し続けるので、コピーを表示する
                    case "LIST": PrintCsv(ethernet.MasterList.ToArray()); break;
                    case "IDS": PrintCsv(ethernet.ID別List.ToArray()); break;
                    case "FILTER": PrintCsv(ethernet.フィルタList.ToArray()); break;
                    case "MSG": PrintCsv(ethernet.MessageList.ToArray()); break;
                    case "STAT":
                        Console.WriteLine($"RcvPacketCount={ethernet.RcvPacketCount} ErrorCount={ethernet.ErrorCount} MissingCount={ethernet.MissingCount} " +
                            $"バス占有率={ethernet.バス占有率:F2} ErrorCountArray={string.Join(",", ethernet.ErrorCountArray)}");
                        break;
                    case "CLEAR":
                        ethernet.ClearList();
                        ethernet.ClearCount();
                        break;
                    default:
                        Console.WriteLine(Usage);
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        static byte[] HexBytes(string[] w, int start)
        {
            // Each word from start onward becomes one hex byte: 11 22 FF gives 0x11, 0x22 and
            // 0xFF. No words gives an empty array, and 100 throws OverflowException.
            return w.Skip(start).Select(s => byte.Parse(s, NumberStyles.HexNumber)).ToArray();
        }

        static void PrintText(byte[] bytes)
        {
            // Bytes above 0x7F have no ASCII character and show as a question mark.
            Console.WriteLine(Encoding.ASCII.GetString(bytes));
        }

        static void PrintCsv<T>(IEnumerable<T> rows)
        {
            // leaveOpen keeps Console.Out from being disposed along with the CsvWriter, so later
            // output still works. Each call writes its own header row.
            using (var csv = new CsvWriter(Console.Out, CultureInfo.InvariantCulture, true))
            {
                csv.WriteRecords(rows);
            }
        }

        /// <summary>
        /// GETMBXの応答: 0-5 "GETMBX", 6 MBX, 7 SWEEP, 8 Stop, 9 CS_TYPE, 10-11 周期, 12-15 CAN ID, 16 DLC, 17- データ
        /// </summary>
        static void ReceiveMBX(byte[] bytes)
        {
            // Length is checked first, so bytes[16] and the six-byte name are read only from a
            // long enough reply. DLC 8 needs at least 25 bytes; any reply that fails a test is
            // printed as hex and leaves the table unchanged.
            if (bytes.Length < 17 || Encoding.ASCII.GetString(bytes, 0, 6) != "GETMBX" || bytes[16] > 64 || bytes.Length < 17 + bytes[16])
            {
                Console.WriteLine(Convert.ToHexString(bytes));
                return;
            }
            // 周期 takes byte 10 as the high byte, so 0x01 0xF4 gives 500. CANID puts bytes 14-15 in
            // the upper half and 12-13 in the lower, so bytes 12 to 15 of 01 23 00 00 give 0x123.
            var row = new MBXData()
            {
                送信MBX = bytes[6],
                SWEEP = bytes[7],
                Stop = bytes[8],
                CS_TYPE = bytes[9],
                周期 = (ushort)(bytes[10] * 0x100 + bytes[11]),
                CANID = (uint)(bytes[14] * 0x1000000) + (uint)(bytes[15] * 0x10000) + (uint)(bytes[12] * 0x100) + bytes[13],
                DLC = bytes[16],
            };
            // The DLC check above keeps i below 64. Only D0 to D(DLC-1) are set; the later bytes
            // keep their default.
            for (int i = 0; i < row.DLC; i++)
            {
                typeof(MBXData).GetProperty("D" + i)!.SetValue(row, bytes[17 + i]);
            }
            lock (m_MBXTable)
            {
                // Keyed by 送信MBX, so a reply for a mailbox already in the table replaces that row
                // instead of adding a second one.
                int index = m_MBXTable.FindIndex(r => r.送信MBX == row.送信MBX);
                if (index >= 0)
                    m_MBXTable[index] = row;
                else
                    m_MBXTable.Add(row);
            }
            // Printing happens after the lock is released, so console output does not hold up SAVE
            // or LOAD.
            PrintCsv(new[] { row });
        }

        /// <summary>
        /// CSVのテーブルを読み込み、各行をSTTX、Stopなら続けてTSTOP、CS_TYPEがあればCSで送る
        /// </summary>
        static void LoadMBXTable(Ethernet ethernet, string path)
        {
            List<MBXData> rows;
            using (var reader = new StreamReader(path))
            using (var csv = new CsvReader(reader, CultureInfo.InvariantCulture))
            {
                // Format("X")は書込みだけに効くので、読込みでは16進として解釈させる
                var map = new DefaultClassMap<MBXData>();
                map.AutoMap(CultureInfo.InvariantCulture);
                foreach (var member in map.MemberMaps)
                {
                    // Formats is null for members without a Format attribute, and the == true test
                    // skips them; a member with Format("X") parses a cell A as 10.
                    if (member.Data.TypeConverterOptions.Formats?.Contains("X") == true)
                        member.Data.TypeConverterOptions.NumberStyles = NumberStyles.HexNumber;
                }
                csv.Context.RegisterClassMap(map);
                // GetRecords is lazy, so ToList reads every row while the reader is still open.
                rows = csv.GetRecords<MBXData>().ToList();
            }
            lock (m_MBXTable)
            {
                // The old table is kept if parsing throws. Otherwise it is replaced as a whole,
                // with every row from the file, even when rows share a mailbox number.
                m_MBXTable.Clear();
                m_MBXTable.AddRange(rows);
            }
            foreach (var row in rows)
            {
                // All 64 data bytes are sent whatever DLC says. Each D property is read by
                // reflection and unboxed to byte.
                byte[] dataArray = Enumerable.Range(0, 64).Select(i => (byte)typeof(MBXData).GetProperty("D" + i)!.GetValue(row)!).ToArray();
                ethernet.Send_STTX(row.送信MBX, row.SWEEP, row.周期, row.CANID, (byte)row.DLC, dataArray);
                // For each row the order is STTX, then TSTOP when Stop is nonzero, then CS when
                // CS_TYPE is nonzero. A send that throws ends the loop, and later rows are not
                // sent.
                if (row.Stop != 0)
                    ethernet.Send_TSTOP(row.送信MBX);
                if (row.CS_TYPE != 0)
                    ethernet.Send_CS(row.送信MBX, row.CS_TYPE);
            }
        }

        /// <summary>
        /// LoggingRequestが立っていればLogging用ListをCSVに追記する。ヘッダは新しいファイルにだけ書く
        /// </summary>
        internal static void WriteLog(Ethernet ethernet, string path)
        {
            // While LoggingRequest is false, nothing is written and the flag is left as it is.
            if (!ethernet.LoggingRequest) return;
            // The header is written only when the file does not exist yet, so appended batches
            // share one header at the top.
            var config = new CsvConfiguration(CultureInfo.InvariantCulture) { HasHeaderRecord = !File.Exists(path) };
            using (var writer = new StreamWriter(path, true))
            using (var csv = new CsvWriter(writer, config))
            {
                // A null list writes no records. ToArray copies the list before CsvHelper
                // enumerates it.
                csv.WriteRecords(ethernet.m_Logging用List?.ToArray() ?? Array.Empty<CANData>());
            }
            // The flag is cleared only after a successful write; if writing throws, it stays set
            // and the next 100 ms tick tries again.
            ethernet.ClearLoggingRequest();
        }
    }
}
