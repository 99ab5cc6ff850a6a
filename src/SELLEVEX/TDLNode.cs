/*
 * Triangulates a point list by divide and conquer over a binary tree of nodes that share one list,
 * each node owning the half-open index range fPointsBegin..fPointsEnd. The calls must come in
 * order. First the root range is sorted with DoSortXY or DoSortYX. DevidePoints then splits ranges
 * until leaves hold two or three points, and Triangulate builds each leaf's triangles. Merge joins
 * sibling results bottom-up through TDLTriangle.MergeLR, after which GetTriangles on the root
 * returns the whole result. In each phase the first aDepth levels run their two children with
 * Parallel.For, and deeper levels run sequentially.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;

namespace SELLEVEX
{
    public class TDLNode
    {
        #region Sort Orders
        /// <summary>
        /// DevidePoints only tests for SortOrderXY; any other value, Unsorted included, makes the
        /// children sort XY.
        /// </summary>
        public const int SortOrderXY = -1;
        public const int SortOrderUnsorted = 0;
        public const int SortOrderYX = 1;
        #endregion

        #region Comparisons
        public class SortXY : IComparer<TDLPoint>
        {
            /// <summary>
            /// Orders by X, then by Y when X is exactly equal. SortYX below swaps the roles.
            /// </summary>
            public int Compare([AllowNull] TDLPoint p1, [AllowNull] TDLPoint p2)
            {
                if (p1.X == p2.X)
                    return CoordinateCompare(p1.Y, p2.Y);
                else
                    return CoordinateCompare(p1.X, p2.X);
            }
        }

        public class SortYX : IComparer<TDLPoint>
        {
            public int Compare([AllowNull] TDLPoint p1, [AllowNull] TDLPoint p2)
            {
                if (p1.Y == p2.Y)
                    return CoordinateCompare(p1.X, p2.X);
                else
                    return CoordinateCompare(p1.Y, p2.Y);
            }
        }
        #endregion

        /// <summary>
        /// Three-way compare without subtraction; a NaN on either side compares as 0, equal to
        /// everything.
        /// </summary>
        public static int CoordinateCompare(double c1, double c2)
        {
            if (c1 < c2)
                return -1;
            else if (c1 > c2)
                return 1;
            else
                return 0;
        }

        /// <summary>
        /// Shared comparer instances reused by every sort; they keep no state.
        /// </summary>
        public static readonly SortXY CompareXY = new SortXY();
        public static readonly SortYX CompareYX = new SortYX();

        /// <summary>
        /// One list shared by the whole tree. Each node sorts and reads only its own index range,
        /// and sibling ranges do not overlap.
        /// </summary>
        private readonly List<TDLPoint> fPoints;
        private readonly int fPointsBegin;
        /// <summary>
        /// Set equal to fPointsBegin once the node is split, so an empty range marks an inner node.
        /// </summary>
        private int fPointsEnd;
        private int fSortOrder;

        /// <summary>
        /// Holds the leaf triangles after Triangulate. After Merge it also holds the children's
        /// triangles, with the two seam ghosts from MergeLR first.
        /// </summary>
        private readonly List<TDLTriangle> fTriangles = new List<TDLTriangle>();

        readonly TDLNode[] fChildren = new TDLNode[2];

        #region Constructor, Destructor
        public TDLNode(List<TDLPoint> aPoints, int aPointsBegin, int aPointsEnd, int aSortOrder)
        {
            fChildren[0] = null;
            fChildren[1] = null;
            fPoints = aPoints;
            fPointsBegin = aPointsBegin;
            fPointsEnd = aPointsEnd;
            fSortOrder = aSortOrder;
        }

        ~TDLNode()
        {
            DeleteChildren();
        }

        protected void DeleteChildren()
        {
            fChildren[0] = null;
            fChildren[1] = null;
        }
        #endregion

        #region Compare & Sort

        public void DoSortXY()
        {
            // Sorts only this node's slice of the shared list and records the order that the next
            // split relies on.
            fPoints.Sort(fPointsBegin, fPointsEnd - fPointsBegin, CompareXY);
            fSortOrder = SortOrderXY;
        }

        public void DoSortYX()
        {
            fPoints.Sort(fPointsBegin, fPointsEnd - fPointsBegin, CompareYX);
            fSortOrder = SortOrderYX;
        }

        #endregion

        #region Devide

        public void DevidePoints(int aDepth)
        {
            // Only ranges of more than three points are split, so leaves end with two or three
            // points whenever the root has at least two.
            if ((fPointsEnd - fPointsBegin) > 3)
            {
                // The left child gets n/2 points by integer division and the right gets the rest.
                // For n = 7, size is 2, so left holds 3 and right holds 4.
                int size = (((fPointsEnd - fPointsBegin) / 2) - 1);

                fChildren[0] = new TDLNode(fPoints, fPointsBegin, fPointsBegin + size + 1, fSortOrder);
                fChildren[1] = new TDLNode(fPoints, fPointsBegin + size + 1, fPointsEnd, fSortOrder);

                // Empties this node's own range; Triangulate and Merge use that to tell inner
                // nodes from leaves.
                fPointsEnd = fPointsBegin;

                if (aDepth > 0)
                {
                    // Children sort along the other axis from this node, so successive levels
                    // alternate between XY and YX splits.
                    if (fSortOrder == -1)
                    {
                        Parallel.For(0, fChildren.Length,
                            index => fChildren[index].DoSortYX());
                    }
                    else
                    {
                        Parallel.For(0, fChildren.Length,
                            index => fChildren[index].DoSortXY());
                    }

                    // Each child is sorted before it is split, because the split position assumes
                    // its range is ordered.
                    Parallel.For(0, fChildren.Length, 
                        index => fChildren[index].DevidePoints(aDepth - 1));
                }
                else
                {
                    // Below the parallel depth the same steps run in plain loops. aDepth keeps
                    // decreasing past zero, which still takes this branch.
                    if (fSortOrder == -1)
                    {
                        for(int i = 0; i < fChildren.Length; i ++)
                        { fChildren[i].DoSortYX(); }
                    }
                    else
                    {
                        for (int i = 0; i < fChildren.Length; i++)
                        { fChildren[i].DoSortXY(); }
                    }

                    for (int i = 0; i < fChildren.Length; i++)
                    { fChildren[i].DevidePoints(aDepth - 1); }
                }
            }
        }
        #endregion

        #region Triangulation

        public void Triangulate(int aDepth)
        {
            // A non-empty range means a leaf, since DevidePoints emptied the range of every inner
            // node.
            if ((fPointsEnd - fPointsBegin) > 0)
            {
                // Two points give no real triangle. Instead there are two ghosts (null Vertex2) on
                // the segment in opposite directions, each neighbouring the other on all three
                // sides.
                if ((fPointsEnd - fPointsBegin) == 2)
                {
                    TDLTriangle tri1 = new TDLTriangle();
                    fTriangles.Add(tri1);
                    TDLTriangle tri2 = new TDLTriangle();
                    fTriangles.Add(tri2);
                    TDLPoint p1 = fPoints[fPointsBegin];
                    TDLPoint p2 = fPoints[fPointsBegin + 1];
                    tri1.Vertex1 = p2;
                    tri1.Vertex2 = null;
                    tri1.Vertex3 = p1;
                    tri1.NB1 = tri2;
                    tri1.NB2 = tri2;
                    tri1.NB3 = tri2;
                    tri2.Vertex1 = p1;
                    tri2.Vertex2 = null;
                    tri2.Vertex3 = p2;
                    tri2.NB1 = tri1;
                    tri2.NB2 = tri1;
                    tri2.NB3 = tri1;
                }
                else
                {
                    // Any other leaf count is read as three points, relying on DevidePoints to
                    // leave only pairs and triples.
                    TDLTriangle tri = new TDLTriangle();
                    fTriangles.Add(tri);
                    TDLTriangle tri2 = new TDLTriangle();
                    fTriangles.Add(tri2);
                    TDLTriangle tri3 = new TDLTriangle();
                    fTriangles.Add(tri3);
                    TDLTriangle tri4 = new TDLTriangle();
                    fTriangles.Add(tri4);
                    TDLPoint p1 = fPoints[fPointsBegin];
                    TDLPoint p2 = fPoints[fPointsBegin + 1];
                    TDLPoint p3 = fPoints[fPointsBegin + 2];
                    // Side 0 means the three points are collinear. Four ghosts then trace p1-p2-p3
                    // out and back with no real triangle, forming one ring through NB1, with each
                    // NB2 being the ghost on the same segment in the other direction.
                    if (TDLPoint.Side(p2, p3, p1) == 0)
                    {
                        tri.Vertex1 = p1;
                        tri.Vertex2 = null;
                        tri.Vertex3 = p2;
                        tri.NB1 = tri2;
                        tri.NB2 = tri4;
                        tri.NB3 = tri4;
                        tri2.Vertex1 = p2;
                        tri2.Vertex2 = null;
                        tri2.Vertex3 = p3;
                        tri2.NB1 = tri3;
                        tri2.NB2 = tri3;
                        tri2.NB3 = tri;
                        tri3.Vertex1 = p3;
                        tri3.Vertex2 = null;
                        tri3.Vertex3 = p2;
                        tri3.NB1 = tri4;
                        tri3.NB2 = tri2;
                        tri3.NB3 = tri2;
                        tri4.Vertex1 = p2;
                        tri4.Vertex2 = null;
                        tri4.Vertex3 = p1;
                        tri4.NB1 = tri;
                        tri4.NB2 = tri;
                        tri4.NB3 = tri3;
                    }
                    else
                    {
                        // One real triangle with a ghost on each edge. The real triangle's NBi is
                        // the ghost across the edge opposite Vertexi, and the three ghosts form a
                        // ring through NB1 and NB3.
                        if (TDLPoint.Side(p2, p3, p1) == -1)
                        {
                            tri.Vertex1 = p1;
                            tri.Vertex2 = p2;
                            tri.Vertex3 = p3;
                            tri.NB1 = tri3;
                            tri.NB2 = tri4;
                            tri.NB3 = tri2;
                            tri2.Vertex1 = p1;
                            tri2.Vertex2 = null;
                            tri2.Vertex3 = p2;
                            tri2.NB1 = tri3;
                            tri2.NB2 = tri;
                            tri2.NB3 = tri4;
                            tri3.Vertex1 = p2;
                            tri3.Vertex2 = null;
                            tri3.Vertex3 = p3;
                            tri3.NB1 = tri4;
                            tri3.NB2 = tri;
                            tri3.NB3 = tri2;
                            tri4.Vertex1 = p3;
                            tri4.Vertex2 = null;
                            tri4.Vertex3 = p1;
                            tri4.NB1 = tri2;
                            tri4.NB2 = tri;
                            tri4.NB3 = tri3;
                        }
                        else
                        {
                            // Same layout with p2 and p3 swapped, so the real triangle's winding
                            // matches the other branch.
                            tri.Vertex1 = p1;
                            tri.Vertex2 = p3;
                            tri.Vertex3 = p2;
                            tri.NB1 = tri3;
                            tri.NB2 = tri4;
                            tri.NB3 = tri2;
                            tri2.Vertex1 = p1;
                            tri2.Vertex2 = null;
                            tri2.Vertex3 = p3;
                            tri2.NB1 = tri3;
                            tri2.NB2 = tri;
                            tri2.NB3 = tri4;
                            tri3.Vertex1 = p3;
                            tri3.Vertex2 = null;
                            tri3.Vertex3 = p2;
                            tri3.NB1 = tri4;
                            tri3.NB2 = tri;
                            tri3.NB3 = tri2;
                            tri4.Vertex1 = p2;
                            tri4.Vertex2 = null;
                            tri4.Vertex3 = p1;
                            tri4.NB1 = tri2;
                            tri4.NB2 = tri;
                            tri4.NB3 = tri3;
                        }
                    }
                }
            }
            else
            {
                // Inner node: triangulate both children, in parallel only while aDepth is
                // positive.
                if (aDepth > 0)
                {
                    Parallel.For(0, fChildren.Length,
                        index => fChildren[index].Triangulate(aDepth - 1));
                }

                else
                {
                    for (int i = 0; i < fChildren.Length; i++)
                    {
                        fChildren[i].Triangulate(aDepth - 1);
                    }
                }
            }
        }
        #endregion

        #region Merge Triangles

        public void Merge(int aDepth)
        {
            // Only inner nodes merge; a leaf's list is already complete.
            if (fChildren[0] != null)
            {
                // Children merge first, so each child's list is a finished triangulation before
                // MergeLR joins them.
                if (aDepth > 0)
                {
                    Parallel.For(0, fChildren.Length,
                        index => fChildren[index].Merge(aDepth - 1));
                }

                else
                {
                    for (int i = 0; i < fChildren.Length; i++)
                    {
                        fChildren[i].Merge(aDepth - 1);
                    }
                }

                // MergeLR appends its two seam ghosts to this node's list, which is still empty
                // for an inner node. That puts them at indexes 0 and 1, where TDLTriangle.Merge
                // takes its base from index 1.
                TDLTriangle.MergeLR(fTriangles, fChildren[0].fTriangles, fChildren[1].fTriangles);
                // Reserves room for both children's triangles in one step before copying them in.
                fTriangles.Capacity = fTriangles.Count + fChildren[0].fTriangles.Count + fChildren[1].fTriangles.Count;
                for (int i = 0; i < fChildren[0].fTriangles.Count; i++)
                {
                    fTriangles.Add(fChildren[0].fTriangles[i]);
                }
                for (int i = 0; i < fChildren[1].fTriangles.Count; i++)
                {
                    fTriangles.Add(fChildren[1].fTriangles[i]);
                }

                // The triangles now live in this node's list, so the references to the child nodes
                // are dropped.
                DeleteChildren();
            }
        }

        public List<TDLTriangle> GetTriangles()
        {
            // Returns the node's own list, not a copy.
            return fTriangles;
        }
        #endregion

        #region Debug

        public void PrintPoints(bool aAll)
        {
            if (aAll)
            {
                for (int i = 0; i < fPoints.Count; i++)
                {
                }
            }
            else
            {
                for (int i = fPointsBegin; i < fPointsEnd; i++)
                {
                }
            }
        }
        #endregion
    }
}
