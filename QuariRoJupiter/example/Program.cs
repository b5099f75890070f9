/*
 * Parses a panel event text (the first argument, or a built-in sample) into a Contact ID message,
 * sets object number 1234, and prints its serialised line for a Jupiter GPRS source configuration,
 * showing the terminator character as "<14>". It then fills a 32-byte buffer with five Int32
 * fields and prints what EventManagerNotification.Parse reads back from it.
 */
using System;
using AndromedaConfigDotNet;
using AndromedaEventSourceConfig;
using QuariRo.Jupiter.Common;

namespace JupiterExample
{
    /// <summary>
    /// A Jupiter panel's event text as a Contact ID line, and an event manager notification read back.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            string text = args.Length > 0 ? args[0] : "d2024/05/01t12:30:00 Взлом ШЛ12 РЗД3";
            ContactIdMessage message = new ContactIdConverter().Parse(text);
            message.ObjectNumber = 1234;

            var config = new EventSourceConfig("0.0.0.0", 18301, 9003, 5, 0, true, "Jupiter", string.Empty, 0)
            {
                EventSourceType = EventSourceType.JupiterEventSourceType,
                ChannelType = ChannelType.GPRS
            };
            Console.WriteLine("Event text:      {0}", text);
            Console.WriteLine("Contact ID line: {0}", message.Serialize(config).Replace(ContactIdMessage.TerminateChar.ToString(), "<14>"));

            var packet = new byte[32];
            int[] fields = { EventManagerNotification.CommandRequestDataType, 1, EventManagerNotification.TakeProtectionCommandType, 1234, 3 };
            for (int i = 0; i < fields.Length; i++)
                BitConverter.GetBytes(fields[i]).CopyTo(packet, 12 + 4 * i);
            EventManagerNotification notification = EventManagerNotification.Parse(packet);
            Console.WriteLine("Notification:    DataType={0} InstanceIndex={1} CommandType={2} ObjectId={3} PartNumber={4} ErrorState={5}",
                notification.DataType, notification.InstanceIndex, notification.CommandType, notification.ObjectId, notification.PartNumber, notification.ErrorState);
        }
    }
}
