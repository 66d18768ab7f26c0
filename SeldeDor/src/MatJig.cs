/*
 * Runs an interactive mat drawing as a chain of rectangular polyline snippets, and lets the user
 * switch to single cables or arc segments partway through. RunTheMatJig loops on Editor.Drag over
 * one MatJig: Sampler reads the cursor, and Update rebuilds the four-vertex rectangle and its
 * length markers. Each committed entity goes into the static objectIds dictionary, tagged with its
 * ProductShape, and undo, ending and the Single keyword read the last entries of that record.
 * lengthList holds the remaining length per variant and drops by each charged length, while
 * totalDrawnLength rises by the same amount. Ending either appends a block over the recorded
 * objects or erases them.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using ConstsAndEnums;
using SeldeDor;
using SeldeDor.Models;
using SeldeDor.Properties;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SeldeDor
{
    /// <summary>
    /// EntityJig over a closed four-vertex Polyline: vertex 0 is the snippet start, vertex 1
    /// follows the cursor, and vertices 2 and 3 sit WidthM away, perpendicular to that edge.
    /// </summary>
    public class MatJig : EntityJig
    {
        /// <summary>
        /// Remaining length per variant after everything charged so far. Entries go negative once a
        /// variant is exceeded, and only entries at or above zero count as still reachable.
        /// </summary>
        private List<double> lengthList;
        /// <summary>
        /// Sum of everything charged so far, including each compound gap and cable lengths scaled
        /// by CablePerMatMeterM. Update adds the live edge length to it when placing markers.
        /// </summary>
        private double totalDrawnLength;
        private const double MatLineWidth = 0.0;

        #region "Local properties"
        /// <summary>
        /// Static and reset by every constructor, so it tracks only one run at a time. Ending, undo
        /// and the Single keyword inspect its last one or two entries through Last and ElementAt.
        /// </summary>
        private static Dictionary<ObjectId, ProductShape> objectIds;
        /// <summary>
        /// Plane through the origin with the UCS Z axis as its normal. It is used to convert
        /// vertices to 2D and to measure edge angles.
        /// </summary>
        private readonly Plane plane;
        /// <summary>
        /// UCS matrix. CursorPoint applies it to the stored point, and Sampler stores the picked
        /// point transformed by its inverse.
        /// </summary>
        private Matrix3d ccs;
        /// <summary>
        /// Transient marker lines placed by SetMatLengthMarkers. Their count, compared with the
        /// number of non-negative remaining lengths, tells whether the last variant has been
        /// reached.
        /// </summary>
        private readonly List<Line> markers;
        /// <summary>
        /// Starts as the same list object as lengthList. The subtract and sum helpers rebind
        /// lengthList to new lists, so this one keeps the values passed in.
        /// </summary>
        private readonly List<double> variantLengthList;
        /// <summary>
        /// Clone of the last marker from the most recent Update; it is disposed and replaced on
        /// each marker refresh.
        /// </summary>
        private Line lastAcceptedLengthMarkOnSnippet;
        /// <summary>
        /// Copy of the above taken when a snippet is committed, so the previous snippet's marker
        /// survives the next snippet's updates. Both are passed to
        /// SetPointsAccordingToLengthMarkers.
        /// </summary>
        private Line lastAcceptedLengthMarkOnPrevSnippet;
        /// <summary>
        /// Angle from the world X axis to the UCS X axis, measured about world Z. It is passed to
        /// the marker and arc helpers.
        /// </summary>
        private readonly double coordsAngleRad;

        /// <summary>
        /// Reading returns the origin when the entity is not a polyline. Writing to an empty
        /// polyline adds the first vertex and closes it; otherwise it moves vertex 0.
        /// </summary>
        private Point3d Vertex0
        {
            get => (Entity as Polyline)?.GetPoint3dAt(0) ?? new Point3d();
            set
            {
                if (!(Entity is Polyline polyline)) return;
                if (polyline.NumberOfVertices == 0)
                {
                    polyline.Closed = true;
                    polyline.AddVertexAt(0, new Point2d(value.X, value.Y), 0.0, 0.0, 0.0);
                }
                else
                {
                    polyline.SetPointAt(0, value.Convert2d(plane));
                }
            }
        }
        /// <summary>
        /// Adds vertex 1 only when exactly one vertex exists and otherwise moves it, so Vertex0
        /// must be set first.
        /// </summary>
        private Point3d Vertex1
        {
            get => (Entity as Polyline)?.GetPoint3dAt(1) ?? new Point3d();
            set
            {
                if (!(Entity is Polyline polyline)) return;
                if (polyline.NumberOfVertices == 1)
                {
                    polyline.AddVertexAt(1, new Point2d(value.X, value.Y), 0.0, 0.0, 0.0);
                }
                else
                {
                    polyline.SetPointAt(1, value.Convert2d(plane));
                }
            }
        }

        /// <summary>
        /// Stored as Sampler computes it and returned transformed by ccs. Update and
        /// GetNextSnippetStartPoint read the transformed value.
        /// </summary>
        private Point3d CursorPoint
        {
            get => cursorPoint.TransformBy(ccs);
            set => cursorPoint = value;
        }
        /// <summary>
        /// Corner opposite vertex 1; it is added only when exactly two vertices exist.
        /// </summary>
        private Point3d Vertex2
        {
            get => (Entity as Polyline)?.GetPoint3dAt(2) ?? new Point3d();
            set
            {
                if (!(Entity is Polyline polyline)) return;
                if (polyline.NumberOfVertices == 2)
                {
                    polyline.AddVertexAt(2, new Point2d(value.X, value.Y), 0.0, 0.0, 0.0);
                }
                else
                {
                    polyline.SetPointAt(2, value.Convert2d(plane));
                }
            }
        }
        /// <summary>
        /// Corner opposite the start; it is added only when exactly three vertices exist, which
        /// closes the rectangle.
        /// </summary>
        private Point3d Vertex3
        {
            get => (Entity as Polyline)?.GetPoint3dAt(3) ?? new Point3d();
            set
            {
                if (!(Entity is Polyline polyline)) return;
                if (polyline.NumberOfVertices == 3)
                {
                    polyline.AddVertexAt(3, new Point2d(value.X, value.Y), 0.0, 0.0, 0.0);
                }
                else
                {
                    polyline.SetPointAt(3, value.Convert2d(plane));
                }
            }
        }
        /// <summary>
        /// Perpendicular offset of vertices 2 and 3, taken from the family's MatWidthM.
        /// </summary>
        private double WidthM { get; set; }
        /// <summary>
        /// Gap between consecutive snippets. It starts at the family minimum, can be changed with
        /// the Cc keyword, and is read when the next snippet start is placed.
        /// </summary>
        private double CcValue { get; set; }
        private Point3d cursorPoint;
        #endregion

        #region "Mat Drawing Section"
        /// <summary>
        /// Runs the full drawing with the family's variant lengths and discards the returned
        /// polylines and shape.
        /// </summary>
        public static void RunMatJig(ProductFamily family)
        {
            // returnToProductShape is not used here
            _ = RunTheMatJig(family, family.GetVariantLengthList(), out _);
        }

        /// <summary>
        /// Starts on an empty Polyline and replaces the shared objectIds, so a new jig drops the
        /// record of any earlier run. Handedness is reset before drawing.
        /// </summary>
        public MatJig(Matrix3d ccs, List<double> lengthList, double minCcValueM, double matWidthM) : base(new Polyline())
        {
            this.ccs = ccs;
            this.lengthList = lengthList;
            variantLengthList = lengthList;
            totalDrawnLength = 0;
            CcValue = minCcValueM;
            WidthM = matWidthM;

            objectIds = new Dictionary<ObjectId, ProductShape>();
            markers = new List<Line>();

            // The UCS Z axis becomes both the polyline normal and the plane normal, so 2D vertices
            // lie in the UCS plane.
            Vector3d normal = Vector3d.ZAxis.TransformBy(ccs);
            plane = new Plane(Point3d.Origin, normal);

            // Signed angle about world Z; for example, a UCS rotated 90 degrees about Z gives
            // pi/2.
            coordsAngleRad = Vector3d.XAxis.GetAngleTo(this.ccs.CoordinateSystem3d.Xaxis, Vector3d.ZAxis);

            if (Entity is Polyline p)
            {
                // Database defaults such as the current layer are applied before the normal is
                // set.
                p.SetDatabaseDefaults();
                p.Normal = normal;
            }

            GeometryUtils.InitHandedness();
        }

        /// <summary>
        /// Requests one point per drag cycle and offers keywords. An empty response is accepted,
        /// and the drag loop treats it as the end of the mat.
        /// </summary>
        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            JigPromptPointOptions jigOpts = new JigPromptPointOptions
            {
                UserInputControls = (UserInputControls.Accept3dCoordinates | UserInputControls.NullResponseAccepted
                    | UserInputControls.NoNegativeResponseAccepted | UserInputControls.GovernedByUCSDetect)
            };

            if (!(Entity is Polyline p)) return SamplerStatus.NoChange;

            string message = Environment.NewLine + Resources.Str_CommandPrompt_Default + Resources.Str_Message_MatDrawingStraightNext + "[Single cable/mat Arc/Cc/Undo/Handedness]: ";
            // Each keyword must match an uppercase case label in RunTheMatJig after ToUpper.
            jigOpts.SetMessageAndKeywords(message, "Single Arc Cc Undo Handedness");

            // Rubber-bands from Vertex0 and follows ortho mode, so the live edge always starts at
            // the snippet start.
            UseOrthoMode(ref jigOpts);

            PromptPointResult dres = prompts.AcquirePoint(jigOpts);
            if (dres.Status == PromptStatus.OK)
            {
                Point3d cursorWcsPosition = dres.Value.TransformBy(ccs.Inverse()); // cursor position in world coordinate system

                // When the point has not moved, returning NoChange skips Update and avoids
                // redrawing the markers.
                if (CursorPoint == cursorWcsPosition)
                {
                    return SamplerStatus.NoChange;
                }
                else
                {
                    CursorPoint = cursorWcsPosition;
                }
                return SamplerStatus.OK;
            }
            // Any status other than OK makes the sampler return Cancel.
            return SamplerStatus.Cancel;
        }

        /// <summary>
        /// Stretches the rectangle from Vertex0 to the cursor and places vertices 2 and 3 at the
        /// edge angle plus GeometryUtils.NinetyDegreesInRadians, WidthM away. It then refreshes the
        /// markers against the running total.
        /// </summary>
        protected override bool Update()
        {
            if (!(Entity is Polyline p)) return false;

            Vertex1 = CursorPoint;

            // get potential parallel polyline line to calculate vertices 2 and/or 3 for complete mat/matrix
            Vector3d v = Vertex0.GetVectorTo(Vertex1);
            double angle = v.AngleOnPlane(plane) + GeometryUtils.NinetyDegreesInRadians();
            Vertex2 = GeometryUtils.GetPolarPoint(Vertex1, angle, WidthM);
            Vertex3 = GeometryUtils.GetPolarPoint(Vertex0, angle, WidthM);

            // Markers are measured against the total including the live edge; for example, 4.0
            // already drawn plus a 1.5 edge gives 5.5.
            SetLengthMarkers(p, CursorPoint, totalDrawnLength + v.Length);

            // When as many markers are shown as there are non-negative remaining lengths, the live
            // snippet is clipped to the last marker.
            if (IsLastLengthMarkerReached())
            {
                // on last length, drawing is finished
                _ = StopDrawingToLastLength(p);
            }

            return true;
        }

        /// <summary>
        /// Drives the whole drawing and returns every polyline added. The list comes back empty on
        /// cancel, and also when no start point is given.
        /// </summary>
        private static List<Polyline> RunTheMatJig(ProductFamily family, List<double> lengthList, out ProductShape returnToProductShape)
        {
            List<Polyline> listOfPolylines = new List<Polyline>();
            returnToProductShape = ProductShape.Straight;
            Document doc = Application.DocumentManager.MdiActiveDocument;

            //first point
            PromptPointOptions promptPointOptions = new PromptPointOptions(Environment.NewLine + Resources.Str_CommandPrompt_Default + Resources.Str_Message_MatDrawingStart);
            PromptPointResult startDrawingResult = doc.Editor.GetPoint(promptPointOptions);
            if (startDrawingResult.Status != PromptStatus.OK) return listOfPolylines;

            // Get the active ucs
            Editor editor = doc.Editor;
            Matrix3d ucsMatrix = editor.CurrentUserCoordinateSystem;

            MatJig jig = new MatJig(ucsMatrix, lengthList, family.MinCcM, family.MatWidthM);
            // The start point is transformed by the UCS matrix and becomes all four vertices,
            // giving a degenerate rectangle until the first Update.
            jig.SetVertices(startDrawingResult.Value.TransformBy(jig.ccs));
            while (true)
            {
                PromptResult res = editor.Drag(jig);
                switch (res.Status)
                {
                    case PromptStatus.OK: // continue drawing until whole product is drawn
                        // An OK with an empty string result is a picked point, so the live snippet
                        // is committed as Straight.
                        if (string.IsNullOrEmpty(res.StringResult))
                        {
                            // Must run before the commit: it keeps this snippet's marker so the
                            // next snippet can be clipped against it.
                            jig.SaveLastDrawnSnippetLengthMark();
                            objectIds.Add(AutoCadCommon.SetEntityToDrawing(jig.Entity), ProductShape.Straight);
                            listOfPolylines.Add(jig.Entity as Polyline);
                            double polylineLength = AutoCadCommon.GetPolylineLength(jig.Entity as Polyline);

                            // control mat finish: check last length marker and closing length for compound mats
                            bool jigOverLastMarker = jig.IsLastLengthMarkerReached();
                            // Example: with a 0.1 minimum Cc, a 9.95 snippet and a last variant of
                            // 10.0 give 10.05 >= 10.0, so no room remains for a gap and another
                            // snippet.
                            bool jigOverLastLen = (polylineLength + family.MinCcM) >= jig.variantLengthList.Last();
                            // The length is charged here only when ending by length. When only the
                            // last marker is reached, the snippet is not subtracted before
                            // EndMatDrawing.
                            if (jigOverLastLen) jig.SubtractPolylineLenFromTotalLen(polylineLength);
                            if (jigOverLastMarker || jigOverLastLen)
                            {
                                // drawing finished: extend mat, add mat block, finish drawing
                                jig.EndMatDrawing(family, jigOverLastMarker);
                                return listOfPolylines;
                            }

                            // continue drawing, create a compound polyline, get new starting point
                            jig.SubtractPolylineLenFromTotalLen(polylineLength);
                            Point3d newStartPoint = jig.GetNextSnippetStartPoint();
                            GeometryUtils.ChangeHandedness();
                            listOfPolylines.Add(jig.CreateCompound(jig.Vertex2, newStartPoint, family.MinCcM));
                            jig.SetVertices(newStartPoint);
                        }
                        break;
                    case PromptStatus.Keyword:
                        // Keywords arrive in StringResult; ToUpper makes the match independent of
                        // case.
                        switch (res.StringResult.ToUpper())
                        {
                            // Switches to a single cable from the current start. A trailing
                            // compound connector is removed first, its minimum Cc is returned to
                            // the reserve, and the start moves to the connector's first point.
                            case "SINGLE":
                                {
                                    AutoCadCommon.ClearTransientGraphics(jig.markers);
                                    List<Point3d> newVertices = jig.EraseLastPolyline(ProductShape.Compound);
                                    if (newVertices != null)
                                    {
                                        jig.Vertex0 = newVertices.First();
                                        _ = listOfPolylines.Remove(listOfPolylines.Last());
                                        jig.SumPolylineLenToTotalLen(family.MinCcM);
                                    }

                                    // Only variants with positive remaining length are offered to
                                    // the cable jig, after conversion to cable lengths.
                                    List<double> cableLengthList = jig.lengthList.FindAll(value => value > 0);
                                    double angleRad = 0;
                                    // The cable angle is the first edge of the last recorded
                                    // entity plus 45 degrees, negated for Left handedness; for
                                    // example, an edge at 0 rad under Left gives -pi/4. With
                                    // nothing recorded, the angle stays 0.
                                    if (objectIds.Count > 0)
                                    {
                                        List<Point3d> points = AutoCadCommon.GetPolylinePoints(objectIds.Last().Key);
                                        if (points.Count >= 2)
                                        {
                                            Vector3d v = points[0].GetVectorTo(points[1]);
                                            double handednessAngle = GeometryUtils.Handedness == GeometryUtils.EHandedness.Left ? -Math.PI / 4 : Math.PI / 4;
                                            angleRad = v.AngleOnPlane(jig.plane) + handednessAngle;
                                        }
                                    }
                                    Polyline polyline = CableJig.RunCableJigFromOutside(
                                        family, jig.variantLengthList, AutoCadCommon.ConvertToCableLengthList(cableLengthList, family),
                                        jig.Vertex0, angleRad, out ProductShape productShape, out bool drawingIsOver, jig.totalDrawnLength);

                                    // A disposed polyline means the cable jig was cancelled, and
                                    // that cancels the whole drawing.
                                    if (polyline.IsDisposed)
                                    {
                                        return CancelDrawing(jig, listOfPolylines);
                                    }
                                    bool addPoint = true;
                                    // A cable shorter than 1e-5 counts as empty: the removed
                                    // connector is recreated and the vertices reset to its end, so
                                    // the start point is not moved again below.
                                    if (polyline.Length < 1e-5 && newVertices?.Count >= 2)
                                    {
                                        // last mat/cable has length 0
                                        listOfPolylines.Add(jig.CreateCompound(newVertices.First(), newVertices.Last(), family.MinCcM));
                                        jig.SetVertices(newVertices.Last());
                                        addPoint = false;
                                    }
                                    else
                                    {
                                        objectIds.Add(AutoCadCommon.SetEntityToDrawing(polyline), ProductShape.Cable);
                                        listOfPolylines.Add(polyline);
                                        // Cable is charged as mat length; for example, 6 of cable
                                        // at 2.0 per mat metre removes 3.0 from each remaining
                                        // length.
                                        jig.SubtractPolylineLenFromTotalLen(polyline.Length / family.CablePerMatMeterM);
                                    }

                                    if (drawingIsOver)
                                    {
                                        jig.EndDrawing(family);
                                        return listOfPolylines;
                                    }

                                    if (addPoint) jig.Vertex0 = polyline.EndPoint;
                                    // When the cable jig ends by asking for an arc, control
                                    // continues in the ARC case.
                                    if (productShape != ProductShape.MatArc) { break; }
                                    goto case "ARC";
                                }
                            // Runs the arc jig on the still reachable lengths. A two-vertex result
                            // is recorded as Cable and charged the minimum Cc; any other is
                            // recorded as Arc and charged its length.
                            case "ARC":
                                {
                                    AutoCadCommon.ClearTransientGraphics(jig.markers);
                                    List<Polyline> arc = MatArcJig.RunArcMatJigFromOutside(
                                        family, jig.GetAvailableLenOfVariants(), jig.Vertex0,
                                        out ProductShape productShape, out bool matDone, out bool undo, jig.totalDrawnLength, jig.coordsAngleRad);
                                    // Undo from the arc jig discards the whole drawing, not just
                                    // the arc.
                                    if (undo)
                                    {
                                        return CancelDrawing(jig, listOfPolylines);
                                    }

                                    foreach (Polyline newArc in arc)
                                    {
                                        ProductShape arcShape = newArc.NumberOfVertices == 2 ? ProductShape.Cable : ProductShape.Arc;
                                        objectIds.Add(AutoCadCommon.SetEntityToDrawing(newArc), arcShape);
                                        listOfPolylines.Add(newArc);
                                        jig.SubtractPolylineLenFromTotalLen(newArc.NumberOfVertices == 2 ? family.MinCcM : AutoCadCommon.GetPolylineLength(newArc));
                                    }

                                    if (matDone)
                                    {
                                        jig.EndDrawing(family);
                                        return listOfPolylines;
                                    }

                                    // The next drag starts from the end of the last arc piece;
                                    // with no pieces, the start stays where it was.
                                    if (arc.Count > 0)
                                    {
                                        Polyline lastArc = arc.Last();
                                        jig.Vertex0 = lastArc.EndPoint;
                                    }

                                    // A Loop result continues in the SINGLE case, so the two cases
                                    // can alternate without returning to the drag prompt.
                                    if (productShape == ProductShape.Loop) { goto case "SINGLE"; }
                                    break;
                                }
                            case "UNDO":
                                // Undo only acts when the record ends with a Straight snippet
                                // followed by its Compound connector; RemoveLastSnippet checks the
                                // shapes again.
                                if (objectIds.Count >= 2)
                                {
                                    jig.RemoveLastSnippet(family.MinCcM);
                                }
                                break;
                            case "HANDEDNESS":
                                // Toggles the side on which later rectangles and connectors are
                                // built.
                                GeometryUtils.ChangeHandedness();
                                break;
                            case "CC":
                                AutoCadCommon.ClearTransientGraphics(jig.markers);
                                // The new gap applies only to snippets started after this point.
                                jig.CcValue = AutoCadCommon.AskSafetyDistance(jig.CcValue);
                                break;
                        }
                        break;
                    // An empty response ends the mat at its current state; false means the last
                    // marker was not reached.
                    case PromptStatus.None:
                        // End mat drawing - jig the last length
                        jig.EndMatDrawing(family, false);
                        return listOfPolylines;
                    // Escape or any other status erases everything drawn in this run.
                    default:
                        return CancelDrawing(jig, listOfPolylines);
                }
            }
        }

        /// <summary>
        /// Erases all recorded entities, clears the markers, disposes the jig polyline and the
        /// marker clones, and returns the caller's list emptied.
        /// </summary>
        private static List<Polyline> CancelDrawing(MatJig jig, List<Polyline> listOfPolylines)
        {
            EraseAllObjects();
            AutoCadCommon.ClearTransientGraphics(jig.markers);
            jig.Entity.Dispose();
            jig.Dispose();
            listOfPolylines.Clear();
            return listOfPolylines;
        }

        private static void EraseAllObjects()
        {
            // Every recorded entity is erased before the shared record is cleared.
            foreach (ObjectId id in objectIds.Keys)
            {
                AutoCadCommon.Erase(id);
            }
            objectIds.Clear();
        }

        /// <summary>
        /// Adds ortho and base-point control to the existing input flags, using Vertex0 as the
        /// rubber-band base.
        /// </summary>
        private void UseOrthoMode(ref JigPromptPointOptions jigOpts)
        {
            jigOpts.UserInputControls = (UserInputControls.UseBasePointElevation | UserInputControls.NoZDirectionOrtho | UserInputControls.GovernedByOrthoMode) | jigOpts.UserInputControls;
            jigOpts.UseBasePoint = true;
            jigOpts.BasePoint = Vertex0;
        }

        private void SaveLastDrawnSnippetLengthMark()
        {
            // Without a current marker, the previous copy is kept unchanged.
            if (markers.Count > 0 && lastAcceptedLengthMarkOnSnippet != null)
            {
                // save last accepted length mark on snippet - the one shown in dynamic jig
                lastAcceptedLengthMarkOnPrevSnippet = lastAcceptedLengthMarkOnSnippet.Clone() as Line;
            }
        }

        /// <summary>
        /// Every remaining length drops by the charged amount while the total rises by it; for
        /// example, [5, 8] minus 2 gives [3, 6]. New lists are built, not edited in place.
        /// </summary>
        private void SubtractPolylineLenFromTotalLen(double plineLen)
        {
            lengthList = lengthList.Select(len => len - plineLen).ToList();
            totalDrawnLength += plineLen;
        }

        /// <summary>
        /// Exact inverse of the subtraction, used when undoing a connector or a snippet.
        /// </summary>
        private void SumPolylineLenToTotalLen(double plineLen)
        {
            lengthList = lengthList.Select(len => len + plineLen).ToList();
            totalDrawnLength -= plineLen;
        }

        /// <summary>
        /// Sets vertex 2 at the cursor end and returns a point a further CcValue along the same
        /// perpendicular. For example, width 0.5 and Cc 0.1 put the new start 0.6 from the cursor.
        /// </summary>
        private Point3d GetNextSnippetStartPoint()
        {
            Vector3d v = Vertex0.GetVectorTo(CursorPoint);
            double angle = v.AngleOnPlane(plane) + GeometryUtils.NinetyDegreesInRadians();
            Vertex2 = GeometryUtils.GetPolarPoint(CursorPoint, angle, WidthM);
            return GeometryUtils.GetPolarPoint(Vertex2, angle, CcValue);
        }

        /// <summary>
        /// Draws a connector, records it as Compound and charges the family minimum Cc rather than
        /// its drawn length.
        /// </summary>
        private Polyline CreateCompound(Point3d startPoint, Point3d endPoint, double familyMinCc)
        {
            Polyline compound = AutoCadCommon.CreateCompound(startPoint, endPoint, 0.0, out ObjectId id);
            objectIds.Add(id, ProductShape.Compound);
            SubtractPolylineLenFromTotalLen(familyMinCc);
            return compound;
        }

        /// <summary>
        /// Clips the polyline to the current and previous accepted markers; the helper receives the
        /// shared record by ref and returns whether clipping succeeded.
        /// </summary>
        private bool StopDrawingToLastLength(Polyline pline)
        {
            return AutoCadCommon.SetPointsAccordingToLengthMarkers(pline, plane, ref objectIds, lastAcceptedLengthMarkOnSnippet, lastAcceptedLengthMarkOnPrevSnippet);
        }

        /// <summary>
        /// Example: remaining [-1, 2, 5] has two non-negative entries, so two shown markers mean
        /// the last one is reached.
        /// </summary>
        private bool IsLastLengthMarkerReached()
        {
            int markerCount = lengthList.Where(value => value >= 0).Count();
            return markers.Count == markerCount;
        }

        /// <summary>
        /// Replaces the markers and keeps a clone of the last one, disposing the previous clone
        /// first; with no markers, the clone stays null.
        /// </summary>
        private void SetLengthMarkers(Polyline polyline, Point3d cursorPoint, double totalLength)
        {
            AutoCadCommon.SetMatLengthMarkers(polyline, markers, variantLengthList, GetAvailableLenOfVariants(), plane, WidthM, cursorPoint, totalLength, coordsAngleRad);
            lastAcceptedLengthMarkOnSnippet?.Dispose();
            lastAcceptedLengthMarkOnSnippet = null;
            if (markers.Count > 0)
            {
                Line lastMarker = markers.Last();
                if (lastMarker != null)
                {
                    lastAcceptedLengthMarkOnSnippet = lastMarker.Clone() as Line;
                }
            }
        }

        /// <summary>
        /// Remaining lengths not yet exceeded, in the order of the variants.
        /// </summary>
        private List<double> GetAvailableLenOfVariants()
        {
            return lengthList.FindAll(value => value >= 0);
        }

        /// <summary>
        /// Extend mat, add Mat block, end drawing
        /// </summary>
        /// <param name="family"></param>
        /// <param name="jigOverLastLen">true when the last length marker is reached</param>
        private void EndMatDrawing(ProductFamily family, bool jigOverLastLen)
        {
            // With nothing recorded there is nothing to finish. Otherwise a trailing connector is
            // dropped first so the record ends on a real segment.
            if (objectIds.Count == 0) return;

            ResolveLastCompound(family);

            // extend last straight length mat (there is none when only arcs or cables were laid)
            ObjectId lastStraightMatId = objectIds.LastOrDefault(m => m.Value == ProductShape.Straight).Key;
            // Example: a record ending Straight, Compound qualifies, but one ending Arc, Compound
            // does not, since ResolveLastCompound has already removed the final connector.
            bool extendLastMat = objectIds.Last().Value == ProductShape.Straight ||
                    (objectIds.Count >= 2 &&
                    objectIds.ElementAt(objectIds.Count - 1).Value == ProductShape.Compound &&
                    objectIds.ElementAt(objectIds.Count - 2).Value == ProductShape.Straight);
            bool matIsValid = true;
            // If extending fails, the mat is clipped back to the last full variant instead; if
            // that also fails, every recorded object is erased.
            if (extendLastMat && !AutoCadCommon.ExtendMat(lastStraightMatId, family, lengthList, plane, ccs, jigOverLastLen))
            {
                matIsValid = AdjustToLastFullVariant();
            }

            ClearAllMarkers();
            if (matIsValid)
            {
                // add mat block
                AutoCadCommon.Append(family, objectIds, "ObneraMatBlock", plane, ccs);
            }
            else
            {
                // cancel drawing
                EraseAllObjects();
            }
            // Releases markers and clones on every finish path, whether the block was added or the
            // objects erased.
            Dispose();
        }

        /// <summary>
        /// Removes a trailing compound connector from the record and the drawing, and returns its
        /// minimum Cc to every remaining length. Callers check the record is not empty, because
        /// Last would throw.
        /// </summary>
        private void ResolveLastCompound(ProductFamily family)
        {
            ObjectId id = objectIds.Last().Key;
            if (objectIds.ContainsKey(id) && objectIds[id] == ProductShape.Compound)
            {
                AddCompoundBackToLenReserve(family);
                _ = objectIds.Remove(id);
                AutoCadCommon.Erase(id);
            }
        }

        private void AddCompoundBackToLenReserve(ProductFamily family)
        {
            // Unlike the subtract and sum helpers, this edits the list in place and leaves
            // totalDrawnLength unchanged.
            for (int i = 0; i < lengthList.Count; i++)
            {
                lengthList[i] += family.MinCcM;
            }
        }

        /// <summary>
        /// Ends jigging of straight mat - no mat block
        /// </summary>
        private void EndDrawing(ProductFamily family)
        {
            // Nothing recorded means nothing to finish; a trailing connector is removed before the
            // lengths are checked.
            if (objectIds.Count == 0) return;
            ResolveLastCompound(family);

            ClearAllMarkers();

            List<double> availableMatLengths = GetAvailableLenOfVariants();
            // The block is appended when any variant has been exceeded, or when the first
            // remaining length is within 1e-6 of zero. For example, variants [5, 8] with remaining
            // [-0.2, 2.8] leave one entry, fewer than two, so the block is added.
            if (availableMatLengths.Count < variantLengthList.Count ||
                (availableMatLengths.Count > 0 && availableMatLengths.ElementAt(0) < 1e-6))
            {
                AutoCadCommon.Append(family, objectIds, "ObneraMatBlock", plane, ccs);
            }
            else
            {
                EraseAllObjects();
                ObneraMessage.Show(Resources.Str_Message_ErrorLengthMat);
            }

            Dispose();
        }

        private void ClearAllMarkers()
        {
            // Removes every transient marker shown by the jig.
            AutoCadCommon.ClearTransientGraphics(markers);
        }

        private void SetVertices(Point3d startPoint)
        {
            // Vertices are set in order 0 to 3, because each setter adds its vertex only when all
            // lower ones exist. Vertices 2 and 3 start WidthM below the point in Y.
            Vertex0 = startPoint;
            Vertex1 = startPoint;
            Vertex2 = new Point3d(startPoint.X, startPoint.Y - WidthM, startPoint.Z);
            Vertex3 = new Point3d(startPoint.X, startPoint.Y - WidthM, startPoint.Z);
        }

        /// <summary>
        /// Undoes one Straight snippet with its connector: both are erased, the minimum Cc and the
        /// snippet's length are returned, the start goes back to the snippet's first vertex, and
        /// handedness is toggled back.
        /// </summary>
        private void RemoveLastSnippet(double familyMinCc)
        {
            if (objectIds.Count < 2) return;

            KeyValuePair<ObjectId, ProductShape> lastId = objectIds.ElementAt(objectIds.Count - 1);
            KeyValuePair<ObjectId, ProductShape> prevId = objectIds.ElementAt(objectIds.Count - 2);
            if (lastId.Value != ProductShape.Compound || prevId.Value != ProductShape.Straight)
            {
                return;
            }

            // remove compound
            _ = objectIds.Remove(lastId.Key);
            AutoCadCommon.Erase(lastId.Key);
            // remove last snippet
            Polyline polyline = AutoCadCommon.GetPolyline(prevId.Key);
            _ = objectIds.Remove(prevId.Key);
            AutoCadCommon.Erase(prevId.Key);

            SumPolylineLenToTotalLen(familyMinCc);
            SumPolylineLenToTotalLen(AutoCadCommon.GetPolylineLength(polyline));
            Vertex0 = polyline.GetPoint3dAt(0);
            GeometryUtils.ChangeHandedness();
        }

        /// <summary>
        /// Removes and erases the last entity only when it has the given shape, returning what
        /// Erase returns; it returns null when the record is empty or the shape differs.
        /// </summary>
        private List<Point3d> EraseLastPolyline(ProductShape productShape)
        {
            if (objectIds.Count == 0) return null;
            KeyValuePair<ObjectId, ProductShape> last = objectIds.Last();
            if (last.Value != productShape) return null;
            _ = objectIds.Remove(last.Key);
            return AutoCadCommon.Erase(last.Key);
        }

        /// <summary>
        /// Clears markers and disposes both marker clones. It is called at the end of every finish
        /// and cancel path.
        /// </summary>
        private void Dispose()
        {
            DocumentCollection documentManager = Application.DocumentManager;
            documentManager.DocumentCreated -= DocumentToBeDeactivated;
            ClearAllMarkers();
            lastAcceptedLengthMarkOnSnippet?.Dispose();
            lastAcceptedLengthMarkOnSnippet = null;
            lastAcceptedLengthMarkOnPrevSnippet?.Dispose();
            lastAcceptedLengthMarkOnPrevSnippet = null;
        }

        private void DocumentToBeDeactivated(object sender, DocumentCollectionEventArgs events)
        {
            // Releases the jig's graphics whenever the event carries a document.
            if (events.Document != null)
            {
                Dispose();
            }
        }

        /// <summary>
        /// Clips the selected tail polyline to the length markers under a document lock and commits
        /// the transaction either way. It returns true without changes when the record does not end
        /// with a Straight snippet, alone or followed by a Compound.
        /// </summary>
        private bool AdjustToLastFullVariant()
        {
            bool result = false;
            if (objectIds.Count == 0) return false;
            using (DocumentLock docLock = Application.DocumentManager.MdiActiveDocument.LockDocument())
            {
                Database db = HostApplicationServices.WorkingDatabase;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    if (objectIds.Count == 0) return false;
                    ObjectId matId;
                    if (objectIds.Last().Value == ProductShape.Straight)
                    {
                        matId = objectIds.Last().Key;
                    }
                    else if (objectIds.Last().Value == ProductShape.Compound &&
                        objectIds.Count > 1 && objectIds.ElementAt(objectIds.Count - 2).Value == ProductShape.Straight)
                    {
                        matId = objectIds.ElementAt(objectIds.Count - 1).Key;
                    }
                    else
                    {
                        return true;
                    }
                    // Returns false when the id does not open as a polyline.
                    if (!(tr.GetObject(matId, OpenMode.ForWrite) is Polyline p)) return false;

                    result = StopDrawingToLastLength(p);
                    if (!result)
                    {
                        // When clipping fails, the error is shown here, and the caller then erases
                        // everything.
                        ObneraMessage.Show(Resources.Str_Message_ErrorLengthMat);
                    }
                    tr.Commit();
                }
            }

            return result;
        }
        #endregion
    }
}
