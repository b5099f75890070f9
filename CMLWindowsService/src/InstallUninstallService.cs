/*
 * Installs or removes this executable as a Windows service and describes how it is registered.
 * SelfInstaller passes the running assembly's path to ManagedInstallerClass, which runs installer
 * classes marked RunInstaller(true), here ProjectInstaller. That installer registers the service
 * under the NetworkService account with automatic start.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Reflection;
using System.ComponentModel;


namespace CMLWindowsService
{   
    public static class SelfInstaller
    {
        private static readonly string m_exeName = Assembly.GetExecutingAssembly().Location;
        private static NLog.Logger logger = NLog.LogManager.GetLogger("CMLWindowsService");
        public static bool InstallService()
        {
            try
            {
                ManagedInstallerClass.InstallHelper(new string[] { m_exeName });

                logger.Info("Служба успешно установлена");
                return true;
            }
            catch (Exception ex)
            {
                // Failures are logged and turned into false rather than rethrown, so callers only
                // see the returned flag.
                logger.Error("{0} {1}: {2}", ex.TargetSite.Name, ex.GetType().ToString(), ex.Message);
                return false;
            }
        }

        public static bool UninstallService()
        {
            try
            {
                // The /u switch makes InstallHelper run the same installers in uninstall mode.
                ManagedInstallerClass.InstallHelper(new string[] { "/u", m_exeName });

                logger.Info("Служба успешно удалена");
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("{0} {1}: {2}", ex.TargetSite.Name, ex.GetType().ToString(), ex.Message);
                return false;
            }

        }

    }  


    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Освободить все используемые ресурсы
        /// </summary>
        /// <param name="disposing">
        /// Истина, если управляемые ресурсы должны быть освобождены
        /// </param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// With the NetworkService account the null user name and password are not used, so
        /// installation asks for no credentials.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = ServiceAccount.NetworkService;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.Description = "Источник событий для Центра Охраны, основанный на протоколе CML";
            this.serviceInstaller1.DisplayName = "CML Event Source";
            this.serviceInstaller1.ServiceName = "CML Event Source Service";
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new Installer[] {
                this.serviceProcessInstaller1,
                this.serviceInstaller1});
        }

        private IContainer components = null;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;
    }
}
