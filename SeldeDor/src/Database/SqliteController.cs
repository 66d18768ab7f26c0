/*
 * Loads the product catalogue from a SQLite database into memory as ProductFamily objects with
 * their variants. GetProductList opens one connection and runs four table reads in a fixed order:
 * cable families, cable variants, mat families, then mat variants. Each variant read looks up its
 * family in the ProductFamilies list that the earlier family read filled. The variant reads attach
 * title/value product data to each variant and then append the variants to the matching families'
 * Products. A read failure is rethrown with the row's key and product code, and GetProductList
 * turns it into an error message and a null result.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Windows;
using SeldeDor.Models;
using SeldeDor.Properties;

namespace SeldeDor.Db
{
    /// <summary>
    /// Holds the database path and the ProductFamilies list that the private read methods fill.
    /// Because that list is shared state, the reads depend on running in GetProductList's order.
    /// </summary>
    public class SqliteController
    {
        /// <summary>
        /// Initiates a new SqliteController with the specified database file.
        /// Requires initial reading call ("GetProductList()") to read the database contents.
        /// </summary>
        /// <param name="databaseFile">Database file path as string.</param>
        public SqliteController(string databaseFile)
        {
            DatabaseFile = databaseFile;
        }

        /// <summary>
        /// Gets or sets the DataSource to the Sqlite3-database file.
        /// </summary>
        public string DatabaseFile { get; set; }

        /// <summary>
        /// Read the database file and return content as list of Obnera cables and mats.
        /// </summary>
        /// <returns>Returns a list of ProductFamily using standard List class methods.</returns>
        public List<ProductFamily> GetProductList()
        {
            // Any exception from opening the connection or from a read lands in the catch below,
            // including those rethrown by NewReadException.
            try
            {
                // Each call reads the families afresh.
                ProductFamilies = new List<ProductFamily>();
                // The connection is disposed when the using block ends, even when a read throws.
                // The data source is the file path exactly as given, with SQLite version 3.
                using (var connection = new SQLiteConnection("Data Source=" + DatabaseFile + ";Version=3;New=False"))
                {
                    connection.Open();
                    // Family tables must be read before their variant tables. ReadCableVariants
                    // and ReadMatVariants find each variant's family with Single over
                    // ProductFamilies and fail if that family is not there yet.
                    var command = SelectCableFamilies(connection);
                    ReadCableFamilies(command);
                    command = SelectCableVariants(connection);
                    ReadCableVariants(command);
                    command = SelectMatFamilies(connection);
                    ReadMatFamilies(command);
                    command = SelectMatVariants(connection);
                    ReadMatVariants(command);
                    connection.Close();
                }

                // Returns the same list object that the ProductFamilies property holds, so later
                // changes to one show in the other.
                return ProductFamilies;
            }
            catch (Exception ex)
            {
                // On failure the user sees the localized error text followed by the exception
                // message, and the caller gets null rather than an empty list. ProductFamilies
                // keeps whatever families were added before the failure.
                ObneraMessage.Show(Resources.Str_Error_ReadDatabase_Failure + Environment.NewLine + ex.Message, MessageBoxImage.Error);
                return null;
            }
        }

        /// <summary>
        /// The list of Cable and Mat Obnera products as read from the database
        /// </summary>
        public List<ProductFamily> ProductFamilies { get; set; } = new List<ProductFamily>();
        
        /// <summary>
        /// Wraps a fixed query in a command bound to the open connection. The Read* methods execute
        /// the command later.
        /// </summary>
        private SQLiteCommand CreateCommand(SQLiteConnection connection, string query)
        {
            var command = connection.CreateCommand();
            command.CommandText = query;
            return command;
        }

        /// <summary>
        /// Each Select* method reads whole rows with SELECT *. The Read* methods therefore rely on
        /// the column enums matching the table's column order by position.
        /// </summary>
        private SQLiteCommand SelectCableFamilies(SQLiteConnection connection)
        {
            const string query = "SELECT * FROM cableFamily";
            return CreateCommand(connection, query);
        }

        private SQLiteCommand SelectCableVariants(SQLiteConnection connection)
        {
            const string query = "SELECT * FROM cableVariant";
            return CreateCommand(connection, query);
        }

        private SQLiteCommand SelectMatFamilies(SQLiteConnection connection)
        {
            const string query = "SELECT * FROM matFamily";
            return CreateCommand(connection, query);
        }

        private SQLiteCommand SelectMatVariants(SQLiteConnection connection)
        {
            const string query = "SELECT * FROM matVariant";
            return CreateCommand(connection, query);
        }

        /// <summary>
        /// Appends one ProductFamily per cableFamily row to ProductFamilies. The locals are
        /// declared outside the try so the catch can report the key and product code of the row
        /// that failed. Fields not yet reached in that row still hold the previous row's values.
        /// </summary>
        private void ReadCableFamilies(SQLiteCommand command)
        {
            var primaryKeyId = 0;
            var productCode = string.Empty;
            var familyDescriptionGer = string.Empty;
            var familyDescriptionEng = string.Empty;
            var productType = string.Empty;
            var applicationArea = string.Empty;
            double coldCableLength = 0;
            double cableThickness = 0;
            short voltage = 0;
            double safetyDistance = 0;

            try
            {
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Columns are read by position, using the CableFamilyColumn enum values
                        // cast to int. A NULL or wrongly typed cell makes the typed Get call
                        // throw, which aborts the whole read.
                        primaryKeyId = reader.GetInt32((int)CableFamilyColumn.PrimaryKeyId);
                        productCode = reader.GetString((int)CableFamilyColumn.ProductCode);
                        familyDescriptionGer = reader.GetString((int)CableFamilyColumn.DescriptionGer);
                        familyDescriptionEng = reader.GetString((int)CableFamilyColumn.DescriptionEng);
                        productType = reader.GetString((int)CableFamilyColumn.Type);
                        applicationArea = reader.GetString((int)CableFamilyColumn.ApplicationType);
                        coldCableLength = reader.GetDouble((int)CableFamilyColumn.ColdCableLengthM);
                        // Thickness is stored in millimetres and converted to metres, so 6.5
                        // becomes 0.0065.
                        cableThickness = reader.GetDouble((int)CableFamilyColumn.CableThicknessMm) / 1000.0;
                        // VoltageV is read before MinCc; the column order in the table does not
                        // match the property order.
                        voltage = reader.GetInt16((int)CableFamilyColumn.VoltageV);
                        // Minimum spacing is also stored in millimetres, so 100 becomes 0.1.
                        safetyDistance = reader.GetDouble((int)CableFamilyColumn.MinCc) / 1000.0;

                        var family = new ProductFamily
                        {
                            PrimaryKeyId = primaryKeyId,
                            ProductCode = productCode,
                            FamilyDescriptionGer = familyDescriptionGer,
                            FamilyDescriptionEng = familyDescriptionEng,
                            ProductType = productType,
                            ApplicationArea = applicationArea,
                            ColdCableLengthM = coldCableLength,
                            CableThicknessM = cableThickness,
                            VoltageV = voltage
                        };

                        // Goes through SetSafetyDistance because MinCcM has a private setter. A
                        // value of 0 or less is rejected, and the family keeps the constructor
                        // default of 50.
                        family.SetSafetyDistance(safetyDistance);
                        ProductFamilies.Add(family);
                    }
                }
            }
            catch (Exception ex)
            {
                // NewReadException always throws, so the read stops at the first bad row and the
                // rows after it are never added.
                NewReadException(ex, "Cable family read failed.", primaryKeyId, productCode);
            }
        }

        /// <summary>
        /// Builds one Cable per cableVariant row and gives it product data from its family. The
        /// variants are attached to their families only after every row is read, so a failure part
        /// way through leaves no cable variants attached.
        /// </summary>
        private void ReadCableVariants(SQLiteCommand command)
        {
            var primaryKeyId = 0;
            var familyId = 0;
            var productCode = string.Empty;
            var variantDescriptionGer = string.Empty;
            var variantDescriptionEng = string.Empty;
            var articleId = string.Empty;
            double length = 0;
            double cableLength = 0;
            double resistance = 0;
            var power = 0;

            try
            {
                var cableVariants = new List<Product>();

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        primaryKeyId = reader.GetInt32((int)CableVariantColumn.PrimaryKeyId);
                        familyId = reader.GetInt32((int)CableVariantColumn.FamilyId);
                        productCode = reader.GetString((int)CableVariantColumn.ProductCode);
                        variantDescriptionGer = reader.GetString((int)CableVariantColumn.DescriptionGer);
                        variantDescriptionEng = reader.GetString((int)CableVariantColumn.DescriptionEng);
                        articleId = reader.GetString((int)CableVariantColumn.ArticleId);
                        length = reader.GetDouble((int)CableVariantColumn.CableLengthM);
                        // Both LengthM and CableLengthM come from the same column for cables; mats
                        // take cable length from its own column.
                        cableLength = reader.GetDouble((int)CableVariantColumn.CableLengthM);
                        resistance = reader.GetDouble((int)CableVariantColumn.Resistance);
                        // Power is read as an integer and stored in the double property
                        // ActivePowerW.
                        power = reader.GetInt32((int)CableVariantColumn.ActivePower);

                        var variant = new Cable
                        {
                            PrimaryKeyId = primaryKeyId,
                            FamilyId = familyId,
                            ProductCode = productCode,
                            VariantDescriptionGer = variantDescriptionGer,
                            VariantDescriptionEng = variantDescriptionEng,
                            ArticleId = articleId,
                            LengthM = length,
                            CableLengthM = cableLength,
                            Resistance = resistance,
                            ActivePowerW = power
                        };

                        // Single throws when no cable family has this key or when two do, which
                        // ends the read through the catch. The IsCableProduct check keeps a mat
                        // family with the same key from matching.
                        var family = ProductFamilies.Single(fam => fam.IsCableProduct() && fam.PrimaryKeyId.Equals(variant.FamilyId));
                        // Product data needs the family's voltage and cold cable length, so it is
                        // built here while both objects are at hand.
                        variant.SetProductData(GetProductData(variant, family));
                        cableVariants.Add(variant);
                    }
                }

                // Every family is scanned, but the IsCableProduct test inside the filter yields no
                // variants for other families. With n families and v variants this makes n×v
                // comparisons.
                foreach (var family in ProductFamilies)
                {
                    var matchingVariants = cableVariants.Where(variant => family.IsCableProduct() && variant.FamilyId.Equals(family.PrimaryKeyId)).ToList();
                    family.Products.AddRange(matchingVariants);
                }
            }
            catch (Exception ex)
            {
                NewReadException(ex, "Cable variant read failed.", primaryKeyId, productCode);
            }
        }

        /// <summary>
        /// Follows the same pattern as ReadCableFamilies for matFamily rows. It adds mat thickness,
        /// mat width and cable length per mat metre.
        /// </summary>
        private void ReadMatFamilies(SQLiteCommand command)
        {
            var primaryKeyId = 0;
            var productCode = string.Empty;
            var familyDescriptionGer = string.Empty;
            var familyDescriptionEng = string.Empty;
            var productType = string.Empty;
            var applicationArea = string.Empty;
            double coldCableLength = 0;
            double cableThickness = 0;
            double matThickness = 0;
            double cablePerMatMeter = 0;
            double matWidth = 0;
            short voltage = 0;
            double safetyDistance = 0;

            try
            {
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        primaryKeyId = reader.GetInt32((int)MatFamilyColumn.PrimaryKeyId);
                        productCode = reader.GetString((int)MatFamilyColumn.ProductCode);
                        familyDescriptionGer = reader.GetString((int)MatFamilyColumn.DescriptionGer);
                        familyDescriptionEng = reader.GetString((int)MatFamilyColumn.DescriptionEng);
                        productType = reader.GetString((int)MatFamilyColumn.Type);
                        applicationArea = reader.GetString((int)MatFamilyColumn.ApplicationType);
                        coldCableLength = reader.GetDouble((int)MatFamilyColumn.ColdCableLengthM);
                        cableThickness = reader.GetDouble((int)MatFamilyColumn.CableThicknessMm) / 1000.0;
                        // MinCc is skipped here and read last as the safety distance; the columns
                        // after it hold mat data.
                        matThickness = reader.GetDouble((int)MatFamilyColumn.MatThicknessMm) / 1000.0;
                        cablePerMatMeter = reader.GetDouble((int)MatFamilyColumn.CableLengthPerMatMeterM);
                        // Width is read as a whole number of millimetres and divided by 1000.0. So
                        // 500 becomes 0.5 m instead of being truncated by integer division.
                        matWidth = reader.GetInt32((int)MatFamilyColumn.MatWidthMm) / 1000.0;
                        voltage = reader.GetInt16((int)MatFamilyColumn.VoltageV);
                        safetyDistance = reader.GetDouble((int)MatFamilyColumn.MinCc) / 1000.0;

                        var family = new ProductFamily
                        {
                            PrimaryKeyId = primaryKeyId,
                            ProductCode = productCode,
                            FamilyDescriptionGer = familyDescriptionGer,
                            FamilyDescriptionEng = familyDescriptionEng,
                            ProductType = productType,
                            ApplicationArea = applicationArea,
                            ColdCableLengthM = coldCableLength,
                            CableThicknessM = cableThickness,
                            MatThicknessM = matThickness,
                            CablePerMatMeterM = cablePerMatMeter,
                            MatWidthM = matWidth,
                            VoltageV = voltage
                        };

                        // A MinCc of zero or less again leaves the default of 50.
                        family.SetSafetyDistance(safetyDistance);
                        ProductFamilies.Add(family);
                    }
                }
            }
            catch (Exception ex)
            {
                NewReadException(ex, "Mat family read failed.", primaryKeyId, productCode);
            }
        }

        /// <summary>
        /// Mirrors ReadCableVariants for matVariant rows. The differences are that LengthM comes
        /// from the mat length column and each variant is matched to a mat family.
        /// </summary>
        private void ReadMatVariants(SQLiteCommand command)
        {
            var primaryKeyId = 0;
            var familyId = 0;
            var productCode = string.Empty;
            var variantDescriptionGer = string.Empty;
            var variantDescriptionEng = string.Empty;
            var articleId = string.Empty;
            double length = 0;
            double cableLength = 0;
            double resistance = 0;
            var power = 0;

            try
            {
                // Variants are collected first and attached after the reader closes, so a failing
                // row leaves no mat variants attached to any family.
                var matVariants = new List<Product>();

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        primaryKeyId = reader.GetInt32((int)MatVariantColumn.PrimaryKeyId);
                        familyId = reader.GetInt32((int)MatVariantColumn.FamilyId);
                        productCode = reader.GetString((int)MatVariantColumn.ProductCode);
                        variantDescriptionGer = reader.GetString((int)MatVariantColumn.DescriptionGer);
                        variantDescriptionEng = reader.GetString((int)MatVariantColumn.DescriptionEng);
                        articleId = reader.GetString((int)MatVariantColumn.ArticleId);
                        length = reader.GetDouble((int)MatVariantColumn.MatLengthM);
                        cableLength = reader.GetDouble((int)MatVariantColumn.CableLengthM);
                        resistance = reader.GetDouble((int)MatVariantColumn.Resistance);
                        power = reader.GetInt32((int)MatVariantColumn.ActivePower);

                        var variant = new Cable
                        {
                            PrimaryKeyId = primaryKeyId,
                            FamilyId = familyId,
                            ProductCode = productCode,
                            VariantDescriptionGer = variantDescriptionGer,
                            VariantDescriptionEng = variantDescriptionEng,
                            ArticleId = articleId,
                            LengthM = length,
                            CableLengthM = cableLength,
                            Resistance = resistance,
                            ActivePowerW = power
                        };

                        // Requires exactly one mat family with this key. Cable families with the
                        // same key are excluded by IsMatProduct.
                        var family = ProductFamilies.Single(fam => fam.IsMatProduct() && fam.PrimaryKeyId.Equals(variant.FamilyId));
                        variant.SetProductData(GetProductData(variant, family));
                        matVariants.Add(variant);
                    }
                }

                // Appends to Products, so reading into the same families twice would add each
                // variant twice. GetProductList avoids this by starting each load with a new list.
                foreach (var family in ProductFamilies)
                {
                    var matchingVariants = matVariants.Where(variant => family.IsMatProduct() && variant.FamilyId.Equals(family.PrimaryKeyId)).ToList();
                    family.Products.AddRange(matchingVariants);
                }
            }
            catch (Exception ex)
            {
                NewReadException(ex, "Mat variant read failed.", primaryKeyId, productCode);
            }
        }

        /// <summary>
        /// Builds the five title/value pairs stored with a variant: product number, description,
        /// output power, resistance and cold cable length. Numbers use the invariant culture and
        /// carry unit suffixes. For example, 1200 W, 44.1 Ω and a 2.5 m cold cable give "1200W",
        /// "44.1Ω" and "2.5m". The power title ends with the family voltage, such as " @ 230V~".
        /// VariantDescription is resolved here, so the description follows the plugin culture at
        /// load time.
        /// </summary>
        private List<ProductDataItem> GetProductData(Cable variant, ProductFamily family)
        {
            return new List<ProductDataItem>
            {
                new ProductDataItem {Title = Resources.Str_ProductInfo_Title_ProductNumber, Value = variant.ArticleId},
                new ProductDataItem {Title = Resources.Str_ProductInfo_Title_ProductDescription, Value = variant.VariantDescription},
                new ProductDataItem {Title = $"{Resources.Str_ProductInfo_Title_OutputPower} @ {family.VoltageV}V~", Value = variant.ActivePowerW.ToString(CultureInfo.InvariantCulture) + "W"},
                new ProductDataItem {Title = Resources.Str_ProductInfo_Title_Resistance, Value = variant.Resistance.ToString(CultureInfo.InvariantCulture) + "Ω"},
                new ProductDataItem {Title = Resources.Str_ProductInfo_Title_ColdCableLength, Value = family.ColdCableLengthM.ToString(CultureInfo.InvariantCulture) + "m"}
            };
        }

        /// <summary>
        /// Always throws a new Exception. Its message joins the read step, the original message,
        /// and the last primary key and product code read.
        /// </summary>
        private void NewReadException(Exception ex, string message, int primaryKeyId, string productCode)
        {
            throw new Exception($"{message} {ex.Message}{Environment.NewLine}Primary key ID: {primaryKeyId}{Environment.NewLine}Product code: {productCode}");
        }
    }
}
