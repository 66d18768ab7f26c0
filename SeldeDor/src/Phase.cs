using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;

namespace SeldeDor
{
    /// <summary>
    /// A phase used in a jig
    /// </summary>
    public class Phase
    {
        /// <summary>
        /// Init a new phase with params
        /// </summary>
        /// <param name="message">Name used in jig to insert parts</param>
        /// <param name="type">Type of value to be input by the user</param>
        /// <param name="defval">Default value for this phase</param>
        /// <param name="offset">Offset of the phase to the center point</param>
        public Phase(string message, PhaseType type = PhaseType.Distance,
                     object defval = null, Func<List<Phase>, Point3d, Vector3d> offset = null)
        {
            // Only the value property that matches the type is set; the others keep their
            // defaults. A boxed defval must be exactly the target type: a boxed int passed for
            // Distance throws InvalidCastException when unboxed as double.
            PhaseType = type;
            Message = message;
            Offset = offset;
            switch (type)
            {
                case PhaseType.Distance:
                    // With no default given, a distance starts at 0.00001 instead of 0.
                    DoubleValue = defval == null ? 0.00001 : (double)defval;
                    break;
                case PhaseType.Point:
                    PointValue = defval == null ? Point3d.Origin : (Point3d)defval;
                    break;
                case PhaseType.String:
                    StringValue = defval == null ? string.Empty : (string)defval;
                    break;
                // Angle values are in radians, the unit AcquireAngle returns.
                case PhaseType.Angle:
                    DoubleValue = defval == null ? 0 : (double)defval;
                    break;
            }
        }

        /// <summary>
        /// Type of the phase value
        /// </summary>
        public PhaseType PhaseType { get; }
        /// <summary>
        /// Text to be shown by the jig 
        /// </summary>
        public string Message { get; }
        /// <summary>
        /// Offset of the phase to the center point
        /// </summary>
        public Func<List<Phase>, Point3d, Vector3d> Offset { get; }
        /// <summary>
        /// Current value of the phase if the phase type is distance or angle
        /// </summary>
        public double DoubleValue { get; set; }
        /// <summary>
        /// Current value of the phase if the phase type is string
        /// </summary>
        public string StringValue { get; set; }
        /// <summary>
        /// Current value of the phase if the phase type is point
        /// </summary>
        public Point3d PointValue { get; set; }
    }
}
