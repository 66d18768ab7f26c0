using System.Windows;

namespace SeldeDor.Views;

/// <summary>
/// Interaction logic for ProductInfoView.xaml
/// </summary>
public partial class ProductInfoView : Window
{
    public ProductInfoView()
    {
        // Builds the window from its XAML, whose content is only an empty Grid.
        InitializeComponent();
    }
}
