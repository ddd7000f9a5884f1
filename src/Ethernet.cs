/*
 * Runs a UDP link to a CAN bus monitor: it sends ASCII commands to the monitor and decodes the
 * datagrams the monitor sends back. StartReceive opens a listening socket on a given port, and a
 * background loop passes each datagram to ProcessReceivedPacket. That method splits CAN frames
 * from the monitor's own notices by byte 9 and fills shared lists and counters, which callers read
 * through the properties. Commands go out from a second socket bound to port 39999 toward the
 * address in Monitor_IPAddress, port 20000. Replies to commands reach a caller-supplied delegate
 * through BeginReceive and ReceiveCallback. CAN frames are only recorded between Start and
 * StopReceiving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace CANNEX_Control
{
    /// <summary>
    /// Owns both sockets, every received-data list and every counter; ProcessReceivedPacket writes
    /// them from a thread-pool thread while the properties hand the same objects to callers.
    /// </summary>
    public class Ethernet
    {
        /// <summary>
        /// Send_RUN casts these to byte, so the order of the members is the wire value: BAUD_125k
        /// is 0 and BAUD_1M is 3. Reordering or inserting members changes what the monitor
        /// receives.
        /// </summary>
        public enum アービトレーションボーレート
        {
            BAUD_125k,
            BAUD_250k,
            BAUD_500k,
            BAUD_1M,
        }

        /// <summary>
        /// Cast to byte in Send_RUN as the data-phase rate, from BAUD_125k = 0 up to BAUD_8M = 6,
        /// so the member order is part of the wire format.
        /// </summary>
        public enum データフェーズボーレート
        {
            BAUD_125k,   // CAN FDのみ有効
            BAUD_250k,   // CAN FDのみ有効
            BAUD_500k,   // CAN FDのみ有効
            BAUD_1M,     // CAN FDのみ有効
            BAUD_2M,     // CAN FDのみ有効
            BAUD_5M,     // CAN FDのみ有効
            BAUD_8M,     // CAN FDのみ有効
        }

        /// <summary>
        /// Listening socket created by StartReceive; it stays null until that call, and it is only
        /// passed as an async state object in the CAN command senders.
        /// </summary>
        private UdpClient udpClient;
        /// <summary>
        /// Command socket bound in the constructor; every Send_ method sends from it, and
        /// BeginReceive and Send_GETMBX read replies on it.
        /// </summary>
        private UdpClient m_UdpClient_Setting;
        private int portNumber;
        /// <summary>
        /// Every CANNEX notice (byte 9 equal to 1) is appended here, whatever its ID.
        /// </summary>
        private List<CANNEX_Message> m_CANNEX_MessageList;
        /// <summary>
        /// Every accepted CAN frame, in arrival order; the logging snapshots count their progress
        /// by their position in this list.
        /// </summary>
        private List<CANData> m_CANdataList;
        /// <summary>
        /// Holds one entry per CAN ID, overwritten in place by the latest frame with that ID.
        /// </summary>
        private List<CANData> m_ID別List;
        /// <summary>
        /// Frames whose ID falls in either of the two filter ranges from the settings.
        /// </summary>
        private List<CANData> m_フィルタList;
        /// <summary>
        /// Replaced or refilled on each logging notice, ID 0x0001; it stays null until the first
        /// one arrives.
        /// </summary>
        public List<CANData>? m_Logging用List;
        public uint m_FilterID_Lower;
        public uint m_FilterID_Upper;

        /// <summary>
        /// One counter per error-flag bit, indexes 0 to 14.
        /// </summary>
        private int[] m_ErrorCountArray;
        /// <summary>
        /// Raised by a logging notice and lowered only by ClearLoggingRequest, so a reader polls
        /// LoggingRequest, consumes m_Logging用List, then clears the flag.
        /// </summary>
        private bool m_LoggingRequest;
        /// <summary>
        /// Percentage worked out from the latest bus-load notice, ID 0x0003.
        /// </summary>
        private double m_バス占有率;
        /// <summary>
        /// Number of CAN frames that passed the length checks while receiving was on.
        /// </summary>
        private int m_RcvPacketCount;
        private int m_ErrorCount;
        /// <summary>
        /// Sum of the gaps in the sequence index between consecutive CAN frames.
        /// </summary>
        private long m_MissingCount;
        private long m_lastRcvIndex;
        /// <summary>
        /// False until the first CAN frame after Start; while it is false, the next frame sets the
        /// baseline for the gap count instead of adding to it.
        /// </summary>
        private bool m_IsRcvFirstData;
        /// <summary>
        /// Set true on entry to ProcessReceivedPacket and back to false on each return path, so
        /// other code can see whether a datagram is mid-decode.
        /// </summary>
        public bool InReceiveProcess;
        /// <summary>
        /// Number of MasterList entries already handed out in logging snapshots; zero means the
        /// next snapshot copies the whole list.
        /// </summary>
        private int m_LoggingCount;
        public UdpClient UdpClient_Setting
        {
            get { return m_UdpClient_Setting; }
        }
        public List<CANNEX_Message> MessageList
        {
            get { return m_CANNEX_MessageList; }
        }

        /// <summary>
        /// Returns the live list, not a copy, so its contents change while the receive loop runs.
        /// </summary>
        public List<CANData> MasterList
        {
            get { return m_CANdataList; }
        }
        /// <summary>
        /// Returns the live per-ID list; entries in it change in place as new frames arrive.
        /// </summary>
        public List<CANData> ID別List
        {
            get { return m_ID別List; }
        }
        public List<CANData> フィルタList
        {
            get { return m_フィルタList; }
        }
        public int[] ErrorCountArray
        {
            get { return m_ErrorCountArray; }
        }
        public bool LoggingRequest
        {
            get { return m_LoggingRequest; }
        }
        /// <summary>
        /// Lowers the flag raised by a logging notice; it does not touch m_Logging用List.
        /// </summary>
        public void ClearLoggingRequest()
        {
            m_LoggingRequest = false;
        }
        public double バス占有率
        {
            get { return m_バス占有率; }
        }
        /// <summary>
        /// Starts true, so CAN frames are dropped until Start is called; CANNEX notices are decoded
        /// either way.
        /// </summary>
        private bool m_Stopped = true;

        /// <summary>
        /// Receives the raw bytes of one reply datagram from the command socket.
        /// </summary>
        public delegate void MyDelegate(byte[] bytes);

        /// <summary>
		/// Ethernet Constructor
		/// </summary>
		public Ethernet()
        {
            m_CANNEX_MessageList = new List<CANNEX_Message>();
            m_CANdataList = new List<CANData>();
            m_ID別List = new List<CANData>();
            m_フィルタList = new List<CANData>();
            // Binding the command socket to port 39999 fixes the source port of every command. A
            // second instance, or any other socket already on 39999, makes this constructor throw.
            m_UdpClient_Setting = new UdpClient(39999);

            // Fifteen counters, one for each of error-flag bits 0 to 14.
            m_ErrorCountArray = new int[15];
        }

        /// <summary>
        /// Empties all three CAN lists and resets the snapshot position, so the next logging notice
        /// copies MasterList from its start. MessageList is not cleared.
        /// </summary>
        public void ClearList()
        {
            m_CANdataList.Clear();
            m_ID別List.Clear();
            m_フィルタList.Clear();
            m_LoggingCount = 0;
        }

        /// <summary>
        /// Zeroes every statistic. m_IsRcvFirstData and m_lastRcvIndex are left alone, so gap
        /// counting carries on from the last index seen.
        /// </summary>
        public void ClearCount()
        {
            m_バス占有率 = 0;
            m_RcvPacketCount = 0;
            m_ErrorCount = 0;
            m_MissingCount = 0;
            for (int i = 0; i < m_ErrorCountArray.Length; i++)
            {
                m_ErrorCountArray[i] = 0;
            }
        }
        public int RcvPacketCount
        {
            get { return m_RcvPacketCount; }
        }
        public int ErrorCount
        {
            get { return m_ErrorCount; }
        }
        public long MissingCount
        {
            get { return m_MissingCount; }
        }

        //受信開始
        public async void StartReceive(int portNumber)
        {
            // Binds the listening socket to the given port and runs the receive loop on the thread
            // pool. Being async void, it returns to the caller at the first await, and the caller
            // cannot await it or catch its exceptions.
            udpClient = new UdpClient(portNumber);
            await Task.Run(() => StartListening());
        }

        //受信処理
        private async Task StartListening()
        {
            // Decodes one datagram at a time: the next ReceiveAsync only starts after
            // ProcessReceivedPacket returns. The loop has no exit condition.
            while (true)
            {
                var receiveResult = await udpClient.ReceiveAsync();
                ProcessReceivedPacket(receiveResult);
            }
        }
        /// <summary>
        /// 受信処理開始
        /// </summary>
        public void Start()
        {
            // Resets the occupancy and error statistics and clears m_IsRcvFirstData, so the first
            // frame after Start resets MissingCount to zero. RcvPacketCount carries on from its
            // old value.
            m_バス占有率 = 0;
            m_ErrorCount = 0;
            for (int i = 0; i < m_ErrorCountArray.Length; i++)
            {
                m_ErrorCountArray[i] = 0;
            }
            m_IsRcvFirstData = false;
            m_Stopped = false;
        }
        /// <summary>
		/// Stop Receiving
		/// </summary>
		public void StopReceiving()
        {
            // Only stops CAN frames from being recorded; the socket and the loop keep running, and
            // CANNEX notices are still handled.
            m_Stopped = true;
        }
        /// <summary>
        /// Decodes one datagram. A CAN frame is appended to MasterList, to the filter list when its
        /// ID is in range, and to the per-ID list. A CANNEX notice may take a logging snapshot,
        /// update the bus load or clear everything, and is then appended to MessageList.
        /// </summary>
        private void ProcessReceivedPacket(UdpReceiveResult receiveResult)
        {
            InReceiveProcess = true;
            byte[] receiveBytes = receiveResult.Buffer;
            // Ten bytes cover the sequence index, the timestamp and the type byte read next;
            // anything shorter is dropped.
            if (receiveBytes.Length < 10)
            {
                InReceiveProcess = false;
                return;
            }

            // Sequence index is 32 bits sent as two 16-bit words, the high word at bytes 2-3 and
            // the low word at bytes 0-1, each word high byte first. Bytes 00 05 00 01 give
            // 0x00010005 = 65541. Byte 2 is widened to long before the multiply, so values at or
            // above 0x80000000 stay positive.
            long index_l = (long)receiveBytes[2] * 0x1000000 + (receiveBytes[3] * 0x10000) + (receiveBytes[0] * 0x100) + receiveBytes[1];
            // Timestamp uses the same word order as the index: bytes 6-7 are the high word, bytes
            // 4-5 the low word. Decimal keeps the division by 100 exact, so a raw value of 150
            // becomes 1.5.
            decimal timestamp_l = (decimal)receiveBytes[6] * 0x1000000 + receiveBytes[7] * 0x10000 + receiveBytes[4] * 0x100 + receiveBytes[5];
            timestamp_l /= 100;
            byte dir = receiveBytes[9];
            // Type byte 0 is a CAN frame and 1 is a CANNEX notice; any other value, or a CAN frame
            // while stopped, falls through untouched.
            if (dir == 0 && !m_Stopped)
            {
                // CAN
                if (receiveBytes.Length < 26 || receiveBytes[25] > 64 || receiveBytes.Length < 26 + receiveBytes[25])
                {
                    // Byte 25 is the payload length in bytes, up to 64, and the payload starts at
                    // byte 26. A length of 8 therefore needs at least 34 bytes, and anything
                    // shorter or over 64 is dropped.
                    InReceiveProcess = false;
                    return;
                }
                m_RcvPacketCount++;
                // Gap count example: last index 10 and new index 13 adds 13 - 10 - 1 = 2. An index
                // of 0 takes the else branch and restarts the count from zero.
                if (m_IsRcvFirstData && index_l != 0)
                {
                    m_MissingCount += (index_l - m_lastRcvIndex - 1);
                    m_lastRcvIndex = index_l;
                }
                else
                {
                    m_MissingCount = 0;
                    m_IsRcvFirstData = true;
                    m_lastRcvIndex = index_l;
                }
                // Step number and error flags are single 16-bit words, high byte first.
                ushort stepNo = (ushort)(receiveBytes[10] * 0x100 + receiveBytes[11]);
                ushort error_flags = (ushort)(receiveBytes[16] * 0x100 + receiveBytes[17]);
                byte dir_byte = receiveBytes[19];
                // CAN ID uses the split-word order again: bytes 22-23 are the high word, bytes
                // 20-21 the low word. Bytes 20-23 = 56 78 12 34 give 0x12345678.
                uint canID = (uint)(receiveBytes[22] * 0x1000000) + (uint)(receiveBytes[23] * 0x10000) + (uint)(receiveBytes[20] * 0x100) + receiveBytes[21];
                byte DLC = receiveBytes[25];
                // The buffer is always 64 bytes and only DLC of them are copied, so fields D[DLC]
                // to D63 come out as zero.
                byte[] canData = new byte[64];
                Array.Copy(receiveBytes, 26, canData, 0, DLC);
                if (error_flags != 0)
                {
                    m_ErrorCount++;
                    // Each of the 15 counters tallies one error bit, bit 0 through bit 14. Bit 15
                    // of error_flags is never counted in the array, only in the total.
                    for (int i = 0; i < m_ErrorCountArray.Length; i++)
                    {
                        if ((error_flags & (1 << i)) != 0)
                        {
                            m_ErrorCountArray[i]++;
                        }
                    }
                }
                // Each list gets its own CANData object, so the in-place updates in the per-ID
                // list never change MasterList entries.
                m_CANdataList.Add(new CANData()
                {
                    Index = index_l,
                    Time = timestamp_l,
                    StepNo = stepNo,
                    Dir_byte = dir_byte,
                    Err = error_flags,
                    ID = canID,
                    DLC = DLC,
                    D0 = canData[0],
                    D1 = canData[1],
                    D2 = canData[2],
                    D3 = canData[3],
                    D4 = canData[4],
                    D5 = canData[5],
                    D6 = canData[6],
                    D7 = canData[7],
                    D8 = canData[8],
                    D9 = canData[9],
                    D10 = canData[10],
                    D11 = canData[11],
                    D12 = canData[12],
                    D13 = canData[13],
                    D14 = canData[14],
                    D15 = canData[15],
                    D16 = canData[16],
                    D17 = canData[17],
                    D18 = canData[18],
                    D19 = canData[19],
                    D20 = canData[20],
                    D21 = canData[21],
                    D22 = canData[22],
                    D23 = canData[23],
                    D24 = canData[24],
                    D25 = canData[25],
                    D26 = canData[26],
                    D27 = canData[27],
                    D28 = canData[28],
                    D29 = canData[29],
                    D30 = canData[30],
                    D31 = canData[31],
                    D32 = canData[32],
                    D33 = canData[33],
                    D34 = canData[34],
                    D35 = canData[35],
                    D36 = canData[36],
                    D37 = canData[37],
                    D38 = canData[38],
                    D39 = canData[39],
                    D40 = canData[40],
                    D41 = canData[41],
                    D42 = canData[42],
                    D43 = canData[43],
                    D44 = canData[44],
                    D45 = canData[45],
                    D46 = canData[46],
                    D47 = canData[47],
                    D48 = canData[48],
                    D49 = canData[49],
                    D50 = canData[50],
                    D51 = canData[51],
                    D52 = canData[52],
                    D53 = canData[53],
                    D54 = canData[54],
                    D55 = canData[55],
                    D56 = canData[56],
                    D57 = canData[57],
                    D58 = canData[58],
                    D59 = canData[59],
                    D60 = canData[60],
                    D61 = canData[61],
                    D62 = canData[62],
                    D63 = canData[63],
                });

                // Both ranges are inclusive and are read from the settings on every frame. An ID
                // inside either range qualifies; with lower 0x100 and upper 0x1FF, the IDs 0x100
                // and 0x1FF both pass.
                if ((Properties.Settings.Default.フィルタ表示ID_Lower <= canID) && (Properties.Settings.Default.フィルタ表示ID_Upper >= canID) ||
                    (Properties.Settings.Default.フィルタ表示ID2_Lower <= canID) && (Properties.Settings.Default.フィルタ表示ID2_Upper >= canID))
                {
                    m_フィルタList.Add(new CANData()
                    {
                        Index = index_l,
                        Time = timestamp_l,
                        StepNo = stepNo,
                        Dir_byte = dir_byte,
                        Err = error_flags,
                        ID = canID,
                        DLC = DLC,
                        D0 = canData[0],
                        D1 = canData[1],
                        D2 = canData[2],
                        D3 = canData[3],
                        D4 = canData[4],
                        D5 = canData[5],
                        D6 = canData[6],
                        D7 = canData[7],
                        D8 = canData[8],
                        D9 = canData[9],
                        D10 = canData[10],
                        D11 = canData[11],
                        D12 = canData[12],
                        D13 = canData[13],
                        D14 = canData[14],
                        D15 = canData[15],
                        D16 = canData[16],
                        D17 = canData[17],
                        D18 = canData[18],
                        D19 = canData[19],
                        D20 = canData[20],
                        D21 = canData[21],
                        D22 = canData[22],
                        D23 = canData[23],
                        D24 = canData[24],
                        D25 = canData[25],
                        D26 = canData[26],
                        D27 = canData[27],
                        D28 = canData[28],
                        D29 = canData[29],
                        D30 = canData[30],
                        D31 = canData[31],
                        D32 = canData[32],
                        D33 = canData[33],
                        D34 = canData[34],
                        D35 = canData[35],
                        D36 = canData[36],
                        D37 = canData[37],
                        D38 = canData[38],
                        D39 = canData[39],
                        D40 = canData[40],
                        D41 = canData[41],
                        D42 = canData[42],
                        D43 = canData[43],
                        D44 = canData[44],
                        D45 = canData[45],
                        D46 = canData[46],
                        D47 = canData[47],
                        D48 = canData[48],
                        D49 = canData[49],
                        D50 = canData[50],
                        D51 = canData[51],
                        D52 = canData[52],
                        D53 = canData[53],
                        D54 = canData[54],
                        D55 = canData[55],
                        D56 = canData[56],
                        D57 = canData[57],
                        D58 = canData[58],
                        D59 = canData[59],
                        D60 = canData[60],
                        D61 = canData[61],
                        D62 = canData[62],
                        D63 = canData[63],
                    });
                }
                // Linear search by ID. An existing entry has all its fields overwritten with this
                // frame, and a new ID adds one entry, so the list holds one entry per ID seen.
                var p = m_ID別List.FirstOrDefault(d => d.ID == canID);
                if (p is not null)
                {
                    p.Index = index_l;
                    p.Time = timestamp_l;
                    p.StepNo = stepNo;
                    p.Dir_byte = dir_byte;
                    p.Err = error_flags;
                    p.ID = canID;
                    p.DLC = DLC;
                    p.D0 = canData[0];
                    p.D1 = canData[1];
                    p.D2 = canData[2];
                    p.D3 = canData[3];
                    p.D4 = canData[4];
                    p.D5 = canData[5];
                    p.D6 = canData[6];
                    p.D7 = canData[7];
                    p.D8 = canData[8];
                    p.D9 = canData[9];
                    p.D10 = canData[10];
                    p.D11 = canData[11];
                    p.D12 = canData[12];
                    p.D13 = canData[13];
                    p.D14 = canData[14];
                    p.D15 = canData[15];
                    p.D16 = canData[16];
                    p.D17 = canData[17];
                    p.D18 = canData[18];
                    p.D19 = canData[19];
                    p.D20 = canData[20];
                    p.D21 = canData[21];
                    p.D22 = canData[22];
                    p.D23 = canData[23];
                    p.D24 = canData[24];
                    p.D25 = canData[25];
                    p.D26 = canData[26];
                    p.D27 = canData[27];
                    p.D28 = canData[28];
                    p.D29 = canData[29];
                    p.D30 = canData[30];
                    p.D31 = canData[31];
                    p.D32 = canData[32];
                    p.D33 = canData[33];
                    p.D34 = canData[34];
                    p.D35 = canData[35];
                    p.D36 = canData[36];
                    p.D37 = canData[37];
                    p.D38 = canData[38];
                    p.D39 = canData[39];
                    p.D40 = canData[40];
                    p.D41 = canData[41];
                    p.D42 = canData[42];
                    p.D43 = canData[43];
                    p.D44 = canData[44];
                    p.D45 = canData[45];
                    p.D46 = canData[46];
                    p.D47 = canData[47];
                    p.D48 = canData[48];
                    p.D49 = canData[49];
                    p.D50 = canData[50];
                    p.D51 = canData[51];
                    p.D52 = canData[52];
                    p.D53 = canData[53];
                    p.D54 = canData[54];
                    p.D55 = canData[55];
                    p.D56 = canData[56];
                    p.D57 = canData[57];
                    p.D58 = canData[58];
                    p.D59 = canData[59];
                    p.D60 = canData[60];
                    p.D61 = canData[61];
                    p.D62 = canData[62];
                    p.D63 = canData[63];
                }
                else
                {
                    // First frame seen with this ID since the list was last cleared.
                    m_ID別List.Add(new CANData()
                    {
                        Index = index_l,
                        Time = timestamp_l,
                        StepNo = stepNo,
                        Dir_byte = dir_byte,
                        Err = error_flags,
                        ID = canID,
                        DLC = DLC,
                        D0 = canData[0],
                        D1 = canData[1],
                        D2 = canData[2],
                        D3 = canData[3],
                        D4 = canData[4],
                        D5 = canData[5],
                        D6 = canData[6],
                        D7 = canData[7],
                        D8 = canData[8],
                        D9 = canData[9],
                        D10 = canData[10],
                        D11 = canData[11],
                        D12 = canData[12],
                        D13 = canData[13],
                        D14 = canData[14],
                        D15 = canData[15],
                        D16 = canData[16],
                        D17 = canData[17],
                        D18 = canData[18],
                        D19 = canData[19],
                        D20 = canData[20],
                        D21 = canData[21],
                        D22 = canData[22],
                        D23 = canData[23],
                        D24 = canData[24],
                        D25 = canData[25],
                        D26 = canData[26],
                        D27 = canData[27],
                        D28 = canData[28],
                        D29 = canData[29],
                        D30 = canData[30],
                        D31 = canData[31],
                        D32 = canData[32],
                        D33 = canData[33],
                        D34 = canData[34],
                        D35 = canData[35],
                        D36 = canData[36],
                        D37 = canData[37],
                        D38 = canData[38],
                        D39 = canData[39],
                        D40 = canData[40],
                        D41 = canData[41],
                        D42 = canData[42],
                        D43 = canData[43],
                        D44 = canData[44],
                        D45 = canData[45],
                        D46 = canData[46],
                        D47 = canData[47],
                        D48 = canData[48],
                        D49 = canData[49],
                        D50 = canData[50],
                        D51 = canData[51],
                        D52 = canData[52],
                        D53 = canData[53],
                        D54 = canData[54],
                        D55 = canData[55],
                        D56 = canData[56],
                        D57 = canData[57],
                        D58 = canData[58],
                        D59 = canData[59],
                        D60 = canData[60],
                        D61 = canData[61],
                        D62 = canData[62],
                        D63 = canData[63],
                    });
                }
            }
            else if (dir == 1)
            {
                // CANNEX
                if (receiveBytes.Length < 24 || receiveBytes[23] > 64 || receiveBytes.Length < 24 + receiveBytes[23])
                {
                    // For a notice, byte 23 is the payload length and the payload starts at byte
                    // 24, so a length of 4 needs at least 28 bytes.
                    InReceiveProcess = false;
                    return;
                }
                // Notice ID has the same word order as the CAN ID, shifted two bytes down: bytes
                // 20-21 are the high word, bytes 18-19 the low word.
                uint cannexID = (uint)(receiveBytes[20] * 0x1000000) + (uint)(receiveBytes[21] * 0x10000) + (uint)(receiveBytes[18] * 0x100) + receiveBytes[19];

                uint sumSystemClock;
                double timewidthSystemClock;
                byte DLC;
                byte[] canData = new byte[64];

                switch (cannexID)
                {
                    case 0x0001: // Loggingのタイミング
                        // Snapshot example: with 100 frames in MasterList, the first notice copies
                        // all 100 and sets the count to 100. If the list has 250 frames at the
                        // next notice, the snapshot is refilled with the 150 new ones and the
                        // count becomes 250.
                        if (m_LoggingCount == 0)
                        {
                            // The first snapshot is a new list. Later ones clear and refill that
                            // same object, so a reader still holding it sees the contents
                            // replaced.
                            m_Logging用List = new List<CANData>(m_CANdataList);
                            m_LoggingCount = m_Logging用List.Count;
                        }
                        else
                        {
                            if (m_Logging用List is not null)
                            {
                                m_Logging用List.Clear();
                                m_Logging用List.AddRange(m_CANdataList.Skip(m_LoggingCount));
                                m_LoggingCount += m_Logging用List.Count;
                            }
                        }
                        m_LoggingRequest = true;
                        break;
                    case 0x0003: //バス占有率
                        // The clock sum needs payload bytes 24 to 27; a shorter notice skips the
                        // update but is still added to MessageList.
                        if (receiveBytes.Length < 28)
                            break;
                        // Tick count: bytes 26-27 are the high word and bytes 24-25 the low word,
                        // then 1 is added.
                        sumSystemClock = (uint)(receiveBytes[26] * 0x1000000) + (uint)(receiveBytes[27] * 0x10000) + (uint)(receiveBytes[24] * 0x100) + receiveBytes[25] + 1;
                        // One tick of a 5 MHz clock lasts 0.2 µs, so the tick count becomes a time
                        // in microseconds.
                        timewidthSystemClock = sumSystemClock * 0.2;	// 5MHzクロック

                        // Gives the share of a 500000 µs window not covered by the counted time,
                        // as a percentage. Example: 1,250,000 ticks is 250000 µs, and (500000 -
                        // 250000) / 5000 = 50.
                        m_バス占有率 = (500000 - timewidthSystemClock) / 5000.0;	// 百分率

                        break;
                    case 0x0004: // ClearCommand(クロック累積リセット)
                        // A clear notice empties the CAN lists and statistics. The clear notice
                        // itself is still added to MessageList below.
                        ClearList();
                        ClearCount();
                        break;
                }
                // The switch only reads its own fields, so every notice, known ID or not, is
                // copied into a MessageList entry here.
                DLC = receiveBytes[23];
                canData = new byte[64];
                for (int i = 0; i < DLC; i++)
                {
                    canData[i] = receiveBytes[24 + i];
                }
                m_CANNEX_MessageList.Add(new CANNEX_Message()
                {
                    Index = index_l,
                    Time = timestamp_l,
                    ID = cannexID,
                    DLC = DLC,
                    D0 = canData[0],
                    D1 = canData[1],
                    D2 = canData[2],
                    D3 = canData[3],
                    D4 = canData[4],
                    D5 = canData[5],
                    D6 = canData[6],
                    D7 = canData[7],
                    D8 = canData[8],
                    D9 = canData[9],
                    D10 = canData[10],
                    D11 = canData[11],
                    D12 = canData[12],
                    D13 = canData[13],
                    D14 = canData[14],
                    D15 = canData[15],
                    D16 = canData[16],
                    D17 = canData[17],
                    D18 = canData[18],
                    D19 = canData[19],
                    D20 = canData[20],
                    D21 = canData[21],
                    D22 = canData[22],
                    D23 = canData[23],
                    D24 = canData[24],
                    D25 = canData[25],
                    D26 = canData[26],
                    D27 = canData[27],
                    D28 = canData[28],
                    D29 = canData[29],
                    D30 = canData[30],
                    D31 = canData[31],
                    D32 = canData[32],
                    D33 = canData[33],
                    D34 = canData[34],
                    D35 = canData[35],
                    D36 = canData[36],
                    D37 = canData[37],
                    D38 = canData[38],
                    D39 = canData[39],
                    D40 = canData[40],
                    D41 = canData[41],
                    D42 = canData[42],
                    D43 = canData[43],
                    D44 = canData[44],
                    D45 = canData[45],
                    D46 = canData[46],
                    D47 = canData[47],
                    D48 = canData[48],
                    D49 = canData[49],
                    D50 = canData[50],
                    D51 = canData[51],
                    D52 = canData[52],
                    D53 = canData[53],
                    D54 = canData[54],
                    D55 = canData[55],
                    D56 = canData[56],
                    D57 = canData[57],
                    D58 = canData[58],
                    D59 = canData[59],
                    D60 = canData[60],
                    D61 = canData[61],
                    D62 = canData[62],
                    D63 = canData[63],
                });
            }
            // Reached by every datagram that was not dropped, whether it was handled or ignored.
            InReceiveProcess = false;
        }

        /// <summary>
        /// Builds a CANData from decoded fields. StepNo is not set and keeps its default, and
        /// canData must hold at least 64 bytes.
        /// </summary>
        private CANData CreateCANData(long index_l, decimal timestamp_l, byte dir, ushort error, uint canID, byte DLC, byte[] canData)
        {
            return new CANData()
            {
                Index = index_l,
                Time = timestamp_l,
                Dir_byte = dir,
                Err = error,
                ID = canID,
                DLC = DLC,
                D0 = canData[0],
                D1 = canData[1],
                D2 = canData[2],
                D3 = canData[3],
                D4 = canData[4],
                D5 = canData[5],
                D6 = canData[6],
                D7 = canData[7],
                D8 = canData[8],
                D9 = canData[9],
                D10 = canData[10],
                D11 = canData[11],
                D12 = canData[12],
                D13 = canData[13],
                D14 = canData[14],
                D15 = canData[15],
                D16 = canData[16],
                D17 = canData[17],
                D18 = canData[18],
                D19 = canData[19],
                D20 = canData[20],
                D21 = canData[21],
                D22 = canData[22],
                D23 = canData[23],
                D24 = canData[24],
                D25 = canData[25],
                D26 = canData[26],
                D27 = canData[27],
                D28 = canData[28],
                D29 = canData[29],
                D30 = canData[30],
                D31 = canData[31],
                D32 = canData[32],
                D33 = canData[33],
                D34 = canData[34],
                D35 = canData[35],
                D36 = canData[36],
                D37 = canData[37],
                D38 = canData[38],
                D39 = canData[39],
                D40 = canData[40],
                D41 = canData[41],
                D42 = canData[42],
                D43 = canData[43],
                D44 = canData[44],
                D45 = canData[45],
                D46 = canData[46],
                D47 = canData[47],
                D48 = canData[48],
                D49 = canData[49],
                D50 = canData[50],
                D51 = canData[51],
                D52 = canData[52],
                D53 = canData[53],
                D54 = canData[54],
                D55 = canData[55],
                D56 = canData[56],
                D57 = canData[57],
                D58 = canData[58],
                D59 = canData[59],
                D60 = canData[60],
                D61 = canData[61],
                D62 = canData[62],
                D63 = canData[63],
            };
        }
        #region 送信命令
        /// <summary>
        /// 本パーツ起動
        /// </summary>
        public void Send_RUN(bool isFD, アービトレーションボーレート arb_baud, データフェーズボーレート data_baud)
        {
            // Six bytes: the ASCII text RUN, the mode byte, then the arbitration-rate and
            // data-rate enum values.
            byte[] sendBytes = new byte[6];
            byte[] bytes = Encoding.UTF8.GetBytes("RUN");
            int i = 0;
            foreach (byte sendByte in bytes)
            {
                sendBytes[i++] = sendByte;
            }
            if (isFD == false)
            {
                sendBytes[i++] = 0; // CANモード指定
            }
            else
            {
                sendBytes[i++] = 1;	// CAN FDモード指定
            }
            // The data-phase rate is sent in plain CAN mode too; going by the enum's comments,
            // only CAN FD uses it.
            sendBytes[i++] = (byte)arb_baud;   // アービトレーションフェーズデータ転送レート
            sendBytes[i++] = (byte)data_baud;

            // UDP送信
            var monitorIP = Properties.Settings.Default.Monitor_IPAddress;
            // Every command goes to port 20000 at the configured monitor address, from the socket
            // on port 39999.
            const int monitorPort = 20000;
            // No callback is passed, so the send is never completed or checked here. Only the
            // first i bytes are sent, which is the whole buffer for this command.
            m_UdpClient_Setting.BeginSend(sendBytes, i, monitorIP, monitorPort, null, udpClient);
        }
        /// <summary>
        /// 本パーツSTOP
        /// </summary>
        public void Send_STOP()
        {
            // Four bytes: the ASCII text STOP, with no arguments.
            byte[] sendBytes = new byte[4];
            byte[] bytes = Encoding.UTF8.GetBytes("STOP");
            int i = 0;
            foreach (byte sendByte in bytes)
            {
                sendBytes[i++] = sendByte;
            }

            // UDP送信
            var monitorIP = Properties.Settings.Default.Monitor_IPAddress;
            const int monitorPort = 20000;
            m_UdpClient_Setting.BeginSend(sendBytes, i, monitorIP, monitorPort, null, udpClient);
        }
        /// <summary>
        /// ワンショット送信
        /// </summary>
        /// <param name="CANID"></param>
        /// <param name="DLC"></param>
        /// <param name="dataArray"></param>
        public void Send_SHOT(uint CANID, byte DLC, byte[] dataArray)
        {
            // Buffer size 73 is 4 command bytes, 4 ID bytes, 1 length byte and up to 64 data
            // bytes. DLC must not exceed 64 or the length of dataArray, or the copy loop throws.
            byte[] sendBytes = new byte[73];
            byte[] bytes = Encoding.UTF8.GetBytes("SHOT");
            int i = 0;
            foreach (byte sendByte in bytes)
            {
                sendBytes[i++] = sendByte;
            }
            // ID is written in the same split-word order the receive side reads: 0x12345678 goes
            // out as 56 78 12 34.
            sendBytes[i++] = (byte)((CANID & 0x0000FF00) >> 8);     // CAN ID
            sendBytes[i++] = (byte)((CANID & 0x000000FF) >> 0);
            sendBytes[i++] = (byte)((CANID & 0xFF000000) >> 24);
            sendBytes[i++] = (byte)((CANID & 0x00FF0000) >> 16);
            sendBytes[i++] = DLC;     // DLC
            // Only DLC data bytes follow, and the datagram length is i = 9 + DLC.
            for (int j = 0; j < DLC; j++)
            {
                sendBytes[i++] = dataArray[j];  // CANデータ
            }
            // UDP送信
            var monitorIP = Properties.Settings.Default.Monitor_IPAddress;
            const int monitorPort = 20000;
            m_UdpClient_Setting.BeginSend(sendBytes, i, monitorIP, monitorPort, null, udpClient);
        }
        /// <summary>
        /// CAN周期送信
        /// ＭＢＸ０～１５，９９　９９はスィープ
        /// </summary>
        /// <param name="MBX"></param>
        /// <param name="Sweep"></param>
        /// <param name="周期"></param>
        /// <param name="CANID"></param>
        /// <param name="DLC"></param>
        /// <param name="dataArray"></param>
        public void Send_STTX(byte MBX, byte Sweep, ushort 周期, uint CANID, byte DLC, byte[] dataArray)
        {
            // Buffer size 77 is 4 command bytes, mailbox, sweep, a 2-byte period, 4 ID bytes, a
            // length byte and up to 64 data bytes; DLC is limited in the same way as for SHOT.
            byte[] sendBytes = new byte[77];
            byte[] bytes = Encoding.UTF8.GetBytes("STTX");
            int i = 0;
            foreach (byte sendByte in bytes)
            {
                sendBytes[i++] = sendByte;
            }
            // Unlike DEL, TSTOP, TACTV and CS, this command sends the mailbox number without a
            // range check.
            sendBytes[i++] = MBX;
            sendBytes[i++] = Sweep;
            // Period is sent as a single word, high byte first, not in the split order used for
            // the ID.
            sendBytes[i++] = (byte)((周期 & 0xFF00) >> 8);
            sendBytes[i++] = (byte)((周期 & 0x00FF) >> 0);
            sendBytes[i++] = (byte)((CANID & 0x0000FF00) >> 8);     // CAN ID
            sendBytes[i++] = (byte)((CANID & 0x000000FF) >> 0);
            sendBytes[i++] = (byte)((CANID & 0xFF000000) >> 24);
            sendBytes[i++] = (byte)((CANID & 0x00FF0000) >> 16);
            sendBytes[i++] = DLC;     // DLC
            for (int j = 0; j < DLC; j++)
            {
                sendBytes[i++] = dataArray[j];  // CANデータ
            }
            // UDP送信
            var monitorIP = Properties.Settings.Default.Monitor_IPAddress;
            const int monitorPort = 20000;
            m_UdpClient_Setting.BeginSend(sendBytes, i, monitorIP, monitorPort, null, udpClient);
        }
        /// <summary>
        /// CAN周期送信DELETE
        /// </summary>
        /// <param name="MBX"></param>
        public void Send_DEL(byte MBX)
        {
            // Only mailboxes 0-15 and the sweep mailbox 99 are accepted. Anything else is dropped
            // without sending. The same range applies to TSTOP, TACTV and CS.
            if (!((MBX == 99) | (MBX <= 15))) return;
            // Four bytes: the ASCII text DEL plus the mailbox number.
            byte[] sendBytes = new byte[4];
            byte[] bytes = Encoding.UTF8.GetBytes("DEL");
            int i = 0;
            foreach (byte sendByte in bytes)
            {
                sendBytes[i++] = sendByte;
            }
            sendBytes[i++] = MBX;
            // UDP送信
            var monitorIP = Properties.Settings.Default.Monitor_IPAddress;
            const int monitorPort = 20000;
            m_UdpClient_Setting.BeginSend(sendBytes, i, monitorIP, monitorPort, null, udpClient);
        }
        /// <summary>
        /// CAN周期送信TSTOP
        /// </summary>
        public void Send_TSTOP(byte MBX)
        {
            if (!((MBX == 99) | (MBX <= 15))) return;
            // Six bytes: the five-letter ASCII command plus the mailbox number.
            byte[] sendBytes = new byte[6];
            byte[] bytes = Encoding.UTF8.GetBytes("TSTOP");
            int i = 0;
            foreach (byte sendByte in bytes)
            {
                sendBytes[i++] = sendByte;
            }
            sendBytes[i++] = MBX;
            // UDP送信
            var monitorIP = Properties.Settings.Default.Monitor_IPAddress;
            const int monitorPort = 20000;
            m_UdpClient_Setting.BeginSend(sendBytes, i, monitorIP, monitorPort, null, udpClient);
        }
        /// <summary>
        /// CAN周期送信TACTV
        /// </summary>
        public void Send_TACTV(byte MBX)
        {
            // Same layout as TSTOP: five ASCII letters, then the mailbox.
            if (!((MBX == 99) | (MBX <= 15))) return;
            byte[] sendBytes = new byte[6];
            byte[] bytes = Encoding.UTF8.GetBytes("TACTV");
            int i = 0;
            foreach (byte sendByte in bytes)
            {
                sendBytes[i++] = sendByte;
            }
            sendBytes[i++] = MBX;
            // UDP送信
            var monitorIP = Properties.Settings.Default.Monitor_IPAddress;
            const int monitorPort = 20000;
            m_UdpClient_Setting.BeginSend(sendBytes, i, monitorIP, monitorPort, null, udpClient);
        }
        /// <summary>
        /// CAN周期送信CS
        /// CS_TYPE:0 全本体スィープ送信OFF
        ///         1 全本体スィープ送信ON
        ///         2 指定本体スィープ送信OFF
        ///         3 指定本体スィープ送信ON
        ///         4 ワンタイム送信
        /// </summary>
        /// <param name="MBX"></param>
        /// <param name="CS_TYPE"></param>
        public void Send_CS(byte MBX, byte CS_TYPE)
        {
            if (!((MBX == 99) | (MBX <= 15))) return;
            // Sweep types run from 0 to 4 as listed above; a larger value is dropped without
            // sending.
            if (CS_TYPE > 4) return;
            byte[] sendBytes = new byte[4];
            byte[] bytes = Encoding.UTF8.GetBytes("CS");
            int i = 0;
            foreach (byte sendByte in bytes)
            {
                sendBytes[i++] = sendByte;
            }
            sendBytes[i++] = MBX;
            sendBytes[i++] = CS_TYPE;
            // UDP送信
            var monitorIP = Properties.Settings.Default.Monitor_IPAddress;
            const int monitorPort = 20000;
            m_UdpClient_Setting.BeginSend(sendBytes, i, monitorIP, monitorPort, null, udpClient);
        }
        /// <summary>
        /// CANNEX2ステップナンバー転送
        /// </summary>
        /// <param name="StepNo"></param>
        public void Send_STSP(ushort StepNo)
        {
            // Six bytes: the ASCII text STSP, then the step number as one word, high byte first.
            byte[] sendBytes = new byte[6];
            byte[] bytes = Encoding.UTF8.GetBytes("STSP");
            int i = 0;
            foreach (byte sendByte in bytes)
            {
                sendBytes[i++] = sendByte;
            }
            sendBytes[i++] = (byte)(StepNo >> 8);
            sendBytes[i++] = (byte)(StepNo & 0xFF);
            // UDP送信
            var monitorIP = Properties.Settings.Default.Monitor_IPAddress;
            const int monitorPort = 20000;
            m_UdpClient_Setting.BeginSend(sendBytes, i, monitorIP, monitorPort, null, udpClient);
        }
        /// <summary>
        /// MBXデータ取出し
        /// </summary>
        /// <param name="mbx"></param>
        /// <param name="sweep"></param>
        /// <param name="myFunction"></param>
        public void Send_GETMBX(byte mbx, byte sweep, MyDelegate myFunction)
        {
            // The delegate is stored in a shared field, so it replaces whatever BeginReceive or an
            // earlier call registered.
            m_MyDelegate = myFunction;
            byte[] sendBytes = new byte[8];
            byte[] bytes = Encoding.UTF8.GetBytes("GETMBX");
            int i = 0;
            foreach (byte sendByte in bytes)
            {
                sendBytes[i++] = sendByte;
            }
            sendBytes[i++] = mbx;
            sendBytes[i++] = sweep;

            const int monitorPort = 20000;
            string monitorIP = Properties.Settings.Default.Monitor_IPAddress;

            // The send is started before the receive; both run on the command socket, which the
            // monitor's reply reaches.
            m_UdpClient_Setting.BeginSend(sendBytes, i, monitorIP, monitorPort, null, m_UdpClient_Setting);
            // Arms a single receive: ReceiveCallback hands one datagram to the delegate and does
            // not re-arm, so each request reads one reply.
            m_UdpClient_Setting.BeginReceive(new AsyncCallback(ReceiveCallback), m_UdpClient_Setting);
        }
        /// <summary>
        /// 本体ハードウェア情報取得
        /// </summary>
        public void Send_FMIF()
        {
            // Sends just the four ASCII letters. No receive is armed here, so a reply is read only
            // if BeginReceive has been armed.
            byte[] sendBytes = System.Text.Encoding.UTF8.GetBytes("FMIF");
            string monitorIP = Properties.Settings.Default.Monitor_IPAddress;
            const int monitorPort = 20000;
            m_UdpClient_Setting.BeginSend(sendBytes, sendBytes.Length, monitorIP, monitorPort, null, m_UdpClient_Setting);
        }
        /// <summary>
        /// 本体ブートローダー情報取得
        /// </summary>
        public void Send_FMBL()
        {
            byte[] sendBytes = System.Text.Encoding.UTF8.GetBytes("FMBL");
            string monitorIP = Properties.Settings.Default.Monitor_IPAddress;
            const int monitorPort = 20000;
            m_UdpClient_Setting.BeginSend(sendBytes, sendBytes.Length, monitorIP, monitorPort, null, m_UdpClient_Setting);
        }
        /// <summary>
        /// 本体ファームウェア情報取得
        /// </summary>
        public void Send_FMST()
        {
            byte[] sendBytes = System.Text.Encoding.UTF8.GetBytes("FMST");
            string monitorIP = Properties.Settings.Default.Monitor_IPAddress;
            const int monitorPort = 20000;
            m_UdpClient_Setting.BeginSend(sendBytes, sendBytes.Length, monitorIP, monitorPort, null, m_UdpClient_Setting);
        }
        /// <summary>
        /// 本体ファームウェアイレース信号
        /// </summary>
        public void Send_FMED()
        {
            byte[] sendBytes = System.Text.Encoding.UTF8.GetBytes("FMED");
            string monitorIP = Properties.Settings.Default.Monitor_IPAddress;
            const int monitorPort = 20000;
            m_UdpClient_Setting.BeginSend(sendBytes, sendBytes.Length, monitorIP, monitorPort, null, m_UdpClient_Setting);
        }
        /// <summary>
        /// 本体ファームウェアデータ送信
        /// </summary>
        /// <param name="fileData"></param>
        /// <param name="index"></param>
        /// <param name="size"></param>
        public void Send_FIRM_data(byte[] fileData, int index, int size)
        {
            string monitorIP = Properties.Settings.Default.Monitor_IPAddress;
            const int monitorPort = 20000;
            // Sends the first size bytes of fileData exactly as given, with no command header, so
            // the caller must place the wanted block at the start of the array.
            m_UdpClient_Setting.BeginSend(fileData, size, monitorIP, monitorPort, null, m_UdpClient_Setting);
        }
        #endregion
        /// <summary>
        /// Registers the reply handler and arms one receive on the command socket; it must be
        /// called again for each further reply.
        /// </summary>
        public void BeginReceive(MyDelegate myFunction)
        {
            m_MyDelegate = myFunction;
            m_UdpClient_Setting.BeginReceive(new AsyncCallback(ReceiveCallback), m_UdpClient_Setting);
        }
        /// <summary>
        /// Shared by Send_GETMBX and BeginReceive; whichever set it last receives the next reply.
        /// </summary>
        public MyDelegate m_MyDelegate;
        /// <summary>
        /// メイン画面とデバイスの通信
        /// </summary>
        /// <param name="ar"></param>
        private void ReceiveCallback(IAsyncResult ar)
        {
            // Runs on a thread-pool thread when a datagram arrives on the command socket, or when
            // the socket is closed.
            if (ar is null)
                return;

            // The state object is the command socket passed when the receive was armed.
            UdpClient? client = (UdpClient?)ar.AsyncState;

            if (client == null)
                return;

            // Socket errors and a disposed socket are swallowed, so closing the command socket
            // ends a pending receive silently, and the delegate is not called.
            try
            {
                IPEndPoint? ep = null; // サーバーのIPアドレスとポート
                var rBytes = client.EndReceive(ar, ref ep);
                // Without a registered delegate the datagram is still read, then discarded.
                if (m_MyDelegate is null)
                    return;

                m_MyDelegate(rBytes);
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }
    }
}
