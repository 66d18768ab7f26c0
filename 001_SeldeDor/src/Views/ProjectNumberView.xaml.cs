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
        private void ButtonClick(object sender, RoutedEventArgs e)
        
            {
            // Closes the dialog so ShowDialog returns true; throws if not shown modally.
            DialogResult = true;
        }
    }
}
