using System;
using System.Threading;

namespace MainAccessHook
{
    public class MyApplication
    {
        [STAThread]
        public static void Main(string[] args)
        {
            bool createdNew = true;
            // The named mutex is held for the whole run, so a second launch gets createdNew false
            // and quits.
            using (new Mutex(true, "Updater", out createdNew))
            {
                if (!createdNew)
                {
                    Environment.Exit(1);
                }
                try
                {
                    Updater.App app = new Updater.App();
                    app.InitializeComponent();
                    app.Run();
                }
                catch (Exception)
                {
                }
            }
            Environment.Exit(1);
        }
    }
}
