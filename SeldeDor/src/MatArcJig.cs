/*
 * Runs an interactive AutoCAD drag that lays a run of arc-shaped mat pieces of fixed width. Each
 * piece is previewed as a closed four-vertex polyline while the user picks a start point, a middle
 * point and an end point. RunTheArcMatJig drives repeated Drag calls. Sampler reads the cursor or
 * a keyword, Update reshapes the preview and draws length markers, and the loop either advances
 * the phase or commits the piece. Each committed piece is added to the drawing with a connector
 * after it, and the remaining lengths, the running total and the handedness are updated so that
 * the next piece starts beyond the connector. When the run ends, switches shape or is cancelled,
 * the recorded entities are erased from the drawing and handed back as polylines.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using SeldeDor.Models;
using SeldeDor.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using ConstsAndEnums;

namespace SeldeDor
{
    public class MatArcJig : EntityJig
    {
        /// <summary>
        /// The loop advances the phase Start, then Middle, then End on each accepted point.
        /// SetStartPoint and RemovePreviousPiece reset it to Middle, and AdjustFinalVertex forces
        /// End so that SetBulges rebuilds the arc.
        /// </summary>
        private enum EDrawingPhase { AcquiringStartPoint = 0, AcquiringMiddlePoint = 1, AcquiringEndPoint = 2 };
        /// <summary>
        /// The plane passes through the world origin with the UCS Z axis as its normal. Every 2D
        /// vertex is converted with it, so the constructor gives the polyline the same normal.
        /// </summary>
        private readonly Plane plane;
        private readonly Matrix3d ucs;

        private readonly double matWidth;
        private EDrawingPhase drawingPhase;
        private Point3d cursorPoint = new Point3d();
        /// <summary>
        /// Follows the cursor until the end phase, then stays fixed as the point the arc passes
        /// through.
        /// </summary>
        private Point3d middlePoint = new Point3d();
        /// <summary>
        /// Remaining lengths still available. Each laid piece is subtracted from them, and entries
        /// that drop below zero are removed, so an empty list means no length is left.
        /// </summary>
        private List<double> lengthList;
        private List<double> variantLengthList;
        /// <summary>
        /// Length laid so far in this run. Each connector counts as the family MinCcM.
        /// </summary>
        private double totalLength;
        /// <summary>
        /// Clones of the last length marker for the current piece and the previous piece. They are
        /// passed to SetPointsAccordingToLengthMarkers when a piece is trimmed.
        /// </summary>
        private Line lastAcceptedLengthMarkOnSnippet;
        private Line lastAcceptedLengthMarkOnPrevSnippet;
        private readonly List<Line> markers;
        private double safetyDistanceM;
        private readonly double coordsAngleRad;
        public bool IsUndoing { get; private set; } = false;
        public bool IsEnding { get; private set; } = false;
        /// <summary>
        /// Entities already added to the drawing, in the order they were added. RemovePreviousPiece
        /// and EndDrawing read the last entries by position.
        /// </summary>
        private Dictionary<ObjectId, ProductShape> matIds;
        /// <summary>
        /// Set by the sTraight and Single keywords. The loop then leaves with the Straight or Loop
        /// shape.
        /// </summary>
        private bool toStraightMatDrawing;
        private bool toCableDrawing;

        public ProductFamily Family { get; set; }

        public MatArcJig(Matrix3d ucs, List<double> lengthList, double minCcValueM, double matWidth, Point3d startPoint, double coordsAngleRad) : base(new Polyline())
        {
            this.lengthList = lengthList;
            this.matIds = new Dictionary<ObjectId, ProductShape>();
            this.markers = new List<Line>();
            this.ucs = ucs;
            this.matWidth = matWidth;
            this.safetyDistanceM = minCcValueM;
            this.coordsAngleRad = coordsAngleRad;
            // The four zero vertices must exist before the SetPointAt calls on indices 0 to 3,
            // here and in Update. Their roles are 0 start, 1 end, 2 opposite end, 3 opposite
            // start.
            AddDummyVertex();
            Vector3d normal = Vector3d.ZAxis.TransformBy(ucs);
            plane = new Plane(Point3d.Origin, normal);
            if (Entity is Polyline polyline)
            {
                polyline.SetDatabaseDefaults();
                polyline.Normal = normal;
                polyline.Closed = true;

                // A start point equal to the world origin counts as no start point. In that case
                // the user picks one and handedness is reset. Otherwise vertex 0 is placed and the
                // jig waits for the middle point.
                if (startPoint != Point3d.Origin)
                {
                    polyline.SetPointAt(0, startPoint.Convert2d(plane));
                    this.drawingPhase = EDrawingPhase.AcquiringMiddlePoint;
                }
                else
                {
                    this.drawingPhase = EDrawingPhase.AcquiringStartPoint;
                    GeometryUtils.InitHandedness();
                }
            }
        }

        /// <summary>
        /// Public entry point that only forwards to RunTheArcMatJig. Note that totalLen comes after
        /// the out parameters.
        /// </summary>
        public static List<Polyline> RunArcMatJigFromOutside(
             ProductFamily family,
             List<double> lengthList,
             Point3d startPoint,
             out ProductShape returnToShape,
             out bool endDrawing,
             out bool cancelDrawing,
             double totalLen,
             double coordsAngleRad)
        {
            return RunTheArcMatJig(
                  family,
                  lengthList,
                  startPoint,
                  out returnToShape,
                  out endDrawing,
                  out cancelDrawing,
                  totalLen,
                  coordsAngleRad);
        }

        /// <summary>
        /// Appends four vertices at (0,0) with zero bulge and width. On the polyline created by the
        /// constructor, this yields exactly the four vertices that Update and SetStartPoint
        /// address.
        /// </summary>
        public void AddDummyVertex()
        {
            if (Entity is Polyline polyline)
            {
                for (var i = 1; i <= 4; i++)
                {
                    polyline.AddVertexAt(polyline.NumberOfVertices, new Point2d(0, 0), 0, 0, 0);
                }
            }
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            // The flags are cleared on every sample, so a flag is only true for the Drag call
            // whose result carried that keyword.
            this.IsUndoing = false;
            this.IsEnding = false;
            if (Entity is not Polyline polyline)
                return SamplerStatus.NoChange;

            string stringBeginning = this.drawingPhase == EDrawingPhase.AcquiringEndPoint ?
                 Resources.Str_Message_MatDrawingArcEnd : Resources.Str_Message_MatDrawingArcNext;
            string keyWordsMessage = Environment.NewLine +
                Resources.Str_CommandPrompt_Default + stringBeginning + "[Single cable/mat sTraight/Cc/Undo/Handedness]: ";

            JigPromptPointOptions jigPromptOptions = new JigPromptPointOptions
            {
                UserInputControls = UserInputControls.NullResponseAccepted
                                | UserInputControls.NoNegativeResponseAccepted
                                | UserInputControls.Accept3dCoordinates
                                | UserInputControls.GovernedByUCSDetect,
            };
            jigPromptOptions.SetMessageAndKeywords(keyWordsMessage, "Single sTraight CC Undo Handedness");
            // The rubber band is drawn from the fixed middle point during the end phase, and from
            // vertex 0 in the earlier phases.
            jigPromptOptions.UseBasePoint = true;
            jigPromptOptions.BasePoint = this.drawingPhase == EDrawingPhase.AcquiringEndPoint ?
                 this.middlePoint : polyline.GetPoint3dAt(0);

            PromptPointResult jigResult = prompts.AcquirePoint(jigPromptOptions);

            if (jigResult.Status == PromptStatus.Keyword)
            {
                // The keyword is matched in upper case. CC and Handedness take effect here, and
                // the loop then simply drags again. Undo, Single and sTraight only set flags that
                // the loop reads after Drag returns.
                switch (jigResult.StringResult.ToUpper())
                {
                    case "UNDO":
                        this.IsUndoing = true;
                        break;

                    case "HANDEDNESS":
                        GeometryUtils.ChangeHandedness();
                        break;

                    case "CC":
                        this.safetyDistanceM = AutoCadCommon.AskSafetyDistance(this.safetyDistanceM);
                        break;
                    case "SINGLE":
                        this.toCableDrawing = true;
                        this.toStraightMatDrawing = false;
                        break;
                    case "STRAIGHT":
                        this.toCableDrawing = false;
                        this.toStraightMatDrawing = true;
                        break;
                }
                return SamplerStatus.OK;
            }
            else if (jigResult.Status == PromptStatus.OK)
            {
                // An unchanged cursor returns NoChange, so Update is not run and the preview is
                // not redrawn.
                if (this.cursorPoint == jigResult.Value)
                {
                    return SamplerStatus.NoChange;
                }

                this.cursorPoint = jigResult.Value;
                return SamplerStatus.OK;
            }

            // Any other status ends the sample with Cancel. The loop then decides what to do from
            // the status that Drag returns.
            return SamplerStatus.Cancel;
        }

        protected override bool Update()
        {
            if (Entity is not Polyline polyline)
                return false;

            // Before the end phase the cursor stands in for the middle point. Once the phase is
            // End, the point picked in the middle phase is kept.
            if (this.drawingPhase != EDrawingPhase.AcquiringEndPoint)
            {
                this.middlePoint = this.cursorPoint;
            }

            // A cursor within 0.001 of vertex 0 on every axis only moves vertices 1 and 2 onto the
            // cursor. This skips the direction and arc arithmetic for a zero-length piece.
            bool sameAsStart = (Math.Abs(polyline.GetPoint3dAt(0).X - this.cursorPoint.X) < 0.001) &&
                   (Math.Abs(polyline.GetPoint3dAt(0).Y - this.cursorPoint.Y) < 0.001) &&
                   (Math.Abs(polyline.GetPoint3dAt(0).Z - this.cursorPoint.Z) < 0.001);

            if (sameAsStart)
            {
                polyline.SetPointAt(1, this.cursorPoint.Convert2d(plane));
                polyline.SetPointAt(2, this.cursorPoint.Convert2d(plane));
                return true;
            }

            // The default of 90 degrees is used in the start phase. From the middle phase on, the
            // angle becomes the direction from vertex 1 (the previous cursor) back to vertex 0,
            // minus 90 degrees. Example: start (0,0) and previous end (10,0) give pi - pi/2 =
            // pi/2, so the opposite end is placed matWidth toward +Y from the cursor.
            double outerAngle = GeometryUtils.NinetyDegreesInRadians();
            int currentIndex = GetCurrentIndex();
            int currentOppIndex = GetCurrentOppositeIndex();
            if (currentIndex > 0)
            {
                outerAngle *= -1d;
                outerAngle += polyline.GetPoint3dAt(currentIndex)
                              .GetVectorTo(polyline.GetPoint3dAt(currentIndex - 1))
                              .AngleOnPlane(plane);
            }

            Point2d oppEndingPoint = GeometryUtils
                .GetPolarPoint(this.cursorPoint, outerAngle, this.matWidth)
                .Convert2d(plane);
            Point2d endingPoint = this.cursorPoint.Convert2d(plane);

            // In the middle and end phases the indices are 1 and 2, so those lines repeat. In the
            // start phase, vertices 0 and 3 are also written, which collapses the whole preview
            // onto the cursor and its offset point.
            polyline.SetPointAt(1, endingPoint);
            polyline.SetPointAt(currentIndex, endingPoint);
            polyline.SetPointAt(2, oppEndingPoint);
            polyline.SetPointAt(currentOppIndex, oppEndingPoint);

            // SetBulges returns the arc centre in the end phase and Point3d.Origin otherwise. The
            // Origin value skips the arc branch below.
            Point3d bulgePoint = this.SetBulges(polyline);

            // For a straight first segment, vertex 3 is placed matWidth to the +90 degree side of
            // the start-to-end direction, so the opposite edge stays perpendicular at the start.
            if (polyline.GetSegmentType(0) == SegmentType.Line)
            {
                LineSegment3d ray = polyline.GetLineSegmentAt(0);
                double angle = ray.StartPoint.GetVectorTo(ray.EndPoint).AngleOnPlane(this.plane) + GeometryUtils.NinetyDegreesInRadians();

                polyline.SetPointAt(3,
                    GeometryUtils.GetPolarPoint(polyline.StartPoint, angle, this.matWidth).Convert2d(this.plane));

                ray.Dispose();
            }
            else if (polyline.GetSegmentType(0) == SegmentType.Arc && (bulgePoint != Point3d.Origin))
            {
                CircularArc3d arc = polyline.GetArcSegmentAt(0);
                bool isNextMatPieceOnTheRight = GeometryUtils.IsOnTheRight(arc.StartPoint, AutoCadCommon.GetPointAtMat(polyline, 1, this.plane, this.matWidth, true), bulgePoint);
                // The opposite edge goes inward exactly when the side of the next piece matches
                // the current handedness: right handedness with the next piece on the right, or
                // left handedness with it on the left.
                bool properHandedness = (GeometryUtils.Handedness == GeometryUtils.EHandedness.Right && isNextMatPieceOnTheRight) ||
                    (GeometryUtils.Handedness == GeometryUtils.EHandedness.Left && !isNextMatPieceOnTheRight);

                // The direction from the centre to the arc end points outward, and adding pi turns
                // it toward the centre. Example: centre (0,0), start (5,0) and matWidth 1 give
                // vertex 3 at (4,0) when the handedness matches, and (6,0) when it does not.
                // Vertex 2 is placed the same way at the arc end.
                double angle = bulgePoint.GetVectorTo(arc.StartPoint).AngleOnPlane(plane) + (properHandedness ? Math.PI : 0.0);
                polyline.SetPointAt(3,
                    GeometryUtils.GetPolarPoint(arc.StartPoint, angle, this.matWidth).Convert2d(this.plane));

                double anotherAngle = bulgePoint.GetVectorTo(arc.EndPoint).AngleOnPlane(plane) + (properHandedness ? Math.PI : 0.0);
                polyline.SetPointAt(2,
                    GeometryUtils.GetPolarPoint(arc.EndPoint, anotherAngle, this.matWidth).Convert2d(this.plane));

                arc.Dispose();
            }

            // Markers are measured against the length already laid plus the length of the preview.
            this.SetLengthMarkers(polyline, this.cursorPoint, this.totalLength + AutoCadCommon.GetPolylineLength(polyline));
            // Once there are as many markers as remaining lengths, the preview is cut back to the
            // last length marker.
            if (this.IsLastLengthReached())
            {
                StopDrawingToLastLength(polyline);
            }

            return true;
        }
        private static List<Polyline> RunTheArcMatJig(
           ProductFamily family,
           List<double> lengthList,
           Point3d startPoint,
           out ProductShape returnToProductShape,
           out bool endDrawing,
           out bool cancelDrawing,
           double totalLen,
           double coordsAngleRad)
        {
            returnToProductShape = ProductShape.Arc;
            endDrawing = false;
            cancelDrawing = false;

            var editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            MatArcJig jig = new MatArcJig(editor.CurrentUserCoordinateSystem, lengthList, family.MinCcM, family.MatWidthM, startPoint, coordsAngleRad)
            {
                Family = family
            };
            // These are set after construction, so the constructor never reads them.
            jig.variantLengthList = family.GetVariantLengthList();
            jig.totalLength = totalLen;
            List<Polyline> polylines;
            // The loop is left only through a return statement, or through the IsEnding break.
            while (true)
            {
                PromptResult res = editor.Drag(jig);

                if (jig.IsEnding)
                {
                    polylines = ChangeMatPiecesFromDrawingToPolylines(jig.matIds.Keys.ToList(), false);
                    break;
                }

                switch (res.Status)
                {
                    // An empty response ends the run. If EndDrawing reports that the final piece
                    // could not be fitted, every recorded entity is erased and the returned list
                    // is empty.
                    case PromptStatus.None:
                        endDrawing = true;
                        if (jig.EndDrawing(family, true, false)) //this is for second side of the mat - pass bool parameter (adjustFinalVertex) depending on the draw stage
                        {
                            foreach (ObjectId draw in jig.matIds.Keys)
                            {
                                AutoCadCommon.Erase(draw);
                            }
                            jig.matIds.Clear();
                        }
                        polylines = ChangeMatPiecesFromDrawingToPolylines(jig.matIds.Keys.ToList(), false);
                        return polylines;

                    case PromptStatus.Keyword:
                        // Undo only acts when the last two entries are a connector following an
                        // arc. Otherwise nothing changes and dragging resumes.
                        if (jig.IsUndoing)
                        {
                            jig.RemovePreviousPiece();
                        }
                        if (jig.toStraightMatDrawing || jig.toCableDrawing)
                        {
                            // Single returns the Loop shape and sTraight returns Straight. A
                            // trailing connector is kept in the result so the next shape can start
                            // from it.
                            returnToProductShape = jig.toStraightMatDrawing ? ProductShape.Straight : ProductShape.Loop;
                            endDrawing = false;
                            if (jig.EndDrawing(family, false, false)) // in topic of first point of first mat piece this piece should be erased. time to redrawing.
                            {
                                foreach (ObjectId draw in jig.matIds.Keys)
                                {
                                    AutoCadCommon.Erase(draw);
                                }
                                jig.matIds.Clear();
                            }
                            polylines = ChangeMatPiecesFromDrawingToPolylines(jig.matIds.Keys.ToList(), true);
                            return polylines;
                        }
                        break;

                    case PromptStatus.OK:
                        switch (jig.drawingPhase)
                        {
                            case EDrawingPhase.AcquiringStartPoint:
                                jig.drawingPhase = EDrawingPhase.AcquiringMiddlePoint;
                                break;

                            case EDrawingPhase.AcquiringMiddlePoint:
                                jig.drawingPhase = EDrawingPhase.AcquiringEndPoint;
                                break;

                            // Accepting the end point commits the piece. Its opposite end (vertex
                            // 2) becomes the connector start, and a true result means no length
                            // remains, so the run ends.
                            case EDrawingPhase.AcquiringEndPoint:
                                //this is for the first piece of the mat when the rest of the pieces is to be create next
                                if (jig.Entity is Polyline polyline && jig.NextPieceOfMat(family, polyline, 
                                  polyline.GetPoint3dAt(2), AutoCadCommon.GetPolylineLength(polyline), true, true, ProductShape.Arc, out Polyline compound))
                                {
                                    endDrawing = true;
                                    polylines = ChangeMatPiecesFromDrawingToPolylines(jig.matIds.Keys.ToList(), false);
                                    return polylines;
                                }
                                else
                                {
                                    // When the run continues, the next piece is laid with the
                                    // opposite handedness.
                                    GeometryUtils.ChangeHandedness();
                                }
                                break;
                        }

                        break;
                    default:
                        {
                            // A cancel or any other status disposes the preview entity, clears the
                            // markers and returns whatever pieces were already recorded.
                            returnToProductShape = ProductShape.Straight;
                            cancelDrawing = true;
                            jig.Entity.Dispose();
                            jig.Dispose();
                            polylines = ChangeMatPiecesFromDrawingToPolylines(jig.matIds.Keys.ToList(), false);
                            return polylines;
                        }
                }
            }
            return polylines;
        }

        /// <summary>
        /// Every listed polyline is opened for write and erased inside a locked document
        /// transaction. The returned list holds those same objects.
        /// </summary>
        private static List<Polyline> ChangeMatPiecesFromDrawingToPolylines(List<ObjectId> matIdsKeys, bool addLastCompound)
        {
            List<Polyline> polylines = [];

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            using (doc.LockDocument())
            {
                using (Transaction tr = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
                {
                    foreach (var key in matIdsKeys)
                    {
                        if (tr.GetObject(key, OpenMode.ForWrite) is not Polyline line)
                            continue;

                        // Only a final entry with two vertices is dropped, unless addLastCompound
                        // is true. Example: keys [arc, two-vertex connector] with false return
                        // only the arc. Last() is evaluated only inside the loop, so an empty list
                        // returns an empty result.
                        if (!(matIdsKeys.Last() == key && line.NumberOfVertices == 2) ||
                               addLastCompound)
                        {
                            polylines.Add(line);
                        }
                        line.Erase();
                    }
                    tr.Commit();
                }
            }
            return polylines;
        }

        /// <summary>
        /// Undoes the last committed arc together with its connector. It restores the remaining
        /// lengths and the total, and puts the preview start back at that arc's first vertex.
        /// </summary>
        private void RemovePreviousPiece()
        {
            if (this.matIds.Count < 2)
            {
                return;
            }
            var lastDrawn = this.matIds.ElementAt(this.matIds.Count - 1);
            var preLastDrawn = this.matIds.ElementAt(this.matIds.Count - 2);
            // Both entries must match. Any other combination at the end, such as a lone arc, is
            // left untouched.
            if ((lastDrawn.Value != ProductShape.Compound || preLastDrawn.Value != ProductShape.Arc))
            {
                return;
            }
            this.matIds.Remove(lastDrawn.Key);
            AutoCadCommon.Erase(lastDrawn.Key);
            // The connector was counted as MinCcM when it was added, so that same amount is given
            // back.
            this.SumPolylineLenToTotalLen(Family.MinCcM);

            //in this case, preLastDrawn.Value == ProductShape.Arc is true

            Polyline previous = AutoCadCommon.GetPolyline(preLastDrawn.Key);

            this.matIds.Remove(preLastDrawn.Key);
            AutoCadCommon.Erase(preLastDrawn.Key);
            this.drawingPhase = EDrawingPhase.AcquiringMiddlePoint;

            this.SumPolylineLenToTotalLen(AutoCadCommon.GetPolylineLength(previous));
            // The remaining lengths are rebuilt from the full family list minus the corrected
            // total, dropping values below zero. Example: variants [10,20] with a total of 12 give
            // [-2,8], which becomes [8].
            this.lengthList = Family.GetVariantLengthList().Select(len => len - this.totalLength).ToList();
            this.lengthList.RemoveAll(val => val < 0);

            this.SetStartPoint(previous.GetPoint3dAt(0));

            // Restores the handedness that was flipped when the arc was committed.
            GeometryUtils.ChangeHandedness();
        }

        /// <summary>
        /// Reverses a laid length. Example: remaining [5,10] with plineLen 2 become [7,12], and a
        /// total of 20 becomes 18.
        /// </summary>
        private void SumPolylineLenToTotalLen(double plineLen)
        {
            this.lengthList = this.lengthList.Select(len => len + plineLen).ToList();
            this.totalLength -= plineLen;
        }

        private bool EndDrawing(ProductFamily family, bool adjustFinalVertex, bool lastLengthReached)
        {
            bool res = false;
            if (this.Entity is not Polyline polyline)
                return false;

            // Only arc pieces are extended, so nothing is adjusted before the first one is laid.
            if (adjustFinalVertex && this.matIds.ContainsValue(ProductShape.Arc))
            {
                // Connectors in the same dictionary are skipped.
                ObjectId lastMatPieceId = this.matIds.Last(m => m.Value == ProductShape.Arc).Key;
                // The final arc is handed to ExtendMat first. Only if that fails is it trimmed to
                // the last length marker, and a true result makes the caller erase all pieces.
                if (!AutoCadCommon.ExtendMat(lastMatPieceId, family, lengthList, plane, ucs, lastLengthReached))
                {
                    res = this.AdjustFinalVertex();
                }
            }

            // The markers and the cloned marks are cleared whether or not anything was adjusted.
            this.Dispose();
            return res;
        }

        /// <summary>
        /// In the end phase, the arc through vertex 0, the middle point and vertex 1 is computed,
        /// and bulges are set on segment 0 and on the opposite edge (segment 2). The method returns
        /// the arc centre, or Point3d.Origin in other phases.
        /// </summary>
        private Point3d SetBulges(Polyline polyline)
        {
            Point3d center = Point3d.Origin;
            if (this.drawingPhase == EDrawingPhase.AcquiringEndPoint)
            {
                CircularArc3d arc = new CircularArc3d(polyline.GetPoint3dAt(0),
                   this.middlePoint, polyline.GetPoint3dAt(1));
                center = arc.Center;
                // The bulges are zeroed first, so a failure inside the try leaves both edges
                // straight.
                polyline.SetBulgeAt(0, 0);
                polyline.SetBulgeAt(2, 0);
                try
                {
                    var startPoint = arc.StartPoint;
                    var startTangent = arc.GetTangent(startPoint);
                    var cableDirection = startTangent.Direction.MultiplyBy(-1.0);

                    double angle = GeometryUtils.ComputeAngle(startPoint, arc.EndPoint, cableDirection, this.ucs);
                    // Example: an angle of pi/4 gives tan(pi/8), about 0.414. An angle near pi
                    // makes the tangent huge, and the value is then held within plus or minus
                    // 1000.
                    double bulge = Math.Tan(angle * 0.5);
                    const double limit = 1000.0;
                    bulge = bulge >  limit ? limit :bulge;
                    bulge = bulge < -limit ? -limit : bulge;

                    polyline.SetBulgeAt(0, bulge);
                    // Segment 2 runs from the opposite end back to the opposite start, against the
                    // direction of segment 0, so its bulge has the opposite sign.
                    polyline.SetBulgeAt(2, bulge * -1);
                }
                catch (Exception)
                {
                }
                finally
                {
                    arc.Dispose();
                }
            }
            else
            {
                polyline.SetBulgeAt(0, 0);
                polyline.SetBulgeAt(2, 0);
            }
            return center;
        }

        /// <summary>
        /// Commits the preview as a drawing entity, subtracts its length (plus MinCcM when a
        /// connector follows) from the remaining lengths, and optionally draws the connector. It
        /// then restarts the preview at the connector end. It returns true when no length remains
        /// and drawing has been ended.
        /// </summary>
        private bool NextPieceOfMat(ProductFamily family, Polyline polyline, Point3d startPoint, double length, bool createCompound, bool lastIsMat, ProductShape productShape, out Polyline compound)
        {
            compound = null;
            // The current piece's mark becomes the previous piece's mark before the markers are
            // rebuilt for the new piece.
            this.SaveLastDrawnSnippetLengthMark();
            ObjectId matPieceId = AutoCadCommon.SetEntityToDrawing(polyline);
            // The shape is only recorded when the entity was actually added to the drawing.
            if (matPieceId != ObjectId.Null)
            {
                this.matIds.Add(matPieceId, productShape);
            }

            if (createCompound)
            {
                length += family.MinCcM;
            }

            // Example: remaining [10,25], piece length 6 and MinCcM 1 give length 7. The remaining
            // lengths become [3,18] and the total grows by 7.
            this.lengthList = this.lengthList.Select(len => len - length).ToList();
            this.lengthList.RemoveAll(val => val < 0);
            this.totalLength += length;

            if (createCompound)
            {
                Point3d endLine = polyline.GetPoint3dAt(1);
                Point3d endArc = polyline.GetPoint3dAt(2);
                // The connector continues the direction from vertex 1 to vertex 2 for
                // safetyDistanceM beyond vertex 2, crossing past the opposite edge. The length
                // bookkeeping above uses MinCcM.
                Point3d compoundEnd = GeometryUtils.GetPolarPoint(
                    endArc, endLine.GetVectorTo(endArc).AngleOnPlane(this.plane), this.safetyDistanceM);

                compound = AutoCadCommon.CreateCompound(startPoint, compoundEnd, 0, out ObjectId compoundId);
                matIds.Add(compoundId, ProductShape.Compound);
                startPoint = compoundEnd;
            }

            this.SetStartPoint(startPoint);

            // With nothing left, the list is rebuilt relative to the total laid without the
            // connector, the connector length is taken off the total, and drawing is ended with the
            // last length treated as reached.
            bool lastLengthReached = this.lengthList.Count == 0;
            if (lastLengthReached)
            {
                this.lengthList = family.GetVariantLengthList();
                // Example: variants [10,20], total 18 and MinCcM 1 subtract 17, giving [-7,3], so
                // the list becomes [3] and the total becomes 17.
                this.lengthList = this.lengthList.Select(len => len - (this.totalLength - family.MinCcM)).ToList();
                this.lengthList.RemoveAll(val => val < 0);
                this.totalLength -= family.MinCcM;
                this.EndDrawing(family, lastIsMat, true);
                return true;
            }
            return false;
        }

        private void SaveLastDrawnSnippetLengthMark()
        {
            // The previous mark is replaced only when markers exist and a current clone exists.
            // Otherwise it keeps its earlier value.
            if (this.markers.Count > 0 && this.lastAcceptedLengthMarkOnSnippet is not null)
            {
                //entities have to be cloned because they are disposed while erasing (only to be whole session alive)
                this.lastAcceptedLengthMarkOnPrevSnippet = this.lastAcceptedLengthMarkOnSnippet.Clone() as Line;
            }
        }

        /// <summary>
        /// Collapses the preview onto the start point, with the opposite vertices matWidth away at
        /// a fixed 90 degrees. It then returns to the middle phase.
        /// </summary>
        private void SetStartPoint(Point3d startPoint)
        {
            if (Entity is not Polyline polyline)
                return;

            polyline.SetPointAt(0, startPoint.Convert2d(this.plane));
            polyline.SetPointAt(1, startPoint.Convert2d(this.plane));

            Point2d oppStartPoint = GeometryUtils
                .GetPolarPoint(startPoint, GeometryUtils.NinetyDegreesInRadians(), this.matWidth)
                .Convert2d(this.plane);

            polyline.SetPointAt(2, oppStartPoint);
            polyline.SetPointAt(3, oppStartPoint);
            polyline.SetBulgeAt(0, 0);
            polyline.SetBulgeAt(2, 0);
            this.drawingPhase = EDrawingPhase.AcquiringMiddlePoint;
        }

        /// <summary>
        /// Releases the transient markers and both cloned marks. EndDrawing and the cancel path
        /// call it, so each later marker update starts from nothing.
        /// </summary>
        private void Dispose()
        {
            AutoCadCommon.ClearTransientGraphics<Line>(this.markers);
            if (this.lastAcceptedLengthMarkOnSnippet is not null)
            {
                this.lastAcceptedLengthMarkOnSnippet.Dispose();
                this.lastAcceptedLengthMarkOnSnippet = null;
            }
            if (this.lastAcceptedLengthMarkOnPrevSnippet is not null)
            {
                this.lastAcceptedLengthMarkOnPrevSnippet.Dispose();
                this.lastAcceptedLengthMarkOnPrevSnippet = null;
            }
        }

        private void SetLengthMarkers(Polyline polyline, Point3d curCursorPoint, double totalMatLength)
        {
            // The previous clone is disposed before a new one is taken, so at most one clone of
            // the current piece is held. With no markers it stays null.
            AutoCadCommon.SetMatLengthMarkers(polyline, this.markers, this.variantLengthList, this.lengthList,
                this.plane, this.matWidth, curCursorPoint, totalMatLength, this.coordsAngleRad);
            if (this.lastAcceptedLengthMarkOnSnippet is not null)
            {
                this.lastAcceptedLengthMarkOnSnippet.Dispose();
                this.lastAcceptedLengthMarkOnSnippet = null;
            }
            if (this.markers.Count > 0)
            {
                Line lastMarker = this.markers.Last();
                if (lastMarker is not null)
                {
                    lastAcceptedLengthMarkOnSnippet = lastMarker.Clone() as Line;
                }
            }
        }

        /// <summary>
        /// In the start phase the cursor moves vertex 0 and its opposite (3). In later phases it
        /// moves the end vertex (1) and its opposite (2).
        /// </summary>
        private int GetCurrentIndex() =>
             this.drawingPhase switch
             {
                 EDrawingPhase.AcquiringMiddlePoint => 1,
                 EDrawingPhase.AcquiringEndPoint => 1,
                 _ => 0,
             };

        private int GetCurrentOppositeIndex() =>
            this.drawingPhase switch
            {
                EDrawingPhase.AcquiringMiddlePoint => 2,
                EDrawingPhase.AcquiringEndPoint => 2,
                _ => 3,
            };

        /// <summary>
        /// Trims the last recorded arc to the last length marker in its own transaction. It returns
        /// true only when trimming fails, after showing the length error.
        /// </summary>
        private bool AdjustFinalVertex()
        {
            bool result = false;
            if (this.matIds.Count == 0)
            {
                return false;
            }
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            using (doc.LockDocument())
            {
                using (Transaction tr = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
                {
                    // The caller has already checked that an arc entry exists, so Last finds one.
                    ObjectId matIdToExtend = this.matIds.Last(m => m.Value == ProductShape.Arc).Key;
                    // Returning from inside the using block disposes the transaction without
                    // Commit, so nothing is written.
                    if (matIdToExtend.IsNull)
                        return false;

                    if (tr.GetObject(matIdToExtend, OpenMode.ForWrite) is not Polyline polyline)
                        return false;

                    // The end phase makes SetBulges rebuild the arc after the points are moved.
                    this.drawingPhase = EDrawingPhase.AcquiringEndPoint;
                    if (!this.StopDrawingToLastLength(polyline))
                    {
                        ObneraMessage.Show(Resources.Str_Message_ErrorLengthMat);
                        result = true;
                    }

                    tr.Commit();
                }
            }
            return result;
        }

        private bool StopDrawingToLastLength(Polyline polyline)
        {
            bool result = false;
            var middlePointTemp = this.middlePoint;

            // The through-point is taken a tiny distance along the mat. Example: a length of 20
            // gives 0.0002, so the arc is rebuilt through a point almost at its start.
            double arbitrarilySmall = AutoCadCommon.GetPolylineLength(polyline) * 0.00001;
            this.middlePoint = AutoCadCommon.GetPointAtMat(polyline, arbitrarilySmall, this.plane, this.matWidth, true);

            result = AutoCadCommon.SetPointsAccordingToLengthMarkers(polyline, plane, ref matIds, lastAcceptedLengthMarkOnSnippet, lastAcceptedLengthMarkOnPrevSnippet);
            // On success the arc is rebuilt through the temporary point; the middle point is
            // restored either way.
            if (result)
            {
                this.SetBulges(polyline);
            }
            this.middlePoint = middlePointTemp;
            return result;
        }

        /// <summary>
        /// True when the number of markers drawn equals the number of remaining lengths. Example:
        /// three remaining lengths and three markers give true.
        /// </summary>
        private bool IsLastLengthReached() => this.markers.Count == this.lengthList.Count;
    }
}
