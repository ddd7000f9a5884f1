/*
 * Holds one message of the monitor as plain read-write properties that CsvHelper can write as a
 * CSV row; it has the Index, Time, ID, DLC and 64 hex data columns of a frame record, but no
 * StepNo, Dir_byte or Err column.
 */
namespace CANNEX_Control
{
    /// <summary>
    /// One message of the monitor itself (logging trigger, bus load, clear), as Ethernet decodes
    /// it. Each public property is one CSV column; D0 to D63 are written in hex.
    /// </summary>
    public class CANNEX_Message
    {
        /// <summary>
        /// Private backing fields are not mapped by CsvHelper's default configuration, which reads
        /// public properties, so only the properties below become columns.
        /// </summary>
        long _Index;
        /// <summary>
        /// Written as a decimal integer. The class sets no value of its own, so it stays 0 until
        /// the code that fills the message assigns it.
        /// </summary>
        public long Index
        {
            get { return _Index; }
            set { _Index = value; }
        }

        /// <summary>
        /// Decimal keeps the digits stored rather than a binary approximation.
        /// </summary>
        decimal _Time;
        /// <summary>
        /// With an invariant-culture writer the scale is kept as well: 0.100m is written as 0.100.
        /// </summary>
        public decimal Time
        {
            get { return _Time; }
            set { _Time = value; }
        }

        uint _ID;
        /// <summary>
        /// No Format attribute, so the CSV shows the ID in decimal: 0x7FF is written as 2047 even
        /// though the data bytes next to it are hex.
        /// </summary>
        public uint ID
        {
            get { return _ID; }
            set { _ID = value; }
        }

        byte _DLC;
        /// <summary>
        /// Stored as given, with no link to the D properties; a DLC of 0 still leaves all 64 data
        /// columns in the row.
        /// </summary>
        public byte DLC
        {
            get { return _DLC; }
            set { _DLC = value; }
        }

        /// <summary>
        /// D0 holds the first payload byte and each Dn holds byte n.
        /// </summary>
        byte _D0;
        /// <summary>
        /// With Format("X") each data byte is written in uppercase hex without a prefix or padding:
        /// 0x3C becomes 3C and 0x07 becomes 7.
        /// </summary>
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D0
        {
            get { return _D0; }
            set { _D0 = value; }
        }

        /// <summary>
        /// Reading these cells back needs hex parsing: with the default number styles a cell 3C
        /// fails to parse and 10 is read as ten.
        /// </summary>
        byte _D1;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D1
        {
            get { return _D1; }
            set { _D1 = value; }
        }

        /// <summary>
        /// Each data property is a plain byte, so any value from 0 to 255 can be set, with no range
        /// or length check.
        /// </summary>
        byte _D2;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D2
        {
            get { return _D2; }
            set { _D2 = value; }
        }

        byte _D3;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D3
        {
            get { return _D3; }
            set { _D3 = value; }
        }

        byte _D4;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D4
        {
            get { return _D4; }
            set { _D4 = value; }
        }

        byte _D5;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D5
        {
            get { return _D5; }
            set { _D5 = value; }
        }

        byte _D6;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D6
        {
            get { return _D6; }
            set { _D6 = value; }
        }

        byte _D7;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D7
        {
            get { return _D7; }
            set { _D7 = value; }
        }

        /// <summary>
        /// Bytes from D8 on can only come from a CAN FD payload, because 8 bytes is the classic CAN
        /// limit.
        /// </summary>
        byte _D8;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D8
        {
            get { return _D8; }
            set { _D8 = value; }
        }

        byte _D9;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D9
        {
            get { return _D9; }
            set { _D9 = value; }
        }

        byte _D10;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D10
        {
            get { return _D10; }
            set { _D10 = value; }
        }

        byte _D11;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D11
        {
            get { return _D11; }
            set { _D11 = value; }
        }

        /// <summary>
        /// The first CAN FD length above 8 is 12, so a 12-byte payload ends at D11, and the next
        /// length, 16, ends at D15.
        /// </summary>
        byte _D12;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D12
        {
            get { return _D12; }
            set { _D12 = value; }
        }

        byte _D13;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D13
        {
            get { return _D13; }
            set { _D13 = value; }
        }

        byte _D14;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D14
        {
            get { return _D14; }
            set { _D14 = value; }
        }

        byte _D15;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D15
        {
            get { return _D15; }
            set { _D15 = value; }
        }

        byte _D16;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D16
        {
            get { return _D16; }
            set { _D16 = value; }
        }

        byte _D17;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D17
        {
            get { return _D17; }
            set { _D17 = value; }
        }

        byte _D18;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D18
        {
            get { return _D18; }
            set { _D18 = value; }
        }

        byte _D19;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D19
        {
            get { return _D19; }
            set { _D19 = value; }
        }

