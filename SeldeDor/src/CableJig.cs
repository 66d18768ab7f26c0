using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using SeldeDor.Models;
using SeldeDor.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SeldeDor
{
    /// <summary>
    /// Jig class for cable lines in AutoCAD, replacement with CAB files ist originaly intended.
    /// But since that still doesn't work on AutoCAD Core Engine ist has been retrofitted with cable block drawing.
    /// Automatic Line pattern places automatically new line when old has exceeded the wished limit which is defined by a product.
    /// Free line pattern can be activated which allows straight drawing.
    /// </summary>
    public class CableJig : EntityJig
    {
        /// <summary>
        /// Heading in radians from the plane's start point toward the mat middle; when only two
        /// vertices remain, RemoveLastVertices uses it to re-seed the second vertex.
        /// </summary>
        private readonly double middleDirectionFromCorner;
        /// <summary>
        /// Angle between the world X axis and the X axis of the current UCS. It is passed to the
        /// marker and free-drawing helpers so they line up with the user's coordinate system.
        /// </summary>
        private readonly double coordsAngleRad;
        private readonly Plane plane;
        private readonly Matrix3d ccs;
        /// <summary>
        /// One flag per polyline vertex index. True means the straight-segment end at that index
        /// has already been pulled back by half the spacing. Without the flag, every Update call
        /// would pull it back again.
        /// </summary>
        private readonly List<bool> correctionTable;
        private readonly List<double> lengths;
        private readonly List<Circle> markers;
        private readonly List<double> variantLengthList;
        private readonly List<double> matVariantLengthList;
        /// <summary>
        /// True only when a non-default start point was supplied, which means the jig continues
        /// from a mat or loop. This changes the keywords, the length basis, how EndDrawing ends,
        /// and how RemoveLastVertices handles two vertices.
        /// </summary>
        private readonly bool isCalledFromOutside;
        private readonly double totalMatLength;
        /// <summary>
        /// Divisor that converts this cable's drawn length into mat length when the jig runs from
        /// outside.
        /// </summary>
        private readonly double cablePerMatMeter;
        private readonly double cableThicknessM;
        private Point3d cursorPoint;
        private bool isReturningToMatStraight;
        private bool isReturningToMatArc;
        private bool isFreeModeStarted;
        private bool freeModeStatus;
        private bool endAfterFreeMode;
        private bool hasChangedCcValue;
        public bool IsUndoing { get; private set; }
        public Point3d BasePoint { get; set; }
        public double CcValueM { get; set; }

        /// <summary>
        /// Initialize a new Cable Jig instance.
        /// So a instance, which saves new jigged polyvektor, here cable-type-polyvektors with some other special features given in other parameters.
        /// </summary>
        /// <param name="ccs">The coordinate system from CAD being used.</param>
        /// <param name="matLengthList">List of cable length per mat for each mat.</param>
        /// <param name="lengthList">List of cable length for each (unshortened) mat.</param>
        /// <param name="minCcValueM">Minimal distance of the cable's axis in meters.</param>
        /// <param name="startPoint">The start point of the cable line. Default is 0.0.0 for main drawing or some point outside this method called from the mat/loop button </param>
        /// <param name="middleFromCorner">A factor setting distance to corner of loop or mat in AutoCad while given as a direction</param>
        /// <param name="totalLength">Total length of the mat or loop.</param>
        /// <param name="family">A ProductFamily instance.</param>
        public CableJig(Matrix3d ccs, List<double> matLengthList, List<double> lengthList, double minCcValueM, Point3d startPoint, double middleFromCorner, double totalLength, ProductFamily family) : base(new Polyline())
        {
            // construct plane
            // note: a plane needs both a normal vector and a base point
            // convert the unit z-vector to the crrent drawing coordinates (wcs)
            var vectorZ = Vector3d.ZAxis.TransformBy(ccs);
            // The UCS matrix is kept so the final append and marker breaking work in the same
            // coordinate system the jig was drawn in.
            this.ccs = ccs;
            matVariantLengthList = matLengthList;
            this.lengths = lengthList;

            variantLengthList = family.GetVariantLengthList();
            middleDirectionFromCorner = middleFromCorner;

            totalMatLength = totalLength;
            cablePerMatMeter = family.CablePerMatMeterM;
            cableThicknessM = family.CableThicknessM;
            markers = new List<Circle>();
            // create the plane
            plane = new Plane(Point3d.Origin, vectorZ);
            // The angle is measured counterclockwise about Z, so a UCS rotated clockwise gives
            // more than pi.
            coordsAngleRad = Vector3d.XAxis.GetAngleTo(this.ccs.CoordinateSystem3d.Xaxis, Vector3d.ZAxis);

            // set the properties of the entity we hold
            var poly = Entity as Polyline;
            if (poly != null)
            {
                poly.SetDatabaseDefaults();
                poly.Normal = vectorZ;
            }
            // The polyline always carries a trailing vertex that follows the cursor. This adds it,
            // so a fresh jig has one vertex and the first prompt offers only "Cc".
            AddDummyVertex();

            // initialize some variables
            CcValueM = minCcValueM;
            correctionTable = new List<bool>();

            // The default start point means an internal run. In that case vertex 0 stays a dummy
            // until the first click and the polyline keeps a single vertex.
            if (startPoint != default && poly != null)
            {
                isCalledFromOutside = true;
                poly.SetPointAt(0, startPoint.Convert2d(plane));
                // With a given start point, vertex 0 is fixed and a second vertex is added to
                // follow the cursor. The first prompt then already offers the mat keywords.
                AddDummyVertex();
            }

            // setup and handle event
            // Subscribe to the DocumentToBeDeactivated event
            var dm = Application.DocumentManager;
            // Must be unsubscribed in Dispose. Otherwise the document manager keeps this jig alive
            // and calls its handler after drawing has ended.
            dm.DocumentToBeDeactivated += DocumentToBeDeactivated;
        }

        #region - Main entry point

        /// <summary>
        /// Run a jig externally from outside from mat or loop drawing, cable drawing would be also possibl, but not used in this version.
        /// </summary>
        /// <param name="family">A product family instance.</param>
        /// <param name="matLengthList">List containing fixed cable length for each mat.</param>
        /// <param name="lengthList">List containing fixed cable length for each full mat or loop.</param>
        /// <param name="startPoint">The startpoint in AutoCAD, saved by a mat-loop-Entity</param>
        /// <param name="middleFromCorner">Helps to dertermine the correct angle for hitting the correct x,y plane position for starting the cable inside a mat or loop. </param>
        /// <param name="returnToProductShape">Gets the product shape to return to when drawing continues with a mat.</param>
        /// <param name="userHasEndedDrawing">Sets that user already plittet out all cable or left.</param>
        /// <param name="totalMatLen">Total length of the mat in meters which the caller shall be allocated to.</param>
        /// <returns></returns>
        public static Polyline RunCableJigFromOutside(ProductFamily family, List<double> matLengthList, List<double> lengthList, Point3d startPoint, double middleFromCorner, out ConstsAndEnums.ProductShape returnToProductShape, out bool userHasEndedDrawing, double totalMatLen)
        {
            // A run from outside always starts at the family's minimum spacing. The user can
            // change it with "Cc" later.
            return RunTheCableJig(family, matLengthList, lengthList, family.MinCcM, startPoint, middleFromCorner, out returnToProductShape, out userHasEndedDrawing, totalMatLen) as Polyline;
        }

        /// <summary>
        /// Run a cable jig as an internal mode of cable production.
        /// </summary>
        /// <param name="family">A product family instance.</param>
        public static void RunCableJig(ProductFamily family)
        {
            // An internal run has no mat lengths, no start point, and no previous mat length. The
            // list of full variant lengths serves as the target lengths.
            RunTheCableJig(family, new List<double>(), family.GetVariantLengthList(), family.MinCcM, default, 0.0, out _, out _, 0);
        }
        #endregion

        /// <summary>
        /// Finishing methode for drawings.
        /// </summary>
        /// <param name="family">A product family instance.</param>
        /// <param name="adjustFinalVertex">Set that the final vertex of the draft shall be adjusted for preparing the finish.</param>
        /// <param name="allowMessages">Prevent messages to by displayed to the user.</param>
        public bool EndDrawing(ProductFamily family, bool adjustFinalVertex, bool allowMessages = true)
        {
            // Returns true when the entity is not a polyline, so callers treat that case as ended
            // and dispose of the entity.
            if (!(Entity is Polyline poly)) return true;
            // Strips the cursor-tracking vertices of the unfinished click. Only committed points
            // remain before the end is adjusted.
            RemoveLastVertices();
            var endedCorrectly = false;
            if (adjustFinalVertex)
            {
                // Pulls the last point back by half the spacing along its own direction. This
                // matches how inner straight ends are shortened by Cc/2 in Update.
                AdjustVertex(poly.NumberOfVertices - 1, CcValueM / 2);
                // Targets the first product length longer than the current polyline. If none is
                // longer, FirstOrDefault yields 0.
                var extendedPoint = AutoCadCommon.ExtendCable(poly, poly.Length, lengths.FirstOrDefault(l => l > poly.Length), plane);
                // An unchanged end point means no extension happened. In that case the cable is
                // broken at the last length marker instead, and only that branch can report a
                // correct end.
                if (extendedPoint != poly.GetPoint3dAt(poly.NumberOfVertices - 1))
                {
                    poly.SetPointAt(poly.NumberOfVertices - 1, extendedPoint.Convert2d(plane));
                }
                else
                {
                    endedCorrectly = AutoCadCommon.BreakToLastLengthMarker(Entity as Polyline, isCalledFromOutside, allowMessages, markers, plane, ccs);
                }
            }

            // Append the polyline into blockTableRecord, else polyline vanishes after dispose menthod of this class
            if (!isCalledFromOutside && !endedCorrectly)
            {
                AutoCadCommon.Append(family, poly, @"ObneraCableBlock", plane, ccs);
            }

            // Unsubscribes the event and clears the markers. The polyline itself is not disposed
            // here; the caller decides that.
            Dispose();
            return endedCorrectly;
        }

        /// <summary>
        /// Additional vertex added to handle each new piont clicked.
        /// </summary>
        public void AddDummyVertex()
        {
            if (Entity is Polyline poly)
            {
                // Each click adds one vertex, plus three more once the polyline has a corner. The
                // four vertices are the straight end, the two arc/corner points, and the new
                // cursor point that Update and SetCablePoints address as the last five or six
                // indices.
                poly.AddVertexAt(poly.NumberOfVertices, new Point2d(0, 0), 0, cableThicknessM, cableThicknessM);
                if (poly.NumberOfVertices > 2)
                {
                    for (int i = 1; i <= 3; i++)
                    {
                        poly.AddVertexAt(poly.NumberOfVertices, new Point2d(0, 0), 0, cableThicknessM, cableThicknessM);
                    }
                }
            }
            // A new segment starts with the spacing counted as unchanged until the user changes
            // it.
            hasChangedCcValue = false;
        }

        #region - Sampler

        /// <summary>
        /// Way to draw the cable. Allows this line to jump between different 45-or 90° angled lines.
        /// </summary>
        /// <param name="prompts">Way to prompt user with dynamic drawing.</param>
        /// <returns>Returns the sampler status</returns>
        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            var pointOpts = new JigPromptPointOptions();
            pointOpts.UserInputControls =
                UserInputControls.GovernedByOrthoMode |
                UserInputControls.AcceptMouseUpAsPoint |
                UserInputControls.Accept3dCoordinates |
                UserInputControls.DoNotEchoCancelForCtrlC;

            IsUndoing = false;
            if (!(Entity is Polyline poly)) return SamplerStatus.NoChange;
            pointOpts.UseBasePoint = true;
            // While the first segment is drawn there is no corner yet, so rubber-banding starts at
            // vertex 0. After that it starts at the corner point that Update computed.
            pointOpts.BasePoint = poly.NumberOfVertices > 2 ? BasePoint : poly.GetPoint3dAt(0);

            PromptPointResult res;
            // Two vertices means nothing has been laid yet. Here Enter (null response) ends the
            // jig, and RunTheCableJig handles it as PromptStatus.None.
            if (poly.NumberOfVertices == 2)
            {
                pointOpts.UserInputControls |= UserInputControls.NullResponseAccepted;
            }
            else
            {
                // Ortho is switched off after the first segment. The rounded corners computed
                // below assume free cursor input and fight with ortho snapping.
                if (Application.DocumentManager.MdiActiveDocument.Database.Orthomode)
                {
                    // Changing a system database value from inside a jig needs a document lock and
                    // a transaction.
                    using (Application.DocumentManager.MdiActiveDocument.LockDocument())
                    {
                        Database db = Application.DocumentManager.MdiActiveDocument.Database;
                        using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
                        {
                            db.Orthomode = false;
                            Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(" " + Resources.Str_Message_Ortho_NotAvailable);
                            tr.Commit();
                        }
                    }
                }
            }

            if (poly.NumberOfVertices == 1)
            {
                string taskMsg = Environment.NewLine + Resources.Str_CommandPrompt_Default + Resources.Str_Message_CableDrawing
                    + "[" + @"Cc".Replace(' ', '/') + "]: ";
                pointOpts.SetMessageAndKeywords(taskMsg, @"Cc");
            }
            else if (poly.NumberOfVertices > 1)
            {
                if (isCalledFromOutside)
                {
                    string taskMsg = Environment.NewLine + Resources.Str_CommandPrompt_Default + Resources.Str_Message_CableDrawingNext
                        + "[mat sTraight/mat Arc/Cc/Undo/Free]: ";
                    pointOpts.SetMessageAndKeywords(taskMsg, @"sTraight Arc Cc Undo Free");
                }
                else
                {
                    string taskMsg = Environment.NewLine + Resources.Str_CommandPrompt_Default + Resources.Str_Message_CableDrawingNext
                    + "[" + @"Cc Undo Free".Replace(' ', '/') + "]: ";
                    pointOpts.SetMessageAndKeywords(taskMsg, @"Cc Undo Free");
                }
            }
            else
            {
                return SamplerStatus.Cancel;
            }

            res = prompts.AcquirePoint(pointOpts);
            // HANDLE USER INPUT/KEYWORDS:
            if (res.Status == PromptStatus.Keyword)
            {
                // Keywords arrive by their global names, so "sTraight" becomes "STRAIGHT". Only
                // flags are set here; RunTheCableJig acts on them after Drag returns.
                switch (res.StringResult.ToUpper())
                {
                    case "STRAIGHT":
                        isReturningToMatStraight = true;
                        break;
                    case "ARC":
                        isReturningToMatArc = true;
                        break;
                    case "CC":
                        var oldDistance = CcValueM;
                        CcValueM = AutoCadCommon.AskSafetyDistance(CcValueM);
                        // Moves the last committed straight end so it keeps a half-spacing
                        // set-back under the new value. Example: an old 0.10 m and new 0.08 m
                        // gives +0.01 m along the segment, pushing it forward. A larger new value
                        // gives a negative distance and pulls it back.
                        AdjustVertex(poly.NumberOfVertices - 5, oldDistance / 2 - CcValueM / 2);
                        break;
                    case "UNDO":
                        IsUndoing = true;
                        break;
                    case "FREE":
                        isFreeModeStarted = true;
                        break;
                }
                return SamplerStatus.OK;
            }

            if (res.Status == PromptStatus.OK)
            {
                // Returning NoChange for the same point skips the costly geometry in Update while
                // the mouse rests.
                if (cursorPoint == res.Value) return SamplerStatus.NoChange;
                cursorPoint = res.Value;
                return SamplerStatus.OK;
            }

            return SamplerStatus.Cancel;
        }
        #endregion

        #region - Update
        /// <summary>
        /// Principal part for the jig.
        /// Draws the cable lines when user chooses points by clicks.
        /// </summary>
        protected override bool Update()
        {
            if (!(Entity is Polyline pl)) return false;
            // The vertex before the cursor vertex is a straight leg toward the cursor. Any bulge
            // left there from an earlier state would bend it.
            if (pl.NumberOfVertices > 1) pl.SetBulgeAt(pl.NumberOfVertices - 2, 0);
            // The corner logic needs the previous straight leg, at indices count-6 to count-5,
            // which exists only after the first corner click.
            if (pl.NumberOfVertices > 5)
            {
                var pointA = pl.GetPoint3dAt(pl.NumberOfVertices - 6);
                var pointB = pl.GetPoint3dAt(pl.NumberOfVertices - 5);

                while (correctionTable.Count < pl.NumberOfVertices) correctionTable.Add(false);

                var drawingToTheRight = GeometryUtils.IsOnTheRight(pointA, pointB, cursorPoint);
                var vectorB = new Vector3d(pointB.X - pointA.X, pointB.Y - pointA.Y, pointB.Z - pointA.Z);
                var angleOfLastLine = vectorB.AngleOnPlane(plane);
                var angleOfTurned90 = angleOfLastLine + ((drawingToTheRight) ? 3 * Math.PI / 2 : Math.PI / 2);
                var cornerPointBottom = pointB;
                // An end that was already pulled back is pushed forward again by Cc/2 to recover
                // the point the user clicked. The forward test then uses the real corner.
                if (correctionTable[pl.NumberOfVertices - 5]) cornerPointBottom = GeometryUtils.GetPolarPoint(cornerPointBottom, angleOfLastLine, CcValueM / 2);
                // Tests which side the cursor is on relative to a line through the corner,
                // perpendicular to the last leg. The 100 only sets that line's length.
                var drawingToTheForward = GeometryUtils.IsOnTheRight(cornerPointBottom, GeometryUtils.GetPolarPoint(cornerPointBottom, angleOfLastLine + Math.PI / 2, 100), cursorPoint);
                Point3d correctedPoint2 = pointB;
                // The previous straight end is shortened only once and only when the leg is longer
                // than Cc/2 plus 0.1. A very short leg would otherwise reverse its direction.
                if (!correctionTable[pl.NumberOfVertices - 5])
                {
                    correctionTable[pl.NumberOfVertices - 5] = true;
                    if (pl.GetPoint3dAt(pl.NumberOfVertices - 5).DistanceTo(pl.GetPoint3dAt(pl.NumberOfVertices - 6)) - 0.1 > CcValueM / 2)
                    {
                        correctedPoint2 = GeometryUtils.GetPolarPoint(pointB, angleOfLastLine + Math.PI, CcValueM / 2);
                        pl.SetPointAt(pl.NumberOfVertices - 5, correctedPoint2.Convert2d(plane));
                    }
                }
                using (var orthoVector = new Polyline())
                {
                    orthoVector.SetDatabaseDefaults();
                    orthoVector.AddVertexAt(0, correctedPoint2.Convert2d(plane), 0, 0, 0);
                    orthoVector.AddVertexAt(1, GeometryUtils.GetPolarPoint(correctedPoint2, angleOfTurned90, cornerPointBottom.DistanceTo(cursorPoint)).Convert2d(plane), 0, 0, 0);
                    // Projects the cursor onto the perpendicular through the corner. This gives
                    // where the next parallel run starts.
                    var orthoPoint = orthoVector.GetClosestPointTo(cursorPoint, true);
                    var cornerPointUpper = GeometryUtils.GetPolarPoint(orthoPoint, angleOfLastLine, CcValueM / 2);
                    BasePoint = cornerPointUpper;
                    using (var plClone = (Polyline)pl.Clone())
                    {
                        // Drops the four vertices of the click being placed, so the distance is
                        // measured to the committed cable only.
                        plClone.RemoveVertexAt(plClone.NumberOfVertices - 1);
                        plClone.RemoveVertexAt(plClone.NumberOfVertices - 1);
                        plClone.RemoveVertexAt(plClone.NumberOfVertices - 1);
                        plClone.RemoveVertexAt(plClone.NumberOfVertices - 1);
                        var cursorDistanceRef = cursorPoint.DistanceTo(plClone.GetClosestPointTo(cursorPoint, false));
                        // cursorPoint can be changed in the methods below while nature of those methods in computation of the Point is sometimes unpredictable.
                        // So twice is less likely to get unpredictable results.
                        for (int i = 0; i < 2; i++)
                        {
                            CheckMinimumDistanceToPreviousStraightLine(pl, drawingToTheForward, angleOfTurned90);
                            SetCablePoints(ref orthoPoint, orthoVector, angleOfLastLine, drawingToTheForward, drawingToTheRight, pl, cornerPointBottom, angleOfTurned90, correctedPoint2, ref cornerPointUpper);
                        }
                        // If the corrections moved the cursor further from the laid cable than the
                        // raw cursor was, the rubber band restarts at the raw distance along the
                        // perpendicular.
                        if (cursorDistanceRef < cursorPoint.DistanceTo(plClone.GetClosestPointTo(cursorPoint, false))) BasePoint = GeometryUtils.GetPolarPoint(cornerPointBottom, angleOfTurned90, cursorDistanceRef);
                    }
                }
            }
            // Always done last, so the trailing vertex shows the corrected cursor even when fewer
            // than six vertices skip the corner logic.
            pl.SetPointAt(pl.NumberOfVertices - 1, cursorPoint.Convert2d(plane));
            var variantList = isCalledFromOutside ? matVariantLengthList : variantLengthList; // When called from outside get list for total length from mats which are added already
            // From outside, the length counts in mat terms: earlier mat length plus this cable
            // converted by cable-per-mat-meter. Example: 10 + 3 / 2 = 11.5.
            var calculatedTotalLength = isCalledFromOutside ? totalMatLength + pl.Length / cablePerMatMeter : pl.Length; // When called from outside total length of mats and this cable line is used
            // The last variant length is passed as the upper limit no matter which list is used
            // for the markers.
            AutoCadCommon.SetCableLengthMarkers(pl, markers, variantList, lengths, plane, cursorPoint, calculatedTotalLength, variantLengthList.Last(), coordsAngleRad);
            // Runs after the markers are refreshed, so it sees the marker state for this frame.
            AutoCadCommon.StopDrawingToLastLength(pl, markers, plane);

            return true;
        }
        #endregion

        /// <summary>
        /// Setup and run a cable jig.
        /// </summary>
        /// <param name="family">A product family instance.</param>
        /// <param name="matLengthList">Total List of Cable lengths for each mat in a loop.</param>
        /// <param name="lengthList">List of sum of lengths for each mat in a loop or a full mat.</param>
        /// <param name="minCcValueM">Min Cc value to set for min distance to the start/end.</param>
        /// <param name="startPoint">Starting point of the cable line.</param>
        /// <param name="middleFromCorner">Distance to the middle of a mat.</param>
        /// <param name="returnToProductShape">Gets the products type in order of continuing the drawing process of the shape in close future for return to mat or loop.</param>
        /// <param name="userHasEndedDrawing">Indecates that user has ended drawing with winning cable line.</param>
        /// <param name="totalMatLen">Total length of mat, for the caller of jig.</param>
        /// <returns>The polyline jigged which was used.</returns>
        private static Entity RunTheCableJig(ProductFamily family, List<double> matLengthList, List<double> lengthList, double minCcValueM, Point3d startPoint, double middleFromCorner, out ConstsAndEnums.ProductShape returnToProductShape, out bool userHasEndedDrawing, double totalMatLen)
        {
            returnToProductShape = ConstsAndEnums.ProductShape.Cable; // default, if return point of drawing keep same type of productShape which is marked as cable in the first place
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            var jig = new CableJig(ed.CurrentUserCoordinateSystem, matLengthList, lengthList, minCcValueM, startPoint, middleFromCorner, totalMatLen, family);

            while (true)
            {
                var res = ed.Drag(jig);
                switch (res.Status)
                {
                    // None is the Enter accepted on the first segment. If EndDrawing reports a
                    // correct end, the entity is disposed, so the caller receives a disposed
                    // polyline.
                    case PromptStatus.None:
                        if (jig.EndDrawing(family, true))
                        {
                            jig.Entity.Dispose();
                            jig.Dispose();
                        }
                        userHasEndedDrawing = true;
                        return jig.Entity;
                    case PromptStatus.OK:
                        // An OK result with no string is a clicked point. The point is fixed by
                        // adding the next group of tracking vertices.
                        if (string.IsNullOrEmpty(res.StringResult))
                        {
                            jig.AddDummyVertex();
                            // With Ortho a click can still land past the last length, so reaching
                            // it ends the drawing here.
                            if (AutoCadCommon.IsLastLengthReached(jig.markers)) // Required because last click should be disabled (yet still active while drawing with OrthoMode)
                            {
                                jig.EndDrawing(family, true);
                                userHasEndedDrawing = true;
                                return jig.Entity;
                            }
                        }
                        continue;
                    case PromptStatus.Keyword:
                        if (jig.IsUndoing)
                        {
                            // Clears the shortening flag of the straight end being removed. When
                            // that index is reused, it is pulled back afresh instead of keeping a
                            // stale set-back.
                            if (jig.Entity is Polyline poly && poly.NumberOfVertices >= 5) jig.correctionTable[poly.NumberOfVertices - 5] = false;
                            jig.RemoveLastVertices();
                        }

                        // Complete drawing in mat mode and return with used polyline, if invoked by keyboard command, else nothing happens
                        if (jig.isReturningToMatStraight || jig.isReturningToMatArc)
                        {
                            returnToProductShape = jig.isReturningToMatArc ? ConstsAndEnums.ProductShape.MatArc : ConstsAndEnums.ProductShape.MatStraight;
                            // The end vertex is not adjusted, because the caller continues with a
                            // mat from the current end.
                            jig.EndDrawing(family, false);
                            userHasEndedDrawing = false;
                            return jig.Entity;
                        }

                        // Free mode:
                        if (res.StringResult.ToUpper() == "FREE")
                        {
                            if (jig.isFreeModeStarted)
                            {
                                jig.isFreeModeStarted = false;
                                var freePoly = jig.Entity as Polyline;
                                if (freePoly == null)
                                {
                                    jig.freeModeStatus = false;
                                }
                                else
                                {
                                    // The free-drawing jig takes over the same polyline by ref.
                                    // Tracking vertices and markers are removed first, then
                                    // restored after with AddDummyVertex.
                                    AutoCadCommon.ClearTransientGraphics(jig.markers);
                                    jig.RemoveLastVertices();
                                    jig.freeModeStatus = FreeCableJig.RunTheFreeCableJig(jig.isCalledFromOutside, jig.matVariantLengthList, ref freePoly, jig.CcValueM, jig.lengths, out jig.endAfterFreeMode, jig.totalMatLength, jig.cablePerMatMeter, jig.coordsAngleRad);
                                    jig.AddDummyVertex();
                                }
                            }

                            if (AutoCadCommon.IsLastLengthReached(jig.markers) || jig.endAfterFreeMode)
                            {
                                jig.EndDrawing(family, true, false);
                                userHasEndedDrawing = true;
                                return jig.Entity;
                            }

                            // A free-drawing run that fails or is cancelled ends the whole command
                            // and disposes of the polyline and the jig.
                            if (!jig.freeModeStatus)
                            {
                                userHasEndedDrawing = true;
                                jig.Entity.Dispose();
                                jig.Dispose();
                                return jig.Entity;
                            }
                        }
                        continue;
                    // Cancel and any other status discard the polyline and detach the jig.
                    default:
                        jig.Entity.Dispose();
                        jig.Dispose();
                        userHasEndedDrawing = false;
                        return jig.Entity;
                }
            }
        }

        /// <summary>
        /// Some management to clean up the polyline (AdditionalVertex seemed to be better than clean up removing vertices all the time, sometimes it is very complex to handle)
        /// </summary>
        private void RemoveLastVertices()
        {
            if (Entity is not Polyline poly) return;
            // With only the start and cursor vertex left in a run from outside, the cursor vertex
            // is replaced by a point 1e-8 toward the mat middle. The first segment then keeps a
            // direction instead of collapsing to zero length.
            if (poly.NumberOfVertices == 2 && isCalledFromOutside)
            {
                poly.RemoveVertexAt(1);
                var vertexUpAfter2 = GeometryUtils.GetPolarPoint(poly.GetPoint3dAt(0), middleDirectionFromCorner, 0.00000001);
                poly.AddVertexAt(1, new Point2d(vertexUpAfter2.X, vertexUpAfter2.Y), 0, 0, 0);
            }
            else
            {
                // Removes the three extra vertices that AddDummyVertex adds per corner click.
                if (poly.NumberOfVertices > 5)
                {
                    poly.RemoveVertexAt(poly.NumberOfVertices - 1);
                    poly.RemoveVertexAt(poly.NumberOfVertices - 1);
                    poly.RemoveVertexAt(poly.NumberOfVertices - 1);
                }
                // Together with the block above, this removes the four vertices of the last click.
                // Vertex 0 and the first tracking vertex are never removed.
                if (poly.NumberOfVertices > 2) poly.RemoveVertexAt(poly.NumberOfVertices - 1);
            }
        }

        /// <summary>
        /// Completely dispose of this jig.
        /// </summary>
        private void Dispose()
        {
            var dm = Application.DocumentManager;
            dm.DocumentToBeDeactivated -= DocumentToBeDeactivated;
            AutoCadCommon.ClearTransientGraphics(markers);
        }

        /// <summary>
        /// Set cable points with blocked angle.
        /// </summary>
        private void SetCablePoints(ref Point3d pointA, Polyline orthoVector, double angleOfLastLine,
            bool drawingToTheForward, bool drawingToTheRight, Polyline pl, Point3d cornerPointUpper,
            double angleOfTurned90, Point3d correctedPoint2, ref Point3d cornerPointBottom)
        {
            // The cursor is re-projected because CheckMinimumDistanceToPreviousStraightLine may
            // have moved it.
            pointA = orthoVector.GetClosestPointTo(cursorPoint, true);
            // When turning back, the new run starts at least one spacing from the corrected end,
            // so the two parallel runs are Cc apart.
            if (correctedPoint2.DistanceTo(pointA) < CcValueM && !drawingToTheForward) pointA = GeometryUtils.GetPolarPoint(correctedPoint2, angleOfTurned90, CcValueM);
            cornerPointBottom = GeometryUtils.GetPolarPoint(pointA, angleOfLastLine, CcValueM / 2);
            var pointB = GeometryUtils.GetPolarPoint(pointA, angleOfLastLine, drawingToTheForward ? CcValueM : 0);
            // When the cursor sits inside the half-spacing circle of both points at either end of
            // the turn, the corner geometry degenerates. The cursor is moved just outside, 0.001
            // past Cc/2.
            if ((cursorPoint.DistanceTo(correctedPoint2) + 0.00001 < CcValueM / 2 && cursorPoint.DistanceTo(cornerPointUpper) + 0.00001 < CcValueM / 2) || (cursorPoint.DistanceTo(cornerPointBottom) + 0.00001 < CcValueM / 2 && cursorPoint.DistanceTo(pointB) + 0.00001 < CcValueM / 2))
            {
                cursorPoint = GeometryUtils.GetPolarPoint(cornerPointBottom, cornerPointBottom.GetVectorTo(pointB).AngleOnPlane(plane), CcValueM / 2 + 0.001);
            }

            var correctedPoint3 = GeometryUtils.GetPolarPoint(cornerPointUpper, angleOfTurned90, cornerPointUpper.DistanceTo(correctedPoint2));
            var correctedPoint4 = GeometryUtils.GetPolarPoint(cornerPointBottom, angleOfTurned90 + Math.PI, cornerPointUpper.DistanceTo(correctedPoint2));

            // The bulge is tan of a quarter of the included angle, so +/-tan(pi/8) is about 0.414,
            // a 90-degree arc. tan(9*pi/8) equals tan(pi/8), so only the sign differs between the
            // cases.
            double bulge1 = Math.Tan((!drawingToTheForward && drawingToTheRight) || (drawingToTheForward && !drawingToTheRight) ? -Math.PI / 8 : 9 * Math.PI / 8);
            double bulge2 = Math.Tan(drawingToTheRight ? -9 * Math.PI / 8 : Math.PI / 8);
            // A bulge of 1 is a semicircle. The clamp keeps each corner at 180 degrees or less.
            bulge1 = bulge1 > 1 ? 1 : bulge1;
            bulge2 = bulge2 > 1 ? 1 : bulge2;

            var orthoVector2 = new Polyline();
            orthoVector2.SetDatabaseDefaults();
            orthoVector2.AddVertexAt(0, correctedPoint2.Convert2d(plane), 0, 0, 0);
            // A long ray (100000) along the last leg, used to measure the cursor's sideways offset
            // from that leg's line.
            orthoVector2.AddVertexAt(1, GeometryUtils.GetPolarPoint(correctedPoint2, angleOfLastLine, 100000).Convert2d(plane), 0, 0, 0);
            var closestPointOnLastLine = cursorPoint.DistanceTo(orthoVector2.GetClosestPointTo(cursorPoint, true));
            orthoVector2.Dispose();

            // Moving forward closer than one spacing to the last leg's line, two quarter arcs
            // would not fit. Both corners merge into one point on a circle of radius Cc/2. angleA
            // = acos((r - d/2) / r); with Cc = 0.1 and d = 0.05, angleA = pi/3 and the bulge is
            // tan(pi/12), about 0.268. Since d < Cc, the acos argument stays within (-1, 1].
            if (drawingToTheForward && closestPointOnLastLine < CcValueM)
            {
                double radius = CcValueM / 2;
                double angleA = Math.Acos((radius - closestPointOnLastLine / 2) / radius);
                var angleOfTurned90New = angleOfTurned90 + Math.PI + angleA;
                if (drawingToTheRight)
                {
                    angleOfTurned90New = angleOfTurned90 + Math.PI - angleA;
                }
                var cornerPointD = GeometryUtils.GetPolarPoint(correctedPoint2, angleOfTurned90, CcValueM / 2);
                correctedPoint3 = GeometryUtils.GetPolarPoint(cornerPointD, angleOfTurned90New, CcValueM / 2);
                // Both corner points coincide, so the middle straight between the arcs has zero
                // length.
                correctedPoint4 = correctedPoint3;
                pointB = GeometryUtils.GetPolarPoint(correctedPoint3, correctedPoint2.GetVectorTo(correctedPoint3).AngleOnPlane(plane), correctedPoint2.DistanceTo(correctedPoint3));
                bulge1 = Math.Tan(drawingToTheRight ? angleA * 0.25 : angleA * -0.25);
                bulge2 = Math.Tan(drawingToTheRight ? angleA * -0.25 : angleA * 0.25);
                bulge1 = bulge1 > 1 ? 1 : bulge1;
                bulge2 = bulge2 > 1 ? 1 : bulge2;
            }

            // Vertex roles counted from the end: count-5 is the corrected straight end, count-4
            // and count-3 the arc ends with a straight between them, count-2 the start of the new
            // run, and count-1 the cursor. Each bulge belongs to the segment that starts at that
            // vertex.
            pl.SetBulgeAt(pl.NumberOfVertices - 3, bulge1);
            pl.SetPointAt(pl.NumberOfVertices - 2, pointB.Convert2d(plane));
            pl.SetBulgeAt(pl.NumberOfVertices - 5, bulge2);
            pl.SetPointAt(pl.NumberOfVertices - 4, correctedPoint3.Convert2d(plane));
            pl.SetBulgeAt(pl.NumberOfVertices - 4, 0);
            pl.SetPointAt(pl.NumberOfVertices - 3, correctedPoint4.Convert2d(plane));
            pl.SetPointAt(pl.NumberOfVertices - 1, cursorPoint.Convert2d(plane));
        }

        /// <summary>
        /// Modify the last straight line, probably the most complex method of this class.
        /// </summary>
        private void CheckMinimumDistanceToPreviousStraightLine(Polyline pl, bool drawingToTheForward, double angleOfTurned90)
        {
            // Needs the previous straight leg at indices count-6 to count-5.
            if (pl.NumberOfVertices < 6) return;
            using (var lineLastLineB2 = new Line(pl.GetPoint3dAt(pl.NumberOfVertices - 6), pl.GetPoint3dAt(pl.NumberOfVertices - 5)))
            {
                var closestPointOnLastLineB2 = lineLastLineB2.GetClosestPointTo(cursorPoint, false);
                using (var lineLastLine = new Line(pl.GetPoint3dAt(pl.NumberOfVertices - 2), pl.GetPoint3dAt(pl.NumberOfVertices - 1)))
                {
                    var closestPointOnLastLine = lineLastLine.GetClosestPointTo(closestPointOnLastLineB2, false);
                    // True when the cursor's projection lies nearer the leg's end than its start,
                    // meaning the cursor is beside the turn-back side of that leg.
                    var drawingToTheRightB = closestPointOnLastLineB2.DistanceTo(lineLastLineB2.StartPoint) > closestPointOnLastLineB2.DistanceTo(lineLastLineB2.EndPoint);
                    var distanceToNoCc = closestPointOnLastLineB2.DistanceTo(closestPointOnLastLine);
                    var distanceToCursor = closestPointOnLastLineB2.DistanceTo(cursorPoint);
                    // The 1e-5 tolerance keeps a run placed at exactly Cc from triggering the
                    // correction again on the second pass.
                    if (
                        (distanceToNoCc + 0.00001 < CcValueM && !drawingToTheRightB)
                        || (distanceToCursor + 0.00001 < CcValueM && drawingToTheRightB)
                    )
                    {
                        var pointCorrectedB2 = GeometryUtils.GetPolarPoint(
                            closestPointOnLastLineB2,
                            angleOfTurned90,
                            CcValueM
                        );
                        if (drawingToTheRightB)
                        {
                            // Moving forward, the corner arcs already give the spacing, so the
                            // cursor is only snapped when turning back.
                            if (!drawingToTheForward) cursorPoint = pointCorrectedB2;
                        }
                        else
                        {
                            using (var lineB2 = new Line(lineLastLine.StartPoint, pointCorrectedB2))
                            {
                                // Otherwise the cursor slides onto the line from the new run's
                                // start to the point one spacing off the old leg.
                                cursorPoint = lineB2.GetClosestPointTo(cursorPoint, true);
                            }
                        }
                    }
                }
            }
        }

        private void CheckMinimumDistanceAndIntersect(Polyline pl, Point3d cornerPointUpper, Point3d cornerPointBottom, bool drawingToTheForward, double angleOfTurned90, Point3d pointA, bool checkTooClose)
        {
            var plClone = (Polyline)pl.Clone(); // Prevents the cable collapsing when it return back and the current line layed ahead cross a bit
            plClone.RemoveVertexAt(plClone.NumberOfVertices - 1);
            plClone.RemoveVertexAt(plClone.NumberOfVertices - 1);
            plClone.RemoveVertexAt(plClone.NumberOfVertices - 1);
            plClone.RemoveVertexAt(plClone.NumberOfVertices - 1);

            if (!checkTooClose) BasePoint = cornerPointBottom;
            var cursorDistanceRef = cursorPoint.DistanceTo(plClone.GetClosestPointTo(cursorPoint, false));
            bool isTooCloseToOldPolyline = IsIntersectingOrTooClose(pl, plClone, checkTooClose, drawingToTheForward);
            var maxLoops = 4;
            if (isTooCloseToOldPolyline)
            {
                for (int i = 0; i < maxLoops && isTooCloseToOldPolyline; i++)
                {
                    for (int iLimiter = 0; iLimiter < i + 1; iLimiter++)
                    {
                        pl.SetPointAt(pl.NumberOfVertices - 1 - i + iLimiter, pl.GetPoint2dAt(pl.NumberOfVertices - 2 - i + iLimiter));
                    }
                    // Still intersecting
                    isTooCloseToOldPolyline = IsIntersectingOrTooClose(pl, plClone, checkTooClose, drawingToTheForward);
                    cursorPoint = pl.GetPoint3dAt(pl.NumberOfVertices - 1);
                }
            }
            var upperLowerCornerPointDistance = cornerPointUpper.DistanceTo(cornerPointBottom);
            if (!drawingToTheForward)
            {
                if (upperLowerCornerPointDistance < CcValueM) cursorPoint = GeometryUtils.GetPolarPoint(cursorPoint, angleOfTurned90, CcValueM - upperLowerCornerPointDistance);
            }

            for (int i = 0; i < 3; i++)
            {
                var closestPointPrev = plClone.GetClosestPointTo(cursorPoint, false);
                if (closestPointPrev.DistanceTo(cursorPoint) < CcValueM)
                {
                    var vectorPrevCurs = closestPointPrev.GetVectorTo(cursorPoint);
                    var angleVectorPrevCursH = vectorPrevCurs.AngleOnPlane(plane);
                    if (isTooCloseToOldPolyline && i == 0)
                    {
                        // Special calculation for the last corner point and cursor.
                        // Else corner point will drag behind if cursor moved over to much upwards (not over 45° upwards in opposite directrion of new drawn line)
                        var lastPoint = plClone.GetPoint3dAt(plClone.NumberOfVertices - 1);
                        angleVectorPrevCursH = closestPointPrev.GetVectorTo(lastPoint).AngleOnPlane(plane);
                    }
                    cursorPoint = GeometryUtils.GetPolarPoint(
                        closestPointPrev,
                        angleVectorPrevCursH,
                        CcValueM
                    );
                }
            }

            // Check for distance to the cable axis (y) of the next loop straight (x)
            // Calculate for each recording end until the error message can be avoided
            var skipStepA = false;
            var loopStepA = 0;
            var closestPointPrevA = plClone.GetClosestPointTo(cursorPoint, false);
            while (closestPointPrevA.DistanceTo(cursorPoint) + 0.05 < CcValueM && loopStepA++ < 100)
            {
                cursorPoint = GeometryUtils.GetPolarPoint(
                    cursorPoint,
                    cursorPoint.GetVectorTo(pointA).AngleOnPlane(plane),
                    CcValueM
                );
                skipStepA = true;
                closestPointPrevA = plClone.GetClosestPointTo(cursorPoint, false);
            }
            loopStepA = 0;
            while (skipStepA && closestPointPrevA.DistanceTo(cursorPoint) > CcValueM && loopStepA++ < CcValueM)
            {
                cursorPoint = GeometryUtils.GetPolarPoint(
                    cursorPoint,
                    pointA.GetVectorTo(cursorPoint).AngleOnPlane(plane),
                    1
                );
                closestPointPrevA = plClone.GetClosestPointTo(cursorPoint, false);
            }
            if (!checkTooClose && cursorDistanceRef < cursorPoint.DistanceTo(plClone.GetClosestPointTo(cursorPoint, false))) BasePoint = GeometryUtils.GetPolarPoint(cornerPointUpper, angleOfTurned90, cursorDistanceRef);

            plClone.Dispose();
        }

        private bool IsIntersectingOrTooClose(Polyline pl, Polyline actualPolyline, bool checkTooClose, bool drawingToTheForward)
        {
            var isIntersectingOrTooClose = false;
            DBObjectCollection entitiesActualPolyline = new DBObjectCollection();
            DBObjectCollection entitiesWholePolyline = new DBObjectCollection();
            actualPolyline.Explode(entitiesActualPolyline);
            pl.Explode(entitiesWholePolyline);

            for (int iActual = 0; iActual < entitiesActualPolyline.Count && !isIntersectingOrTooClose; iActual++)
            {
                var iLoopActual = entitiesWholePolyline.Count - 1;
                while (entitiesWholePolyline.Count - iLoopActual < 5 && !isIntersectingOrTooClose)
                {
                    var curve1 = entitiesActualPolyline[iActual] as Curve;
                    var curve2 = entitiesWholePolyline[iLoopActual] as Curve;

                    if (!AreCurvesIntersecting(curve1, curve2, ref isIntersectingOrTooClose))
                    {
                        if (!hasChangedCcValue || entitiesWholePolyline.Count - iLoopActual <= 1)
                        {
                            if (AreCurvesTooCloseTogether(curve1, curve2, iActual, iLoopActual, entitiesWholePolyline, drawingToTheForward, checkTooClose, ref isIntersectingOrTooClose)) break;
                        }
                    }
                    iLoopActual--;
                }
            }

            for (int i = 0; i < entitiesActualPolyline.Count; i++)
            {
                entitiesActualPolyline[i].Dispose();
            }
            for (int i = 0; i < entitiesWholePolyline.Count; i++)
            {
                entitiesWholePolyline[i].Dispose();
            }

            return isIntersectingOrTooClose;
        }

        private bool AreCurvesTooCloseTogether(Curve curve1, Curve curve2, int i, int j, DBObjectCollection entitiesWholePolyline, bool drawingToTheForward, bool checkTooClose, ref bool isIntersectingOrTooClose)
        {
            if (curve1 == null || curve2 == null) return false;
            var multipleOffset = 4;
            if (drawingToTheForward)
            {
                if (entitiesWholePolyline[entitiesWholePolyline.Count - 3] is Line lastStraightLine && lastStraightLine.Length < 0.01)
                {
                    multipleOffset = 8;
                }
            }
            if (checkTooClose && Math.Abs(i - j) > multipleOffset)
            {
                if ((IsCurveTooClose(curve1, curve2.StartPoint)
                    || IsCurveTooClose(curve1, curve2.EndPoint)
                    || IsCurveTooClose(curve2, curve1.StartPoint)
                    || IsCurveTooClose(curve2, curve1.EndPoint))
                )
                {
                    isIntersectingOrTooClose = true;
                    return true;
                }
            }

            return false;
        }

        private bool AreCurvesIntersecting(Curve curve1, Curve curve2, ref bool isIntersectingOrTooClose)
        {
            if (curve1 == null || curve2 == null) return true;
            var ptCollection = new Point3dCollection();
            curve1.IntersectWith(curve2, Intersect.OnBothOperands, plane, ptCollection, IntPtr.Zero, IntPtr.Zero);
            foreach (Point3d pt in ptCollection)
            {
                if (
                    pt.IsEqualTo(curve1.StartPoint, Tolerance.Global)
                    || pt.IsEqualTo(curve1.EndPoint, Tolerance.Global)
                    || pt.IsEqualTo(curve2.StartPoint, Tolerance.Global)
                    || pt.IsEqualTo(curve2.EndPoint, Tolerance.Global)
                )
                {
                    // Do not raise crosscheck error if the intersection is in corner points of curves
                }
                else
                {
                    isIntersectingOrTooClose = true;
                    break;
                }
            }
            return false;
        }

        private bool IsCurveTooClose(Curve curve, Point3d point)
        {
            var closestPoint = curve.GetClosestPointTo(point, false);
            var distance = closestPoint.DistanceTo(point);
            return distance + 0.00001 < CcValueM;
        }

        private void AdjustVertex(int pointIndex, double distance)
        {
            if (!(Entity is Polyline poly)) return;
            // Index 0 and 1 are never moved, and out-of-range indices are ignored. A negative
            // distance moves the point back toward its predecessor.
            if (poly.NumberOfVertices > pointIndex && pointIndex > 1)
            {
                var point = poly.GetPoint3dAt(pointIndex);
                var pointPrev = poly.GetPoint3dAt(pointIndex - 1);
                point = GeometryUtils.GetPolarPoint(
                    point, pointPrev.GetVectorTo(point).AngleOnPlane(plane),
                    distance
                );
                poly.SetPointAt(pointIndex, point.Convert2d(plane));
            }
        }

        /// <summary>
        /// Clean up the jig when the document is deactivated.
        /// </summary>
        private void DocumentToBeDeactivated(object sender, DocumentCollectionEventArgs events)
        {
            // Drawing is not ended here. The handler only detaches the event and clears the
            // markers, so nothing stays on screen in another document.
            if (events.Document != null) Dispose();
        }
    }
}
