using SeldeDor.Properties;
using System.Windows;

namespace SeldeDor
{
    /// <summary>
    /// The plug-in's message boxes. Show(string) and ShowError(string) name no WPF type in their
    /// signatures, so their many callers need WPF only when a message is really shown.
    /// </summary>
    public static class ObneraMessage
    {
        /// <summary>
        /// Shows an information message; true when it was closed with OK.
        /// </summary>
        public static bool Show(string message)
        {
            return Show(message, MessageBoxImage.Information) == MessageBoxResult.OK;
        }

        public static MessageBoxResult Show(string message, MessageBoxImage image)
        {
            return MessageBox.Show(message, Resources.Str_InsertDialog_Title, MessageBoxButton.OK, image);
        }

        public static void ShowError(string message)
        {
            Show(message, MessageBoxImage.Error);
        }
    }
}
