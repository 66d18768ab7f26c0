using System.Windows;
using System.Windows.Controls;

namespace SeldeDor.Views
{
    /// <summary>
    /// Interaction logic for ProjectNumberView.xaml
    /// </summary>
    public partial class ProjectNumberView : Window
    {
        public ProjectNumberView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Asks for the project number; null when the dialog is closed without OK.
        /// </summary>
        public static string AskProjectNumber()
        {
            var view = new ProjectNumberView { Title = Properties.Resources.Str_ProjectNumberDialog_Title };
            view.label.Content = Properties.Resources.Str_BOM_External_PromptForProjectNumber;
            return view.ShowDialog() == true ? view.textBox.Text : null;
        }
        private void ButtonClick(object sender, RoutedEventArgs e)
        {
            // Closes the dialog so ShowDialog returns true; throws if not shown modally.
            DialogResult = true;
        }
    }
}
