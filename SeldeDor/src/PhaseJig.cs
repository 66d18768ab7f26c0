/*
 * Drags one entity through an ordered list of input phases, each asking the user for a distance,
 * point, angle or string. Each Drag call runs Sampler for the current phase, which stores the
 * input on that Phase object. When Sampler reports a change, Update hands the entity, every phase,
 * the fixed center and the UCS to the caller's delegate, which transforms the entity.
 * RunTillComplete repeats Drag and advances the phase index after each accepted input until the
 * last phase is accepted. The Phase objects are shared with the caller, so their values remain
 * readable after the jig ends.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;

namespace SeldeDor
{
    /// <summary>
    /// jig that transforms an entity through a list of input phases
    /// </summary>
    public class PhaseJig : EntityJig
    {
        /// <summary>
        /// Caller-supplied transform; its bool result becomes the jig's update result, and an
        /// exception from it counts as false.
        /// </summary>
        private readonly Func<Entity, List<Phase>, Point3d, Matrix3d, bool> update;

        /// <summary>
        /// Center and every base point are treated as UCS coordinates and mapped to world
        /// coordinates through this matrix.
        /// </summary>
        private readonly Matrix3d userCs;
        private readonly Entity entity;
        private readonly List<Phase> phases;
        /// <summary>
        /// Stays fixed for the whole jig; it is never reassigned after construction.
        /// </summary>
        private Point3d center;
        /// <summary>
        /// Zero-based index into phases of the input currently requested.
        /// </summary>
        private int phase;

        /// <summary>
        /// Init a PhaseJig helper for part jigging
        /// </summary>
        /// <param name="ucs">User coordinate system</param>
        /// <param name="theEntity">Entity to be jigged</param>
        /// <param name="centerPoint3D">Point of center</param>
        /// <param name="phaseList">List of phases to be jigged</param>
        /// <param name="update">Update function</param>
        public PhaseJig(Matrix3d ucs, Entity theEntity,
            Point3d centerPoint3D, List<Phase> phaseList,
            Func<Entity, List<Phase>, Point3d, Matrix3d, bool> update) : base(theEntity)
        {
            userCs = ucs;
            entity = theEntity;
            this.center = centerPoint3D;
            phases = phaseList;
            phase = 0;
            this.update = update;
        }

        /// <summary>
        /// Get current transforming entity
        /// </summary>
        /// <returns>Entity being transform by this Jig</returns>
        public Entity GetEntity()
        {
            return Entity;
        }

        /// <summary>
        /// Jig Call method
        /// It executes the jig, if jig stage complete returns true
        /// or returns false if jig cancelled.
        /// </summary>
        /// <returns>True if completed, false if cancelled</returns>
        public bool RunTillComplete(Editor editor, Transaction tr)
        {
            while (true)
            {
                // Each Drag covers one phase: with three phases, accepts at indices 0 and 1
                // advance, and an accept at index 2 returns true.
                PromptResult pr = editor.Drag(this);
                if (pr.Status == PromptStatus.OK)
                {
                    if (!IsLastPhase())
                    {
                        NextPhase();
                        continue;
                    }
                    return true;
                }
                // Any non-OK status, including cancel, ends with false; values sampled so far stay
                // in the Phase objects.
                return false;
            }
        }

        /// <summary>
        /// Moves to next phase
        /// </summary>
        internal void NextPhase()
        {
            phase++;
        }

        /// <summary>
        /// Checks if current phase is last phase
        /// </summary>
        /// <returns>True if current phase is last, otherwise false</returns>
        internal bool IsLastPhase()
        {
            // True only at the final index; with one phase that holds from the start, so a single
            // accepted Drag completes the jig.
            return phase == phases.Count - 1;
        }

        /// <summary>
        /// handle sample for user input
        /// </summary>
        /// <param name="prompts">user input</param>
        /// <returns>status</returns>
        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            Phase acquirePhase = phases[phase];

            // Types ordered at or below Angle get a geometric prompt; every other type, such as
            // String, gets a plain string prompt.
            if (acquirePhase.PhaseType <= PhaseType.Angle)
            {
                JigPromptGeometryOptions settings;
                switch (acquirePhase.PhaseType)
                {
                    case PhaseType.Distance:
                        settings = new JigPromptDistanceOptions();
                        break;
                    case PhaseType.Point:
                        settings = new JigPromptPointOptions();
                        break;
                    case PhaseType.Angle:
                        settings = new JigPromptAngleOptions();
                        break;
                    default:
                        // A type at or below Angle that has no case here cancels the jig.
                        return SamplerStatus.Cancel;
                }

                // Negative responses are refused and 3D coordinates are accepted.
                settings.UserInputControls = (UserInputControls.NoNegativeResponseAccepted | UserInputControls.Accept3dCoordinates);
                settings.UseBasePoint = true;
                settings.Cursor = CursorType.RubberBand;
                settings.Message = acquirePhase.Message;

                // The rubber band starts at the center, or at the center plus the phase's offset.
                // The offset is computed from the whole phase list, so it can depend on earlier
                // phases. The point is then mapped from UCS to world.
                settings.BasePoint = acquirePhase.Offset == null ? center.TransformBy(userCs)
                    : (center + acquirePhase.Offset.Invoke(phases, center)).TransformBy(userCs);

                switch (acquirePhase.PhaseType)
                {
                    case PhaseType.Distance:
                        {
                            var dPr = prompts.AcquireDistance((JigPromptDistanceOptions)settings);
                            if (dPr.Status == PromptStatus.OK)
                            {
                                // Input within EqualPoint tolerance of the stored value returns
                                // NoChange, so the entity is not updated again for the same value.
                                if (Math.Abs(this.phases[phase].DoubleValue - dPr.Value) <
                                    Tolerance.Global.EqualPoint)
                                {
                                    return SamplerStatus.NoChange;
                                }

                                this.phases[phase].DoubleValue = dPr.Value;

                                return SamplerStatus.OK;
                            }
                        }
                        break;
                    case PhaseType.Point:
                        {
                            var dPr = prompts.AcquirePoint((JigPromptPointOptions)settings);
                            if (dPr.Status == PromptStatus.OK)
                            {
                                // Stored and new points are compared by their distance, against
                                // the same tolerance.
                                Vector3d dist = phases[phase].PointValue - dPr.Value;
                                if (dist.Length < Tolerance.Global.EqualPoint)
                                {
                                    return SamplerStatus.NoChange;
                                }

                                this.phases[phase].PointValue = dPr.Value;

                                return SamplerStatus.OK;
                            }
                        }
                        break;
                    case PhaseType.Angle:
                        {
                            var dPr = prompts.AcquireAngle((JigPromptAngleOptions)settings);
                            if (dPr.Status == PromptStatus.OK)
                            {
                                double value = dPr.Value;

                                // Only block references get the angle correction below; other
                                // entities store the raw cursor angle.
                                BlockReference blockRef = entity as BlockReference;
                                if (blockRef != null)
                                {
                                    // Adjusts the cursor angle by the unsigned angle between the
                                    // block's X axis and the UCS X axis. It is subtracted when the
                                    // block's Y axis points toward negative world X and added
                                    // otherwise; e.g. a = 0.5 with a negative Y-axis X component
                                    // turns 1.2 into 0.7.
                                    Vector3d v = blockRef.BlockTransform.CoordinateSystem3d.Xaxis;
                                    double a = v.GetAngleTo(Vector3d.XAxis.TransformBy(userCs));
                                    v = blockRef.BlockTransform.CoordinateSystem3d.Yaxis;
                                    if (v.X < 0)
                                    {
                                        value -= a;
                                    }
                                    else
                                    {
                                        value += a;
                                    }
                                }

                                // The tolerance check uses the adjusted value, in radians.
                                if (Math.Abs(this.phases[phase].DoubleValue - value) <
                                    Tolerance.Global.EqualPoint)
                                {
                                    return SamplerStatus.NoChange;
                                }

                                this.phases[phase].DoubleValue = value;

                                return SamplerStatus.OK;
                            }
                        }
                        break;
                }
            }
            else
            {
                // String input has no tolerance check: each accepted string returns OK and
                // triggers an update.
                var dPr = prompts.AcquireString(acquirePhase.Message);
                if (dPr.Status == PromptStatus.OK)
                {
                    phases[phase].StringValue = dPr.StringResult;

                    return SamplerStatus.OK;
                }
            }

            // Reached when any acquire reports a non-OK status, which cancels the drag.
            return SamplerStatus.Cancel;
        }

        /// <summary>
        /// jig update 
        /// </summary>
        /// <returns>true if update success otherwise false</returns>
        protected override bool Update()
        {
            try
            {
                // The whole phase list is passed, so the delegate reads values by position, e.g.
                // vals[0] for the first phase.
                return update(entity, phases, center, userCs);
            }
            catch
            {
                // Any exception from the delegate is swallowed and reported as a failed update.
                return false;
            }
        }
    }
}
