namespace Licensing
{
    internal static class Program
    {
        /// <summary>
        /// Applies process-wide Windows Forms display settings, which must run before any window
        /// or control is created, then runs the main window.
        /// </summary>
        [System.STAThread]
        public static void Main()
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
            System.Windows.Forms.Application.Run(new WebViewForm());
        }
    }
}
