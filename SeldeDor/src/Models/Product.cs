/*
 * Base type for catalogue variants, holding keys, bilingual descriptions, electrical ratings,
 * lengths and a list of title/value product data. VariantDescription picks a language from the
 * plugin culture, and the product data is set and read through a method pair.
 */
using System.Collections.Generic;
using SeldeDor.Models;
using SeldeDor.Properties;

namespace SeldeDor.Models
{
    public abstract class Product
    {
        /// <summary>
        /// Null until SetProductData is called; the list is stored by reference, not copied.
        /// </summary>
        private List<ProductDataItem> productData;

        protected Product()
        {
            InstallationIndex = 0;
        }

        public int InstallationIndex { get; private set; }
        public int PrimaryKeyId { get; set; }
        public int FamilyId { get; set; }
        public string ArticleId { get; set; }
        public string ProductCode { get; set; }
        public string VariantDescriptionGer { get; set; }
        public string VariantDescriptionEng { get; set; }

        // Descriptions
        public string VariantDescription
        {
            get
            {
                // German text is used only when the plugin culture is exactly "de-DE". If the
                // chosen text is null or empty, it falls back to English, which may itself be
                // empty.
                var variantDescription = BaseApplication.GetPluginCultureCode().Equals("de-DE")
                    ? VariantDescriptionGer
                    : VariantDescriptionEng;

                if (string.IsNullOrEmpty(variantDescription)) variantDescription = VariantDescriptionEng;
                return variantDescription;
            }
        }

        // Ratings
        public double ActivePowerW { get; set; }
        public double Resistance { get; set; }
        public double LengthM { get; set; }
        public double CableLengthM { get; set; }

        public List<ProductDataItem> GetProductData()
        {
            return productData;
        }

        public void SetProductData(List<ProductDataItem> value)
        {
            productData = value;
        }
    }
}
