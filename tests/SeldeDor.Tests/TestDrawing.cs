/*
 * Provides drawing-based test helpers. Start clears model space and queues the typed answers on
 * Console input. Entities and BlockContents read back what a command drew, each in its own short
 * transaction. CableFamily and MatFamily build product families whose variants carry product data
 * titled from the current culture's resources. Tests run one at a time because they all share the
 * working database and console input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SeldeDor.Models;
using SeldeDor.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SeldeDor.Tests
{
    /// <summary>
    /// The drawing of the AutoCAD stand-in, its typed input, and product families as the product
    /// database gives them.
    /// </summary>
    internal static class TestDrawing
    {
        /// <summary>
        /// The XY plane through the origin, with its normal along +Z.
        /// </summary>
        public static readonly Plane Plane = new Plane(Point3d.Origin, Vector3d.ZAxis);

        /// <summary>
        /// Empties model space and answers the coming prompts with the typed lines.
        /// </summary>
        public static void Start(params string[] typedLines)
        {
            // The lines are joined with newlines plus a trailing newline, so each ReadLine gets
            // one entry in order, the last one included.
            Console.SetIn(new StringReader(string.Join("\n", typedLines) + "\n"));
            Database database = HostApplicationServices.WorkingDatabase;
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                // Model space is opened ForRead only to enumerate it, so each entity is reopened
                // ForWrite before Erase.
                foreach (ObjectId id in ModelSpace(transaction))
                {
                    transaction.GetObject(id, OpenMode.ForWrite).Erase();
                }

                // Without Commit the erasures would be rolled back when the transaction is
                // disposed, and old entities would leak into the next test.
                transaction.Commit();
            }
        }

        /// <summary>
        /// Keeps every model-space entity of type T whose layer name equals the given one exactly.
        /// It returns an empty list when nothing matches.
        /// </summary>
        public static List<T> Entities<T>(string layer) where T : Entity
        {
            using (Transaction transaction = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                return ModelSpace(transaction).Cast<ObjectId>().Select(id => transaction.GetObject(id, OpenMode.ForRead))
                    .OfType<T>().Where(entity => entity.Layer == layer).ToList();
            }
        }

        /// <summary>
        /// Opens the block definition the reference points to and returns its entities in the
        /// record's enumeration order. The cast throws if the record holds a non-entity object.
        /// </summary>
        public static List<Entity> BlockContents(BlockReference blockReference)
        {
            using (Transaction transaction = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                BlockTableRecord block = (BlockTableRecord)transaction.GetObject(blockReference.BlockTableRecord, OpenMode.ForRead);
                return block.Cast<ObjectId>().Select(id => (Entity)transaction.GetObject(id, OpenMode.ForRead)).ToList();
            }
        }

        /// <summary>
        /// Matching is by prefix because some titles carry a suffix, such as the output power title
        /// ending in " @ 230V~". Single throws when no item or more than one item matches.
        /// </summary>
        public static string Value(List<ProductDataItem> data, string title)
        {
            return data.Single(item => item.Title.StartsWith(title)).Value;
        }

        /// <summary>
        /// Coordinates are read as x,y pairs appended at the end with no bulge or width:
        /// Polyline(0,0, 2,0, 2,1) gives three vertices. An odd count throws on the last x.
        /// </summary>
        public static Polyline Polyline(params double[] coordinates)
        {
            Polyline polyline = new Polyline();
            for (int i = 0; i < coordinates.Length; i += 2)
            {
                polyline.AddVertexAt(polyline.NumberOfVertices, new Point2d(coordinates[i], coordinates[i + 1]), 0, 0, 0);
            }

            return polyline;
        }

        /// <summary>
        /// A twin cable family of 10 W/m with 10, 15 and 20 m variants.
        /// </summary>
        public static ProductFamily CableFamily(string resistanceUnit = "Ω")
        {
            // The resistance unit is a parameter so tests can vary the suffix of the resistance
            // value. Cable length equals variant length, giving 100, 150 and 200 W.
            ProductFamily family = new ProductFamily
            {
                ProductType = "TwinCable", ApplicationArea = "Indoor", VoltageV = 230, ColdCableLengthM = 2.5,
                FamilyDescriptionEng = "Twin heating cable", FamilyDescriptionGer = "Zweileiter-Heizkabel"
            };
            family.SetSafetyDistance(0.1);
            foreach (double length in new[] { 10.0, 15.0, 20.0 })
            {
                family.AddProduct(Variant(family, "OBC-" + length, "Cable " + length + " m", "Kabel " + length + " m", length, length, resistanceUnit));
            }

            return family;
        }

        /// <summary>
        /// A twin mat family, 0.5 m wide with 2 m of cable per mat metre, with 2, 3 and 4 m mats.
        /// </summary>
        public static ProductFamily MatFamily()
        {
            ProductFamily family = new ProductFamily
            {
                ProductType = "TwinMat", ApplicationArea = "Indoor", VoltageV = 230, ColdCableLengthM = 2.5,
                MatWidthM = 0.5, CablePerMatMeterM = 2.0, FamilyDescriptionEng = "Twin heating mat", FamilyDescriptionGer = "Zweileiter-Heizmatte"
            };
            family.SetSafetyDistance(0.1);
            foreach (double length in new[] { 2.0, 3.0, 4.0 })
            {
                // Cable length is twice the mat length, so a 3 m mat has 6 m of cable and 60 W.
                family.AddProduct(Variant(family, "OBM-" + length, "Mat " + length + " m", "Matte " + length + " m", length, 2 * length, "Ω"));
            }

            return family;
        }

        /// <summary>
        /// A variant with its data as SqliteController builds it, titles in the current culture.
        /// </summary>
        private static Product Variant(ProductFamily family, string number, string descriptionEng, string descriptionGer, double length, double cableLength, string resistanceUnit)
        {
            // The power is 10 W per cable metre, and resistance is 230²/P rounded to one decimal:
            // 15 m gives 150 W and 52900/150 = 352.666…, so 352.7.
            double power = 10 * cableLength;
            Cable variant = new Cable
            {
                ArticleId = number, VariantDescriptionEng = descriptionEng, VariantDescriptionGer = descriptionGer,
                LengthM = length, CableLengthM = cableLength, ActivePowerW = power, Resistance = Math.Round(230 * 230 / power, 1)
            };
            // Values use the invariant culture, giving "352.7Ω" with a dot in any culture, while
            // titles follow the current resources.
            variant.SetProductData(new List<ProductDataItem>
            {
                new ProductDataItem { Title = Resources.Str_ProductInfo_Title_ProductNumber, Value = variant.ArticleId },
                new ProductDataItem { Title = Resources.Str_ProductInfo_Title_ProductDescription, Value = variant.VariantDescription },
                new ProductDataItem { Title = $"{Resources.Str_ProductInfo_Title_OutputPower} @ {family.VoltageV}V~", Value = power.ToString(CultureInfo.InvariantCulture) + "W" },
                new ProductDataItem { Title = Resources.Str_ProductInfo_Title_Resistance, Value = variant.Resistance.ToString(CultureInfo.InvariantCulture) + resistanceUnit },
                new ProductDataItem { Title = Resources.Str_ProductInfo_Title_ColdCableLength, Value = family.ColdCableLengthM.ToString(CultureInfo.InvariantCulture) + "m" }
            });
            return variant;
        }

        /// <summary>
        /// Model space is looked up in the working database's block table and opened ForRead, so
        /// callers that change entities must open them ForWrite themselves.
        /// </summary>
        private static BlockTableRecord ModelSpace(Transaction transaction)
        {
            Database database = HostApplicationServices.WorkingDatabase;
            BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            return (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        }
    }
}
