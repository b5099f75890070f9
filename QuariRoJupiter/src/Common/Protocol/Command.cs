/*
 * Builds and reads command subpackages whose body is command text encoded with Encoding.Default.
 * CreateTakeProtection and CreateRemoveProtection choose the text layout from the protocol type
 * and pass it to CreateCommand, which wraps it in a Subpackage with matching number, type and
 * size. On the reading side, Text decodes the body back, and the IsTakeProtection and
 * IsRemoveProtection flags test that text for the command codes.
 */
namespace QuariRo.Jupiter.Common.Protocol
{
    using QuariRo.Jupiter.Protocol;
    using System;
    using System.Text;

    public class Command : SubpackageBody
    {
        /// <summary>
        /// The code only has to appear somewhere in the text for IsTakeProtection to report true,
        /// because that check uses Contains.
        /// </summary>
        public const string TakeProtectionCommandCode = "ar";
        public const string RemoveProtectionCommandCode = "da";

        /// <summary>
        /// The same number is set on both the command body and the subpackage, and Size counts the
        /// body bytes plus one, cast to byte.
        /// </summary>
        public static Subpackage CreateCommand(byte number, string commandText)
        {
            Subpackage package = new Subpackage();
            Command command = new Command();
            command.Number = number;
            command.Body = Encoding.Default.GetBytes(commandText);
            package.Body = command;
            package.Number = number;
            package.PackageType = SubPackageType.Command;
            package.Size = (byte) (command.Body.Length + 1);
            return package;
        }

        public static Subpackage CreateRemoveProtection(byte number, byte protocolType, byte sectionNumber)
        {
            string commandText;
            // Protocol type 3 sends just the code, such as "da;". Every other type uses the longer
            // form, so section 2 gives "00000 da r2;".
            if (protocolType == 3)
            {
                commandText = $"{RemoveProtectionCommandCode};";
            }
            else
            {
                commandText = $"00000 {RemoveProtectionCommandCode} r{sectionNumber};";
            }
            return CreateCommand(number, commandText);
        }

        public static Subpackage CreateTakeProtection(byte number, byte protocolType, byte sectionNumber)
        {
            string commandText;
            if (protocolType == 3)
            {
                commandText = $"{TakeProtectionCommandCode};";
            }
            else
            {
                commandText = $"00000 {TakeProtectionCommandCode} r{sectionNumber};";
            }
            return CreateCommand(number, commandText);
        }

        public override string ToString() => 
            $"Команда № {this.Number:x4}: {this.Text}";

        /// <summary>
        /// Reading a null body returns an empty string, so the Is... flags never fail on a command
        /// with no body.
        /// </summary>
        public string Text
        {
            get => 
                (this.Body != null) ? Encoding.Default.GetString(this.Body) : string.Empty;
            set => 
                this.Body = Encoding.Default.GetBytes(value);
        }

        public bool IsTakeProtection
        {
            get
            {
                return this.Text.Contains(TakeProtectionCommandCode);
            }
        }

        public bool IsRemoveProtection
        {
            get
            {
                return this.Text.Contains(RemoveProtectionCommandCode);
            }
        }
    }
}
