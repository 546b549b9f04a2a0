namespace WinNewRRS_net
{
    static class Program
    {
        /// <summary>
        ///  The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // To customize application configuration such as set high DPI settings or default font,
            // see https://aka.ms/applicationconfiguration.
            ApplicationConfiguration.Initialize();
            // FormLogin lives in namespace WinNewRRS, hence the qualified name. The process ends
            // when this form closes.
            Application.Run(new WinNewRRS.FormLogin());
        }
    }
}
