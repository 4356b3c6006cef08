using System;
using System.Windows.Forms;

namespace RevLampSettingTool
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            using (AddEngineRpmWindow window = new AddEngineRpmWindow())
            {
                if (window.ShowDialog() == DialogResult.OK)
                {
                    Console.Out.WriteLine(window.EngineRpm);
                }
            }
        }
    }
}
