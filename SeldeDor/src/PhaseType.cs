/*
 * Four phase kinds, numbered from zero: Distance, Point, Angle, String.
 */
using System;

namespace SeldeDor
{
    public enum PhaseType
    {
        Distance,
        Point,
        Angle,
        String
    }
}
