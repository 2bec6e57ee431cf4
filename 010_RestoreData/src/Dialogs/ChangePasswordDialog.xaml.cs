/*
 * A modal dialog where the user types a new password twice. It accepts the password only once it
 * meets a minimum length and both boxes match. Before the controls are built, the constructor
 * reads a minimum length and an enhanced-PIN switch from a machine policy registry key. Each edit
 * of the first box is checked for characters the policy forbids, and forbidden input is rolled
 * back to the last accepted text. Accepted input is scored into a strength label and colour. Both
 * boxes update IsPasswordMatch, and its setter enables or disables the OK button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using System.Windows.Media;
using RestoreData.Resources;
using Microsoft.Win32;


namespace  RestoreData.Dialogs
{
    public partial class ChangePasswordDialog :  Window
    {
        /// <summary>
        /// Strength label shown to the user, from "None" to "Excellent". It is set to the empty
        /// string whenever the first password is shorter than mGpPasswordMinimum.
        /// </summary>
        public static readonly DependencyProperty PasswordStrengthProperty =
            DependencyProperty.Register("PasswordStrength", typeof(string), typeof(ChangePasswordDialog));
        public string PasswordStrength
        {
            get { return (string)GetValue(PasswordStrengthProperty); }
            set { SetValue(PasswordStrengthProperty, value); }
        }


        /// <summary>
        /// Brush for the strength label. It is assigned only for scores 1 to 6, so a score of 0 or
        /// a too-short password leaves the previous brush in place.
        /// </summary>
        public static readonly DependencyProperty PasswordStrengthColorProperty =
            DependencyProperty.Register("PasswordStrengthColor", typeof(SolidColorBrush), typeof(ChangePasswordDialog));
        public SolidColorBrush PasswordStrengthColor
        {
            get { return (SolidColorBrush)GetValue(PasswordStrengthColorProperty); }
            set { SetValue(PasswordStrengthColorProperty, value); }
        }


        /// <summary>
        /// True only when the two boxes hold equal text of at least the minimum length. It starts
        /// false, so OK is disabled until both entries agree.
        /// </summary>
        public static readonly DependencyProperty IsPasswordMatchProperty =
            DependencyProperty.Register("IsPasswordMatch", typeof(bool), typeof(ChangePasswordDialog), new PropertyMetadata(false));
        public bool IsPasswordMatch
        {
            get { return (bool)GetValue(IsPasswordMatchProperty); }
            set { SetValue(IsPasswordMatchProperty, value);
                  // WPF bindings and direct SetValue calls skip this CLR wrapper, so btnOk follows
                  // the value only when it is assigned through this property, as both
                  // PasswordChanged handlers do.
                  btnOk.IsEnabled = (value == true) ? true : false;
            }
        }

        /// <summary>
        /// One-shot flag that makes pbPassword_PasswordChanged skip the event raised by its own
        /// rollback of the text; the next real edit clears it.
        /// </summary>
        private bool mIgnoreChange = false;
        /// <summary>
        /// Text of the first box after the last edit that passed CheckInvalidCharacter; a rejected
        /// edit is rolled back to this value.
        /// </summary>
        private string mLastValidPassword = string.Empty;
        private static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
        /// <summary>
        /// Defaults to true, so when the policy value is absent CheckInvalidCharacter rejects
        /// nothing.
        /// </summary>
        private bool mGpIsEnhancedPin = true;
        /// <summary>
        /// Default minimum length; ReadGroupPolicyPasswordRequirements can only raise it, never
        /// lower it.
        /// </summary>
        private int  mGpPasswordMinimum = 8;

        public ChangePasswordDialog()
        {
            this.Owner = Application.Current.MainWindow;
            // Reading policy before InitializeComponent means the minimum and enhanced-PIN values
            // are already set by the time the password boxes exist and their handlers can run.
            ReadGroupPolicyPasswordRequirements();
            InitializeComponent();
            this.DataContext = this;
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            // For a dialog opened with ShowDialog, this value becomes ShowDialog's return value,
            // which the caller uses to tell OK from Cancel.
            this.DialogResult = true;
            this.Close();
        }
        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        #region PasswordBox Changed Event Handlers
        /// <summary>
        /// The order is: skip the self-raised event, reject forbidden input, record the accepted
        /// text, then re-score and re-match only when the length reaches the minimum.
        /// </summary>
        private void pbPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (mIgnoreChange == true)
            {
                mIgnoreChange = false;
                return;
            }
            else if (CheckInvalidCharacter())
            {
                // The flag must be set before restoring so the nested event is ignored. The
                // restored text differs from the current text, so that event always fires.
                mIgnoreChange = true;

                // Get rid of the characters that were just added...restore the last accepted text
                pbPassword.Password = mLastValidPassword;

                // This places the caret after the restored text.
                SetSelection(pbPassword, pbPassword.Password.Length, 0);
                // Audible cue for the rejected keystroke: 5000 Hz for 250 ms. The call blocks the
                // UI thread for that time.
                Console.Beep(5000, 250);
                return;
            }


            // Saved before the length check, so short but valid text is still the rollback point
            // for a later forbidden character.
            mLastValidPassword = pbPassword.Password;

            // With the minimum at 8, "abc12" (5 chars) clears the label and forces no match, while
            // "abc12345" is scored and compared with pbVerify.
            if (pbPassword.Password.Length >= mGpPasswordMinimum)
            {
                CheckPasswordStrength();
                IsPasswordMatch = pbPassword.Password.Equals(pbVerify.Password) ? true : false;
            }
            else
            {
                IsPasswordMatch = false;
                PasswordStrength = string.Empty;
            }
        }
        /// <summary>
        /// PasswordBox has no public caret API, so this calls its non-public instance Select(start,
        /// length) through reflection. If that method is not found, GetMethod returns null and
        /// Invoke throws.
        /// </summary>
        private void SetSelection(PasswordBox passwordBox, int start, int length)
        {
            passwordBox.GetType().GetMethod("Select",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic)
                .Invoke(passwordBox, new object[] { start, length });
        }

        /// <summary>
        /// Compares against the first box's current text, so typing in either box can turn the
        /// match on. Because equal strings have equal length, checking only pbVerify's length is
        /// enough.
        /// </summary>
        private void pbVerify_PasswordChanged(object sender, RoutedEventArgs e)
        {
            bool isMatched = (pbVerify.Password.Length >= mGpPasswordMinimum 
                          &&  pbVerify.Password.Equals(pbPassword.Password)) ? true : false ;
            IsPasswordMatch = isMatched;
        }
        #endregion

        /// <summary>
        /// Returns true when the current text holds a forbidden character. Nothing is forbidden
        /// unless policy turned enhanced PIN off. Then any digit, any listed symbol, or a lowercase
        /// letter in text without whitespace is rejected. The symbol list goes to IndexOfAny as
        /// plain characters, not as a regex, so its brackets, backslash, quotes and hyphen count as
        /// symbols too.
        /// </summary>
        private bool CheckInvalidCharacter()
        {
            // First Ensure no banned characters in Password
            if (mGpIsEnhancedPin == false)
            {
                // Searches for number (0-9)
                if (pbPassword.Password.IndexOfAny("0123456789".ToCharArray()) != -1)
                {
                    return true;
                }

                // Searches for special character
                if (pbPassword.Password.IndexOfAny(@"[!@#$%^&*()_+=\[{\]};:<>|./?,\\'""-]".ToCharArray()) != -1)
                {
                    return true;
                }

                // Regex searches for Lowercase
                if (Regex.IsMatch(pbPassword.Password, @"
                                      ^              # Match the start of the string
                                       (?=.*\p{Ll})  # Positive lookahead assertion, is true when there is a non-letter
                                       \S{1,}        # At least 1 non whitespace characters
                                      $              # Match the end of the string
                                     ", RegexOptions.IgnorePatternWhitespace))
                {
                    return true;
                }
            }
            return false;
        }
        private void CheckPasswordStrength()
        {
            // Adds one point each for a digit, a listed symbol, an uppercase letter and a
            // lowercase letter, plus one point at 12 characters and another at 16, for a score
            // from 0 to 6. The letter regexes require the whole text to be free of whitespace, so
            // a password with a space earns no letter points.
            int strengthLevel = 0;

            // Searches for number (0-9)
            if (pbPassword.Password.IndexOfAny("0123456789".ToCharArray()) != -1)
            {
                strengthLevel++;
            }

            // Searches for special character
            if (pbPassword.Password.IndexOfAny(@"[!@#$%^&*()_+=\[{\]};:<>|./?,\\'""-]".ToCharArray()) != -1)
            {
                strengthLevel++;
            }
            
            // Regex searches for Uppercase
            if (Regex.IsMatch(pbPassword.Password, @"
                                      ^              # Match the start of the string
                                       (?=.*\p{Lu})  # Positive lookahead assertion, is true when there is a non-letter
                                       \S{1,}        # At least 1 non whitespace characters
                                      $              # Match the end of the string
                                     ", RegexOptions.IgnorePatternWhitespace))
            {
                strengthLevel++;
            }

            // Word must contain at least one lower case character
            if (Regex.IsMatch(pbPassword.Password, @"
                                      ^              # Match the start of the string
                                       (?=.*\p{Ll})  # Positive lookahead assertion, is true when there is a non-letter
                                       \S{1,}        # At least 1 non whitespace characters
                                      $              # Match the end of the string
                                     ", RegexOptions.IgnorePatternWhitespace))
            {
                strengthLevel++;
            }

            // The two length checks stack: a 16-character password earns 2 points here, and a
            // 13-character one earns 1.
            if (pbPassword.Password.Length >= 12)
            {
                strengthLevel++;
            }
            if (pbPassword.Password.Length >= 16)
            {
                strengthLevel++;
            }

            // Worked example: "Password1!" (10 chars) scores digit + symbol + upper + lower = 4,
            // giving "Very Good" in blue. "abcdefghijklmnop" (16 chars) scores lower + 12 + 16 =
            // 3, giving "Good" in green.
            switch (strengthLevel)
            {
                case 0:
                    // Possible only for text with no digit, listed symbol or counted letter, such
                    // as eight spaces. The brush is not changed here.
                    PasswordStrength = "None";
                    break;

                case 1:
                    PasswordStrength = "Weak";
                    PasswordStrengthColor = new SolidColorBrush(Colors.Red);
                    break;

                case 2:
                    PasswordStrength = "Fair";
                    PasswordStrengthColor =  new SolidColorBrush(Colors.DarkOrange);
                    break;

                case 3:
                    PasswordStrength = "Good";
                    PasswordStrengthColor = new SolidColorBrush(Colors.Green);
                    break;

                case 4:
                    PasswordStrength = "Very Good";
                    PasswordStrengthColor = new SolidColorBrush(Colors.Blue);
                    break;

                case 5:
                    PasswordStrength = "Great";
                    PasswordStrengthColor = new SolidColorBrush(Colors.Blue);
                    break;

                case 6:
                    PasswordStrength = "Excellent";
                    PasswordStrengthColor = new SolidColorBrush(Colors.Blue);
                    break;

                default:
                    break;
            }
        }

        private void ReadGroupPolicyPasswordRequirements()
        {
            // The key is read from HKEY_LOCAL_MACHINE. If it or a value is missing, the defaults
            // set in the field initializers stay in effect.
            const string configModePath = @"SOFTWARE\Policies\Microsoft\FVE";

            try
            {
                // Opened read-only. OpenSubKey returns null when the key does not exist, and that
                // case skips both reads.
                RegistryKey configKey = Registry.LocalMachine.OpenSubKey(configModePath, false);

                if (configKey != null)
                {
                    try
                    { 
                        object minPin = configKey.GetValue("MinimumPIN");
                        if (minPin != null)
                        {
                            // The value is only ever raised. A policy of 6 keeps the minimum at 8,
                            // and a policy of 10 raises it to 10. A value stored as a non-DWORD
                            // type makes the cast throw, and the catch below logs it.
                            if ((Int32)minPin > mGpPasswordMinimum)
                                mGpPasswordMinimum = (Int32)minPin;
                        }
                    }
                    catch (Exception exc)
                    {
                        // Each value has its own try block, so a bad MinimumPIN entry does not
                        // stop UseEnhancedPin from being read.
                        MainWindow.Instance.mAppLog.LogError("ReadGroupPolicyPasswordRequirements: MinimumPIN exception error=" + exc.Message);
                    }
                    try
                    {
                        object enhancedPin = configKey.GetValue("UseEnhancedPin");
                        if (enhancedPin != null)
                        {
                            // Only a DWORD of exactly 1 keeps enhanced PIN on; any other number
                            // turns character filtering on in CheckInvalidCharacter.
                            mGpIsEnhancedPin = ((Int32)enhancedPin == 1);
                        }
                    }
                    catch (Exception exc)
                    {
                        MainWindow.Instance.mAppLog.LogError("ReadGroupPolicyPasswordRequirements: UseEnhancedPin exception error=" + exc.Message);
                    }
                 }
            }
            catch (Exception exc)
            {
                MainWindow.Instance.mAppLog.LogError("ReadGroupPolicyPasswordRequirements: Exception error=" + exc.Message);
            }
        }
        private void Window_MouseMove(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove works only while the left mouse button is pressed, and the
            // MouseButtonEventArgs parameter means this handler is attached to a mouse-button
            // event, not MouseMove.
            base.OnMouseLeftButtonDown(e);
            // Allows Dragging of Borderless Window
            this.DragMove();
        }
    }
}
