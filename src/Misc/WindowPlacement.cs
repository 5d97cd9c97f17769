/*
 * Saves a window's Win32 placement as XML text and applies it again later. GetPlacement asks
 * user32 for the WINDOWPLACEMENT and serializes it with the shared XmlSerializer. SetPlacement
 * deserializes that text, resets the length, flags and show state, and hands the result back to
 * user32. The struct's sequential layout lets it be passed to both native calls by reference.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Paprika.Misc
{
    /// <summary>
    /// The Win32 WINDOWPLACEMENT structure.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct WINDOWPLACEMENT
    {
        public int Length;
        public int Flags;
        public int ShowCmd;
        public POINT MinPosition;
        public POINT MaxPosition;
        public RECT NormalPosition;
    }

    /// <summary>
    /// Reads and restores a window's placement (position, size, maximized state) as XML text.
    /// </summary>
    public static class WindowPlacement
    {
        private const int SW_SHOWNORMAL = 1;
        private const int SW_SHOWMINIMIZED = 2;

        [DllImport("user32.dll")]
        private static extern bool SetWindowPlacement(IntPtr hWnd, [In] ref WINDOWPLACEMENT lpwndpl);

        [DllImport("user32.dll")]
        private static extern bool GetWindowPlacement(IntPtr hWnd, out WINDOWPLACEMENT lpwndpl);

        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(WINDOWPLACEMENT));

        /// <summary>
        /// Restores a placement written by GetPlacement. Empty or unreadable text is ignored, and a
        /// minimized window comes back in its normal state.
        /// </summary>
        public static void SetPlacement(IntPtr windowHandle, string placementXml)
        {
            if (string.IsNullOrEmpty(placementXml))
            {
                return;
            }

            // XmlSerializer reports malformed text as InvalidOperationException, so unreadable
            // text leaves the window where it is.
            try
            {
                WINDOWPLACEMENT placement;
                using (var reader = new StringReader(placementXml))
                {
                    placement = (WINDOWPLACEMENT)serializer.Deserialize(reader);
                }
                // Length is set to the struct's marshalled size instead of being taken from the
                // text, because SetWindowPlacement expects that size there.
                placement.Length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
                placement.Flags = 0;
                // A saved SW_SHOWMINIMIZED (2) becomes SW_SHOWNORMAL (1). Any other show command,
                // such as maximized, passes through unchanged.
                placement.ShowCmd = (placement.ShowCmd == SW_SHOWMINIMIZED ? SW_SHOWNORMAL : placement.ShowCmd);
                SetWindowPlacement(windowHandle, ref placement);
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Returns the text SetPlacement reads. Length and Flags are written too, but SetPlacement
        /// overwrites both.
        /// </summary>
        public static string GetPlacement(IntPtr windowHandle)
        {
            WINDOWPLACEMENT placement;
            GetWindowPlacement(windowHandle, out placement);

            var builder = new StringBuilder();
            using (var writer = XmlWriter.Create(builder))
            {
                serializer.Serialize(writer, placement);
            }
            return builder.ToString();
        }
    }
}
