/*
 * Checks the bills of materials built from product blocks placed in a fresh drawing: the table
 * that InternalBom inserts, the HTML export filled from a template, the switch of the plug-in
 * language to German and back, and how GetBill reads resistances written with either unit spelling
 * and on a comma-decimal culture. Products are placed straight with AutoCadCommon.Append rather
 * than through a jig, and the polyline length decides which variant a block gets.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SeldeDor.BillOfMaterials;
using SeldeDor.Models;
using SeldeDor.Properties;
using Xunit;

namespace SeldeDor.Tests
{
    /// <summary>
    /// The bills of materials and the plug-in language, through the commands of the extension
    /// application AutoCAD loads.
    /// </summary>
    public class BillOfMaterialsTests
    {
        /// <summary>
        /// Lays one product of the family along a straight polyline from (0, y) to (length, y);
        /// giving each product its own y keeps the blocks apart, so a test can pick one out by
        /// Position.Y.
        /// </summary>
        private static void Place(ProductFamily family, double length, double y)
        {
            AutoCadCommon.Append(family, TestDrawing.Polyline(0, y, length, y), "ObneraCableBlock", TestDrawing.Plane, Matrix3d.Identity);
        }

        [Fact]
        public void InternalBomAddsATableOfThePlacedProductsInIndexOrder()
        {
            // The one queued answer is the insertion point of the bill, which is checked below as
            // (100, 100, 0).
            TestDrawing.Start("100,100");
            ProductFamily family = TestDrawing.CableFamily();
            Place(family, 15, 0);
            Place(family, 10, 1);

            new TalroRa.AutoCAD.Application().InternalBom();

            BlockReference bill = Assert.Single(TestDrawing.Entities<BlockReference>("Obnera plugin documents"));
            Assert.Equal(new Point3d(100, 100, 0), bill.Position);
            Table table = Assert.IsType<Table>(Assert.Single(TestDrawing.BlockContents(bill)));
            // Row 0 holds the title and rows 2 and 3 the products; the 15 m cable placed first
            // gets index 1 and the 10 m cable index 2.
            Assert.Equal(4, table.NumRows);
            Assert.Equal("Dorrevia OBNERA BOM", table.Cells[0, 0].TextString);
            Assert.Equal(new[] { "1", "OBC-15", "Cable 15 m" }, Enumerable.Range(0, 3).Select(column => table.Cells[2, column].TextString));
            Assert.Equal(new[] { "2", "OBC-10", "Cable 10 m" }, Enumerable.Range(0, 3).Select(column => table.Cells[3, column].TextString));
        }

        [Fact]
        public void ExportedBomFillsTheTemplateWithTheRowsAndTheTotalPower()
        {
            BillManagerForAutoCad billManager = new BillManagerForAutoCad();
            List<BillElem> bill =
            [
                new BillElem { Index = 1, ProdNum = "OBC-15", Description = "Cable 15 m", ColdCableLength = 2.5, Resistance = 352.7, Power = 1500 },
                new BillElem { Index = 2, ProdNum = "OBC-10", Description = "Cable 10 m", ColdCableLength = 2.5, Resistance = 529, Power = 1000 }
            ];

            // The en-GB template has to be found before any HTML can be generated from it.
            Assert.True(billManager.GetTemplateFile("en-GB", out string template));
            string html = File.ReadAllText(billManager.GenerateHtmlDoc("en-GB", bill, "P-42", template));

            // The numbers show a decimal point and no grouping, and the total power of 1500 W plus
            // 1000 W shows as "2.5 kW".
            Assert.Contains("<tr><td>1</td><td>OBC-15</td><td>2.5</td><td>352.7</td><td>1500</td>", html);
            Assert.Contains("<tr><td>2</td><td>OBC-10</td>", html);
            Assert.Contains("2.5 kW", html);
            Assert.Contains("P-42", html);
            Assert.DoesNotContain("<devi", html);
        }

        [Fact]
        public void GermanSwitchesTitlesAndDescriptionsAndTheBillStillReadsEnglishProducts()
        {
            TestDrawing.Start();
            TalroRa.AutoCAD.Application application = new TalroRa.AutoCAD.Application();
            Place(TestDrawing.CableFamily(), 10, 0);
            try
            {
                // The language is set back to English in finally, so a failing assertion cannot
                // leave German resources behind for the other tests.
                application.PluginLanguageGerman();

                Assert.Equal("de-DE", BaseApplication.GetPluginCultureCode());
                Assert.Equal("Produkt index", Resources.Str_ProductInfo_Title_Index);
                ProductFamily germanFamily = TestDrawing.CableFamily();
                Assert.Equal("Zweileiter-Heizkabel", germanFamily.FamilyDescription);
                Place(germanFamily, 15, 1);
                // A product placed after the switch stores its data under German titles, with the
                // description "Kabel 15 m" under "Beschreibung".
                Assert.Equal("Kabel 15 m", TestDrawing.Value(AutoCADXrecord.GetData(TestDrawing.Entities<BlockReference>("Obnera plugin products")
                    .Single(block => block.Position.Y == 1).ObjectId), "Beschreibung"));

                // The bill still lists the product placed before the switch, alongside the one
                // placed after it.
                Assert.Equal(new[] { "OBC-10", "OBC-15" }, new BillManagerForAutoCad().GetBill().Select(elem => elem.ProdNum));
            }
            finally
            {
                application.PluginLanguageEnglish();
            }

            Assert.Equal("Product index", Resources.Str_ProductInfo_Title_Index);
        }

        [Fact]
        public void GetBillReadsOhmAndOmegaResistancesAndLeavesOutProductsWithoutData()
        {
            TestDrawing.Start();
            // The first two families give their resistance with the unit written as "Ohm" and as
            // "Ω"; the third has no product data, so only two rows come back.
            Place(TestDrawing.CableFamily("Ohm"), 10, 0);
            Place(TestDrawing.CableFamily("Ω"), 15, 1);
            Place(TestDrawing.CableFamily(), 12, 2);

            List<BillElem> bill = new BillManagerForAutoCad().GetBill();

            Assert.Equal(2, bill.Count);
            Assert.Equal(529, bill[0].Resistance);
            Assert.Equal(352.7, bill[1].Resistance);
            Assert.Equal(150, bill[1].Power);
            Assert.Equal(2.5, bill[1].ColdCableLength);

            // The product data holds decimal points on a comma-decimal locale too.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Under de-DE a comma is the decimal separator, yet the stored "352.7" must still read
            // as 352.7 and not as 3527.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(352.7, new BillManagerForAutoCad().GetBill()[1].Resistance);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
