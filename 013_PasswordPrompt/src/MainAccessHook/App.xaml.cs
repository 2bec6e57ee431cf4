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

            // Named, initially owned mutex. A second copy exits with code 1 before showing any
            // window.
            using (Mutex mutex = new Mutex(true, "PasswordPrompt", out firstInstance))
            {
                if (!firstInstance)
                {
                    Environment.Exit(1);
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

            // The exit code is 1 on every path, including after exceptions swallowed above.
            Environment.Exit(1);
        }
    }
}
