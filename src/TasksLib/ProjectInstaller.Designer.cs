using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace TasksLib
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        #region Componente

        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;

        #endregion

        #region Constructor

        public ProjectInstaller()
        {
            InitializeComponent();

            serviceInstaller1.ServicesDependedOn = ["MSSQL$NORTEDOR"];
        }

        #endregion

        #region Dispose

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #endregion

        #region Initialize component

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1        = new System.ServiceProcess.ServiceInstaller();

            this.serviceProcessInstaller1.Account  = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            this.serviceInstaller1.ServiceName = "Nexus Tasks Service";
            this.serviceInstaller1.StartType   = ServiceStartMode.Automatic;

            this.Installers.AddRange([
                this.serviceProcessInstaller1,
                this.serviceInstaller1]);
        }

        #endregion
    }
}
