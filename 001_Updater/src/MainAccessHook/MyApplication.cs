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
            // and quits. Exit code 1 means an update was found (009 reads it), so the other ends
            // give 0.
            using (new Mutex(true, "Updater", out createdNew))
            {
                if (!createdNew)
                {
                    Environment.Exit(0);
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
            Environment.Exit(0);
        }
    }
}
