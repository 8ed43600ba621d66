/*
 * Declares a file-open dialog whose chosen path is exposed through FilePath.
 */
namespace Telrovik.Models
{
    public interface IDialogService
    {
        string FilePath { get; set; }

        bool OpenFileDialog();
    }
}
