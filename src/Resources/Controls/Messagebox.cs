using System.Windows;

namespace Telrovik.Resources.Controls
{
    /// <summary>
    /// Shows a message with the icon of its type.
    /// </summary>
    public static class Messagebox
    {
        public enum MessageType
        {
            Error,
            Information,
            ConfirmationWithYesNo
        }

        public static MessageBoxResult Show(string title, string text, MessageBoxButton button, MessageType type)
        {
            var image = type == MessageType.Error ? MessageBoxImage.Error
                : type == MessageType.Information ? MessageBoxImage.Information : MessageBoxImage.Question;
            return MessageBox.Show(text, title, button, image);
        }
    }
}
