/*
 * A 2D point with a value, used with geometric tests (side of a line, in-circle, squared distance)
 * and with list helpers that merge points at nearly the same coordinates. StackDuplicates removes
 * each near-duplicate that directly follows a kept point in a list, and links all points of such a
 * group into a closed ring through the Stack field. OrderValuesInStack must run after that step:
 * it replaces each list entry with the ring member that has the largest non-NaN value.
 * SetValueOnStack writes one value to every member of a ring.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SELLEVEX
{
    /// <summary>
    /// Only consecutive entries are checked as duplicates, so near-equal points must be adjacent in
    /// the list before StackDuplicates is called.
    /// </summary>
    public class TDLPoint
    {
        /// <summary>
        /// Results of Side, from the sign of a cross product.
        /// </summary>
        public const int SideLeft = +1;
        public const int SideColineair = 0;
        public const int SideRight = -1;

        public double X;
        public double Y;
        public double Value;

        /// <summary>
        /// Closed ring of points that share near-equal coordinates; null means the point is not
        /// grouped. Following Stack from any member leads back to that member.
        /// </summary>
        public TDLPoint Stack;

        /// <summary>
        /// Absolute tolerance applied to each axis separately; it does not scale with the size of
        /// the coordinates.
        /// </summary>
        public const double EpsilonTDLCoordinate = 0.0000000001;

        public TDLPoint()
        {
            // NaN coordinates never count as near or the same as any point, and a NaN value is
            // skipped when a ring's value is chosen.
            X = double.NaN;
            Y = double.NaN;
            Value = double.NaN;  //no value yet
        }
        public TDLPoint(double aX, double aY, double aValue)
        {

            X = aX;
            Y = aY;
            Value = aValue;
        }

        /// <summary>
        /// Walks the ring from this.Stack until it returns to this, so the ring must be closed and
        /// contain this point, or the loop never ends.
        /// </summary>
        public void SetValueOnStack(double aValue)
        {
            if (this.Stack != null)
            {
                TDLPoint aPoint = this.Stack;
                while (aPoint != this)
                {
                    aPoint.Value = aValue;
                    aPoint = aPoint.Stack;
                }
            }
            this.Value = aValue;
        }

        public bool IsNear(TDLPoint aPoint)
        {
            return IsSameCoordinate(X, aPoint.X) && IsSameCoordinate(Y, aPoint.Y);
        }

        public bool IsSame(TDLPoint aPoint)
        {
            // Exact equality on both axes, unlike IsNear, which allows the tolerance.
            return ((this.X==aPoint.X) && (this.Y==aPoint.Y));
        }

        /// <summary>
        /// Returns the ring member with the largest non-NaN value, starting from this point. The
        /// strict &lt; comparison keeps the earlier member on ties. For example, values NaN (this),
        /// 3 and 5 around the ring return the member with 5. If every value is NaN, this point is
        /// returned.
        /// </summary>
        private TDLPoint OrderValuesInStack()
        {
            TDLPoint aPoint = this;
            if (this.Stack != null)
            {
                double a = aPoint.Value;
                TDLPoint ptr = this.Stack;
                while (ptr != this)
                {
                    if (!Double.IsNaN(ptr.Value))
                    {
                        if (Double.IsNaN(a) || a < ptr.Value)
                        {
                            //replace as base point; lets make it the one to keep...
                            aPoint = ptr;
                            a = aPoint.Value;
                        }
                    }

                    ptr = ptr.Stack;
                }
            }
            return (aPoint);
        }

        public static double Sqr(double x)
        {
            return (x * x);
        }

        public static bool InCircle(TDLPoint aCirclePoint1, TDLPoint aCirclePoint2, TDLPoint aCirclePoint3, TDLPoint aTestPoint)
        { 
            // Compares two products of coordinate differences between the test point and the three
            // circle points. The comparison is strict and uses no tolerance, so borderline cases
            // depend on the exact floating-point results.
            return ((aTestPoint.Y - aCirclePoint1.Y) * (aCirclePoint2.X - aCirclePoint3.X) + (aTestPoint.X - aCirclePoint1.X) * (aCirclePoint2.Y - aCirclePoint3.Y)) *
                ((aTestPoint.X - aCirclePoint3.X) * (aCirclePoint2.X - aCirclePoint1.X) - (aTestPoint.Y - aCirclePoint3.Y) * (aCirclePoint2.Y - aCirclePoint1.Y)) >
                ((aTestPoint.Y - aCirclePoint3.Y) * (aCirclePoint2.X - aCirclePoint1.X) + (aTestPoint.X - aCirclePoint3.X) * (aCirclePoint2.Y - aCirclePoint1.Y)) *
                ((aTestPoint.X - aCirclePoint1.X) * (aCirclePoint2.X - aCirclePoint3.X) - (aTestPoint.Y - aCirclePoint1.Y) * (aCirclePoint2.Y - aCirclePoint3.Y));
        }

        public static double DistanceSqr(TDLPoint p, TDLPoint q)
        {
            return Sqr(p.X - q.X) + Sqr(p.Y - q.Y);
        }

        /// <summary>
        /// d is the cross product of p→q and p→r. For example, p(0,0), q(1,0), r(0,1) give d = 1*1
        /// - 0*0 = 1, so r is SideLeft. Only an exact zero counts as colinear.
        /// </summary>
        public static int Side(TDLPoint p, TDLPoint q, TDLPoint r)
        {
            double ax = q.X - p.X;
            double ay = q.Y - p.Y;
            double bx = r.X - p.X;
            double by = r.Y - p.Y;

            double d =  by * ax - bx * ay;
            if (d > 0.0)
                return (SideLeft);
            else if (d == 0.0)
                return (SideColineair);
            else
                return (SideRight);
        }

        public static bool IsSameCoordinate(double d1, double d2)
        {
            // Strict <, so a difference of exactly the tolerance counts as not the same.
            return Math.Abs(d1 - d2) < EpsilonTDLCoordinate;
        }

        /// <summary>
        /// Returns the number of points removed. Lists with 0 or 1 entries are left as they are.
        /// </summary>
        public static int StackDuplicates(List<TDLPoint> aPoints)
        {
            int Duplicates = 0;

            if (aPoints.Count > 1)
            {
                //remove duplicates from Points list and link them as references in a stack per point that was identical (equal coordinates within EpsilonTDLCoordinate)
                TDLPoint? PointPrevious = null;
                int aIterator = 0;
                while (aIterator < aPoints.Count)
                {
                    TDLPoint aPoint = aPoints[aIterator];
                    // Each point is compared with the first kept point of the current run and not
                    // with the entry just before it, so every member of a group is within the
                    // tolerance of that first point.
                    if (PointPrevious != null && aPoint.IsNear(PointPrevious))
                    {
                        // Inserts the duplicate into the ring right after the kept point. For A,
                        // B, C: after B the ring is A→B→A; after C it is A→C→B→A.
                        aPoint.Stack = PointPrevious.Stack ?? PointPrevious;
                        PointPrevious.Stack = aPoint;

                        aPoints[aIterator] = null; //null out this item
                        Duplicates++;
                    }
                    else
                    {
                        PointPrevious = aPoint;
                    }
                    aIterator++;
                }
                //remove unused items
                if (Duplicates > 0)
                {
                    // Shifts the non-null entries forward and then cuts off the leftover tail. For
                    // example, [A, null, C] becomes [A, C, C], and removing the last entry gives
                    // [A, C].
                    int aDestination = 0;
                    int aSource = 0;
                    while (aSource < aPoints.Count)
                    {
                        if (aPoints[aSource] != null)
                        {
                            if (aSource != aDestination)
                                aPoints[aDestination] = aPoints[aSource];
                            aDestination++;
                            aSource++;
                        }
                        else
                        {
                            aSource++;
                        }
                    }
                    aPoints.RemoveRange(aPoints.Count - Duplicates, Duplicates);
                }
            }
            return Duplicates;
        }

        /// <summary>
        /// Only entries with a ring are touched. The replacing member still links into the same
        /// ring, so the whole group remains reachable from the new entry.
        /// </summary>
        public static void OrderValuesInStack(List<TDLPoint> aPoints, bool aParallel)
        {
            if (aParallel)
            {
                // Each iteration reads and writes only its own index of the list.
                Parallel.For(0, aPoints.Count, (index) =>
                {
                    TDLPoint aPoint = aPoints[index];
                    if (aPoint.Stack != null)
                    {
                        TDLPoint aPointNew = aPoint.OrderValuesInStack();
                        if (aPoint != aPointNew)
                        {
                            aPoints[index] = aPointNew;
                        }

                    }
                }
                );

            }
            else
            {
                for (int a = 0; a < aPoints.Count; a++)
                {
                    TDLPoint aPoint = aPoints[a];
                    if (aPoint.Stack != null)
                    {
                        TDLPoint aPointNew = aPoint.OrderValuesInStack();
                        if (aPoint != aPointNew)
                        {
                            aPoints[a] = aPointNew;
                        }
                    }
                }
            }
        }
    }
}
