using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BackupSettings.Shared
{
        /// <summary>
        /// This control should only allow numbers to be input.
        /// </summary>
        public class NumberTextBox : System.Windows.Controls.TextBox
        {
            #region Constructors

            /// <summary>
            /// static ctor
            /// </summary>
            static NumberTextBox()
            {
                // Register for the Pasting event 
                EventManager.RegisterClassHandler(typeof(NumberTextBox), DataObject.PastingEvent, new DataObjectPastingEventHandler((sender,e)=>
                {
                    // An invalid paste is not cancelled. Its data is swapped for empty text, so
                    // the paste goes ahead and inserts nothing.
                    if (!IsDataValid(e.DataObject))
                    {
                        DataObject dataObject = new DataObject();
                        dataObject.SetText(string.Empty);
                        e.DataObject = dataObject;
                        e.Handled = false;
                    }
                }));
            }//static

            #endregion Constructors

            #region Protected Methods
            
            /// <summary>
            /// Called when something is dropped on the control.  In this case, if the data
            /// that is being dropped is non-numeric, then we don't allow the drop.
            /// </summary>
            /// <param name="e">The drag event args such as the data and drop effects.</param>
            protected override void OnDrop(DragEventArgs e)
            {
                // Marking the event handled stops the base drop from inserting non-numeric data.
                e.Handled = !IsDataValid(e.Data);
                base.OnDrop(e);
            }

            /// <summary>
            /// Called when the user drags something over this textbox.  The purpose here is to show the user that the
            /// control they are dragging to won't allow the drop if the input is not valid.
            /// </summary>
            /// <param name="e">The drag event arguments.</param>
            protected override void OnDragOver(DragEventArgs e)
            {
                // Effects None makes the cursor show that the drop is refused.
                if (!IsDataValid(e.Data))
                {
                    e.Handled = true;
                    e.Effects = DragDropEffects.None;
                }

                base.OnDragOver(e);
            }

            #endregion Protected Methods

            #region Private Methods

            /// <summary>
            /// Checks if the data that is being pasted in is valid.  In this case, valid input is
            /// positive numbers.  If it is not valid input then the event args are captured
            /// and the data is ignored.
            /// </summary>
            /// <param name="data">The data to validate.</param>
            private static bool IsDataValid(IDataObject data)
            {
                // by default the incoming data is bad.
                bool isValidInput = false;
                // Null data, and text that is empty or only whitespace, fail. The text must parse
                // as an int greater than zero. "42", " 42 " and "+7" pass, while "0", "-5", "12.5"
                // and anything above int.MaxValue fail.
                if (data != null)
                {
                    // If the clipboard contains text then make sure
                    // it is valid input.
                    string pastedText = data.GetData(DataFormats.Text) as string;
                    if (!string.IsNullOrEmpty(pastedText?.Trim()))
                    {
                        // TryParse always overwrites this starting value.
                        int value = -1;
                        // Make sure the incoming data is a positive number.
                        if (int.TryParse(pastedText, out value) && value > 0)
                        {
                            isValidInput = true;
                        }
                    }
                }
                return isValidInput;
            }//isValidData

        #endregion Private Methods

        #region Protected Methods

        /// <summary>
        /// Determines what key is being pressed, and if it is valid input
        /// then the event is ignored.  If it is not valid input then the event
        /// args are captured and the data is ignored.
        /// </summary>
        /// <param name="e">The event arguments which contain the data input.</param>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // verify the input is valid
            if ((e.Key < Key.D0 || e.Key > Key.D9) &&
                (e.Key < Key.NumPad0 || e.Key > Key.NumPad9) &&
                e.Key != Key.Back)
            {
                // used to tell the textbox to ignore this entry
                e.Handled = true;
            }
        }//onkeydown

        #endregion Protected Methods
    }//class
}//ns
