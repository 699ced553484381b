using System.ServiceProcess;

namespace ElnoVan
{
    internal static class Program
    {
        /// <summary>
        /// Ponto de entrada principal para o aplicativo.
        /// </summary>
        private static void Main()
        {
            // Runs as a Windows service; there is no console mode here.
            ServiceBase[] ServicesToRun = new ServiceBase[]
            {
                new ElnoVan.ElnoVanService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
