/*
 * Builds, parses and serialises the ACCOUNT registration packet, whose fields are written as tag,
 * length and value. The constructors tidy identity input: the IMEI is cut to 15 characters and the
 * IDC is cut to, or padded to, 12 bytes. FromByteArray removes the stuffing from a received frame,
 * reads its fields by tag, and picks a constructor based on which fields arrived; a time field
 * overrides all the others. ToByteArray writes only fields that are non-zero or present, prefixes
 * the body length and the event tag, stuffs the frame and then adds the end marker. No member
 * changes the fields after construction, and HasTime, HasIMEI and HasIDC decide both what is
 * serialised and what ToString shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GalteVio;

namespace NORRALIN
{
    /// <summary>
    /// Device registration packet. Either identity fields (account, type, versions, buffer size,
    /// IMEI, IDC) or a time-only reply are carried.
    /// </summary>
    public struct ACCOUNT : ICMLPacket
    {
        /// <summary>
        /// Null unless an IDC constructor set it. The IDC getter hands out this same array, and the
        /// 12-byte case at the IDC-only constructor keeps the caller's array, so outside changes to
        /// it show up in ToByteArray.
        /// </summary>
        private byte[] m_IDC;
        private string m_IMEI;
        /// <summary>
        /// Depending on the constructor, this is null, a zero-second time or a real time; HasTime
        /// treats the first two alike.
        /// </summary>
        private cml_time m_TIME;
        private UInt32 m_ACCNUM;
        private UInt32 m_CSN;
        private UInt32 m_TYPE;
        private UInt32 m_HWVERSION;
        private UInt32 m_SWVERSION;
        private UInt32 m_BUFSIZE;

        #region public
    
        public UInt32 ACCNUM
        {
            get { return m_ACCNUM; }
        }

        public UInt32 CSN
        {
            get { return m_CSN; }
        }

        public UInt32 TYPE
        {
            get { return m_TYPE; }
        }

        public UInt32 HWVERSION
        {
            get { return m_HWVERSION; }
        }

        public UInt32 SWVERSION
        {
            get { return m_SWVERSION; }
        }

        public UInt32 BUFSIZE
        {
            get { return m_BUFSIZE; }
        }

        public string IMEI
        {
            get { return m_IMEI; }
        }

        public byte[] IDC
        {
            get { return m_IDC; }
        }

        /// <summary>
        /// Gives two uppercase hex digits per byte, so {0x0A, 0xFF} gives "0AFF"; a null IDC gives
        /// an empty string.
        /// </summary>
        public string IDCAsString
        {
            get
            {
                StringBuilder result = new StringBuilder();
                foreach (byte b in m_IDC ?? new byte[0])
                {
                    result.AppendFormat("{0:X2}", b);
                }
                return result.ToString();
            }
        }

        /// <summary>
        /// False for both null and empty. Every constructor except the two IMEI ones sets
        /// String.Empty, so HasIMEI is false there.
        /// </summary>
        public bool HasIMEI
        {
            get { return !String.IsNullOrEmpty(m_IMEI); }
        }

        public bool HasIDC
        {
            get { return m_IDC != null && m_IDC.Length > 0; }
        }

        public bool HasTime
        {
            // A time of 0 seconds is treated as absent, so the 1970 epoch itself cannot be sent.
            get {return m_TIME != null && m_TIME.Seconds != 0; }
        }

        /// <summary>
        /// May be null, for example after the IMEI or IDC constructors, or after ACCOUNT(cml_time)
        /// is passed null; check HasTime before calling members on it.
        /// </summary>
        public cml_time Time
        {
            get { return m_TIME; }
        }

        /// <summary>
        /// Identity-only packet without IMEI or IDC; FromByteArray also uses it when neither of
        /// those fields arrived.
        /// </summary>
        public ACCOUNT(UInt32 accnum, UInt32 csn, UInt32 type,
                        UInt32 hwversion, UInt32 swversion, UInt32 bufsize)
        {
            m_ACCNUM = accnum;
            m_CSN = csn;
            m_TYPE = type;
            m_HWVERSION = hwversion;
            m_SWVERSION = swversion;
            m_BUFSIZE = bufsize;

            // No time is set in this constructor, but a zero-second cml_time still counts as
            // absent through HasTime.
            m_IMEI = String.Empty;
            m_IDC = null;
            m_TIME = new cml_time(0);
        }

        /// <summary>
        /// A 17-character IMEI keeps its first 15 characters; a shorter one is stored unchanged.
        /// </summary>
        public ACCOUNT(UInt32 accnum, UInt32 csn, UInt32 type,
                        UInt32 hwversion, UInt32 swversion, UInt32 bufsize,
                        string imei)
        {
            m_ACCNUM = accnum;
            m_CSN = csn;
            m_TYPE = type;
            m_HWVERSION = hwversion;
            m_SWVERSION = swversion;
            m_BUFSIZE = bufsize;

            // IMEI is capped at 15 characters; a null IMEI throws here.
            m_IMEI = imei.Length > 15 ? imei.Remove(15) : imei;
            m_IDC = null;
            m_TIME = null;
        }

        /// <summary>
        /// An 8-byte IDC becomes 12 bytes with the last 4 zero, a 20-byte IDC keeps its first 12,
        /// and exactly 12 bytes stores the given array itself.
        /// </summary>
        public ACCOUNT(UInt32 accnum, UInt32 csn, UInt32 type,
                        UInt32 hwversion, UInt32 swversion, UInt32 bufsize,
                        byte[] idc)
        {
            m_ACCNUM = accnum;
            m_CSN = csn;
            m_TYPE = type;
            m_HWVERSION = hwversion;
            m_SWVERSION = swversion;
            m_BUFSIZE = bufsize;

            m_IMEI = String.Empty;
            // IDC is normalised to exactly 12 bytes: longer input is truncated and shorter input
            // is right-padded with zeros. Null throws.
            if (idc.Length > 12)
            {
                m_IDC = new byte[12];
                Array.Copy(idc, m_IDC, 12);
            }
            else if (idc.Length < 12)
            {
                m_IDC = new byte[12];
                Array.ConstrainedCopy(idc, 0, m_IDC, 0, idc.Length);
            }
            else
            {
                m_IDC = idc;
            }
            m_TIME = null;
        }

        public ACCOUNT(UInt32 accnum, UInt32 csn, UInt32 type,
                        UInt32 hwversion, UInt32 swversion, UInt32 bufsize,
                        string imei, byte[] idc)
        {
            m_ACCNUM = accnum;
            m_CSN = csn;
            m_TYPE = type;
            m_HWVERSION = hwversion;
            m_SWVERSION = swversion;
            m_BUFSIZE = bufsize;

            // Applies the same 15-character cap as the IMEI-only constructor. A null imei or idc
            // throws NullReferenceException when Length is read.
            m_IMEI = imei.Length > 15 ? imei.Remove(15) : imei;

            // Unlike the IDC-only constructor, shorter IDC is kept as is and not padded to 12
            // bytes.
            if (idc.Length > 12)
            {
                m_IDC = new byte[12];
                Array.Copy(idc, m_IDC, 12);
            }
            else
            {
                m_IDC = idc;
            }
            m_TIME = null;
        }

        /// <summary>
        /// Time-only packet: every identity field is zero or empty, so ToByteArray writes only tag
        /// 3, and only when the resulting time has non-zero seconds.
        /// </summary>
        public ACCOUNT(DateTime time, bool useMilliseconds)
        {
            m_ACCNUM = 0;
            m_CSN = 0;
            m_TYPE = 0;
            m_HWVERSION = 0;
            m_SWVERSION = 0;
            m_BUFSIZE = 0;
            m_IMEI = String.Empty;
            m_IDC = null;
            m_TIME = cml_time.FromDateTime(time, useMilliseconds);
        }

        /// <summary>
        /// Stores the time as given, including null, in which case HasTime is false and the packet
        /// serialises with an empty body.
        /// </summary>
        public ACCOUNT(cml_time time)
        {
            m_ACCNUM = 0;
            m_CSN = 0;
            m_TYPE = 0;
            m_HWVERSION = 0;
            m_SWVERSION = 0;
            m_BUFSIZE = 0;
            m_IMEI = String.Empty;
            m_IDC = null;
            m_TIME = time;
        }

        /// <summary>
        /// Time-only and identity packets share this parser; fields are read from the data section
        /// located by GetDataStartAndLength.
        /// </summary>
        public static ACCOUNT FromByteArray(byte[] input, bool bMakeByteStaffing)
        {
            try
            {
                // Stuffing is removed before GetDataStartAndLength reads the frame, which mirrors
                // ToByteArray, where stuffing is applied last.
                if (bMakeByteStaffing)
                {
                    input = ByteStaffing.ProcessAfterReceive(input);
                }
                int dataStartIndex = -1;
                int dataLen = 0;
                CMLByteProcessor.GetDataStartAndLength(input, ref dataStartIndex, ref dataLen);
                // A negative start index means no data section was located, and the else branch
                // then throws.
                if (dataStartIndex >= 0)
                {
                    UInt32 accnum = 0;
                    UInt32 type = 0;
                    UInt32 hwVers = 0;
                    UInt32 swVers = 0;
                    UInt32 bufSize = 0;
                    UInt32 CSN = 0;

                    byte[] idc = null;
                    string imei = String.Empty;
                    string piid = String.Empty;
                    cml_time time = null;

                    int offset = 0;
                    int loopEndIndex = dataStartIndex + dataLen;
                    // offset is set by ExtractBytes to the full size of the current field,
                    // including tag and length, so the loop steps field by field.
                    for (int i = dataStartIndex; i < loopEndIndex; i += offset)
                    {
                        byte[] byteTmp = CMLByteProcessor.ExtractBytes(input, i, out offset);
                        // Each field's tag is the byte at its start index i; the value bytes from
                        // ExtractBytes are read according to that tag. A tag that repeats
                        // overwrites the earlier value.
                        switch (input[i])
                        {
                            case 1:
                                // BitConverter.ToUInt32 reads four bytes in machine byte order, so
                                // a numeric field with fewer than four value bytes throws
                                // ArgumentException and the packet is lost.
                                accnum = BitConverter.ToUInt32(byteTmp, 0);
                                break;
                            case 2:
                                type = BitConverter.ToUInt32(byteTmp, 0);
                                break;
                            case 3:
                                time = cml_time.FromByteArray(byteTmp);
                                break;
                            case 4:
                                hwVers = BitConverter.ToUInt32(byteTmp, 0);
                                break;
                            case 5:
                                swVers = BitConverter.ToUInt32(byteTmp, 0);
                                break;
                            case 6:
                                bufSize = BitConverter.ToUInt32(byteTmp, 0);
                                break;
                            case 7:
                                // A leading zero byte on the IMEI is stripped before decoding as
                                // UTF-8; an empty field would make byteTmp[0] throw.
                                if (byteTmp[0] == 0) 
                                {
                                    byte[] strByte = new byte[byteTmp.Length - 1];
                                    Array.ConstrainedCopy(byteTmp, 1, strByte, 0, strByte.Length);
                                    imei = Encoding.UTF8.GetString(strByte);
                                }
                                else
                                {

                                    imei = Encoding.UTF8.GetString(byteTmp);
                                }
                                break;
                            case 8:
                                {
                                    // The IDC is copied at whatever length it arrived; the
                                    // constructor chosen below decides whether it is later cut or
                                    // padded.
                                    idc = new byte[byteTmp.Length];
                                    Array.ConstrainedCopy(byteTmp, 0, idc, 0, byteTmp.Length);
                                    break;
                                }
                            case 9:
                                if (byteTmp[0] == 0)
                                {
                                    byte[] strByte = new byte[byteTmp.Length - 1];
                                    Array.ConstrainedCopy(byteTmp, 1, strByte, 0, strByte.Length);
                                    piid = Encoding.UTF8.GetString(strByte);
                                }
                                else
                                {

                                    piid = Encoding.UTF8.GetString(byteTmp);
                                }
                                break;
                            // Fields 9, 10 and 11 are parsed to validate the layout but are not
                            // stored in the result.
                            case 10:
                                UInt32 duration = BitConverter.ToUInt32(byteTmp, 0);
                                break;
                            case 11:
                                UInt32 fullness = BitConverter.ToUInt32(byteTmp, 0); 
                                break;
                            case 12:
                                CSN = BitConverter.ToUInt32(byteTmp, 0);
                                break;

                            // Any tag outside 1..12 rejects the whole packet with EVNACKException.
                            default:
                                throw new EVNACKException(input[i]);
                        }
                    }
                    // If a time is present, every other parsed field is discarded and a time-only
                    // packet is returned.
                    if (time != null)
                    {
                        return new ACCOUNT(time);
                    }

                    // Constructor choice: IMEI and IDC go to the combined constructor, which cuts
                    // but does not pad the IDC; IMEI alone goes to the IMEI constructor; IDC alone
                    // goes to the padding constructor; neither goes to the plain one. For example,
                    // a received 8-byte IDC stays 8 bytes if an IMEI came too, and becomes 12 if
                    // not.
                    if (imei.Length > 0 && idc != null)
                    {
                        return new ACCOUNT(accnum, CSN, type, hwVers, swVers, bufSize, imei, idc);
                    }

                    if (imei.Length > 0 && idc == null)
                    {
                        return new ACCOUNT(accnum, CSN, type, hwVers, swVers, bufSize, imei);
                    }

                    // Takes the padding constructor, so an IDC shorter than 12 bytes is
                    // zero-extended to 12.
                    if (imei.Length == 0 && idc != null)
                    {
                        return new ACCOUNT(accnum, CSN, type, hwVers, swVers, bufSize, idc);
                    }

                    // Neither IMEI nor IDC arrived; any numeric fields that were absent stay 0.
                    return new ACCOUNT(accnum, CSN, type, hwVers, swVers, bufSize);

                }
                else
                {
                    throw new Exception("Не удалось восстановить команду ACCOUNT из массива байт!");
                }
            }
            catch
            {
                throw;
            }
        }

        public byte[] ToByteArray()
        {
            // Collects the packet body field by field; the length and event tag are added in front
            // only after every field is in.
            List<byte> comm = new List<byte>();
            byte[] dataBuf;

            // Zero numeric fields are omitted, so a value of 0 cannot be transmitted and parses
            // back as 0 by default.
            if (m_ACCNUM > 0)
            {
                // For ACCNUM 5, this writes tag byte 1, then the length encoding of the converted
                // value's byte count, then CMLByteConverter's bytes for 5.
                comm.Add(1);
                dataBuf = CMLByteConverter.GetBytes(m_ACCNUM);
                comm.AddRange(CMLLengthProcessor.ProcessLengthForSending(dataBuf.Length));
                comm.AddRange(dataBuf);
            }

            if (m_TYPE > 0)
            {
                comm.Add(2);
                dataBuf = CMLByteConverter.GetBytes(m_TYPE);
                comm.AddRange(CMLLengthProcessor.ProcessLengthForSending(dataBuf.Length));
                comm.AddRange(dataBuf);

            }

            // A null or zero-second time is left out, so a time-only packet made from a zero time
            // serialises with no fields at all.
            if (HasTime)
            {
                comm.Add(3);
                dataBuf = m_TIME.ToByteArray();
                comm.AddRange(CMLLengthProcessor.ProcessLengthForSending(dataBuf.Length));
                comm.AddRange(dataBuf);
            }

            if (m_HWVERSION > 0)
            {
                comm.Add(4);
                dataBuf = CMLByteConverter.GetBytes(m_HWVERSION);
                comm.AddRange(CMLLengthProcessor.ProcessLengthForSending(dataBuf.Length));
                comm.AddRange(dataBuf);
            }

            if (m_SWVERSION > 0)
            {
                comm.Add(5);
                dataBuf = CMLByteConverter.GetBytes(m_SWVERSION);
                comm.AddRange(CMLLengthProcessor.ProcessLengthForSending(dataBuf.Length));
                comm.AddRange(dataBuf);
            }

            if (m_BUFSIZE > 0)
            {
                comm.Add(6);
                dataBuf = CMLByteConverter.GetBytes(m_BUFSIZE);
                comm.AddRange(CMLLengthProcessor.ProcessLengthForSending(dataBuf.Length));
                comm.AddRange(dataBuf);
            }

            // The IMEI is sent as plain UTF-8 with no leading zero byte; the parser accepts it
            // with or without one.
            if (HasIMEI)
            {
                comm.Add(7);
                dataBuf = Encoding.UTF8.GetBytes(m_IMEI);
                comm.AddRange(CMLLengthProcessor.ProcessLengthForSending(dataBuf.Length));
                comm.AddRange(dataBuf);
            }

            // The IDC is sent at its stored length: always 12 bytes after the IDC-only
            // constructor, but up to 12 after the combined one.
            if (HasIDC)
            {
                comm.Add(8);
                dataBuf = m_IDC;
                comm.AddRange(CMLLengthProcessor.ProcessLengthForSending(dataBuf.Length));
                comm.AddRange(dataBuf);
            }

            // CSN is written last as tag 12, out of numeric order; FromByteArray does not rely on
            // field order, so this placement only affects the bytes on the wire.
            if (m_CSN > 0)
            {
                comm.Add(12);
                dataBuf = CMLByteConverter.GetBytes(m_CSN);
                comm.AddRange(CMLLengthProcessor.ProcessLengthForSending(dataBuf.Length));
                comm.AddRange(dataBuf);
            }

            //комманда
            comm.InsertRange(0, CMLLengthProcessor.ProcessLengthForSending(comm.Count));
            // Both inserts go at index 0, so the length prefix inserted first ends up after the
            // event tag, giving the frame tag, body length, body.
            comm.Insert(0, (byte)CMLEventTag.ACCOUNT);

            //ByteStaffing делается в последнюю очередь!
            List<byte> commandForSending = new List<byte>();
            // Stuffing is applied to the whole frame and the 253 end marker is added after, so the
            // marker stays unescaped.
            commandForSending.AddRange(ByteStaffing.ProcessForSending(comm.ToArray()));
            commandForSending.Add(ByteStaffing.END);

            return commandForSending.ToArray();
        }

        /// <summary>
        /// Shows only the account number, IDC and time. IMEI, CSN, type, versions and buffer size
        /// never appear, even when set.
        /// </summary>
        public override string ToString()
        {
            StringBuilder result = new StringBuilder();
            result.Append("ACCOUNT");
            if (m_ACCNUM > 0)
            {
                result.AppendFormat(" ACC={0}", m_ACCNUM);
            }
            if (HasIDC)
            {
                result.Append(" IDC=");
                foreach (byte b in m_IDC)
                {
                    result.AppendFormat("{0:X2}", b);
                }
            }
            if (HasTime)
            {
                result.AppendFormat(" TIME={0}", m_TIME.ToDateTime());
            }
            return result.ToString();
        }

        /// <summary>
        /// Builds exactly the same text as ToString.
        /// </summary>
        public string ToShortString()
        {
            StringBuilder result = new StringBuilder();
            result.Append("ACCOUNT");
            if (m_ACCNUM > 0)
            {
                result.AppendFormat(" ACC={0}", m_ACCNUM);
            }
            if (HasIDC)
            {
                result.Append(" IDC=");
                foreach (byte b in m_IDC)
                {
                    result.AppendFormat("{0:X2}", b);
                }
            }
            if (HasTime)
            {
                result.AppendFormat(" TIME={0}", m_TIME.ToDateTime());
            }
            return result.ToString();
        }
        #endregion
    }
}
