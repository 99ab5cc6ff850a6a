using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection.Metadata;
using System.Threading.Tasks;
using static System.Runtime.InteropServices.JavaScript.JSType;

namespace SELLEVEX
{
    /// <summary>
    /// Adds methods to calculate triangular irregular elements with spot height. The spot height is calculated via inverse distance weighting
    /// over a fixed number of closest input points.
    ///
    /// see:  Delaunay triangulation in C#;   https://habr.com/en/post/581310/
    /// </summary>
    public class TDLPoint
    {
        public double X;
        public double Y;
        public double Value;

        /// <summary>
        /// Point that identical to the point at the same location on the stack. needed to apply modification of the value
        /// after the Delaunay triangulation. Per duplicated numpoint in input.
        /// Required only in cases where input contains duplicated points with different z values. 
        /// </summary>
        public TDLPoint Stack = null;

        /// <summary>
        /// Coordinates closer than this on both axes are treated as the same location by IsNear.
        /// </summary>
        public const double EpsilonTDLCoordinate = 0.0000000001;
        public const int SideLeft = 1; 
        public const int SideColineair = 0; 
        public const int SideRight = -1;


        public TDLPoint()
        {
            X = double.NaN;
            Y = double.NaN;
            Value = double.NaN;
        }

        public TDLPoint(double aX, double aY, double aValue)
        {
            X = aX;
            Y = aY;
            Value = aValue;
        }

        /// <summary>
        /// Writes a value to this points stack, if available.
        /// </summary>
        public void SetValueOnStack(double aValue)
        {
            // Write field via duplicateStackEntry, so that contents of output file always is in same order as input
            if (Stack != null)
            {
                TDLPoint lDuplicatedPoint = Stack;
                while (lDuplicatedPoint != this)
                {
                    lDuplicatedPoint.Value = aValue;
                    lDuplicatedPoint = lDuplicatedPoint.Stack;
                }
            }
            Value = aValue;
        }

        /// <summary>
        /// Test point to be close enough so that it can be considered as part of this stack. For floats a small epsilon is used for the comparison.
        /// </summary>
        public bool IsNear(TDLPoint aPoint)
        {
            return    IsSameCoordinate(X, aPoint.X) 
                   && IsSameCoordinate(Y, aPoint.Y);
        }

        /// <summary>
        /// Exact same location.
        /// </summary>
        public bool IsSame(TDLPoint aPoint)
        {
            return X == aPoint.X && Y == aPoint.Y;
        }

        /// <summary>
        /// Returns the point in the stack with the highest value.
        /// </summary>
        private TDLPoint OrderValuesInStack()
        {
            TDLPoint lMaxPoint = this;
            double   lMax       = lMaxPoint.Value;
            if (Stack != null)
            {
                TDLPoint lOtherPoint = Stack;
                while (lOtherPoint != this)
                {
                    if (!double.IsNaN(lOtherPoint.Value))
                    {
                        if (double.IsNaN(lMax) || (lMax < lOtherPoint.Value))
                        {
                            lMaxPoint = lOtherPoint;
                            lMax      = lMaxPoint.Value;
                        }
                    }
                    lOtherPoint = lOtherPoint.Stack;
                }
            }
            return lMaxPoint;
        }

        #region statics

        /// <summary>
        /// Square fuction.
        /// </summary>
        public static double Sqr(double x)
        {
            return x * x;
        }

        /// <summary>
        /// Returns true if the specified point p is inside the circumscribed circle of the triangle abc
        /// </summary>
        public static bool InCircle(
            TDLPoint aCirclePoint1, TDLPoint aCirclePoint2, TDLPoint aCirclePoint3,
            TDLPoint aTestPoint)
        {
            // Sign-based incircle test; points exactly on the circle return false, and the result
            // assumes a consistent ordering of the three triangle points.
            return (((aTestPoint.Y - aCirclePoint1.Y) * (aCirclePoint2.X - aCirclePoint3.X)
                    + (aTestPoint.X - aCirclePoint1.X) * (aCirclePoint2.Y - aCirclePoint3.Y))
                    * ((aTestPoint.X - aCirclePoint3.X) * (aCirclePoint2.X - aCirclePoint1.X)
                        - (aTestPoint.Y - aCirclePoint3.Y) * (aCirclePoint2.Y - aCirclePoint1.Y))
                    > ((aTestPoint.Y - aCirclePoint3.Y) * (aCirclePoint2.X - aCirclePoint1.X)
                        + (aTestPoint.X - aCirclePoint3.X) * (aCirclePoint2.Y - aCirclePoint1.Y))
                    * ((aTestPoint.X - aCirclePoint1.X) * (aCirclePoint2.X - aCirclePoint3.X)
                        - (aTestPoint.Y - aCirclePoint1.Y) * (aCirclePoint2.Y - aCirclePoint3.Y)));
        }

