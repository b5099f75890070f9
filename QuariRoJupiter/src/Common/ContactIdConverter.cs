/*
 * Turns a panel's event text, written in Russian or in transliterated Latin, into a
 * ContactIdMessage. The first pattern in Entries that matches supplies the event code. Separate
 * regexes then pull out the event date, the part number (РЗД/RZD) and the zone or user number
 * (ШЛ/SHL, ПЛЗ/PLZ). The pattern list is built once into a static list and shared by all
 * instances. A missing date throws, a missing part or zone number gives 0, and text that matches
 * no pattern leaves the event code null.
 */
using QuariRo.Jupiter.Protocol;
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace QuariRo.Jupiter.Common
{
    public class ContactIdConverter
    {

        #region Fields

        /// <summary>
        /// Код взятия под охрану раздела
        /// </summary>
        public static string[] TakeProtectionCodes = new string[] { "R401", "R407", "R400", "R409" };

        /// <summary>
        /// Код снятия с охраны раздела
        /// </summary>
        public static string[] RemoveProtectionCodes = new string[] { "E401", "E400", "E407", "E409" };

        #endregion

        #region Public properties

        /// <summary>
        /// Список регулярных выражений (шаблонов) для определения кода события.
        /// </summary>
        public static List<EventCodeRegex> Entries {
            get {

                // Built on the first read and then reused by every caller. The Regex objects are
                // created without options, so matching is case-sensitive, and the spaces around
                // each phrase are part of the pattern.
                if (_entries == null)
                {
                    _entries = new List<EventCodeRegex>();
                    // Order matters: Parse takes the first pattern that matches, so a specific
                    // pattern stands before a broader one that its text also matches. For example,
                    // " Взлом ШЛ" comes before " Взлом ", and " Внимание Пожар ШЛ" before " Пожар ШЛ".
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E430", Expr = new Regex(" Изменение настроек | Izmenenie nastroek ") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E461", Expr = new Regex(" Подбор ключа | Podbor klyucha ") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E130", Expr = new Regex(" Взлом ШЛ| Vzlom SHL") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E137", Expr = new Regex(" Взлом | Vzlom ") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "R137", Expr = new Regex(" Закрытие корпуса | Zakrytie korpusa ") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E305", Expr = new Regex(" Перезапуск Вер.| Perezapusk Ver.") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E301", Expr = new Regex(" Резервное питание | Rezervnoe pitanie ") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "R301", Expr = new Regex(" Восстановление питания | Vosstanovlenie pitaniya ") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E302", Expr = new Regex(" Аккумулятор разряжен | Akkumulyator razryazhen ") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "R302", Expr = new Regex(" Восстановление аккумулятора | Vosstanovlenie akkumulyatora ") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E140", Expr = new Regex(" Тревога ШЛ| Trevoga SHL") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "R130", Expr = new Regex(" Восстановление ШЛ| Vosstanovlenie SHL") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E141", Expr = new Regex(" Обрыв ШЛ| Obryv SHL") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E142", Expr = new Regex(" Замыкание ШЛ| Zamykanie SHL") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E118", Expr = new Regex(" Внимание Пожар ШЛ| Vnimanie Pozhar SHL") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E110", Expr = new Regex(" Пожар ШЛ| Pozhar SHL") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E111", Expr = new Regex(" Сработка ПД (ПЕРЕОПРОС) ШЛ| Srabotka PD (PEREOPROS) SHL") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E800", Expr = new Regex(" Невзятие ПЛЗ| Nevzyatie PLZ") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E801", Expr = new Regex(" Невзятие пульт ШЛ| Nevzyatie pul't SHL") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E802", Expr = new Regex(" Невзятие ШЛ| Nevzyatie SHL") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E803", Expr = new Regex(" Невзятие SMS | Nevzyatie SMS ") });
                    // The three Принуждение patterns contain the text of the later E401, R401 and
                    // E810 patterns (" Снятие ПЛЗ", " Взятие ПЛЗ", " Сброс тревоги ПЛЗ"). They
                    // must stay above those entries, or a duress event would be coded as an
                    // ordinary disarm, arm or alarm reset.
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E820", Expr = new Regex(" Принуждение Снятие ПЛЗ| Prinuzhdenie Snyatie PLZ") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E821", Expr = new Regex(" Принуждение Взятие ПЛЗ| Prinuzhdenie Vzyatie PLZ") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E822", Expr = new Regex(" Принуждение Сброс тревоги ПЛЗ| Prinuzhdenie Sbros trevogi PLZ") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E830", Expr = new Regex(" Вход ШЛ| Vhod SHL") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E840", Expr = new Regex(" Добавлено ключей| Dobavleno klyuchei ") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E841", Expr = new Regex(" Патруль| Patrul' ") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E842", Expr = new Regex(" Команда выполнена | Komanda vypolnena ") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "R842", Expr = new Regex(" Команда НЕ выполнена! | Komanda NE vypolnena! ") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E850", Expr = new Regex(" Активная SIM-карта | Aktivnaya SIM-karta ") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E851", Expr = new Regex(" Смена IP-адреса | Smena IP-adresa ") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E852", Expr = new Regex(" Активный канал: GPRS |  Activnyi kanal: GPRS ") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E853", Expr = new Regex(" Активный канал: Ethernet |  Activnyi kanal: Ethernet ") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E854", Expr = new Regex(" Остаток средств меньше |  Ostatok sredstv men'she ") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E401", Expr = new Regex(" Снятие ПЛЗ| Snyatie PLZ") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E400", Expr = new Regex(" Снятие РЗД| Snyatie RZD") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E407", Expr = new Regex(" Снятие пульт РЗД| Snyatie pult RZD") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E409", Expr = new Regex(" Снятие SMS | Snyatie SMS ") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "R401", Expr = new Regex(" Взятие ПЛЗ| Vzyatie PLZ") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "R407", Expr = new Regex(" Взятие пульт РЗД| Vzyatie pul't RZD") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "R400", Expr = new Regex(" Взятие РЗД| Vzyatie RZD") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "R409", Expr = new Regex(" Взятие SMS | Vzyatie SMS ") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E810", Expr = new Regex(" Сброс тревоги ПЛЗ| Sbros trevogi PLZ") });
                    _entries.Add(new ContactIdConverter.EventCodeRegex { EventCode = "E811", Expr = new Regex(" Сброс тревоги SMS| Sbros trevogi SMS") });
                }
                return _entries;
            }
        }

        #endregion

        #region Extended methods

        /// <summary>
        /// Разбор текста события в контакт-id сообщение
        /// </summary>
        /// <param name="messageText"></param>
        /// <returns></returns>
        public ContactIdMessage Parse(string messageText)
        {
            var message = new ContactIdMessage();

            // Scans Entries in list order and stops at the first match. For example, text
            // containing " Снятие РЗД3" plus a date gets E400, part 3 and zone 0. If nothing
            // matches, EventCode stays null and the message is still built.
            foreach (var pair in Entries)
            {
                if (pair.Expr.IsMatch(messageText))
                {
                    message.EventCode = pair.EventCode;
                    break;
                }
            }


            // Разбор даты и времени в виде yyyy/MM/dd HH:mm:ss
            message.EventDate = ParseEventDate(messageText);

            // Разбор номера раздела
            message.PartNumber = ParsePartNumber(messageText);

            // Разбор номера шлейфа и номера ПЛЗ
            message.ZoneNumber = ParseUserZoneNumber(messageText);

            // Every parsed message starts as not resent and not acknowledged. ObjectNumber is not
            // set here, so it stays 0 until the caller fills it.
            message.Resent = false;
            message.HasAck = false;

            return message;
        }

        #endregion

        #region Extract lexems from messageText

        /// <summary>
        /// Разбор даты и времени в виде yyyy/MM/dd hh:mm:ss
        /// </summary>
        /// <param name="messageText"></param>
        /// <returns></returns>
        private DateTime ParseEventDate(string messageText)
        {
            // Expects a lowercase 'd', a four-digit year, '/', month 01–12, '/', day 01–31, a
            // lowercase 't', then hours and minutes of two digits each and seconds of one or two
            // digits. The first such occurrence in the text is used.
            var regex = new Regex(@"d[0-9]{4}/(0[1-9]|1[012])/(0[1-9]|1[0-9]|2[0-9]|3[01])t[0-9]{2}:[0-9]{2}:[0-9]{1,2}");
            var match = regex.Match(messageText);
            if (match.Success)
            {
                // The whole match, including the leading 'd' and the 't' separator, is passed to
                // DateTimeHelper.DecodeText.
                return DateTimeHelper.DecodeText(match.Value);
            }

            // Parse does not catch this, so any text without a date makes the whole Parse call
            // throw InvalidDataException.
            throw new InvalidDataException("Неверный формат даты и времени в сообщении.");
        }

        private int ParsePartNumber(string messageText)
        {
            // Takes the first РЗД followed by one to three digits. With more digits only the first
            // three count, so "РЗД1234" yields 123, while "РЗД05" yields 5.
            var regex = new Regex(@"РЗД[0-9]{1,3}|RZD[0-9]{1,3} ");
            var match = regex.Match(messageText);
            if (match.Success)
            {
                // The matched prefix holds no digits, so the first run of digits is the number
                // itself.
                var numRegex = new Regex(@"\d{1,3}");
                var numMatch = numRegex.Match(match.Value);
                if (numMatch.Success)
                {
                    return Convert.ToInt32(numMatch.Value);
                }
            }
            // A result of 0 means the text names no part, and the serialised message then carries
            // 000.
            return 0;
        }

        private int ParseUserZoneNumber(string messageText)
        {
            // The earliest match in the text wins, whatever its prefix. For example, " Снятие ПЛЗ7
            // РЗД1" gives zone 7, and a text with "ШЛ12" before "ПЛЗ3" gives 12.
            var regex = new Regex(@"ПЛЗ[0-9]{1,3}|PLZ[0-9]{1,3}|ШЛ[0-9]{1,3}|SHL[0-9]{1,3}");
            var match = regex.Match(messageText);
            if (match.Success)
            {
                var numRegex = new Regex(@"\d{1,3}");
                var numMatch = numRegex.Match(match.Value);
                if (numMatch.Success)
                {
                    return Convert.ToInt32(numMatch.Value);
                }
            }
            // Returns 0 when the text carries no zone or user number.
            return 0;
        }

        #endregion

        #region Соответствие событий кодам от ЕвроГУ

        /// <summary>
        /// Backing store for Entries. It is public and static, so setting it to null makes the next
        /// read of Entries rebuild the default list.
        /// </summary>
        public static List<EventCodeRegex> _entries = null;

        /// <summary>
        /// Pairs one pattern with the event code that Parse assigns when that pattern matches.
        /// </summary>
        public class EventCodeRegex
        {
            public Regex Expr { get; set; }
            public string EventCode { get; set; }
        }

        #endregion
    }

}
