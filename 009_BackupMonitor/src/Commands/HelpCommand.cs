/*
 * Menu command whose action depends on the public type field, which is set before Execute. 1 opens
 * the skin's help resource, 2 runs MessageWindow.exe with /AntiVirus, 3 runs AboutBox.exe, and 5
 * runs Updater.exe. Any other value, including the default -1, opens the skin's support resource.
 * The programs start from the current directory. Any exception from the resource lookup or the
 * launch is caught and ignored, so Execute does not pass it on.
 */
using Shared;
using System;
using System.Diagnostics;

namespace Commands
{
    // Command for accessing help
    public class HelpCommand : CommandBase<HelpCommand>
    {
        // 1=Online help, 2=VirusHelp, 3=about box, 5=Updates, otherwise online support
        public int type = -1;

        public override void Execute(Object parameter)
        {
            try
            {
                if(type == 1)
                {
                    // Process.Start with a single string hands the resource to the shell, which
                    // can resolve it as a file, a program or a URL.
                    Process.Start(SkinSettingsAccess.resourceMap["StringAppHelp"]);
                }
                else if(type == 2)
                {
                    Process virus = new Process();
                    virus.StartInfo.FileName = "MessageWindow.exe";
                    virus.StartInfo.Arguments = "/AntiVirus";
                    virus.StartInfo.WorkingDirectory = System.Environment.CurrentDirectory;
                    virus.Start();
                }
                else if(type == 3)
                {
                    Process virus = new Process();
                    virus.StartInfo.FileName = "AboutBox.exe";
                    virus.StartInfo.WorkingDirectory = System.Environment.CurrentDirectory;
                    virus.Start();
                }
                else if(type == 5)
                {
                    Process virus = new Process();
                    virus.StartInfo.FileName = "Updater.exe";
                    virus.StartInfo.WorkingDirectory = System.Environment.CurrentDirectory;
                    virus.Start();
                }
                else
                {
                    Process.Start(SkinSettingsAccess.resourceMap["StringAppSupport"]);
                }
            }
            catch (Exception) {}
        }

        public override Boolean CanExecute(Object parameter)
        {
            return true;
        }
    } // class HelpCommand
}// namespace Commands
