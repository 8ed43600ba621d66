/*
 * Shows an open-file dialog filtered to .enc2 files; on confirmation it stores the chosen path in
 * FilePath and returns true, otherwise it leaves FilePath unchanged and returns false.
 */
using Telrovik.Models;
using Microsoft.Win32;

namespace Telrovik.ViewModels
{
    public class DialogService : IDialogService
    {
        public string FilePath { get; set; }

        public bool OpenFileDialog()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "enc2 files (*.enc2)|*.enc2"
            };
            if (openFileDialog.ShowDialog() == true)
            {
                FilePath = openFileDialog.FileName;
                return true;
            }
            return false;        
        }
    }
}
