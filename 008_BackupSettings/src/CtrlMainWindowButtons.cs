namespace BackupSettings
{
	/// <summary>
	/// The layouts of the Next/Back buttons at the bottom of the main window, as the values
	/// MainWindowBindingSettings.IsDoneButton takes.
	/// </summary>
	public static class CtrlMainWindowButtons
	{
		public static class ButtonsType
		{
			/// <summary>
			/// Next and Back, the wizard going on to the following page.
			/// </summary>
			public const int Previous = (int)MainWindowBindingSettings.DoneButtonType.Next;
			/// <summary>
			/// Done with Back, an edit that returns to the job list.
			/// </summary>
			public const int Done = (int)MainWindowBindingSettings.DoneButtonType.WithBack;
		}
	}
}
