using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using ConstsAndEnums;
using SeldeDor.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace SeldeDor;

public static partial class AutoCadCommon
{
    /// <summary>
    /// Shared static state for all length labels, cleared together with line or circle markers.
    /// </summary>
    private static List<DBText> markerLabels = [];
    /// <summary>
    /// Only one total length label exists; a new one replaces the reference to the previous one.
    /// </summary>
    private static DBText totalLenLabel = new();

    /// <summary>
    /// Asettaa aiemmin Append-metodilla luodulle blokille draw order ID:n sen luomisen yhteydessä luodun symbolin alapuolelle piirtojärjestykseen.
    /// </summary>
    /// <param name="tr"> Nykyinen transaktio, jossa operoidaan. </param>
    /// <param name="blockId"> Blokin <see cref="ObjectId"/> asetettavaksi piirtojärjestykseen symbolin alle. </param>
    /// <param name="symbolId"> Symbolin zindex-asetusta varten tarvittava <see cref="ObjectId"/> symbolitaulukon merkinnästä (symboli itsessään on blokin sisäinen piirtoelementti). </param>
    private static void BlockDrawOrderToBelowOfSymbol(Transaction tr, ObjectId blockId, ObjectId symbolId)
    {
        DrawOrderTable dot = null;
        if (tr.GetObject(blockId, OpenMode.ForRead) is Entity entity)
        {
            // Draw order is kept per owning space, so the table is found through the entity's
            // owner, not the block definition.
            BlockTableRecord blockTable = (BlockTableRecord)tr.GetObject(entity.BlockId, OpenMode.ForRead);
            dot = tr.GetObject(blockTable.DrawOrderTableId, OpenMode.ForWrite) as DrawOrderTable;
        }

        ObjectIdCollection blockIdCollection = [blockId];
        // Nothing moves if the block cannot be opened; a null symbol id is passed on unchanged.
        dot?.MoveBelow(blockIdCollection, symbolId);
    }

    private static void CreateMarkerTextLabel(Point3d markerPoint, double height, double lenValue, double rotation, TransientManager tm, IntegerCollection intCol)
    {
        DBText lbl = new()
        {
            Position = new Point3d(markerPoint.ToArray()),
            Height = height,
            TextString = $"{lenValue:0.00}" + "m",
            Rotation = rotation
        };
        // Labels use the same contrast mode and subdrawing number as the markers so they are
        // erased and redrawn together.
        _ = tm.AddTransient(lbl, TransientDrawingMode.Contrast, 128, intCol);
        markerLabels.Add(lbl);
    }

    private static void CreateTotalLengthTextLabel(Point3d markerPoint, double height, double lenValue, double rotation, TransientManager tm, IntegerCollection intCol)
    {
        DBText lbl = new()
        {
            Position = new Point3d(markerPoint.ToArray()),
            Height = height,
            TextString = $" {lenValue:0.00}" + "m",
            Rotation = rotation
        };
        _ = tm.AddTransient(lbl, TransientDrawingMode.Contrast, 128, intCol);
        totalLenLabel = lbl;
    }

    /// <summary>
    /// Disposes the marker after removal, so it must not be drawn again afterwards.
    /// </summary>
    private static void ClearTransientGraphics<T>(T marker) where T : Entity
    {
        if (Application.DocumentManager.MdiActiveDocument != null)
        {
            TransientManager tm = TransientManager.CurrentTransientManager;
            IntegerCollection intCol = [];
            _ = tm.EraseTransient(marker, intCol);
            marker.Dispose();
        }
    }

