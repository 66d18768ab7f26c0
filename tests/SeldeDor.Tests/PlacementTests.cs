using System;
using System.Collections.Generic;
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
        private const string ProductLayer = "Obnera plugin products";

        [Fact]
        public void CableJigTurnsBackOneSpacingAwayAndPlacesTheCableCutToTheLongestVariant()
        {
            TestDrawing.Start("0,0", "10,0", "0,0.1");

            CableJig.RunCableJig(TestDrawing.CableFamily());

            BlockReference cable = Assert.Single(TestDrawing.Entities<BlockReference>(ProductLayer));
            Polyline drawn = Assert.IsType<Polyline>(Assert.Single(TestDrawing.BlockContents(cable)));
            Assert.Equal(20, drawn.Length, 6);
            Assert.All(Enumerable.Range(0, drawn.NumberOfVertices), i => Assert.InRange(drawn.GetPoint3dAt(i).Y, -1e-9, 0.1 + 1e-9));
            Assert.Equal(0.1, drawn.EndPoint.Y, 9);
            List<ProductDataItem> data = AutoCADXrecord.GetData(cable.ObjectId);
            Assert.Equal("OBC-20", TestDrawing.Value(data, "Product number"));
            Assert.Equal("1", TestDrawing.Value(data, "Product index"));
        }

        [Fact]
        public void CableJigsFreeModeBendsTowardsTheTypedPointAndEndsAtTheLongestVariant()
        {
            TestDrawing.Start("0,0", "5,0", "free", "5,20");

            CableJig.RunCableJig(TestDrawing.CableFamily());

            BlockReference cable = Assert.Single(TestDrawing.Entities<BlockReference>(ProductLayer));
            Polyline drawn = Assert.IsType<Polyline>(Assert.Single(TestDrawing.BlockContents(cable)));
            Assert.Equal(Math.Tan(Math.PI / 8), drawn.GetBulgeAt(1), 2);
            Assert.True(drawn.EndPoint.Y > 15);
            Assert.Equal("OBC-20", TestDrawing.Value(AutoCADXrecord.GetData(cable.ObjectId), "Product number"));
        }

        [Fact]
        public void CableJigEndedWithEnterAfterACursorMoveIsCutBackToTheVariantBelow()
        {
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
            TestDrawing.Start("10,10", "a", "12,11.6", "14,10", "");

            MatJig.RunMatJig(TestDrawing.MatFamily());

            BlockReference mat = Assert.Single(TestDrawing.Entities<BlockReference>(ProductLayer));
            Polyline arc = Assert.IsType<Polyline>(Assert.Single(TestDrawing.BlockContents(mat)));
            Assert.True(arc.GetBulgeAt(0) < 0);
            Assert.Equal(4, AutoCadCommon.GetPolylineLength(arc), 6);
            Assert.Equal("OBM-4", TestDrawing.Value(AutoCADXrecord.GetData(mat.ObjectId), "Product number"));
        }

        [Fact]
        public void MatJigHandsOverToTheCableJigAndTheCableJigsArcKeywordToTheArcJig()
        {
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
            Assert.Equal(new[] { 1.0, 1.0 }, TestDrawing.BlockContents(mat).Cast<Polyline>().Select(piece => Math.Round(AutoCadCommon.GetPolylineLength(piece), 6)));
        }

        [Fact]
        public void AccessoryJigPlacesTheDxfBlockTurnedByTheTypedAngle()
        {
            TestDrawing.Start("5,5", "90");

            PartJig.RunAccessoryJig(new ProductFamily { ProductType = "Accessory", DxfFileName = "Obnera thermostat.dxf" });

            BlockReference accessory = Assert.Single(TestDrawing.Entities<BlockReference>("Obnera plugin accessories"));
            Assert.Equal(new Point3d(5, 5, 0), accessory.Position);
            Assert.Equal(Math.PI / 2, accessory.Rotation, 6);
            Assert.Equal(5, TestDrawing.BlockContents(accessory).Count);
        }

        [Fact]
        public void AppendMatchesAVariantWithinATenthOfItsLength()
        {
            TestDrawing.Start();
            ProductFamily family = TestDrawing.CableFamily();

            AutoCadCommon.Append(family, TestDrawing.Polyline(0, 0, 9.95, 0), "ObneraCableBlock", TestDrawing.Plane, Matrix3d.Identity);
            AutoCadCommon.Append(family, TestDrawing.Polyline(0, 1, 9.85, 1), "ObneraCableBlock", TestDrawing.Plane, Matrix3d.Identity);

            List<BlockReference> cables = TestDrawing.Entities<BlockReference>(ProductLayer).OrderBy(block => block.Position.Y).ToList();
            Assert.Equal("OBC-10", TestDrawing.Value(AutoCADXrecord.GetData(cables[0].ObjectId), "Product number"));
            Assert.Empty(AutoCADXrecord.GetData(cables[1].ObjectId));
        }

        [Fact]
        public void ExtendCableLengthensTheLastLineOnlyWithinThreePercent()
        {
            Assert.Equal(new Point3d(10, 0, 0), AutoCadCommon.ExtendCable(TestDrawing.Polyline(0, 0, 9.8, 0), 9.8, 10, TestDrawing.Plane));
            Assert.Equal(new Point3d(9.6, 0, 0), AutoCadCommon.ExtendCable(TestDrawing.Polyline(0, 0, 9.6, 0), 9.6, 10, TestDrawing.Plane));
        }

        [Fact]
        public void ExtendMatLengthensTheStripOnlyByFivePercentOfTheVariant()
        {
            TestDrawing.Start();
            ProductFamily family = TestDrawing.MatFamily();
            ObjectId stripId = AutoCadCommon.SetEntityToDrawing(Closed(TestDrawing.Polyline(0, 0, 2.9, 0, 2.9, 0.5, 0, 0.5)));

            Assert.False(AutoCadCommon.ExtendMat(stripId, family, [-0.9, 0.2, 1.2], TestDrawing.Plane, Matrix3d.Identity, false));
            Assert.True(AutoCadCommon.ExtendMat(stripId, family, [-0.9, 0.1, 1.1], TestDrawing.Plane, Matrix3d.Identity, false));

            List<Point3d> strip = AutoCadCommon.GetPolylinePoints(stripId);
            Assert.True(strip[1].IsEqualTo(new Point3d(3, 0, 0)));
            Assert.True(strip[2].IsEqualTo(new Point3d(3, 0.5, 0)));
        }

        [Fact]
        public void ConvertToCableLengthListUsesTheCablePerMatMetre()
        {
            ProductFamily family = TestDrawing.MatFamily();
            List<double> matLengths = [2, 3];

            Assert.Equal([4, 6], AutoCadCommon.ConvertToCableLengthList(matLengths, family));
            family.CablePerMatMeterM = 0;
            Assert.Same(matLengths, AutoCadCommon.ConvertToCableLengthList(matLengths, family));
        }

        [Fact]
        public void BreakToLastLengthMarkerCutsAtThePlacedMarkerOnTheCable()
        {
            Polyline cable = TestDrawing.Polyline(0, 0, 5, 0, 5, 5);
            List<Circle> markers = [new Circle(new Point3d(5, 2, 0), Vector3d.ZAxis, 0.05), new Circle(new Point3d(5, 4, 0), Vector3d.ZAxis, 0.001)];

            Assert.False(AutoCadCommon.BreakToLastLengthMarker(cable, true, true, markers, TestDrawing.Plane, Matrix3d.Identity));
            Assert.Equal(3, cable.NumberOfVertices);
            Assert.Equal(new Point3d(5, 2, 0), cable.EndPoint);

            List<Circle> offCable = [new Circle(new Point3d(1, 1, 0), Vector3d.ZAxis, 0.05)];
            Assert.True(AutoCadCommon.BreakToLastLengthMarker(cable, true, true, offCable, TestDrawing.Plane, Matrix3d.Identity));
            Assert.Equal(3, cable.NumberOfVertices);
        }

        [Fact]
        public void AskEvenGivesParallelMatsTheirAverageLengthOnlyWhenAccepted()
        {
            TestDrawing.Start("No", "Y");
            List<Polyline> layout() =>
            [
                Closed(TestDrawing.Polyline(0, 0, 4, 0, 4, 0.5, 0, 0.5)),
                TestDrawing.Polyline(4, 0.5, 4, 0.6),
                Closed(TestDrawing.Polyline(4, 0.6, -2, 0.6, -2, 1.1, 4, 1.1))
            ];

            List<Polyline> declined = layout();
            Distribution.AskEven(declined, TestDrawing.Plane);
            Assert.Equal(new Point3d(4, 0, 0), declined[0].GetPoint3dAt(1));

            List<Polyline> accepted = layout();
            Distribution.AskEven(accepted, TestDrawing.Plane);
            Assert.Equal(5, accepted[0].StartPoint.DistanceTo(accepted[0].GetPoint3dAt(1)), 6);
            Assert.Equal(5, accepted[2].StartPoint.DistanceTo(accepted[2].GetPoint3dAt(1)), 6);
        }

        private static Polyline Closed(Polyline polyline)
        {
            polyline.Closed = true;
            return polyline;
        }
    }
}
