namespace MainAccessHook
{
    using System;
    using System.Security.Principal;
    using System.Threading;

    using PasswordPrompt;

    public class MyApplication
    {
        [STAThread]
        public static void Main(string[] args)
        {
            bool firstInstance;

            // Named, initially owned mutex. A second copy exits with code 0 (not unlocked) before
            // showing any window.
            using (Mutex mutex = new Mutex(true, "PasswordPrompt", out firstInstance))
            {
                if (!firstInstance)
                {
                    Environment.Exit(0);
                }

                try
                {
                    PasswordPrompt.App app = new PasswordPrompt.App();

                    app.InitializeComponent();
                    app.Run();
                }
                catch (Exception)
                { }
            }

            // Reached only after an exception swallowed above: 0, as 007 and 008 read any other
            // code as unlocked.
            Environment.Exit(0);
        }
    }
}
