/*
 * Finds the Andromeda installation folder once, when the singleton is created, and reads or writes
 * values in the Andromeda.ini file inside it. The constructor tries the InstallDir registry value
 * under HKLM, then under HKCU, then searches every ready drive for AndCore.bpl and takes the
 * folder of the first match. Each failure there is logged and swallowed, so the singleton always
 * exists, but its path can stay empty. Every accessor checks that path and throws
 * FileNotFoundException when it is empty, then opens a fresh IniFile for a single read or write.
 * GetDBConnectionString builds the OLE DB string from the SQLServer section, turning %s
 * placeholders into numbered format slots.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using System.Linq;
using System.Collections.Generic;

namespace AndromedaEventSourceConfig
{

    public sealed class AndromedaIniFile
    {
        #region Init param
        static AndromedaIniFile m_instance = new AndromedaIniFile();
        
        public static AndromedaIniFile Instance
        {
            get { return m_instance; }
        }
        // No password is built in: an ini without UserPassword gives an empty one.
        const string PasswordA28 = "";
        /// <summary>
        /// The six %s placeholders are filled in this order: provider, server name, catalog, user,
        /// password, network library, matching the argument order of the final String.Format.
        /// </summary>
        const string SQLConnStringMaskDefault = "Provider=%s;Persist Security Info=True;Data Source=%s;Initial Catalog=%s;User ID=%s;Password=%s;Network Library=%s;";
        const string SQLServerSection = "SQLServer";
        const string SQLEnabledIdent = "Enabled";
        const string SQLProviderIdent = "Provider";
        const string SQLServerNameIdent = "ServerName";
        const string SQLServerNetLibIdent = "NetworkLibrary";
        const string SQLCoreDSNameIdent = "CoreDSName";
        const string SQLUserNameIdent = "UserName";
        const string SQLUserPasswordIdent = "UserPassword";
        /// <summary>
        /// A mask stored under this key replaces the default and must list its %s placeholders in
        /// the same order as the default does.
        /// </summary>
        const string SQLConnStringMaskIdent = "SQLConnStringMask2";

        NLog.Logger logger = NLog.LogManager.GetLogger(System.IO.Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location));

        // Переменные
        string m_iniPath;

        string m_SQLProvider;
        string m_SQLServerName;
        string m_SQLNetworkLib;
        string m_SQLCoreDSName;
        string m_SQLUserName;
        string m_SQLUserPassword;
        string m_SQLConnStringMask;
        #endregion
        private AndromedaIniFile()
        {
            // The outer catch also catches the FileNotFoundException thrown below, so construction
            // never fails and m_iniPath simply stays null.
            try
            {
            string installDir = string.Empty;
            try
            {
                    // When the key is absent, GetValue returns null and ToString throws; the catch
                    // logs it and installDir stays empty, moving on to the next source.
                    installDir = Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\QuariRo\Andromeda", @"InstallDir", string.Empty).ToString();
            }catch(Exception ec)
            {
                logger.Error("{0} {1}: {2}", "AndromedaDBCon.Create Registry.HKLM", ec.GetType().ToString(), ec.Message);
            }
            if (string.IsNullOrEmpty(installDir))
            {
                try
                {
                    installDir = Registry.GetValue(@"HKEY_CURRENT_USER\Software\QuariRo\Andromeda", @"InstallDir", string.Empty).ToString();
                }
                catch(Exception ec)
                {
                    logger.Error("{0} {1}: {2}", "AndromedaDBCon.Create Registry.HKCU", ec.GetType().ToString(), ec.Message);
                }
                if (string.IsNullOrEmpty(installDir))
                {
                    var files = new List<string>();
                    // Drives without ready media are skipped; GetFiles throws on the first folder
                    // it cannot read, which abandons only that drive's search.
                    foreach (var drive in DriveInfo.GetDrives().Where(x => x.IsReady))
                    {
                        try
                        {
                            files.AddRange(Directory.GetFiles(drive.RootDirectory.FullName, "AndCore.bpl", SearchOption.AllDirectories));
                        }catch(Exception ec)
                        {
                            logger.Error("{0} {1}: {2}", "AndromedaDBCon.Create Find AndCore.bpl", ec.GetType().ToString(), ec.Message);
                        }
                    }
                    if (files.Count > 0)
                        installDir = Path.GetDirectoryName(files[0]);
                }
            }
            if (string.IsNullOrEmpty(installDir))
            {
                throw new FileNotFoundException("Файл Andromeda.ini не найден, не удалось установить соединение с БД");
            }
            m_iniPath = installDir;
            
            }catch(Exception ec)
            {
                // TargetSite names the method that threw, which tells the registry, search and
                // not-found failures apart in the log.
                logger.Error("{0} {1}: {2}", ec.TargetSite.Name, ec.GetType().ToString(), ec.Message);
            }
        }



        /// <summary>
        /// Returns an undisposed IniFile, so the caller owns it and must dispose it.
        /// </summary>
        public IniFile GetIniFile()
       {
            if (string.IsNullOrEmpty(m_iniPath))
            {
                throw new FileNotFoundException("Файл Andromeda.ini не найден, не удалось установить соединение с БД");
            }
            return new IniFile(string.Format(@"{0}\Andromeda.ini", m_iniPath));
       }

        #region Conection String
        public string GetDBConnectionString()
        {
            if (string.IsNullOrEmpty(m_iniPath))
            {
                throw new FileNotFoundException("Файл Andromeda.ini не найден, не удалось установить соединение с БД");
            }
            using (var iniFile = new IniFile(string.Format(@"{0}\Andromeda.ini", m_iniPath)))
            {                
                // Each key falls back to its default when missing from the SQLServer section, so
                // an ini with no such section still yields a full string.
                m_SQLProvider       = iniFile.IniReadValue(SQLServerSection, SQLProviderIdent, @"SQLNCLI.1");
                m_SQLServerName     = iniFile.IniReadValue(SQLServerSection, SQLServerNameIdent, @"localhost");
                m_SQLNetworkLib     = iniFile.IniReadValue(SQLServerSection, SQLServerNetLibIdent, @"dbnmpntw");
                m_SQLCoreDSName     = iniFile.IniReadValue(SQLServerSection, SQLCoreDSNameIdent, @"A28");
                m_SQLUserName       = iniFile.IniReadValue(SQLServerSection, SQLUserNameIdent, @"A28");
                m_SQLUserPassword   = iniFile.IniReadValue(SQLServerSection, SQLUserPasswordIdent, PasswordA28);
                m_SQLConnStringMask = iniFile.IniReadValue(SQLServerSection, SQLConnStringMaskIdent, SQLConnStringMaskDefault);

                // Converts %s to {0}, {1} and so on in order, e.g. "A=%s;B=%s" becomes
                // "A={0};B=%s" and then "A={0};B={1}".
                if (m_SQLConnStringMask.IndexOf(@"%s") >= 0)
                {
                    int index = 0;
                    int idx = m_SQLConnStringMask.IndexOf(@"%s");
                    while (idx >= 0)
                    {
                        // Rebuilds the string as the text before idx, then "{n}", then the text
                        // after the two-character %s, and increments index for the next
                        // placeholder.
                        m_SQLConnStringMask = String.Format("{0}{1}{2}{3}{4}",
                            m_SQLConnStringMask.Remove(idx),
                            @"{",
                            index++,
                            @"}",
                            m_SQLConnStringMask.Remove(0, idx + 2));
                        idx = m_SQLConnStringMask.IndexOf(@"%s");
                    }
                }                 
            }
            // The mask is re-read from the ini on each call, so the field's converted form is
            // never converted twice; a mask with more than six placeholders makes this Format
            // throw.
            return String.Format(m_SQLConnStringMask, m_SQLProvider, m_SQLServerName, m_SQLCoreDSName, m_SQLUserName, m_SQLUserPassword, m_SQLNetworkLib);
        }
        #endregion
        #region Commands
        private void CheckIniFileLocation()
        {
            if (String.IsNullOrEmpty(m_iniPath))
            {
                throw new FileNotFoundException("Файл Andromeda.ini не найден");
            }
        }
        /// <summary>
        /// The value is written via ToString, so WriteLongWord's uint and WriteInteger's already
        /// formatted string both end up as plain decimal text.
        /// </summary>
        private void IniWriteValue(string section, string key, object value)
        {
            CheckIniFileLocation();
            using (var iniFile = new IniFile(String.Format(@"{0}\Andromeda.ini", m_iniPath)))
            {
                iniFile.IniWriteValue(section, key, value.ToString());
            }
        }
        private string IniReadValue(string section, string key, string defaultValue)
        {
            CheckIniFileLocation();
            using (var iniFile = new IniFile(String.Format(@"{0}\Andromeda.ini", m_iniPath)))
            {
                return iniFile.IniReadValue(section, key, defaultValue);
            }
        }
        public string GetEvManHost()
        {
            return IniReadValue("Network Parameters", "Event Server Host", @"127.0.0.1");
        }

        public int GetEvManPort()
        {
            // A missing key gives 12000, but a present value that is not an integer makes Parse
            // throw FormatException with no fallback.
            return Int32.Parse(IniReadValue("Network Parameters", "Event Server Port", @"12000"));
        }

        public string GetNotificationServerHost()
        {
            return IniReadValue("Network Parameters", "Server Host", @"127.0.0.1");
        }

        public int GetNotificationServerPort()
        {
            return Int32.Parse(IniReadValue("Network Parameters", "Server Port", @"10003"));
        }


        #endregion


        #region Операции с ini файлом

        public void WriteInteger(string section, string key,int value)
        {
            IniWriteValue(section, key, value.ToString());
        }


        public void WriteString(string section, string key, string value)
        {
            IniWriteValue(section, key, value);
        }


        public void WriteLongWord(string section, string key, uint value)
        {
            IniWriteValue(section, key, value);
        }

        /// <summary>
        /// The default is passed as text so a missing key parses back to it; a present value that
        /// is not a number throws.
        /// </summary>
        public int ReadInteger(string section, string key, int defaultValue)
        {
            return Int32.Parse(IniReadValue(section, key, defaultValue.ToString()));
        }
        public string ReadString(string section, string key, string defaultValue)
        {
            return IniReadValue(section, key, defaultValue);
        }

        /// <summary>
        /// A negative or non-numeric stored value throws from UInt32.Parse rather than returning
        /// the default.
        /// </summary>
        public uint ReadLongWord(string section, string key, uint defaultValue)
        {
            return UInt32.Parse(IniReadValue(section, key, defaultValue.ToString()));
        }
        #endregion

    }
}
