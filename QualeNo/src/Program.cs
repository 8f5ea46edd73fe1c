using System.ServiceProcess;

namespace QualeNo
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {

#if DEBUG
            System.Diagnostics.Debugger.Launch();
#endif
          
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new QualeNo()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
