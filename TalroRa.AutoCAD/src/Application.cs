/*
 * Exposes AutoCAD commands that each forward to a method inherited from the base application. The
 * assembly attributes register this class both as the extension application AutoCAD loads and as
 * the class it scans for command methods.
 */
using Autodesk.AutoCAD.Runtime;

[assembly: ExtensionApplication(typeof(TalroRa.AutoCAD.Application))]
[assembly: CommandClass(typeof(TalroRa.AutoCAD.Application))]

namespace TalroRa.AutoCAD
{
    public class Application : SeldeDor.BaseApplication, IExtensionApplication
    {
        [CommandMethod("InsertObneraProduct")]
        public void InsertObneraProduct() => InsertProduct();

        [CommandMethod("ExternalBom")]
        public void ExternalBom() => CreateBillOfMaterialsForExport();

        [CommandMethod("InternalBom")]
        public void InternalBom() => CreateBillOfMaterialsForDrawing();

        [CommandMethod("ViewObneraProductInfo")]
        public void ViewObneraProductInfo() => ViewProductInfo();

        [CommandMethod("SelectObneraDatabase")]
        public void SelectObneraDatabase() => SelectDatabase();

        /// <summary>
        /// Both language commands pass a standard language-region culture name, "en-GB" or "de-DE",
        /// to the inherited culture change.
        /// </summary>
        [CommandMethod("PluginLanguageEnglish")]
        public void PluginLanguageEnglish() => ChangeUiCulture("en-GB");

        [CommandMethod("PluginLanguageGerman")]
        public void PluginLanguageGerman() => ChangeUiCulture("de-DE");

        public void Terminate()
        {
        }
    }
}
