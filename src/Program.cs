using System;
using System.Windows.Forms;

namespace GoogleSpeech2
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Form1 form = new Form1();
            Application.Run(form);
            // With --file the form closes itself, so its result goes to the caller here.
            Console.WriteLine(form.JsonOutput);
        }
    }
}
