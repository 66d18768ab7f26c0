using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Windows;
using SeldeDor.BillOfMaterials;
using SeldeDor.Db;
using SeldeDor.Models;
using SeldeDor.Properties;
using SeldeDor.Ribbon;
using SeldeDor.Views;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SeldeDor
{
    /// <summary>
    /// Base of the extension application that AutoCAD loads: the ribbon, the plug-in culture and
    /// the commands the derived application exposes.
    /// </summary>
    public class BaseApplication
    {
        /// <summary>
        /// The ribbon marks German only for exactly "de-DE"; every other code shows English as the
        /// chosen language.
        /// </summary>
        private static string pluginCultureCode = "en-GB";
        private static string databaseFile;
        /// <summary>
        /// Empty until a database has been read. Accessories are added separately on each insert.
        /// </summary>
        private static List<ProductFamily> productFamilies = [];
        private static RibbonManager ribbonManager;

        /// <summary>
        /// Needs an active document. With none, MdiActiveDocument is null and this throws.
        /// </summary>
        private static Editor Editor => Application.DocumentManager.MdiActiveDocument.Editor;

        /// <summary>
        /// The culture of the plug-in's texts and product data, "en-GB" until changed.
        /// </summary>
        public static string GetPluginCultureCode()
        {
            return pluginCultureCode;
        }

        /// <summary>
        /// Called by AutoCAD on load: shows the plug-in's ribbon.
        /// </summary>
        public void Initialize()
        {
            CreateRibbon();
        }

        protected void ChangeUiCulture(string cultureCode)
        {
            pluginCultureCode = cultureCode;
            // The culture is set before the database is read again and the ribbon rebuilt, so both
            // take the new language.
            Resources.Culture = new CultureInfo(cultureCode);
            // Product data is built with the titles of the culture it is read in.
            if (databaseFile != null)
            {
                ReadDatabase(databaseFile);
            }

            // Any code other than "de-DE" is reported as English.
            Editor.WriteMessage(Environment.NewLine + string.Format(Resources.Str_Note_LanguageChangedTo,
                cultureCode == "de-DE" ? Resources.Str_Language_German : Resources.Str_Language_English));
            // Null until Initialize has run. The ribbon is rebuilt so its labels and the checked
            // language follow pluginCultureCode.
            if (ribbonManager != null)
            {
                ribbonManager.RemoveRibbon();
                CreateRibbon();
            }
        }

        protected void SelectDatabase()
        {
            PromptFileNameResult result = Editor.GetFileNameForOpen(new PromptOpenFileOptions(Resources.Str_SelectDatabaseDialog_Title)
            {
                Filter = "Database (*.db)|*.db"
            });
            // On cancel the database and families read before stay in use.
            if (result.Status != PromptStatus.OK)
            {
                ObneraMessage.Show(Resources.Str_Error_DatabaseFileNotSelected_Failure);
                return;
            }

            ReadDatabase(result.StringResult);
        }

        protected void InsertProduct()
        {
            try
            {
                // Accessories are read from disk on every call, so DXF files added to the folder
                // show up without a reload. Database families come first.
                ProductFamily family = InsertDialogView.ChooseProduct(productFamilies.Concat(GetAccessoryFamilies()).ToList());
                if (family == null)
                {
                    Editor.WriteMessage(Environment.NewLine + Resources.Str_Note_ProductSelectionCancelled);
                }
                else if (family.IsCableProduct())
                {
                    // Cables are tested before mats. Everything else, accessories included, goes
                    // to PartJig.
                    CableJig.RunCableJig(family);
                }
                else if (family.IsMatProduct())
                {
                    MatJig.RunMatJig(family);
                }
                else
                {
                    PartJig.RunAccessoryJig(family);
                }
            }
            catch (Exception ex)
            {
                // Each command catches its own exceptions and shows them, so none leaves the
                // command.
                ObneraMessage.ShowError(Resources.Str_Error_InsertProduct_Failure + Environment.NewLine + ex.Message);
            }
        }

        protected void CreateBillOfMaterialsForDrawing()
        {
            try
            {
                BillManagerForAutoCad billManager = new BillManagerForAutoCad();
                List<BillElem> bill = billManager.GetBill();
                // An empty bill shows a note and adds no table.
                if (bill.Count == 0)
                {
                    ObneraMessage.Show(Resources.Str_Error_BOM_NoProducts);
                    return;
                }

                billManager.AddTableToDrawing(bill);
            }
            catch (Exception ex)
            {
                ObneraMessage.ShowError(Resources.Str_Error_BOM_internalBOMFailure + Environment.NewLine + ex.Message);
            }
        }

        protected void CreateBillOfMaterialsForExport()
        {
            try
            {
                // Null means the user cancelled. The question comes before the drawing is scanned,
                // so cancelling costs no scan.
                string projectNumber = ProjectNumberView.AskProjectNumber();
                if (projectNumber == null)
                {
                    return;
                }

                BillManagerForAutoCad billManager = new BillManagerForAutoCad();
                List<BillElem> bill = billManager.GetBill();
                if (bill.Count == 0)
                {
                    ObneraMessage.Show(Resources.Str_Error_BOM_NoProducts);
                    return;
                }

                // The template depends on the plug-in culture, so each language needs its own
                // template file.
                if (!billManager.GetTemplateFile(GetPluginCultureCode(), out string templateFile))
                {
                    ObneraMessage.ShowError(Resources.Str_BOM_External_TemplateFileNotFoundError);
                    return;
                }

                Process.Start(billManager.GenerateHtmlDoc(GetPluginCultureCode(), bill, projectNumber, templateFile));
            }
            catch (Exception ex)
            {
                ObneraMessage.ShowError(Resources.Str_Error_BOM_ErxternalBOMFailure + Environment.NewLine + ex.Message);
            }
        }

        protected void ViewProductInfo()
        {
            try
            {
                PromptSelectionResult result = Editor.GetSelection(new PromptSelectionOptions { MessageForAdding = Resources.Str_ViewProductInfo_Prompt });
                if (result.Status != PromptStatus.OK)
                {
                    return;
                }

                // Objects with no stored data are dropped. Each remaining entry is the list of one
                // product.
                List<List<ProductDataItem>> products = result.Value.GetObjectIds().Select(AutoCADXrecord.GetData).Where(data => data.Count > 0).ToList();
                if (products.Count == 0)
                {
                    ObneraMessage.Show(Resources.Str_ViewProductInfo_NoObneraProductSelected);
                    return;
                }

                ShowProductInfo(products);
            }
            catch (Exception ex)
            {
                ObneraMessage.ShowError(Resources.Str_Error_ViewProductInfo_Failure + Environment.NewLine + ex.Message);
            }
        }

        private static void ShowProductInfo(List<List<ProductDataItem>> products)
        {
            ProductInfoView.ShowProducts(products);
        }

        /// <summary>
        /// Reads the families of the database; on failure GetProductList has shown the error and
        /// the families read before stay.
        /// </summary>
        private static void ReadDatabase(string file)
        {
            // Null means the read failed. The fields change only on success, so databaseFile
            // always names the file the families came from.
            List<ProductFamily> families = new SqliteController(file).GetProductList();
            if (families != null)
            {
                databaseFile = file;
                productFamilies = families;
            }
        }

        /// <summary>
        /// The accessories are the DXF files of the Accessories folder of the bundle, each a family
        /// described by its file name.
        /// </summary>
        private static IEnumerable<ProductFamily> GetAccessoryFamilies()
        {
            // The folder sits next to the assembly's folder, not inside it: an assembly in
            // X\Contents gives X\Accessories.
            string accessoriesDirectory = Path.Combine(Directory.GetParent(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).FullName, "Accessories");
            if (!Directory.Exists(accessoriesDirectory))
            {
                return [];
            }

            // Lazy: the files are listed only when the result is enumerated by the caller.
            return Directory.GetFiles(accessoriesDirectory, "*.dxf").Select(file => new ProductFamily
            {
                ProductType = EProductType.Accessory.ToString(),
                FamilyDescriptionEng = Path.GetFileNameWithoutExtension(file),
                DxfFileName = Path.GetFileName(file)
            });
        }

        private void CreateRibbon()
        {
            bool german = pluginCultureCode == "de-DE";
            // The command names given here are what the buttons invoke, so renaming a command
            // means renaming it here as well.
            ribbonManager = new RibbonManager(GetType().Namespace, [
                new RibbonCommandData(Resources.Str_RibbonCommand_SelectDatabase, "SelectObneraDatabase", Resources.Str_PanelName_Product, typeof(RibbonButton),
                    Resources.Str_TooltipShort_SelectDatabase, Resources.Str_Tooltip_SelectDatabase, Resources.Gear, Resources.Gear, Resources.engineering_tomorrow_dorrevia_logo_white_1120x742),
                new RibbonCommandData(Resources.Str_RibbonCommand_Insert, "InsertObneraProduct", Resources.Str_PanelName_Product, typeof(RibbonButton),
                    Resources.Str_TooltipShort_Insert, Resources.Str_Tooltip_Insert, Resources._1, Resources._1, Resources.engineering_tomorrow_dorrevia_logo_white_1120x742),
                new RibbonCommandData(Resources.Str_RibbonCommand_Drawing, "InternalBom", Resources.Str_PanelName_BOM, typeof(RibbonButton),
                    Resources.Str_TooltipShort_BOM, Resources.Str_Tooltip_BOM, Resources._2, Resources._2, Resources.engineering_tomorrow_dorrevia_logo_white_1120x742),
                new RibbonCommandData(Resources.Str_RibbonCommand_Export, "ExternalBom", Resources.Str_PanelName_BOM, typeof(RibbonButton),
                    Resources.Str_TooltipShort_BOM, Resources.Str_Tooltip_BOM, Resources._3, Resources._3, Resources.engineering_tomorrow_dorrevia_logo_white_1120x742),
                new RibbonCommandData(Resources.Str_RibbonCommand_ViewProduct, "ViewObneraProductInfo", Resources.Str_PanelName_Properties, typeof(RibbonButton),
                    Resources.Str_TooltipShort_ViewProduct, Resources.Str_Tooltip_ViewProduct, Resources.Properties, Resources.Properties, Resources.engineering_tomorrow_dorrevia_logo_white_1120x742),
                new RibbonCommandData(Resources.Str_Language_English, "PluginLanguageEnglish", Resources.Str_PanelName_Language, typeof(RibbonSplitButton),
                    Resources.Str_Tooltip_Language, Resources.Str_Tooltip_LanguageEN, Resources.Flag_of_the_United_Kingdom_32_32, Resources.Flag_of_the_United_Kingdom_16_16, null, !german),
                new RibbonCommandData(Resources.Str_Language_German, "PluginLanguageGerman", Resources.Str_PanelName_Language, typeof(RibbonSplitButton),
                    Resources.Str_Tooltip_Language, Resources.Str_Tooltip_LanguageDE, Resources.Flag_of_Germany_32_32, Resources.Flag_of_Germany_16_16, null, german),
            ]);
        }
    }
}
