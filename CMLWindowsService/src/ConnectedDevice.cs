/*
 * Holds the state of one connected endpoint and turns the bytes it sends into protocol replies.
 * The state covers the identity set at authentication, timestamps and the ping period.
 * ProcessCMLData first removes byte stuffing from the whole input. It then splits the decoded
 * buffer into consecutive messages and hands each to ProcessCMLMessage, which picks a parser by
 * the message's first byte. Each message yields a CMLProcessResult carrying the reply bytes
 * (EVACK, EVNACK, or an ACCOUNT stamped with the current time) and a log line. The three
 * timestamps are read and written under a private lock; the identity fields have no locking.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using GalteVio;
using NORRALIN;

namespace CMLWindowsService
{
    public class ConnectedDevice
    {
        private uint m_ACCNUM;
        private uint m_TYPE;
        private uint m_HWVERSION;
        private uint m_SWVERSION;
        private uint m_BUFSIZE;
        private Boolean _authenticated;
        private IPEndPoint _endpoint;
        private String m_IMEI;
        private String m_IDC;
        
        /// <summary>
        /// Starts ten minutes in the past so that ValidEventDateTime can hand out distinct, rising
        /// timestamps until it catches up with the clock.
        /// </summary>
        private DateTime _validEventDateTime = DateTime.Now.AddMinutes(-10);
        /// <summary>
        /// A year in the past, so a new device appears to have had no recent event.
        /// </summary>
        private DateTime _lastEventDateTime = DateTime.Now.AddYears(-1);
        
        private int _objectNumber;

        /// <summary>
        /// Время последней активности устройства на стороне сервера (приём пакета)
        /// </summary>
        private DateTime _lastActivityDateTime;
        private int _pingPeriodInSec;

        /// <summary>
        /// Guards the three timestamps. It is created in the constructor, so the timed properties
        /// must not be read before construction ends.
        /// </summary>
        private Object _locker;

        public int ObjectNumber
        {
            get { return _objectNumber; }
            set { _objectNumber = value; }
        }

        public uint BUFSIZE
        {
            get { return m_BUFSIZE; }
            set { m_BUFSIZE = value; }
        }

        public uint SWVERSION
        {
            get { return m_SWVERSION; }
            set { m_SWVERSION = value; }
        }
        public uint HWVERSION
        {
            get { return m_HWVERSION; }
            set { m_HWVERSION = value; }
        }
        public uint TYPE
        {
            get { return m_TYPE; }
            set { m_TYPE = value; }
        }
        public uint ACCNUM
        {
            get { return m_ACCNUM; }
            set { m_ACCNUM = value; }
        }
        public String IMEI
        {
            get { return m_IMEI; }
            set { m_IMEI = value; }
        }
        public String IDC
        {
            get { return m_IDC; }
            set { m_IDC = value; }
        }
        public Boolean Authenticated
        {
            get { return _authenticated; }
            set { _authenticated = value; }
        }
        /// <summary>
        /// Set once in the constructor; CMLDevicesList uses it as the device's identity.
        /// </summary>
        public IPEndPoint Endpoint { get { return _endpoint; } }

        /// <summary>
        /// Each read moves the stored time forward one second, capped at now. For a device created
        /// at 12:00:00, quick reads return 11:50:01, then 11:50:02, and so on. Once the stored time
        /// reaches the clock, further reads within the same second return the current time, so
        /// values can repeat.
        /// </summary>
        public DateTime ValidEventDateTime
        {
            get
            {
                DateTime res;
                lock (_locker)
                {
                    _validEventDateTime = _validEventDateTime.AddSeconds(1);

                    if (_validEventDateTime > DateTime.Now) _validEventDateTime = DateTime.Now;
                    
                    res = _validEventDateTime;
                }
                return res;
            }
        }

        public DateTime LastActivity
        {
            get
            {
                DateTime res;
                lock (_locker)
                {
                    res = _lastActivityDateTime;
                }
                return res;
            }
            set
            {
                lock (_locker)
                {
                    _lastActivityDateTime = value;
                }
            }
        }
        public DateTime LastEventDateTime
        {
            get
            {
                DateTime res;
                lock (_locker)
                {
                    res = _lastEventDateTime;
                }
                return res;
            }
            set
            {
                lock (_locker)
                {
                    _lastEventDateTime = value;
                }
            }
        }

        public int PingPeriodInSec
        {
            get { return _pingPeriodInSec; }
            set { _pingPeriodInSec = value; }
        }
        
        /// <summary>
        /// Whole seconds since the last activity must strictly exceed the ping period. With the
        /// default 60 s, activity 60.9 s ago gives 60, which is not inactive, while 61.2 s ago
        /// gives 61, which is inactive.
        /// </summary>
        public Boolean IsInactive
        {
            get 
            {
                // Reads the activity time under the lock, through LastActivity.
                int res = (int)(DateTime.Now - LastActivity).TotalSeconds;
                return (res > _pingPeriodInSec); 
            }
        }

        /// <summary>
        /// The device starts unauthenticated with zeroed identity, an empty IMEI and a null IDC.
        /// Object number is -1, the ping period is 60 s and the last activity is the creation time.
        /// </summary>
        public ConnectedDevice(IPEndPoint endpoint)
        {
            _authenticated = false;
            m_ACCNUM = 0;
            m_TYPE = 0;
            m_HWVERSION = 0;
            m_SWVERSION = 0;
            m_BUFSIZE = 0;
            m_IMEI = String.Empty;
            m_IDC = null;
            _endpoint = endpoint;
            _objectNumber = -1;
            _pingPeriodInSec = 60;
            _lastActivityDateTime = DateTime.Now;
            _locker = new Object();
        }

        /// <summary>
        /// ByteStaffing reports where a message starts and how long it is. The result is rejected,
        /// giving null, when the length is not positive, the offset is negative or the message
        /// would run past the buffer. The copy starts at index 0, so any bytes before the offset
        /// are kept: offset 1 and length 5 in a 10-byte buffer return the first 6 bytes.
        /// </summary>
        private byte[] GetCMLMessageFromStart(byte[] inputAfterByteStaff)
        {
            int offset;
            int length;

            ByteStaffing.ProcessForProtocolMessageStartLength(inputAfterByteStaff, out offset, out length);

            if (length <= 0 || offset < 0 || length > inputAfterByteStaff.Length - offset) return null;
            length += offset;
            Byte[] result = new Byte[length];
            Array.Copy(inputAfterByteStaff, result, length);
            return result;
        }

        /// <summary>
        /// Decodes the whole input once, then repeatedly takes a message from the front and retries
        /// on the remainder. For 14 decoded bytes whose first message is 6 bytes, the next try sees
        /// 8 bytes; if those form one message, 0 bytes remain and the loop stops. Scanning ends at
        /// the first unparsable remainder or when fewer than 2 bytes are left, and any trailing
        /// bytes are dropped. The list is empty if nothing parses.
        /// </summary>
        private List<byte[]> GetCMLMessageList(byte[] input)
        {
            //Снимаем бит-стаффинг
            Byte[] decodedInput = ByteStaffing.ProcessAfterReceive(input);

            List<byte[]> result = new List<byte[]>();
            
            int curpos = 0;
            byte[] recvBytes = GetCMLMessageFromStart(decodedInput);
            while (recvBytes != null)
            {
                result.Add(recvBytes);
                curpos += recvBytes.Length;
                int lenRest = decodedInput.Length - curpos;
                if (lenRest < 2) break;
                byte[] rest = new Byte[decodedInput.Length - curpos];
                Array.Copy(decodedInput, curpos, rest, 0, lenRest);
                recvBytes = GetCMLMessageFromStart(rest);
            }
            return result;
        }

        /// <summary>
        /// Produces one result per decoded message, in the order received.
        /// </summary>
        public List<CMLProcessResult> ProcessCMLData(Byte[] input)
        {
            List<CMLProcessResult> result = new List<CMLProcessResult>();

            List<byte[]> messages = GetCMLMessageList(input);

            foreach (byte[] recvBytes in messages)
            {
                CMLProcessResult resultMessage = ProcessCMLMessage(recvBytes);
                result.Add(resultMessage);
            }
            return result;
        }

        /// <summary>
        /// Chooses the handler from the first byte of the message. Each known tag is parsed inside
        /// a try block, and an EVNACKException becomes a failed result; for ACCOUNT, COMMAND,
        /// PANEL_EVENT and PING it carries an EVNACK built from the exception's event number and
        /// tag.
        /// </summary>
        private CMLProcessResult ProcessCMLMessage(Byte[] CMLMessage)
        {
            switch ((CMLEventTag)CMLMessage[0])
            {
                // The reply is a new ACCOUNT holding the server's current time, and the parsed
                // request goes out as EventDetails.
                case CMLEventTag.cmlACCOUNT:
                    try
                    {
                        ACCOUNT ACC = ACCOUNT.FromByteArray(CMLMessage, false);
                        ACCOUNT ACCRES = new ACCOUNT(cml_time.FromDateTime(DateTime.Now));
                        return new CMLProcessResult(true, ACCRES.ToByteArray(), String.Format("<< {0} {1} >> {2}", ACC.ToString(), Environment.NewLine, ACCRES.ToString()), ACC);
                    }
                    catch (EVNACKException ex)
                    {
                        EVNACK tEVNACK = new EVNACK(ex.EventNum, ex.UnknownTag);
                        return new CMLProcessResult(false, tEVNACK.ToByteArray(), "Не удалось распознать сообщение ACCOUNT");
                    }

                case CMLEventTag.cmlCOMMAND:
                    try
                    {
                        COMMAND cmdT = COMMAND.FromByteArray(CMLMessage, false);
                        ICMLCommand accepted = cmdT.Command;
                        // Only a RESET command is acknowledged. Anything else, including a missing
                        // command, is refused with an EVNACK naming the message's first byte as
                        // the tag.
                        if ((cmdT.Command != null) && (cmdT.Command.CommandTag == CMLCommand.cmlRESET))
                        {
                            // A failed reset is still acknowledged with EVACK and success; only
                            // the log text reports the failure.
                            if (cmdT.Command.CommandResult == CMLCommandResult.ReqFail)
                            {
                                return new CMLProcessResult(true, new EVACK(cmdT.EventNum, CMLEventTag.cmlCOMMAND, accepted).ToByteArray(), String.Format("Ошибка выполнения команды {0} на устройстве", cmdT));
                            }
                            return new CMLProcessResult(true, new EVACK(cmdT.EventNum, CMLEventTag.cmlCOMMAND, accepted).ToByteArray(), String.Format("Команда {0} успешно выполнена на устройстве", cmdT));
                        }
                        else
                        {
                            return new CMLProcessResult(false, new EVNACK(cmdT.EventNum, CMLMessage[0]).ToByteArray(), "Не удалось распознать сообщение COMMAND");
                        }
                    }
                    catch (EVNACKException eex)
                    {
                        return new CMLProcessResult(false, new EVNACK(eex.EventNum, eex.UnknownTag).ToByteArray(), "Не удалось распознать сообщение COMMAND");
                    }

                case CMLEventTag.cmlPANEL_EVENT:
                    try
                    {
                        PANEL_EVENT eventT = PANEL_EVENT.FromByteArray(CMLMessage, false);
                        EVACK accepted = new EVACK(eventT.EventNum, CMLEventTag.cmlPANEL_EVENT);

                        string panelType;
                        // Panel types 0 to 4 map to fixed names; any other value is shown with its
                        // number.
                        switch (eventT.TYPE)
                        {
                            case 0:
                                panelType = "Союз";
                                break;
                            case 1:
                                panelType = "Болид";
                                break;
                            case 2:
                                panelType = "Стрелец";
                                break;
                            case 3:
                                panelType = "TR100_IN";
                                break;
                            case 4:
                                panelType = "PSTN_IN";
                                break;
                            default:
                                panelType = String.Format("Устройство типа {0}", eventT.TYPE);
                                break;
                        }

                        // The event code is printed in hexadecimal: CODE 26 appears as 1A.
                        string eventCode = String.Format("Событие {0:X}", eventT.CODE);
                        string eventData = String.Format("Раздел: {0} Ш/П: {1}", eventT.PART, eventT.ZONEUSER);

                        System.Text.StringBuilder sb = new StringBuilder();
                        // eventData always holds the literal text of its format string, so the
                        // comma separator is always written.
                        sb.AppendFormat("\"{0}\": {1}{2}{3}", panelType, eventCode, (String.IsNullOrEmpty(eventData)) ? String.Empty : ", ", eventData);

                        return new CMLProcessResult(true, accepted.ToByteArray(), String.Format("{0}{1} << {2}{3} >> {4}", sb.ToString(), Environment.NewLine, eventT.ToString(), Environment.NewLine, accepted.ToString()), eventT);
                    }
                    catch (EVNACKException eex)
                    {
                        return new CMLProcessResult(false, new EVNACK(eex.EventNum, eex.UnknownTag).ToByteArray(), "Не удалось распознать сообщение PANEL_EVENT");
                    }

                case CMLEventTag.cmlPING:
                    try
                    {
                        PING pingT = PING.FromByteArray(CMLMessage, false);
                        EVACK accepted = new EVACK(pingT.EventNum, CMLEventTag.cmlPING);
                        
                        // Marked WriteToLog false, unlike the other replies, and the parsed PING
                        // goes out as EventDetails.
                        return new CMLProcessResult(true, accepted.ToByteArray(), String.Format("<< {0}{1} >> {2}", pingT.ToString(), Environment.NewLine, accepted.ToString()), false, pingT);
                    }
                    catch (EVNACKException ex)
                    {
                        return new CMLProcessResult(false, new EVNACK(ex.EventNum, ex.UnknownTag).ToByteArray(), "Не удалось распознать сообщение PING");
                    }
                // An acknowledgement from the device needs no reply, so both success and failure
                // return empty reply bytes.
                case CMLEventTag.cmlEVACK:
                    try
                    {
                        EVACK recvAccepted = EVACK.FromByteArray(CMLMessage, false);
                        return new CMLProcessResult(true, new Byte[0], String.Format("<< {0}", recvAccepted.ToString()));
                    }
                    catch (EVNACKException)
                    {
                        return new CMLProcessResult(false, new Byte[0], "Не удалось распознать сообщение EVACK");
                    }

                case CMLEventTag.cmlEVNACK:
                    try
                    {
                        EVNACK evAccept = EVNACK.FromByteArray(CMLMessage, false);
                        return new CMLProcessResult(true, new Byte[0], String.Format("<< {0}", evAccept.ToString()));
                    }
                    catch (EVNACKException)
                    {
                        return new CMLProcessResult(false, new Byte[0], "Не удалось распознать сообщение EVNACK");
                    }

            }
            // Unknown tag: refused with event number 0 and the byte at index 1 as the tag.
            EVNACK eva = new EVNACK(0, CMLMessage[1]);
            return new CMLProcessResult(false, eva.ToByteArray(), "Не удалось распознать сообщение");
        }

        public override string ToString()
        {
            return String.Format("{0}{1}", _endpoint.ToString(), (_authenticated) ? String.Format(" ACCNUM:{0} IDC:{1}", m_ACCNUM, m_IDC) : " [NoAuth]");
        }
    }
}
