/*
 * Enables visual styles and GDI text rendering by default before any form is created.
 */
namespace WinNewRRS_net
{
    internal static class ApplicationConfiguration
    {
            public static void Initialize()
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
            }
    }
}
