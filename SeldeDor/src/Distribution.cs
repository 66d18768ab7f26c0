/*
 * Makes a run of straight rectangular mats equally long when the user agrees. AskEven checks that
 * at least two closed four-vertex polylines exist, that none has a curved first edge, and that all
 * first edges lie along one line direction; only then does it ask. A yes answer lets Even resize
 * every mat to the mean first-edge length and slide mats and other polylines, in list order, so
 * each piece starts where the previous one ended.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using SeldeDor.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SeldeDor
{
    public static class Distribution
    {
        public static void AskEven(List<Polyline> matPolylines, Plane plane)
        {
            if (!CanEven(matPolylines, plane)) return;

            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            // The answer defaults to No, so Enter or a cancelled prompt leaves the mats unchanged;
            // only YES or Y, in any letter case, goes on.
            var optsFirst = new PromptStringOptions(Resources.Str_CommandPrompt_AskEven)
            { DefaultValue = "No", AllowSpaces = false, UseDefaultValue = true };
            var resFirst = ed.GetString(optsFirst);

            if (resFirst.Status == PromptStatus.OK && (resFirst.StringResult.ToUpper().Equals("YES") || resFirst.StringResult.ToUpper().Equals("Y")))
                Even(matPolylines, plane);
        }

        private static void Even(List<Polyline> matPolylines, Plane plane)
        {
            // newLength is the mean length of the vertex 0 to 1 edge over all mats; mats of 2, 3
            // and 4 give 3. CanEven has already required two or more mats, so the division and
            // FirstOrDefault below never see an empty list.
            double totalLength = 0;
            var closedMats = matPolylines.Where(p => p.NumberOfVertices == 4 && p.Closed).ToList();
            closedMats.ForEach(m => totalLength += m.StartPoint.DistanceTo(m.GetPoint3dAt(1)));
            var newLength = totalLength / closedMats.Count;

            var basePoint = closedMats.FirstOrDefault().StartPoint;
            // Without a two-vertex polyline the list holds only mats, which chain end to start.
            var endPoint = matPolylines.FirstOrDefault(c => c.NumberOfVertices == 2)?.StartPoint ?? basePoint;

            foreach (var polyline in matPolylines)
            {
                if (polyline.NumberOfVertices == 4 && polyline.Closed)
                {
                    var startPoint = polyline.GetPoint3dAt(0);
                    var secondPoint = polyline.GetPoint3dAt(1);
                    var lastPoint = polyline.GetPoint3dAt(3);
                    var angleBase = startPoint.GetVectorTo(secondPoint).AngleOnPlane(plane);

                    // Only vertices 0 and 3 are shifted, so the mat's start edge lands on
                    // basePoint; vertices 1 and 2 are then rebuilt newLength away along the
                    // direction saved before the move.
                    var moveVec = polyline.StartPoint.GetVectorTo(basePoint);
                    polyline.SetPointAt(0, (startPoint + moveVec).Convert2d(plane));
                    polyline.SetPointAt(3, (lastPoint + moveVec).Convert2d(plane));

                    startPoint = polyline.GetPoint3dAt(0);
                    lastPoint = polyline.GetPoint3dAt(3);

                    polyline.SetPointAt(1, GeometryUtils.GetPolarPoint(startPoint, angleBase, newLength).Convert2d(plane));
                    endPoint = GeometryUtils.GetPolarPoint(lastPoint, angleBase, newLength);
                    polyline.SetPointAt(2, endPoint.Convert2d(plane));
                    // A mat that directly follows this one starts at its end.
                    basePoint = endPoint;
                }
                else
                {
                    // Any other polyline is moved whole so its start sits on endPoint, the far
                    // corner of the latest mat, and its last vertex becomes the start for the next
                    // mat.
                    var moveVec = polyline.StartPoint.GetVectorTo(endPoint);
                    for (var i = 0; i < polyline.NumberOfVertices; i++)
                    {
                        polyline.SetPointAt(i, (polyline.GetPoint3dAt(i) + moveVec).Convert2d(plane));
                    }
                    basePoint = polyline.GetPoint3dAt(polyline.NumberOfVertices - 1);
                }
            }
        }

        private static bool CanEven(List<Polyline> matPolylines, Plane plane)
        {
            if (matPolylines == null)
                return false;
            var closedMats = matPolylines.Where(p => p.NumberOfVertices == 4 && p.Closed).ToList();
            if (closedMats.Count < 2)
                return false;
            // -1 marks that no reference direction is stored yet; AngleOnPlane never returns a
            // negative angle.
            double angleActual = -1;
            foreach (var closedMat in closedMats)
            {
                // A curved first edge has no single direction, so it rules out evening.
                if (Math.Abs(closedMat.GetBulgeAt(0)) > 0.001)
                    return false;
                if (angleActual < 0)
                {
                    angleActual = closedMat.StartPoint.GetVectorTo(closedMat.GetPoint3dAt(1)).AngleOnPlane(plane);
                    continue;
                }
                var angleToCompare = closedMat.StartPoint.GetVectorTo(closedMat.GetPoint3dAt(1)).AngleOnPlane(plane);
                // Angles run from 0 to 2π, so a difference near 2π is the same direction too.
                var angleDifference = Math.Abs(angleActual - angleToCompare) % Math.PI;
                // Reducing modulo π also accepts a first edge pointing the opposite way: 0.1 and
                // 3.24 differ by 3.14, which is about 0.0016 short of π and inside the 0.005
                // tolerance.
                if (angleDifference < 0.005 || Math.PI - angleDifference < 0.005)
                    continue;
                return false;
            }

            return true;
        }
    }
}
