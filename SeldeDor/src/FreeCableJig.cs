/*
 * Lets the user extend a cable polyline freehand, turning into each new segment through a tangent
 * arc whose radius is half the safety distance. RunTheFreeCableJig runs repeated drags of a jig
 * that works on a clone of the polyline; each Update fits the arc and a straight lead to the
 * cursor into the last two vertices and refreshes the length markers, and each click appends two
 * new working vertices. Keywords, Enter or reaching the last length end the loop through
 * EndDrawing, and the clone's vertices and bulges are then copied back into the caller's polyline.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices.Core;
using SeldeDor.Properties;
using Autodesk.AutoCAD.Runtime;
using System.Linq;

namespace SeldeDor
{
    public class FreeCableJig : EntityJig
    {
        private readonly double coordsAngleRad;
        private readonly Plane plane;
        private readonly Matrix3d ccs;
        private readonly List<double> lengths;
        private readonly List<Circle> markers;
        private readonly List<double> variantLengthList;
        private readonly List<double> matVariantLengthList;
        private readonly bool isCalledFromOutside;
        private readonly double totalMatLength;
        private readonly double cablePerMatMeter;
        /// <summary>
        /// Vertex count of the caller's polyline before the working pair was added; Undo uses it to
        /// tell when no drawn segments remain.
        /// </summary>
        private readonly int startNumVertices;

        /// <summary>
        /// Point3d.Origin stands for no point sampled yet, so Update does nothing while the cursor
        /// is there.
        /// </summary>
        private Point3d cursorPoint;
        /// <summary>
        /// Cleared by the FAST keyword, by Undo running out of segments, or by Update when too few
        /// vertices exist; the drag loop runs while it is set.
        /// </summary>
        private bool continueFreeDrawing;

        /// <summary>
        /// GetArcForFreeDrawing uses half of this value as the arc radius.
        /// </summary>
        public double CcValueM { get; set; }

        /// <summary>
        /// The jig edits a clone, so the caller's polyline changes only when RunTheFreeCableJig
        /// copies the result back.
        /// </summary>
        public FreeCableJig(bool isCalledFromOutside, List<double> matVariantLengthList, Polyline polyline, Matrix3d ccs, double safetyDistance,
            List<double> lengths, double totalMatLen, double cableLengthPerMatMeter, double coordsAngleRad)
            : base(polyline.Clone() as Polyline)
        {
            this.isCalledFromOutside = isCalledFromOutside;
            this.matVariantLengthList = matVariantLengthList;
            startNumVertices = polyline.NumberOfVertices;
            this.ccs = ccs;
            plane = new Plane(Point3d.Origin, Vector3d.ZAxis.TransformBy(this.ccs));
            CcValueM = safetyDistance;

            continueFreeDrawing = true;
            this.lengths = lengths;
            totalMatLength = totalMatLen;
            cablePerMatMeter = cableLengthPerMatMeter;
            variantLengthList = lengths;
            markers = new List<Circle>();
            this.coordsAngleRad = coordsAngleRad;

            // The two trailing vertices are the working pair that Update moves with the cursor.
            AddDummyVertex();
        }

        /// <summary>
        /// Returns false when the jig's polyline ended up disposed or when the last click reached
        /// the final length marker, and true otherwise; endAfterFreeMode reports that drawing was
        /// finished by Enter or by that last click rather than by a keyword.
        /// </summary>
        public static bool RunTheFreeCableJig(bool isCalledFromOutside, List<double> matVariantLengthList, ref Polyline polylineInFastDrawing, double safetyDistance,
            List<double> lengths, out bool endAfterFreeMode, double totalMatLength, double cableLenPerMatMeter, double coordsAngleRad)
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            var freeCableJig = new FreeCableJig(isCalledFromOutside, matVariantLengthList, polylineInFastDrawing, ed.CurrentUserCoordinateSystem, safetyDistance, lengths, totalMatLength, cableLenPerMatMeter, coordsAngleRad);
            var freeDrawingStatus = true;
            endAfterFreeMode = false;

            while (freeCableJig.continueFreeDrawing)
            {
                var resFreeJig = ed.Drag(freeCableJig);

                switch (resFreeJig.Status)
                {
                    case PromptStatus.Keyword:
                        {
                            // Any keyword drops the working pair and clears markers, without
                            // snapping the end to a length; drawing that goes on gets a new pair.
                            freeCableJig.EndDrawing(false, true);
                            // FAST leaves free drawing; after UNDO, Sampler may already have
                            // cleared continueFreeDrawing, and then no new working pair is added.
                            if (resFreeJig.StringResult.ToUpper().Equals("FAST"))
                                freeCableJig.continueFreeDrawing = false;
                            else if (freeCableJig.continueFreeDrawing)
                                freeCableJig.AddDummyVertex();
                            freeDrawingStatus = false;
                            continue;
                        }
                    case PromptStatus.None:
                        // Enter tries to bring the end to the next listed length. False means the
                        // end was moved there or no break happened, so the loop ends keeping the
                        // cable; true means the break succeeded and disposed the entity, and the
                        // cleanup below runs.
                        if (!freeCableJig.EndDrawing(true, true))
                        {
                            freeCableJig.continueFreeDrawing = false;
                            endAfterFreeMode = true;
                            freeDrawingStatus = false;
                            continue;
                        }
                        break;
                    case PromptStatus.OK:
                        // A click fixes the current working pair and appends a new one; once the
                        // markers show the last length is reached, drawing ends with the end
                        // adjusted.
                        freeCableJig.AddDummyVertex();
                        if (AutoCadCommon.IsLastLengthReached(freeCableJig.markers))
                        {
                            freeCableJig.EndDrawing(true, true);
                            freeCableJig.continueFreeDrawing = false;
                            freeDrawingStatus = true;
                            endAfterFreeMode = true;
                        }
                        continue;
                    default:
                        break;
                }

                // Reached after a successful break on Enter or any other drag status: markers are
                // cleared, the clone is disposed and the loop stops.
                freeCableJig.Dispose();
                freeCableJig.Entity.Dispose();
                freeCableJig.continueFreeDrawing = false;
            }

            var result = freeCableJig.Entity as Polyline;
            if (result is null || result.IsDisposed)
                return false;

            // Nothing was added and drawing was not finished, so the caller's polyline stays as it
            // is.
            if (result.NumberOfVertices <= polylineInFastDrawing.NumberOfVertices && !endAfterFreeMode)
            {
                result.Dispose();
                return true;
            }

            // The clone only grows from the caller's polyline, so placeholder vertices are
            // inserted at the front until the counts match; every point and bulge is then
            // overwritten from the clone.
            while (result.NumberOfVertices > polylineInFastDrawing.NumberOfVertices)
            {
                polylineInFastDrawing.AddVertexAt(0, new Point2d(), 0, 0, 0);
            }

            for (var i = 0; i < result.NumberOfVertices; i++)
            {
                polylineInFastDrawing.SetPointAt(i, result.GetPoint2dAt(i));
                polylineInFastDrawing.SetBulgeAt(i, result.GetBulgeAt(i));
            }

            // The clone the jig drew on is released once copied back.
            result.Dispose();
            return !freeDrawingStatus;
        }

        /// <summary>
        /// Drops the working pair and clears the markers. With adjustFinalVertex, the end is first
        /// moved so the cable reaches the smallest listed length above its current length; if that
        /// leaves the end where it was, the cable is broken back to the last length marker instead,
        /// and a successful break disposes the entity and returns true.
        /// </summary>
        public bool EndDrawing(bool adjustFinalVertex, bool allowMessages = true)
        {
            if (Entity is not Polyline cable)
                return true;
            RemoveLastVertex();

            var breakResult = false;
            if (adjustFinalVertex)
            {
                var newEnd = AutoCadCommon.ExtendCable(cable, cable.Length, lengths.FirstOrDefault(l => l > cable.Length), plane);
                if (newEnd != cable.GetPoint3dAt(cable.NumberOfVertices - 1))
                {
                    cable.SetPointAt(cable.NumberOfVertices - 1, newEnd.Convert2d(plane));
                }
                else
                {
                    breakResult = AutoCadCommon.BreakToLastLengthMarker(cable, isCalledFromOutside, true, markers, plane, ccs);
                    if (breakResult)
                    {
                        Entity.Dispose();
                    }
                }
            }

            AutoCadCommon.ClearTransientGraphics(markers);
            return breakResult;
        }

        public void AddDummyVertex()
        {
            if (Entity is not Polyline cable)
                return;
            int width = 0;
            int n = cable.NumberOfVertices;

            // Both inserts use index n, so two origin vertices are appended; Update positions
            // them.
            cable.AddVertexAt(n, new Point2d(), 0, width, width);
            cable.AddVertexAt(n, new Point2d(), 0, width, width);
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            var opts = new JigPromptPointOptions();

            opts.UserInputControls = (UserInputControls.GovernedByUCSDetect | UserInputControls.Accept3dCoordinates | UserInputControls.NoNegativeResponseAccepted | UserInputControls.NullResponseAccepted);
            if (Entity is not Polyline entityToJig)
                return SamplerStatus.NoChange;

            // The rubber band starts at the first working vertex, where Update places the arc's
            // far end or the cursor.
            var basePoint = entityToJig.NumberOfVertices - 2;
            if (basePoint < 0) basePoint = 0;

            if (Application.DocumentManager.MdiActiveDocument.Database.Orthomode)
            {
                using (Application.DocumentManager.MdiActiveDocument.LockDocument())
                {
                    var db = Application.DocumentManager.MdiActiveDocument.Database;
                    using var trans = db.TransactionManager.StartOpenCloseTransaction();
                    db.Orthomode = false;
                    Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(" " + Resources.Str_Message_Ortho_NotAvailable);
                    trans.Commit();
                }
            }
            opts.BasePoint = entityToJig.GetPoint3dAt(basePoint);
            opts.UseBasePoint = true;

            // The two keywords are passed space-separated and shown to the user as Undo/Fast.
            var undoKeyword = "Undo Fast";
            var undoKeywordUser = undoKeyword.Replace(' ', '/');
            var msg = $"{Environment.NewLine}{Resources.Str_CommandPrompt_Default}" +
                $"{Resources.Str_Message_CableDrawingFree}" +
                $"[{undoKeywordUser}]: ";
            opts.SetMessageAndKeywords(msg, undoKeyword);
            var res = prompts.AcquirePoint(opts);
            switch (res.Status)
            {
                case PromptStatus.Keyword:
                    switch (res.StringResult.ToUpper())
                    {
                        case "FAST":
                            continueFreeDrawing = false;
                            break;
                        case "UNDO":
                            {
                                // Undo drops the working pair here, and the drag loop's EndDrawing
                                // then drops the last placed pair before a new one is added. When
                                // two or fewer vertices beyond the starting count remain, one more
                                // vertex is removed and free drawing stops.
                                if (!RemoveLastVertex() || entityToJig.NumberOfVertices - startNumVertices <= 2)
                                {
                                    entityToJig.RemoveVertexAt(entityToJig.NumberOfVertices - 1);
                                    continueFreeDrawing = false;
                                }
                            }
                            break;
                    }
                    return SamplerStatus.OK;

                case PromptStatus.OK:
                    // An unchanged cursor returns NoChange, so Update is not run again.
                    if (cursorPoint == res.Value)
                        return SamplerStatus.NoChange;
                    cursorPoint = res.Value;
                    return SamplerStatus.OK;

                default:
                    return SamplerStatus.Cancel;
            }
        }

        protected override bool Update()
        {
            if (Entity is not Polyline cable ||
                cursorPoint == Point3d.Origin)
                return false;
            // Vertex n-3 is the last fixed vertex and n-4 gives the incoming direction, so four
            // vertices are the minimum.
            if (cable.NumberOfVertices <= 3)
            {
                continueFreeDrawing = false;
                return false;
            }

            Arc? arc = GetArcForFreeDrawing(cursorPoint);
            // Without a usable arc, both working vertices collapse onto the cursor and give a
            // straight segment.
            if (arc is null || arc.Center == arc.StartPoint || arc.Center == arc.EndPoint)
            {
                cable.SetPointAt(cable.NumberOfVertices - 1, cursorPoint.Convert2d(plane));
                cable.SetPointAt(cable.NumberOfVertices - 2, cursorPoint.Convert2d(plane));
                arc?.Dispose();
                return false;
            }

            var vertex = cable.NumberOfVertices - 3;
            var basePoint = cable.GetPoint3dAt(vertex);
            var lastLinePoint = cable.GetPoint3dAt(vertex - 1);
            var clockwise = GeometryUtils.IsOnTheRight(lastLinePoint, basePoint, cursorPoint);
            // An Arc runs counterclockwise from its start angle to its end angle, so the end at
            // the base vertex is EndPoint on a right turn and StartPoint on a left turn; the other
            // end is the tangent point where the straight lead to the cursor begins.
            cable.SetPointAt(vertex + 1, clockwise ? arc.StartPoint.Convert2d(plane) : arc.EndPoint.Convert2d(plane));
            cable.SetPointAt(vertex + 2, cursorPoint.Convert2d(plane));

            /* BULGE PART START */
            CircularArc3d circularArc = null;
            try
            {
                //magic bulge
                circularArc = new CircularArc3d(arc.Center, arc.Normal, new Vector3d(1, 0, 0), arc.Radius, arc.StartAngle, arc.EndAngle);
                var tangentLine = circularArc.GetTangent(arc.StartPoint);
                var tangentVector = tangentLine.Direction.MultiplyBy(-1);
                var angle = GeometryUtils.ComputeAngle(arc.StartPoint, arc.EndPoint, tangentVector, ccs);
                // The bulge is the tangent of half the angle from ComputeAngle; results beyond
                // ±1000 are replaced by ±1, and the sign flips for a clockwise turn.
                var bulge = Math.Tan(angle * 0.5);
                bulge = bulge > 1000 ? 1 : bulge;
                bulge = bulge < -1000 ? -1 : bulge;
                cable.SetBulgeAt(vertex, clockwise ? -1 * bulge : bulge);
            }
            catch (System.Exception)
            {
                /* no need to handle, the bulge won't be set */
            }

            finally
            {
                arc.Dispose();
                if (circularArc != null) circularArc.Dispose();
            }
            /* BULGE PART END */

            var variantList = isCalledFromOutside ? matVariantLengthList : variantLengthList;
            // When called from outside, the length checked against the mat lengths is the mats'
            // total plus the cable converted by cablePerMatMeter: 10 of mats plus 30 of cable at 6
            // per mat metre gives 15.
            var totLength = isCalledFromOutside ? totalMatLength + cable.Length / cablePerMatMeter : cable.Length;
            AutoCadCommon.SetCableLengthMarkers(cable, markers, variantList, lengths, plane, cursorPoint, totLength, variantLengthList.Last(), coordsAngleRad);
            AutoCadCommon.StopDrawingToLastLength(cable, markers, plane);
            return true;
        }

        private void Dispose()
        {
            AutoCadCommon.ClearTransientGraphics(markers);
        }

        /// <summary>
        /// Removes the two trailing vertices and returns true, or refuses and returns false when
        /// two or fewer remain.
        /// </summary>
        private bool RemoveLastVertex()
        {
            if (Entity is not Polyline cable)
                return false;
            if (cable is null || cable.NumberOfVertices <= 2)
                return false;
            cable.RemoveVertexAt(cable.NumberOfVertices - 1);
            cable.RemoveVertexAt(cable.NumberOfVertices - 1);
            return true;
        }

        /// <summary>
        /// The circle centre sits one radius from the last fixed vertex, perpendicular to the
        /// incoming segment on the cursor's side, so the circle is tangent to that segment there.
        /// The arc's far end is where a line from the cursor touches the circle, acos(r/d) off the
        /// centre-to-cursor direction; r 1 and d 2 give 60 degrees. A cursor inside the circle
        /// shrinks the radius to half its distance from the vertex.
        /// </summary>
        private Arc GetArcForFreeDrawing(Point3d wantedPoint)
        {
            if (Entity is not Polyline cable || cable.NumberOfVertices <= 3)
                return new Arc();
            var radius = CcValueM / 2;
            var vertex = cable.NumberOfVertices - 3;
            var basePoint = cable.GetPoint3dAt(vertex);
            var lastLinePoint = cable.GetPoint3dAt(vertex - 1);
            var clockwise = GeometryUtils.IsOnTheRight(lastLinePoint, basePoint, wantedPoint);
            var lastLineAngle = lastLinePoint.GetVectorTo(basePoint).AngleOnPlane(plane);

            var dotAngle = clockwise ? lastLineAngle - Math.PI / 2 : lastLineAngle + Math.PI / 2;
            var centerPoint = GeometryUtils.GetPolarPoint(basePoint, dotAngle, radius);

            var startAngle = dotAngle + Math.PI;
            var distanceToTarget = centerPoint.DistanceTo(wantedPoint);

            if (distanceToTarget <= radius)
            {
                distanceToTarget = basePoint.DistanceTo(wantedPoint);
                radius = distanceToTarget / 2;
                centerPoint = GeometryUtils.GetPolarPoint(basePoint, dotAngle, radius);
            }

            var ang = distanceToTarget > radius ? Math.Acos(radius / distanceToTarget) : 0;

            var arc = new Arc(
                centerPoint,
                Vector3d.ZAxis.TransformBy(ccs),
                radius,
                clockwise ? centerPoint.GetVectorTo(wantedPoint).AngleOnPlane(plane) + ang : startAngle,
                clockwise ? startAngle : centerPoint.GetVectorTo(wantedPoint).AngleOnPlane(plane) - ang
                );

            return arc;
        }

        /// <summary>
        /// True when the closest point on the curve lies within the global equal-point tolerance;
        /// any exception from the lookup counts as not on the curve.
        /// </summary>
        private bool IsPointOnTheCurve(Curve curve, Point3d point)
        {
            try
            {
                var res = curve.GetClosestPointTo(point, false);
                return (res - point).Length <= Tolerance.Global.EqualPoint;
            }
            catch
            {
                //Ungültige Eingabe
            }

            return false;
        }
    }
}