        public static double DistanceSqr(TDLPoint p, TDLPoint q)
        {
            return Sqr(p.X - q.X) + Sqr(p.Y - q.Y);
        }


        /// <summary>
        /// The sign of the cross product of pq and pr: positive means r lies left of p-&gt;q.
        /// Colinear is only returned for an exact zero, with no epsilon.
        /// </summary>
        public static int Side(TDLPoint p, TDLPoint q, TDLPoint r)
        {
            double Side = (r.Y - p.Y) * (q.X - p.X) - (r.X - p.X) * (q.Y - p.Y);
            if (Side > 0) return SideLeft;
            if (Side == 0) return SideColineair;
            return SideRight;
        }


        public static bool IsSameCoordinate(double d1, double d2)
        {
           return   (Math.Abs(d1 - d2) < EpsilonTDLCoordinate);
        }

        /// <summary>
        /// Links consecutive points at (nearly) the same location into a stack and removes the duplicates from the list.
        /// Returns the number of removed points.
        /// </summary>
        public static int StackDuplicates(List<TDLPoint> aPoints)
        {
            int lDuplicateCount = 0;
            if (aPoints.Count > 1)
            {
                TDLPoint lPreviousPoint = null;
                for (int i = 0; i < aPoints.Count; i++)
                {
                    TDLPoint lPoint = aPoints[i];
                    if (lPreviousPoint != null && lPoint.IsNear(lPreviousPoint))
                    {
                        // Inserts the new point after the previous one in the circular list. A
                        // first duplicate closes a ring of two: prev->new->prev.
                        lPoint.Stack = lPreviousPoint.Stack ?? lPreviousPoint;
                        lPreviousPoint.Stack = lPoint;
                        aPoints[i] = null;
                        lDuplicateCount++;
                    }
                    else
                    {
                        lPreviousPoint = lPoint;
                    }
                }
                if (lDuplicateCount > 0)
                {
                    // Moves the surviving points forward in place, then cuts the tail, so the list
                    // stays in order.
                    int lTarget = 0;
                    for (int lSource = 0; lSource < aPoints.Count; lSource++)
                    {
                        if (aPoints[lSource] != null)
                        {
                            if (lSource != lTarget)
                            {
                                aPoints[lTarget] = aPoints[lSource];
                            }
                            lTarget++;
                        }
                    }
                    aPoints.RemoveRange(aPoints.Count - lDuplicateCount, lDuplicateCount);
                }
            }
            return lDuplicateCount;
        }

        /// <summary>
        /// Replaces every stacked point in the list by the point of its stack with the highest value.
        /// </summary>
        public static void OrderValuesInStack(List<TDLPoint> aPoints, bool aParallel)
        {
            if (aParallel)
            {
                Parallel.For(0, aPoints.Count, (index) =>
                {
                    TDLPoint lPoint = aPoints[index];
                    if (lPoint.Stack != null)
                    {
                        TDLPoint lMaxPoint = lPoint.OrderValuesInStack();
                        if (lPoint != lMaxPoint)
                        {
                            aPoints[index] = lMaxPoint;
                        }
                    }
                });
            }
            else
            {
                for (int i = 0; i < aPoints.Count; i++)
                {
                    TDLPoint lPoint = aPoints[i];
                    if (lPoint.Stack != null)
                    {
                        TDLPoint lMaxPoint = lPoint.OrderValuesInStack();
                        if (lPoint != lMaxPoint)
                        {
                            aPoints[i] = lMaxPoint;
                        }
                    }
                }
            }
        }
        #endregion
    }
}
