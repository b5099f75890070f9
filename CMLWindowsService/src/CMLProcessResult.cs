/*
 * Outcome of handling one protocol message. It holds a success flag, the bytes to send back, the
 * text to log, the parsed message if any, and whether the result should be logged. The
 * constructors differ only in defaults: leaving out writeToLog makes it true, and leaving out the
 * event object makes EventDetails null.
 */
using System;

namespace CMLWindowsService
{
    public struct CMLProcessResult
    {
        public readonly Boolean Success;
        /// <summary>
        /// An empty array means nothing is to be sent back, as for received EVACK and EVNACK
        /// messages.
        /// </summary>
        public readonly Byte[] ResultBytes;
        public readonly String Message;
        public readonly Object EventDetails;
        public readonly Boolean WriteToLog;

        public CMLProcessResult(Boolean success, Byte[] resultBytes, String message, Boolean writeToLog, Object CMLEvent)
        {
            ResultBytes = resultBytes;
            Success = success;
            Message = message;
            EventDetails = CMLEvent;
            WriteToLog = writeToLog;
        }
        public CMLProcessResult(Boolean success, Byte[] resultBytes, String message, Boolean writeToLog)
        {
            ResultBytes = resultBytes;
            Success = success;
            Message = message;
            EventDetails = null;
            WriteToLog = writeToLog;
        }
        public CMLProcessResult(Boolean success, Byte[] resultBytes, String message)
        {
            ResultBytes = resultBytes;
            Success = success;
            Message = message;
            EventDetails = null;
            WriteToLog = true;
        }
        public CMLProcessResult(Boolean success, Byte[] resultBytes, String message, Object CMLEvent)
        {
            ResultBytes = resultBytes;
            Success = success;
            Message = message;
            EventDetails = CMLEvent;
            WriteToLog = true;
        }
        
    }
}
