using System;
using System.Threading;
using MessageWindow;

namespace MainAccessHook
{
    public class MyApplication
    {
        /// <summary>
        /// overriding main start routine to call the actual app if not already running
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            bool createdNew = true;
            // The named mutex is held for the whole Run, so a second instance finds createdNew
            // false and exits with code 1.
            using (Mutex mutex = new Mutex(true, "MessageWindow", out createdNew))
            {
                if (!createdNew)
                    Environment.Exit(1);

                {
                    try
                    {
                        // create and run the app
                        var app = new MessageWindow.App();
                        app.InitializeComponent();
                        app.Run();
                    }
                    catch (System.Exception ) { }
                }
            }
            // Exits with code 1 on normal close too.
            Environment.Exit(1);

        }

    }
}
