/*
 * Describes a product family, cable or mat, with its descriptions, electrical and size data in
 * metres, and the variants in Products. The family type string decides which variant table its
 * variants come from. Other helpers resolve a localized description, guard the minimum spacing,
 * locate the family's DXF block file and list the variant lengths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SeldeDor.Models;
using SeldeDor.Properties;

namespace SeldeDor.Models
{
    public class ProductFamily
    {
        public ProductFamily()
        {
            Products = new List<Product>();
            VariantIdList = new List<string>();
            // MinCcM starts at 50 and changes only through SetSafetyDistance, which keeps it
            // positive.
            MinCcM = 50; // Cable minimal distance default value
        }

        public List<Product> Products { get; set; }
        public List<string> VariantIdList { get; set; }

        public int PrimaryKeyId { get; set; }
        public string ProductCode { get; set; }
        public string ProductType { get; set; }
        public string ApplicationArea { get; set; }
        public string FamilyDescriptionGer { get; set; }
        public string FamilyDescriptionEng { get; set; }

        public string FamilyDescription
        {
            get
            {
                var familyDescription = BaseApplication.GetPluginCultureCode().Equals("de-DE")
                    ? FamilyDescriptionGer
                    : FamilyDescriptionEng;

                if (string.IsNullOrEmpty(familyDescription)) familyDescription = FamilyDescriptionEng;

                return familyDescription;
            }
        }
        public short VoltageV { get; set; }
        public double ColdCableLengthM { get; set; }
        public double CableThicknessM { get; set; }
        public double MinCcM { get; private set; }
        public string DxfFileName { get; set; }

        // Mat family data only
        public double MatThicknessM { get; set; }
        public double MatWidthM { get; set; }
        public double CablePerMatMeterM { get; set; }

        public void AddProduct(Product product)
        {
            Products?.Add(product);
        }

        /// <summary>
        /// Returns -1 and leaves MinCcM unchanged for zero or negative values. Returns 0 after
        /// storing a positive value.
        /// </summary>
        public int SetSafetyDistance(double newValue)
        {
            if (newValue <= 0) return -1;

            MinCcM = newValue;
            return 0;
        }

        /// <summary>
        /// Looks for the block file in an Accessories folder beside the directory that holds the
        /// running assembly. For example, an assembly at C:\A\B\plugin.dll gives
        /// C:\A\Accessories\&lt;DxfFileName&gt;. Throws with the file name when the file is
        /// missing.
        /// </summary>
        public string GetDxfBlockFileName()
        {
            var bundleDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var contentsDirectory = Directory.GetParent(bundleDirectory).ToString();
            var accessoriesDirectory = Path.Combine(contentsDirectory, "Accessories");
            var fullPath = Path.Combine(accessoriesDirectory, DxfFileName);

            if (!File.Exists(fullPath))
            {
                throw new Exception(Resources.Str_Exception_CouldntFindModel + ": " + Path.GetFileName(fullPath));
            }

            return fullPath;
        }

        //Lengths of variants
        public List<double> GetVariantLengthList()
        {
            // Returns a new ascending list of every variant's LengthM, keeping duplicates. The
            // order of Products is not changed.
            var variantLengthList = new List<double>();
            variantLengthList.AddRange(Products.Select(variant => variant.LengthM));
            variantLengthList.Sort();
            return variantLengthList;
        }

        /// <summary>
        /// Uses an ordinal, case-sensitive comparison. The result decides whether cable or mat
        /// variant rows are matched to this family.
        /// </summary>
        public bool IsCableProduct()
        {
            return ProductType == "TwinCable";
        }

        public bool IsMatProduct()
        {
            return ProductType == "TwinMat";
        }
    }
}
