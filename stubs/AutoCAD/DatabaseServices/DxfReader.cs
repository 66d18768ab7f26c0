// Stand-in for AutoCAD's .NET API (AutoCAD is the host and cannot be had here).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Reads the ENTITIES section of an ASCII DXF file plainly: LINE, CIRCLE, ARC, LWPOLYLINE and
    /// TEXT with their layers (code 8); other entities are skipped.
    /// </summary>
    internal static class DxfReader
    {
        /// <summary>
        /// Reads the file two lines at a time into code and value pairs and skips to the ENTITIES
        /// section. It then builds one entity from each code 0 pair and the pairs that follow it,
        /// up to the next code 0 pair. Entity types it does not build are dropped.
        /// </summary>
        private struct Pair
        {
            public int Code;
            public string Value;
        }

        public static List<Entity> ReadEntities(string fileName)
        {
            var pairs = ReadPairs(fileName);
            var entities = new List<Entity>();
            int i = 0;
            // Find "0 SECTION / 2 ENTITIES".
            while (i + 1 < pairs.Count && !(pairs[i].Code == 0 && pairs[i].Value == "SECTION" && pairs[i + 1].Code == 2 && pairs[i + 1].Value == "ENTITIES")) i++;
            i += 2;
            while (i < pairs.Count)
            {
                if (pairs[i].Code != 0) { i++; continue; }
                string type = pairs[i].Value;
                if (type == "ENDSEC" || type == "EOF") break;
                int start = ++i;
                while (i < pairs.Count && pairs[i].Code != 0) i++;
                var entity = Build(type, pairs.GetRange(start, i - start));
                if (entity != null) entities.Add(entity);
            }

            return entities;
        }

        private static List<Pair> ReadPairs(string fileName)
        {
            var lines = File.ReadAllLines(fileName);
            var pairs = new List<Pair>();
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                // Any line that does not parse as a group code throws here, so a binary DXF file
                // is refused, whereas AutoCAD's DXF import also reads binary DXF.
                if (!int.TryParse(lines[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
                {
                    throw new InvalidDataException("Not an ASCII DXF file: bad group code at line " + (i + 1) + ".");
                }

                pairs.Add(new Pair { Code = code, Value = lines[i + 1].Trim() });
            }

            return pairs;
        }

        private static double Number(string value) => double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);

        private static Entity Build(string type, List<Pair> pairs)
        {
            string layer = "0";
            double x = 0, y = 0, z = 0, x1 = 0, y1 = 0, z1 = 0, radius = 0, height = 0, angle = 0, angle2 = 0;
            string text = "";
            int flags = 0;
            double constantWidth = 0;
            var vertices = new List<double[]>(); // x, y, bulge, start width, end width
            // The extrusion direction (code 210), the LWPOLYLINE elevation (code 38) and TEXT
            // justification (codes 72 and 73) are not read, so entities are built in the world XY
            // orientation and text is placed by its first point only, unlike AutoCAD, which
            // applies them.
            foreach (var pair in pairs)
            {
                switch (pair.Code)
                {
                    case 8: layer = pair.Value; break;
                    case 1: text = pair.Value; break;
                    case 10:
                        x = Number(pair.Value);
                        if (type == "LWPOLYLINE") vertices.Add(new[] { x, 0, 0, -1, -1 });
                        break;
                    case 20:
                        y = Number(pair.Value);
                        if (type == "LWPOLYLINE" && vertices.Count > 0) vertices[vertices.Count - 1][1] = y;
                        break;
                    case 30: z = Number(pair.Value); break;
                    case 11: x1 = Number(pair.Value); break;
                    case 21: y1 = Number(pair.Value); break;
                    case 31: z1 = Number(pair.Value); break;
                    case 40:
                        if (type == "LWPOLYLINE") { if (vertices.Count > 0) vertices[vertices.Count - 1][3] = Number(pair.Value); }
                        else if (type == "TEXT") height = Number(pair.Value);
                        else radius = Number(pair.Value);
                        break;
                    case 41:
                        if (type == "LWPOLYLINE" && vertices.Count > 0) vertices[vertices.Count - 1][4] = Number(pair.Value);
                        break;
                    case 42:
                        if (type == "LWPOLYLINE" && vertices.Count > 0) vertices[vertices.Count - 1][2] = Number(pair.Value);
                        break;
                    case 43: constantWidth = Number(pair.Value); break;
                    case 50: angle = Number(pair.Value) * Math.PI / 180.0; break;
                    case 51: angle2 = Number(pair.Value) * Math.PI / 180.0; break;
                    case 70: flags = int.Parse(pair.Value, CultureInfo.InvariantCulture); break;
                }
            }

            Entity entity;
            switch (type)
            {
                case "LINE":
                    entity = new Line(new Point3d(x, y, z), new Point3d(x1, y1, z1));
                    break;
                case "CIRCLE":
                    entity = new Circle(new Point3d(x, y, z), Vector3d.ZAxis, radius);
                    break;
                case "ARC":
                    entity = new Arc(new Point3d(x, y, z), radius, angle, angle2);
                    break;
                case "LWPOLYLINE":
                    var polyline = new Polyline();
                    foreach (var v in vertices)
                    {
                        double startWidth = v[3] >= 0 ? v[3] : constantWidth;
                        double endWidth = v[4] >= 0 ? v[4] : constantWidth;
                        polyline.AddVertexAt(polyline.NumberOfVertices, new Point2d(v[0], v[1]), v[2], startWidth, endWidth);
                    }

                    polyline.Closed = (flags & 1) != 0;
                    entity = polyline;
                    break;
                case "TEXT":
                    entity = new DBText { Position = new Point3d(x, y, z), Height = height, TextString = text, Rotation = angle };
                    break;
                default:
                    return null;
            }

            entity.Layer = layer;
            return entity;
        }
    }
}
