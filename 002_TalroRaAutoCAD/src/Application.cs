namespace TalroRa.AutoCAD
{
    public class Application : SeldeDor.BaseApplication
    {
        public void InsertObneraProduct() => InsertProduct();

        public void ExternalBom() => CreateBillOfMaterialsForExport();

        public void InternalBom() => CreateBillOfMaterialsForDrawing();

        public void ViewObneraProductInfo() => ViewProductInfo();

        public void SelectObneraDatabase() => SelectDatabase();

        /// <summary>
        /// The culture name is the standard "en-GB" format; the German entry uses "de-DE" the same
        /// way, and both go to ChangeUiCulture.
        /// </summary>
        public void PluginLanguageEnglish() => ChangeUiCulture("en-GB");

        public void PluginLanguageGerman() => ChangeUiCulture("de-DE");

        /// <summary>
        /// Terminate has an empty body, so nothing is released on unload.
        /// </summary>
        public void Terminate()
        {
        }
    }
}
