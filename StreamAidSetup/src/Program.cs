using System;
using System.Windows.Forms;

// The setup program's start. The wizard reads its own --preview-* switches.
static class Program
{
    [STAThread]
    static void Main()
    {
        Product.EnableModernTls();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Wizard());
    }
}
