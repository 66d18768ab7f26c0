using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SeldeDor.Models;

namespace SeldeDor.Views
{
    /// <summary>
    /// Interaction logic for InsertDialogView.xaml: the product choice of the insert command.
    /// </summary>
    public partial class InsertDialogView : Window
    {
        private readonly List<ProductFamily> families;

        public InsertDialogView(List<ProductFamily> families)
        {
            InitializeComponent();
            this.families = families;
            Title = Properties.Resources.Str_InsertDialog_Title;
            label.Content = Properties.Resources.Str_InsertDialog_TextLabel;
            notFoundText.Text = Properties.Resources.Str_InsertDialog_ProductsNotFound;
            insertButton.Content = Properties.Resources.Str_InsertDialog_InserButtonText;
            cancelButton.Content = Properties.Resources.Str_InsertDialog_CancelButtonText;
            // The order of these entries must match the cases of IsOfSelectedType: 0 accessories,
            // 1 cables, 2 indoor mats, 3 outdoor mats.
            productTypeComboBox.ItemsSource = new[]
            {
                Properties.Resources.Str_InsertDialog_ProductTypeAccessories,
                Properties.Resources.Str_InsertDialog_ProductTypeHeatingCables,
                Properties.Resources.Str_InsertDialog_ProductTypeHeatingMatsIndoor,
                Properties.Resources.Str_InsertDialog_ProductTypeHeatingMatsOutdoor
            };
            productTypeComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Lets the user choose a family; null when the dialog is cancelled.
        /// </summary>
        public static ProductFamily ChooseProduct(List<ProductFamily> families)
        {
            var view = new InsertDialogView(families);
            // ShowDialog returns a nullable bool. Only true yields a family; closing the window
            // yields null.
            return view.ShowDialog() == true ? view.productListBox.SelectedItem as ProductFamily : null;
        }

        private void ProductTypeSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var shownFamilies = families.Where(IsOfSelectedType).ToList();
            productListBox.ItemsSource = shownFamilies;
            notFoundText.Visibility = shownFamilies.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private bool IsOfSelectedType(ProductFamily family)
        {
            switch (productTypeComboBox.SelectedIndex)
            {
                case 0:
                    return family.ProductType == EProductType.Accessory.ToString();
                case 1:
                    return family.IsCableProduct();
                case 2:
                    return family.IsMatProduct() && family.ApplicationArea == EApplicationType.Indoor.ToString();
                // Index 3 lands here, and so would no selection at all (-1).
                default:
                    return family.IsMatProduct() && family.ApplicationArea == EApplicationType.Outdoor.ToString();
            }
        }

        private void InsertClick(object sender, RoutedEventArgs e)
        {
            // Without a selected product the dialog stays open, so an accepted dialog always has a
            // selection.
            if (productListBox.SelectedItem != null)
            {
                DialogResult = true;
            }
        }
    }
}
