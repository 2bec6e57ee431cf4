using System.Windows.Controls;
using System.Windows.Input;

namespace LicenseAgreement
{
    /// <summary>
    /// One of the five boxes of the activation code (upper case, MaxLength 5 in the XAML): a full
    /// box moves on to the next one, and every change checks the code again.
    /// </summary>
    public class AutoTabTextBox : TextBox
    {
        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);

            if (MainWindow.Inst != null)
                MainWindow.Inst.isValidActivationCode();

            if (IsKeyboardFocusWithin && MaxLength > 0 && Text.Length == MaxLength)
                MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }
    }
}
