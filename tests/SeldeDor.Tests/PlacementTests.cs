/*
 * Drives the placing commands with answers queued by TestDrawing.Start, then looks at the block
 * placed on the product or accessory layer, the polylines inside it and the product data stored
 * with it. Other tests call the AutoCadCommon and Distribution helpers directly on polylines built
 * in memory. The expected product numbers show cable variants of 10, 15 and 20 m and mat variants
 * of 3 and 4 m, and the strip corners show a mat width of 0.5.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ConstsAndEnums;
using SeldeDor.Models;
using Xunit;

namespace SeldeDor.Tests
{
    /// <summary>
    /// Placing heating cables, heating mats and accessories with typed input, and the rules the
    /// placing rests on.
    /// </summary>
    public class PlacementTests
    {
        /// <summary>
        /// Cables and mats land on this layer, while accessories go on "Obnera plugin accessories".
        /// </summary>
        private const string ProductLayer = "Obnera plugin products";

        [Fact]
        public void CableJigTurnsBackOneSpacingAwayAndPlacesTheCableCutToTheLongestVariant()
        {
            // The cable runs from the origin to (10, 0) and then turns back towards y = 0.1. Cut
            // to the 20 m variant, it ends on the return line at y 0.1 and never leaves the band
            // between the two lines.
            TestDrawing.Start("0,0", "10,0", "0,0.1");

            CableJig.RunCableJig(TestDrawing.CableFamily());

            BlockReference cable = Assert.Single(TestDrawing.Entities<BlockReference>(ProductLayer));
            Polyline drawn = Assert.IsType<Polyline>(Assert.Single(TestDrawing.BlockContents(cable)));
            Assert.Equal(20, drawn.Length, 6);
            // Every vertex has to stay inside the band from y = 0 to y = 0.1, give or take 1e-9.
            Assert.All(Enumerable.Range(0, drawn.NumberOfVertices), i => Assert.InRange(drawn.GetPoint3dAt(i).Y, -1e-9, 0.1 + 1e-9));
            Assert.Equal(0.1, drawn.EndPoint.Y, 9);
            List<ProductDataItem> data = AutoCADXrecord.GetData(cable.ObjectId);
            Assert.Equal("OBC-20", TestDrawing.Value(data, "Product number"));
            Assert.Equal("1", TestDrawing.Value(data, "Product index"));
        }

        [Fact]
        public void CableJigsFreeModeBendsTowardsTheTypedPointAndEndsAtTheLongestVariant()
        {
            // "free" switches to free mode after the 5 m run along x, and the cable then heads for
            // (5, 20).
            TestDrawing.Start("0,0", "5,0", "free", "5,20");

            CableJig.RunCableJig(TestDrawing.CableFamily());

            BlockReference cable = Assert.Single(TestDrawing.Entities<BlockReference>(ProductLayer));
            Polyline drawn = Assert.IsType<Polyline>(Assert.Single(TestDrawing.BlockContents(cable)));
            // Since a bulge is tan(θ/4), tan(π/8), about 0.414, makes the bend at vertex 1 a
            // quarter circle.
            Assert.Equal(Math.Tan(Math.PI / 8), drawn.GetBulgeAt(1), 2);
            // About 5 m of the 20 m go along x, so the rest carries the end well above y = 15 on
            // its way up.
            Assert.True(drawn.EndPoint.Y > 15);
            Assert.Equal("OBC-20", TestDrawing.Value(AutoCADXrecord.GetData(cable.ObjectId), "Product number"));

            // Undo takes back the last free point only, and drawing goes on from the one before.
            TestDrawing.Start("0,0", "5,0", "free", "8,3", "8,6", "u", "5,20");
            CableJig.RunCableJig(TestDrawing.CableFamily());
            drawn = (Polyline)TestDrawing.BlockContents(Assert.Single(TestDrawing.Entities<BlockReference>(ProductLayer))).Single();
            Assert.Equal(6, drawn.NumberOfVertices);
            Assert.Equal(new Point3d(8, 3, 0), drawn.GetPoint3dAt(3));
        }

        [Fact]
        public void CableJigEndedWithEnterAfterACursorMoveIsCutBackToTheVariantBelow()
        {
            // As the test name says, "~17,0" is a cursor move to (17, 0) and not a pick. Enter
            // then ends the cable, and the 17 m falls back to the 15 m variant below it.
            TestDrawing.Start("0,0", "~17,0", "");

            CableJig.RunCableJig(TestDrawing.CableFamily());

            BlockReference cable = Assert.Single(TestDrawing.Entities<BlockReference>(ProductLayer));
            Polyline drawn = Assert.IsType<Polyline>(Assert.Single(TestDrawing.BlockContents(cable)));
            Assert.Equal(15, drawn.Length, 6);
            Assert.Equal("OBC-15", TestDrawing.Value(AutoCADXrecord.GetData(cable.ObjectId), "Product number"));
        }

        [Fact]
        public void MatJigPlacesTheMatCutToTheLongestVariantWithItsData()
        {
            // The direction is picked at 5 m, but the 4 m variant is the longest, so the strip's
            // far corners are (4, 0) and (4, 0.5).
            TestDrawing.Start("0,0", "5,0");

            MatJig.RunMatJig(TestDrawing.MatFamily());

            BlockReference mat = Assert.Single(TestDrawing.Entities<BlockReference>(ProductLayer));
            Polyline strip = Assert.IsType<Polyline>(Assert.Single(TestDrawing.BlockContents(mat)));
            Assert.Equal(new Point3d(4, 0, 0), strip.GetPoint3dAt(1));
            Assert.Equal(new Point3d(4, 0.5, 0), strip.GetPoint3dAt(2));
            Assert.Equal("OBM-4", TestDrawing.Value(AutoCADXrecord.GetData(mat.ObjectId), "Product number"));
        }

        [Fact]
        public void MatJigLaysTheReversedStripBesideTheFirstNotOverIt()
        {
            // After the run to (2, 0), the pick at (-1, 0.6) turns the mat back. The third piece
            // must lie between y 0.6 and 1.1, one strip width above the picked point, and not over
            // the first strip, which spans y 0 to 0.5.
            TestDrawing.Start("0,0", "2,0", "-1,0.6", "");

            MatJig.RunMatJig(TestDrawing.MatFamily());

            BlockReference mat = Assert.Single(TestDrawing.Entities<BlockReference>(ProductLayer));
            List<Polyline> pieces = TestDrawing.BlockContents(mat).Cast<Polyline>().ToList();
            Assert.Equal(3, pieces.Count);
            Assert.All(Enumerable.Range(0, 4), i => Assert.InRange(pieces[2].GetPoint3dAt(i).Y, 0.6 - 1e-9, 1.1 + 1e-9));
        }

        [Fact]
        public void HandednessKeywordPutsTheArcMatOnTheOtherSideAndPlacesIt()
        {
            // "a" starts arc mode and "h" swaps the side the strip lies on, so the strip's outer
            // edge falls below the arc's start at y = 10.
            TestDrawing.Start("10,10", "a", "h", "12,11.6", "14,10", "");

            MatJig.RunMatJig(TestDrawing.MatFamily());

            BlockReference mat = Assert.Single(TestDrawing.Entities<BlockReference>(ProductLayer));
            Polyline arc = Assert.IsType<Polyline>(Assert.Single(TestDrawing.BlockContents(mat)));
            Assert.True(arc.GetPoint3dAt(3).Y < 10);
            Assert.Equal("OBM-4", TestDrawing.Value(AutoCADXrecord.GetData(mat.ObjectId), "Product number"));
        }

        [Fact]
        public void MatArcJigLaysAnArcThroughThePickedPointsCutToTheLongestVariant()
        {
            // The arc through (10, 10), (12, 11.6) and (14, 10) has a chord of 4 and a sagitta of
            // 1.6, which gives a radius of (4 + 2.56) / 3.2 = 2.05 and about 5.53 m of arc. That
            // is cut to 4 m, and the negative bulge shows it turns clockwise.
            TestDrawing.Start("10,10", "a", "12,11.6", "14,10", "");

            MatJig.RunMatJig(TestDrawing.MatFamily());

            BlockReference mat = Assert.Single(TestDrawing.Entities<BlockReference>(ProductLayer));
            Polyline arc = Assert.IsType<Polyline>(Assert.Single(TestDrawing.BlockContents(mat)));
            Assert.True(arc.GetBulgeAt(0) < 0);
            Assert.Equal(4, AutoCadCommon.GetPolylineLength(arc), 6);
            Assert.Equal("OBM-4", TestDrawing.Value(AutoCADXrecord.GetData(mat.ObjectId), "Product number"));

            // Enter before any arc is laid places nothing.
            TestDrawing.Start("10,10", "a", "");
            MatJig.RunMatJig(TestDrawing.MatFamily());
            Assert.Empty(TestDrawing.Entities<Entity>(ProductLayer));

            // A mat of an arc alone, ended with Enter back in straight mode.
            TestDrawing.Start("10,10", "a", "10.95,10.95", "11.9,10", "t", "");
            MatJig.RunMatJig(TestDrawing.MatFamily());
            mat = Assert.Single(TestDrawing.Entities<BlockReference>(ProductLayer));
            Assert.Equal("OBM-3", TestDrawing.Value(AutoCADXrecord.GetData(mat.ObjectId), "Product number"));
        }

        [Fact]
        public void MatJigHandsOverToTheCableJigAndTheCableJigsArcKeywordToTheArcJig()
        {
            // The input runs a 1 m mat, hands over with "s" to the cable jig, then goes on to the
            // arc jig with "a". Console output is caught so the message printed at that second
            // hand-over can be checked, and the real writer is put back in finally.
            TestDrawing.Start("0,0", "1,0", "s", "1,1.5", "a", "t", "");
            System.IO.TextWriter console = Console.Out;
            System.IO.StringWriter output = new System.IO.StringWriter();
            Console.SetOut(output);
            try
            {
                MatJig.RunMatJig(TestDrawing.MatFamily());
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Contains(Properties.Resources.Str_Message_MatDrawingArcNext, output.ToString());
            BlockReference mat = Assert.Single(TestDrawing.Entities<BlockReference>(ProductLayer));
            // The mat block ends up with two polylines of 1 m each.
            Assert.Equal(new[] { 1.0, 1.0 }, TestDrawing.BlockContents(mat).Cast<Polyline>().Select(piece => Math.Round(AutoCadCommon.GetPolylineLength(piece), 6)));
        }

        [Fact]
        public void AccessoryJigPlacesTheDxfBlockTurnedByTheTypedAngle()
        {
            // The answer "90" is in degrees, and the block's Rotation comes back as π/2 radians.
            TestDrawing.Start("5,5", "90");

            PartJig.RunAccessoryJig(new ProductFamily { ProductType = "Accessory", DxfFileName = "Obnera thermostat.dxf" });

            BlockReference accessory = Assert.Single(TestDrawing.Entities<BlockReference>("Obnera plugin accessories"));
            Assert.Equal(new Point3d(5, 5, 0), accessory.Position);
            Assert.Equal(Math.PI / 2, accessory.Rotation, 6);
            // The block holds the five entities read from the DXF file.
            Assert.Equal(5, TestDrawing.BlockContents(accessory).Count);
        }

        [Fact]
        public void AppendMatchesAVariantWithinATenthOfItsLength()
        {
            TestDrawing.Start();
            ProductFamily family = TestDrawing.CableFamily();

            // 9.95 m is 0.05 short of 10 and still matches OBC-10, while 9.85 m is 0.15 short,
            // matches nothing and gets no product data.
            AutoCadCommon.Append(family, TestDrawing.Polyline(0, 0, 9.95, 0), "ObneraCableBlock", TestDrawing.Plane, Matrix3d.Identity);
            AutoCadCommon.Append(family, TestDrawing.Polyline(0, 1, 9.85, 1), "ObneraCableBlock", TestDrawing.Plane, Matrix3d.Identity);

            List<BlockReference> cables = TestDrawing.Entities<BlockReference>(ProductLayer).OrderBy(block => block.Position.Y).ToList();
            Assert.Equal("OBC-10", TestDrawing.Value(AutoCADXrecord.GetData(cables[0].ObjectId), "Product number"));
            Assert.Empty(AutoCADXrecord.GetData(cables[1].ObjectId));
        }

        [Fact]
        public void ExtendCableLengthensTheLastLineOnlyWithinThreePercent()
        {
            // 9.8 m to 10 m is 2% and the end moves to (10, 0); 9.6 m to 10 m is 4%, so the end
            // stays at (9.6, 0).
            Assert.Equal(new Point3d(10, 0, 0), AutoCadCommon.ExtendCable(TestDrawing.Polyline(0, 0, 9.8, 0), 9.8, 10, TestDrawing.Plane));
            Assert.Equal(new Point3d(9.6, 0, 0), AutoCadCommon.ExtendCable(TestDrawing.Polyline(0, 0, 9.6, 0), 9.6, 10, TestDrawing.Plane));

            // A half circle ending at (2, 0) runs on along +Y.
            Polyline arcCable = TestDrawing.Polyline(0, 0, 2, 0);
            arcCable.SetBulgeAt(0, 1);
            Assert.True(new Point3d(2, 3.2 - Math.PI, 0).IsEqualTo(AutoCadCommon.ExtendCable(arcCable, Math.PI, 3.2, TestDrawing.Plane)));
        }

        [Fact]
        public void ExtendMatLengthensTheStripOnlyByFivePercentOfTheVariant()
        {
            TestDrawing.Start();
            ProductFamily family = TestDrawing.MatFamily();
            // The strip is 2.9 m by 0.5 m. Going by the test name, 0.1 m to the 3 m variant is
            // within five percent (0.15 m) and 0.2 m is not, so only the second call extends it,
            // with the far corners moving to x = 3.
            ObjectId stripId = AutoCadCommon.SetEntityToDrawing(Closed(TestDrawing.Polyline(0, 0, 2.9, 0, 2.9, 0.5, 0, 0.5)));

            Assert.False(AutoCadCommon.ExtendMat(stripId, family, [-0.9, 0.2, 1.2], TestDrawing.Plane, Matrix3d.Identity, false));
            Assert.True(AutoCadCommon.ExtendMat(stripId, family, [-0.9, 0.1, 1.1], TestDrawing.Plane, Matrix3d.Identity, false));

            List<Point3d> strip = AutoCadCommon.GetPolylinePoints(stripId);
            Assert.True(strip[1].IsEqualTo(new Point3d(3, 0, 0)));
            Assert.True(strip[2].IsEqualTo(new Point3d(3, 0.5, 0)));

            // An arc mat of 3.9 m on a radius of 2, turning clockwise below the X axis, goes on
            // along its circle by 0.1 m.
            double angle = 1.95;
            Polyline arcMat = Closed(TestDrawing.Polyline(2, 0, 2 * Math.Cos(-angle), 2 * Math.Sin(-angle), 2.5 * Math.Cos(-angle), 2.5 * Math.Sin(-angle), 2.5, 0));
            arcMat.SetBulgeAt(0, -Math.Tan(angle / 4));
            arcMat.SetBulgeAt(2, Math.Tan(angle / 4));
            ObjectId arcMatId = AutoCadCommon.SetEntityToDrawing(arcMat);
            Assert.True(AutoCadCommon.ExtendMat(arcMatId, family, [-1.9, -0.9, 0.1], TestDrawing.Plane, Matrix3d.Identity, false));
            Assert.True(new Point3d(2 * Math.Cos(-angle - 0.05), 2 * Math.Sin(-angle - 0.05), 0).IsEqualTo(AutoCadCommon.GetPolylinePoints(arcMatId)[1]));
        }

        [Fact]
        public void AskSafetyDistanceTakesTheShownDefaultOnACommaDecimalLocale()
        {
            // The empty answer is Enter, which takes the default. Under de-DE the default must
            // still come back as 0.1.
            TestDrawing.Start("");
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(0.1, AutoCadCommon.AskSafetyDistance(0.1));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ConvertToCableLengthListUsesTheCablePerMatMetre()
        {
            // 2 m and 3 m of mat give 4 m and 6 m of cable, that is 2 m of cable per mat metre.
            // With that figure set to 0, the very same list instance is returned unchanged.
            ProductFamily family = TestDrawing.MatFamily();
            List<double> matLengths = [2, 3];

            Assert.Equal([4, 6], AutoCadCommon.ConvertToCableLengthList(matLengths, family));
            family.CablePerMatMeterM = 0;
            Assert.Same(matLengths, AutoCadCommon.ConvertToCableLengthList(matLengths, family));
        }

        [Fact]
        public void BreakToLastLengthMarkerCutsAtThePlacedMarkerOnTheCable()
        {
            // The cable runs from (0, 0) to (5, 0) to (5, 5). It is cut at the marker at (5, 2),
            // not at the one at (5, 4) with radius 0.001; the call returns false when it cuts.
            Polyline cable = TestDrawing.Polyline(0, 0, 5, 0, 5, 5);
            List<Circle> markers = [new Circle(new Point3d(5, 2, 0), Vector3d.ZAxis, 0.05), new Circle(new Point3d(5, 4, 0), Vector3d.ZAxis, 0.001)];

            Assert.False(AutoCadCommon.BreakToLastLengthMarker(cable, true, true, markers, TestDrawing.Plane, Matrix3d.Identity));
            Assert.Equal(3, cable.NumberOfVertices);
            Assert.Equal(new Point3d(5, 2, 0), cable.EndPoint);

            List<Circle> offCable = [new Circle(new Point3d(1, 1, 0), Vector3d.ZAxis, 0.05)];
            // With no marker on the cable the call returns true, and the cable keeps its three
            // vertices.
            Assert.True(AutoCadCommon.BreakToLastLengthMarker(cable, true, true, offCable, TestDrawing.Plane, Matrix3d.Identity));
            Assert.Equal(3, cable.NumberOfVertices);

            // Cut at the middle of a half circle that is the first segment, it is a quarter circle.
            Polyline arcCable = TestDrawing.Polyline(0, 0, 2, 0);
            arcCable.SetBulgeAt(0, 1);
            Assert.False(AutoCadCommon.BreakToLastLengthMarker(arcCable, true, true, [new Circle(new Point3d(1, -1, 0), Vector3d.ZAxis, 0.05)], TestDrawing.Plane, Matrix3d.Identity));
            Assert.Equal(Math.Tan(Math.PI / 8), arcCable.GetBulgeAt(0), 6);
        }

        [Fact]
        public void AskEvenGivesParallelMatsTheirAverageLengthOnlyWhenAccepted()
        {
            // One answer is used by each AskEven call: "No" for the first, "Y" for the next two.
            TestDrawing.Start("No", "Y", "Y");
            // A 4 m mat along y 0 to 0.5, a 0.1 m connecting line, then a 6 m mat running back
            // from x = 4 to x = −2. Their average is 5 m.
            List<Polyline> layout() =>
            [
                Closed(TestDrawing.Polyline(0, 0, 4, 0, 4, 0.5, 0, 0.5)),
                TestDrawing.Polyline(4, 0.5, 4, 0.6),
                Closed(TestDrawing.Polyline(4, 0.6, -2, 0.6, -2, 1.1, 4, 1.1))
            ];

            List<Polyline> declined = layout();
            Distribution.AskEven(declined, TestDrawing.Plane);
            // Once declined, the first mat keeps its 4 m side.
            Assert.Equal(new Point3d(4, 0, 0), declined[0].GetPoint3dAt(1));

            List<Polyline> accepted = layout();
            Distribution.AskEven(accepted, TestDrawing.Plane);
            Assert.Equal(5, accepted[0].StartPoint.DistanceTo(accepted[0].GetPoint3dAt(1)), 6);
            Assert.Equal(5, accepted[2].StartPoint.DistanceTo(accepted[2].GetPoint3dAt(1)), 6);

            // Mats without a connecting line chain end to start.
            List<Polyline> matsOnly = [layout()[0], Closed(TestDrawing.Polyline(4, 0.5, -2, 0.5, -2, 1, 4, 1))];
            Distribution.AskEven(matsOnly, TestDrawing.Plane);
            Assert.Equal(new Point3d(5, 0.5, 0), matsOnly[1].StartPoint);
            Assert.Equal(new Point3d(0, 0.5, 0), matsOnly[1].GetPoint3dAt(1));
        }

        /// <summary>
        /// Sets Closed and hands back the same polyline, so a closed strip can be built inline.
        /// </summary>
        private static Polyline Closed(Polyline polyline)
        {
            polyline.Closed = true;
            return polyline;
        }
    }
}