    /// <summary>
    /// Finds the marker from polylines according to the last accepted marker in previous snippet. Created 6.10.2021.
    /// </summary>
    /// <param name="plane"> The plane. </param>
    /// <param name="objIds"> The object ids. </param>
    /// <param name="lastAcceptedLengthMarkOnPrevSnippet"> The last accepted length mark on previous snippet. </param>
    private static bool FindMarkerFromPolylines(Plane plane, ref Dictionary<ObjectId, ProductShape> objIds, Line lastAcceptedLengthMarkOnPrevSnippet)
    {
        using (DocumentLock documentLock = Application.DocumentManager.MdiActiveDocument.LockDocument())
        {
            Database database = HostApplicationServices.WorkingDatabase;
            using Transaction transaction = database.TransactionManager.StartTransaction();
            ObjectId markerFoundObj = ObjectId.Null;
            List<ObjectId> laterPieceIds = [];
            foreach (KeyValuePair<ObjectId, ProductShape> keyValuePair in objIds)
            {
                // Once a matching polyline is found, every later entry in dictionary order is
                // collected for removal.
                if (markerFoundObj != ObjectId.Null)
                {
                    laterPieceIds.Add(keyValuePair.Key);
                    continue;
                }

                if (keyValuePair.Value != ProductShape.Straight && keyValuePair.Value != ProductShape.Arc)
                {
                    continue;
                }

                if (transaction.GetObject(keyValuePair.Key, OpenMode.ForWrite) is not Polyline pline)
                {
                    continue;
                }

                // Only four-vertex mats can have their second and third vertices moved to a
                // marker.
                if (pline.NumberOfVertices != 4)
                {
                    continue;
                }

                if (!pline.OnSegmentAt(0, lastAcceptedLengthMarkOnPrevSnippet.StartPoint.Convert2d(plane), 0))
                {
                    continue;
                }

                pline.SetPointAt(1, lastAcceptedLengthMarkOnPrevSnippet.StartPoint.Convert2d(plane));
                pline.SetPointAt(2, lastAcceptedLengthMarkOnPrevSnippet.EndPoint.Convert2d(plane));
                markerFoundObj = keyValuePair.Key;
            }

            if (markerFoundObj == ObjectId.Null)
            {
                return false;
            }

            foreach (ObjectId item in laterPieceIds)
            {
                // Later pieces are removed both from the caller's dictionary and from the drawing
                // in one transaction.
                _ = objIds.Remove(item);
                if (transaction.GetObject(item, OpenMode.ForWrite) is Entity entity)
                {
                    entity.Erase();
                }
            }

            transaction.Commit();
            return true;
        }
    }

    /// <summary>
    /// Sets new the point for a mat.
    /// </summary>
    /// <param name="nextLength"> Length of the next. </param>
    /// <param name="ucs"> The ucs. </param>
    /// <param name="plane"> The plane. </param>
    /// <param name="mat"> The mat. </param>
    /// <param name="indexOfEndMat"> This segment start or end mat connected to [pline]. </param>
    /// <param name="specificAngle"> The new point for a mat must have exact angle from center, otherwise it gets length incorrect with arc and each length change shifts the product off mat. </param>
    /// <returns>
    /// Change in length. If the mat can't accept new length, -> 0.
    /// </returns>
    private static double SetNewPointForMat(double nextLength, Matrix3d ucs, Plane plane, Polyline mat, int indexOfEndMat, double specificAngle = 0)
    {
        double lenChg = 0;
        Point3d origPoint = mat.GetPoint3dAt(indexOfEndMat);
        Point3d newPoint = origPoint;
        // Vertex 1 belongs to the end of segment 0 and vertex 2 to the start of segment 2.
        int seg = indexOfEndMat == 2
            ? 2
            : 0;

        switch (mat.GetSegmentType(seg))
        {
            case SegmentType.Arc:
                CircularArc3d arc = mat.GetArcSegmentAt(seg);
                // The probe uses a fixed width of 500 and the first arc to tell which side the mat
                // turns to.
                bool centerIsOnTheRight = GeometryUtils.IsOnTheRight(arc.StartPoint, GetPointAtMat(mat, 1, plane, 500, true), arc.Center);
                double wcsAngle = ucs.CoordinateSystem3d.Xaxis.GetAngleTo(arc.Center.GetVectorTo(indexOfEndMat == 2
                    ? arc.StartPoint
                    : arc.EndPoint), ucs.CoordinateSystem3d.Zaxis);
                int sign = (centerIsOnTheRight && indexOfEndMat == 1) || (!centerIsOnTheRight && indexOfEndMat == 2)
                    ? -1
                    : 1;
                if (Math.Abs(specificAngle) > 0.0001)
                {
                    wcsAngle += specificAngle * sign;
                }
                else
                {
                    // Length change converted to an angle: 1.0 on a radius of 4.0 gives 0.25
                    // radians, returned as the change.
                    lenChg = nextLength / arc.Radius;
                    wcsAngle += lenChg * sign;
                }
                newPoint = GeometryUtils.GetPolarPoint(arc.Center, wcsAngle, arc.Radius);
                break;
            case SegmentType.Line:
                LineSegment3d line = mat.GetLineSegmentAt(seg);
                double angleCorrection = seg == 2
                    ? Math.PI
                    : 0;
                // On a line, the point moves along the segment, reversed for segment 2, and the
                // returned change stays 0.
                newPoint = GeometryUtils.GetPolarPoint(origPoint,
                    line.StartPoint.GetVectorTo(line.EndPoint).AngleOnPlane(plane) + angleCorrection, nextLength);
                break;
            case SegmentType.Coincident:
                break;
            case SegmentType.Point:
                break;
            case SegmentType.Empty:
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        mat.SetPointAt(indexOfEndMat, newPoint.Convert2d(plane));
        return lenChg;
    }
}
