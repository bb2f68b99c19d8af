/*
 * Registers the mail-check Windows service at install time, running it as LocalSystem with
 * automatic start and taking its display and service names from the service constants.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

using MqCenCore;

namespace MqMailCheck
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller serviceProcessInstaller;
        private ServiceInstaller serviceInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            serviceProcessInstaller = new ServiceProcessInstaller();
            serviceInstaller = new ServiceInstaller();

            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller.Password = null;
            serviceProcessInstaller.Username = null;

            serviceInstaller.StartType = ServiceStartMode.Automatic;
            serviceInstaller.DisplayName = BRAVOVIOServices.MqMailCheckService.DisplayName;
            serviceInstaller.ServiceName = BRAVOVIOServices.MqMailCheckService.ServiceName;

            Installers.AddRange(new Installer[] { serviceProcessInstaller, serviceInstaller });
        }
    }
}
