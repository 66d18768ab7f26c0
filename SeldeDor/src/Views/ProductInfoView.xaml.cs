using System.Collections.Generic;
using System.Windows;
using SeldeDor.Models;

namespace SeldeDor.Views;

/// <summary>
/// Interaction logic for ProductInfoView.xaml
/// </summary>
public partial class ProductInfoView : Window
{
    public ProductInfoView()
    {
        // Builds the window from its XAML, which lists the title and value pairs of each product
        // in its DataContext.
        InitializeComponent();
    }

    /// <summary>
    /// Shows the data of the selected products, one block of title and value pairs each.
    /// </summary>
    public static void ShowProducts(List<List<ProductDataItem>> products)
    {
        new ProductInfoView { Title = Properties.Resources.Str_ProductInformationDialog_Title, DataContext = products }.ShowDialog();
    }
}
