using MicroIO.Core.Services;
using System.ComponentModel;

namespace ElnoVan
{
    /// <summary>
    /// Picked up by installutil-style installation; the service name must match
    /// ElnoVanService.ServiceName for the installed service to run this class.
    /// </summary>
    [RunInstaller(true)]
    public class ElnoVanInstaller : CServiceInstaller
    {
        private IContainer components = null;
        public ElnoVanInstaller()
        {
            this.InitializeComponent();
        }

        public override string ServiceName
        {
            get
            {
                // Must stay equal to ElnoVanService.ServiceName.
                return "ElnoVan";
            }
        }

        public override string ServiceDisplayName
        {
            get
            {
                return "InovarSIGE Updater";
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.components = new Container();
        }
    }
}