        byte _D20;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D20
        {
            get { return _D20; }
            set { _D20 = value; }
        }

        byte _D21;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D21
        {
            get { return _D21; }
            set { _D21 = value; }
        }

        byte _D22;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D22
        {
            get { return _D22; }
            set { _D22 = value; }
        }

        byte _D23;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D23
        {
            get { return _D23; }
            set { _D23 = value; }
        }

        byte _D24;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D24
        {
            get { return _D24; }
            set { _D24 = value; }
        }

        byte _D25;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D25
        {
            get { return _D25; }
            set { _D25 = value; }
        }

        byte _D26;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D26
        {
            get { return _D26; }
            set { _D26 = value; }
        }

        byte _D27;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D27
        {
            get { return _D27; }
            set { _D27 = value; }
        }

        byte _D28;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D28
        {
            get { return _D28; }
            set { _D28 = value; }
        }

        byte _D29;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D29
        {
            get { return _D29; }
            set { _D29 = value; }
        }

        byte _D30;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D30
        {
            get { return _D30; }
            set { _D30 = value; }
        }

        byte _D31;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D31
        {
            get { return _D31; }
            set { _D31 = value; }
        }

        /// <summary>
        /// Between 16 and 48, CAN FD allows only 20, 24 and 32 bytes, so a 32-byte payload reaches
        /// D31 and does not fill this column.
        /// </summary>
        byte _D32;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D32
        {
            get { return _D32; }
            set { _D32 = value; }
        }

        byte _D33;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D33
        {
            get { return _D33; }
            set { _D33 = value; }
        }

        byte _D34;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D34
        {
            get { return _D34; }
            set { _D34 = value; }
        }

        byte _D35;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D35
        {
            get { return _D35; }
            set { _D35 = value; }
        }

        byte _D36;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D36
        {
            get { return _D36; }
            set { _D36 = value; }
        }

        byte _D37;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D37
        {
            get { return _D37; }
            set { _D37 = value; }
        }

        byte _D38;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D38
        {
            get { return _D38; }
            set { _D38 = value; }
        }

        byte _D39;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D39
        {
            get { return _D39; }
            set { _D39 = value; }
        }

        byte _D40;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D40
        {
            get { return _D40; }
            set { _D40 = value; }
        }

        byte _D41;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D41
        {
            get { return _D41; }
            set { _D41 = value; }
        }

        byte _D42;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D42
        {
            get { return _D42; }
            set { _D42 = value; }
        }

        byte _D43;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D43
        {
            get { return _D43; }
            set { _D43 = value; }
        }

        byte _D44;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D44
        {
            get { return _D44; }
            set { _D44 = value; }
        }

        byte _D45;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D45
        {
            get { return _D45; }
            set { _D45 = value; }
        }

        byte _D46;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D46
        {
            get { return _D46; }
            set { _D46 = value; }
        }

        byte _D47;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D47
        {
            get { return _D47; }
            set { _D47 = value; }
        }

        /// <summary>
        /// Only a 64-byte payload reaches D48 to D63; a 48-byte one stops at D47.
        /// </summary>
        byte _D48;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D48
        {
            get { return _D48; }
            set { _D48 = value; }
        }

        byte _D49;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D49
        {
            get { return _D49; }
            set { _D49 = value; }
        }

        byte _D50;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D50
        {
            get { return _D50; }
            set { _D50 = value; }
        }

        byte _D51;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D51
        {
            get { return _D51; }
            set { _D51 = value; }
        }

        byte _D52;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D52
        {
            get { return _D52; }
            set { _D52 = value; }
        }

        byte _D53;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D53
        {
            get { return _D53; }
            set { _D53 = value; }
        }

        byte _D54;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D54
        {
            get { return _D54; }
            set { _D54 = value; }
        }

        byte _D55;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D55
        {
            get { return _D55; }
            set { _D55 = value; }
        }

        byte _D56;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D56
        {
            get { return _D56; }
            set { _D56 = value; }
        }

        byte _D57;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D57
        {
            get { return _D57; }
            set { _D57 = value; }
        }

        byte _D58;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D58
        {
            get { return _D58; }
            set { _D58 = value; }
        }

        byte _D59;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D59
        {
            get { return _D59; }
            set { _D59 = value; }
        }

        byte _D60;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D60
        {
            get { return _D60; }
            set { _D60 = value; }
        }

        byte _D61;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D61
        {
            get { return _D61; }
            set { _D61 = value; }
        }

        byte _D62;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D62
        {
            get { return _D62; }
            set { _D62 = value; }
        }

        /// <summary>
        /// The 64th and last data column, matching the largest CAN FD payload, so any CAN or CAN FD
        /// payload fits in full.
        /// </summary>
        byte _D63;
        [CsvHelper.Configuration.Attributes.Format("X")]
        public byte D63
        {
            get { return _D63; }
            set { _D63 = value; }
        }
    }
}
