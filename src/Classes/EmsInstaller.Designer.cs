namespace PRINODOR.ExceptionManagement.Classes {
    [System.ComponentModel.RunInstallerAttribute(true)]
    public class EmsInstaller : System.Configuration.Install.Installer {
        private System.Diagnostics.EventLogInstaller EmsInternalEventLogInstaller;
        private System.Diagnostics.EventLogInstaller ApplicationEventLogInstaller;
  
        
        public EmsInstaller() {
            this.InitializeComponent();
            this.EmsInternalEventLogInstaller.Source = "EMS_INTERNAL_EXCEPTIONS";
            this.ApplicationEventLogInstaller.Source = "EMS_APPLICATION_EXCEPTIONS";
        }
        
        private void InitializeComponent() {
            this.EmsInternalEventLogInstaller = new System.Diagnostics.EventLogInstaller();
            this.ApplicationEventLogInstaller = new System.Diagnostics.EventLogInstaller();
            // 
            // EmsInternalEventLogInstaller
            // 
            this.EmsInternalEventLogInstaller.Log = "Application";
            this.EmsInternalEventLogInstaller.Source = "EMS_INTERNAL_EXCEPTIONS";
            // 
            // ApplicationEventLogInstaller
            // 
            this.ApplicationEventLogInstaller.Log = "Application";
            this.ApplicationEventLogInstaller.Source = "EMS_APPLICATION_EXCEPTIONS";
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
                    this.EmsInternalEventLogInstaller,
                    this.ApplicationEventLogInstaller});
        }
    }
}
