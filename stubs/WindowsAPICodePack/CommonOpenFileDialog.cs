// Stand-in for Microsoft.WindowsAPICodePack.Dialogs (the Windows API Code Pack's file dialogs):
// the folder picker the program calls, handed on to the Windows Forms folder browser.
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult { Ok = 1, Cancel = 2 }

    /// <summary>
    /// Picks a folder. The Windows Forms folder browser picks existing folders (it can make new
    /// ones) and keeps no recently used list, so the Ensure* and AddToMostRecentlyUsedList
    /// options are taken and have no effect.
    /// </summary>
    public class CommonOpenFileDialog
    {
        public bool IsFolderPicker { get; set; }

        public bool AddToMostRecentlyUsedList { get; set; }

        public bool EnsurePathExists { get; set; }

        public bool EnsureFileExists { get; set; }

        public bool EnsureValidNames { get; set; }

        /// <summary>
        /// The chosen folder.
        /// </summary>
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                    return CommonFileDialogResult.Cancel;
                FileName = dialog.SelectedPath;
                return CommonFileDialogResult.Ok;
            }
        }
    }
}
