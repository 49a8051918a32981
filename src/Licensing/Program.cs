namespace Licensing
{
    internal static class Program
    {
        /// <summary>
        /// Only applies process-wide Windows Forms display settings; these must run before any
        /// window or control is created.
        /// </summary>
        public static void Main()
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
        }
    }
}
