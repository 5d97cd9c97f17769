namespace Paprika.Misc
{
	/// <summary>
	/// A Win32 window message id, as a window's message hook receives it.
	/// </summary>
	internal enum WM
	{
	}
}
