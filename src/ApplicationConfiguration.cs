using System.Windows.Forms;

namespace EvvaNo
{
    // net48 has no Windows Forms source generator, so this is the part of it that Main calls.
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
