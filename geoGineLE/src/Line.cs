/*
 * A line segment between Start and End that can report where it crosses another segment.
 */
using System;
using Microsoft.Xna.Framework;

namespace sydedor.geoGineLE
{
    public struct Line
    {
        public Vector2 Start
        {
            get;
            set;
        }

        public Vector2 End
        {
            get;
            set;
        }

        public Line(Vector2 start, Vector2 end) : this()
        {
            Start = start;
            End = end;
        }

        public Nullable<Vector2> GetIntersection(Line otherLine)
        {
            float ua = ((otherLine.End.X - otherLine.Start.X) * (Start.Y - otherLine.Start.Y) - (otherLine.End.Y - otherLine.Start.Y) * (Start.X - otherLine.Start.X));
            float ub = ((End.X - Start.X) * (Start.Y - otherLine.Start.Y) - (End.Y - Start.Y) * (Start.X - otherLine.Start.X));
            float denom = (otherLine.End.Y - otherLine.Start.Y) * (End.X - Start.X) - (otherLine.End.X - otherLine.Start.X) * (End.Y - Start.Y);

            // A zero denominator means the segments are parallel or collinear, and null is
            // returned even where collinear segments overlap.
            if (denom == 0)
                return null;

            ua /= denom;
            ub /= denom;

            // ua and ub are the fractions along this segment and the other; both must lie in 0 to
            // 1, ends included. (0,0)-(2,0) and (1,-1)-(1,1) give 0.5 each and meet at (1,0).
            if (ua < 0 || ua > 1 || ub < 0 || ub > 1)
                return null;

            return new Vector2(Start.X + ua * (End.X - Start.X), Start.Y + ua * (End.Y - Start.Y));
        }
    }
}
