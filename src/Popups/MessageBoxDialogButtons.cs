namespace Paprika.Popups
{
	/// <summary>
	/// The button that closed a MessageBoxDialog.
	/// </summary>
	public enum MessageBoxDialogButtons { FirstButton, SecondButton, CancelButton }
}
