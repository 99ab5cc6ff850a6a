/*
 * Triangle records linked to their three neighbours, plus the static routines that join two
 * triangulated halves. A triangle with a null vertex is a ghost standing on a hull edge. Ghosts
 * keep the null in Vertex2, face across the hull edge through NB2 and chain around the hull
 * through NB1 and NB3. MergeLR finds a starting seam edge between two hulls, wraps it in two new
 * ghosts and hands it to Merge. Merge then climbs the seam, turning ghosts from either side into
 * real triangles. It gets each one from GetRightCandidate or GetLeftCandidate, which delete edges
 * with Flip until the candidate passes TDLPoint.InCircle.
 */
using System;
using System.Collections.Generic;

namespace SELLEVEX
{
    public class TDLTriangle
    {
        /// <summary>
        /// The vertex order sets the winding. NB1, NB2 and NB3 lie across the edges opposite
        /// Vertex1, Vertex2 and Vertex3.
        /// </summary>
        public TDLPoint Vertex1;
        public TDLPoint Vertex2;
        public TDLPoint Vertex3;

        public TDLTriangle NB1;
        public TDLTriangle NB2;
        public TDLTriangle NB3;

        public bool isDisabled;

        // Methods

        public void ShiftNull()
        {
            if (Vertex2 != null)  // cyclic rotation, just to make sure Vertex2 == null
            {
                // Expects exactly one null vertex. The rotation moves the null to Vertex2 and
                // rotates the neighbours the same way, so each NBi stays opposite Vertexi; for
                // example (null, a, b) becomes (b, null, a).
                if (Vertex1 == null)
                {
                    Vertex1 = Vertex3;
                    Vertex3 = Vertex2;
                    Vertex2 = null;

                    TDLTriangle r;
                    r = NB1;
                    NB1 = NB3;
                    NB3 = NB2;
                    NB2 = r;
                }
                else
                {
                    // Here the null is in Vertex3: (a, b, null) becomes (b, null, a), with the
                    // neighbours rotated alike.
                    Vertex3 = Vertex1;
                    Vertex1 = Vertex2;
                    Vertex2 = null;

                    TDLTriangle r;
                    r = NB1;
                    NB1 = NB2;
                    NB2 = NB3;
                    NB3 = r;
                }
            }
        }

        public bool ContainsPoint(TDLPoint aPoint)
        {
            // Returns false as soon as an edge reports Side 1, so a point with Side 0 on an edge
            // counts as inside. The vertices are passed to Side as stored, so this is meant for
            // real triangles.
            int s1 = TDLPoint.Side(Vertex1, Vertex2, aPoint);
            if (s1 == 1) return false;
            int s2 = TDLPoint.Side(Vertex2, Vertex3, aPoint);
            if (s2 == 1) return false;
            int s3 = TDLPoint.Side(Vertex3, Vertex1, aPoint);
            if (s3 == 1) return false;
            return true;
        }

        public bool IsGhost()
        {
            // Any null vertex counts, not only Vertex2, so this also holds before ShiftNull has
            // run.
            return ((Vertex1 == null) || (Vertex2 == null) || (Vertex3 == null));
        }

        /// <summary>
        /// Clears both directions of each link, so no neighbour keeps a reference back to this
        /// triangle.
        /// </summary>
        public void Unlink()
        {
            if (NB1 != null)
            {
                NB1.UnlinkTo(this);
                NB1 = null;
            }
            if (NB2 != null)
            {
                NB2.UnlinkTo(this);
                NB2 = null;
            }
            if (NB3 != null)
            {
                NB3.UnlinkTo(this);
                NB3 = null;
            }
        }

        public void UnlinkTo(TDLTriangle aTriangle)
        {
            // All three slots are checked because one triangle can fill several, as in the
            // two-point leaf where each ghost is the other's neighbour three times.
            if (NB1 == aTriangle)
                NB1 = null;
            if (NB2 == aTriangle)
                NB2 = null;
            if (NB3 == aTriangle)
                NB3 = null;
        }

        public void CalculateNormals(ref double aNx, ref double aNy, ref double aNz)
        {
            // Cross product (V3 - V1) x (V2 - V1), with Value as the third coordinate, not
            // normalised. Example: V1 (0,0,0), V2 (1,0,0), V3 (0,1,0) gives (0,0,-1).
            aNx = (Vertex3.Y - Vertex1.Y) * (Vertex2.Value - Vertex1.Value) - (Vertex3.Value - Vertex1.Value) * (Vertex2.Y - Vertex1.Y);
            aNy = (Vertex3.Value - Vertex1.Value) * (Vertex2.X - Vertex1.X) - (Vertex3.X - Vertex1.X) * (Vertex2.Value - Vertex1.Value);
            aNz = (Vertex3.X - Vertex1.X) * (Vertex2.Y - Vertex1.Y) - (Vertex3.Y - Vertex1.Y) * (Vertex2.X - Vertex1.X);
        }

        public bool HasTooLongEdge(double aMaxEdgeLengthY, double aXYRatio)
        {
            double l1;
            double l2;
            double l3;
            double l;

            // X differences are multiplied by aXYRatio before being combined with the Y
            // difference, so aMaxEdgeLengthY is a limit in Y units. Each edge's Sqr-based value is
            // compared with the Sqr of that limit, and one long edge is enough.
            l = TDLPoint.Sqr(aMaxEdgeLengthY);
            l1 = TDLPoint.Sqr((Vertex1.X - Vertex2.X) * aXYRatio) + TDLPoint.Sqr(Vertex1.Y - Vertex2.Y);
            l2 = TDLPoint.Sqr((Vertex2.X - Vertex3.X) * aXYRatio) + TDLPoint.Sqr(Vertex2.Y - Vertex3.Y);
            l3 = TDLPoint.Sqr((Vertex3.X - Vertex1.X) * aXYRatio) + TDLPoint.Sqr(Vertex3.Y - Vertex1.Y);
            return (l1 > l) || (l2 > l) || (l3 > l);
        }

        public bool HasNoData()
        {
            // A NaN Value on any vertex marks the triangle as having no data; all three vertices
            // must be set.
            return (double.IsNaN(Vertex1.Value) || double.IsNaN(Vertex2.Value) || double.IsNaN(Vertex3.Value));
        }

        /// <summary>
        /// As the candidate searches call it, T1 is a ghost on the hull edge Vertex1-Vertex3 and T2
        /// is the real triangle across its NB2. The shared edge is deleted: T2 drops the vertex
        /// equal to T1.Vertex3 and becomes a ghost. T1 then moves its Vertex1 to T2's third point,
        /// the one not on the deleted edge.
        /// </summary>
        public static void Flip(TDLTriangle T1, TDLTriangle T2)
        {
            if (T2.Vertex1 == T1.Vertex3)
            {
                T2.Vertex1 = null;
                // T1 takes over T2's outer neighbour across the edge from T1.Vertex3 to T2's third
                // point, which becomes T1's new hull edge.
                T1.NB2 = T2.NB3;
            }
            else if (T2.Vertex2 == T1.Vertex3)
            {
                T2.Vertex2 = null;
                T1.NB2 = T2.NB1;
            }
            else
            {
                T2.Vertex3 = null;
                T1.NB2 = T2.NB2;
            }

            // Moves the new null into Vertex2 so T2 has the same layout as every other ghost.
            T2.ShiftNull();

            // T2 is spliced into the NB1/NB3 ring between T1 and T1's former NB3 neighbour.
            T1.NB3.NB1 = T2;

            T2.NB1 = T1;
            T2.NB3 = T1.NB3;
            T1.NB3 = T2;

            T1.Vertex1 = T2.Vertex3;

            // The inherited neighbour still points at T2 in whichever slot faced it, so each slot
            // is checked and redirected to T1.
            if (T1.NB2.NB1 == T2)
                T1.NB2.NB1 = T1;
            if (T1.NB2.NB2 == T2)
                T1.NB2.NB2 = T1;
            if (T1.NB2.NB3 == T2)
                T1.NB2.NB3 = T1;
        }

        /// <summary>
        /// Walks the ghost ring from T2 through NB3 and tests each ghost's Vertex1 against the
        /// directed line from T1.Vertex1 to T1.Vertex3. The walk stops at the first hit or when the
        /// ring closes. The result is 0 when no tested point has Side 1, and can reach 2 because
        /// the test after the loop runs once more. Callers only test for zero.
        /// </summary>
        public static int CountRight(TDLTriangle T1, TDLTriangle T2)
        {
            int res = 0;
            TDLTriangle tDLTriangle = T2;
            if (TDLPoint.Side(T1.Vertex1, T1.Vertex3, tDLTriangle.Vertex1) == 1)
                res++;
            tDLTriangle = tDLTriangle.NB3;
            while (tDLTriangle.NB3 != T2 && res < 1)
            {

                if (TDLPoint.Side(T1.Vertex1, T1.Vertex3, tDLTriangle.Vertex1) == 1)
                    res++;
                tDLTriangle = tDLTriangle.NB3;
            }
            if (TDLPoint.Side(T1.Vertex1, T1.Vertex3, tDLTriangle.Vertex1) == 1)
                res++;
            return res;
        }

        /// <summary>
        /// Mirror of CountRight: walks through NB1 and tests each ghost's Vertex3.
        /// </summary>
        public static int CountLeft(TDLTriangle T1, TDLTriangle T2)
        {
            int res = 0;
            TDLTriangle tDLTriangle = T2;
            if (TDLPoint.Side(T1.Vertex1, T1.Vertex3, tDLTriangle.Vertex3) == 1)
                res++;
            tDLTriangle = tDLTriangle.NB1;
            while (tDLTriangle.NB1 != T2 && res < 1)
            {

                if (TDLPoint.Side(T1.Vertex1, T1.Vertex3, tDLTriangle.Vertex3) == 1)
                    res++;
                tDLTriangle = tDLTriangle.NB1;
            }
            if (TDLPoint.Side(T1.Vertex1, T1.Vertex3, tDLTriangle.Vertex3) == 1)
                res++;
            return res;
        }

        /// <summary>
        /// T1 is the seam base ghost, and its NB1 is the neighbouring ghost on the right hull,
        /// whose Vertex3 is the candidate point. Returns null when that point is not on Side 1 of
        /// the base line, meaning the right side offers no triangle.
        /// </summary>
        public static TDLTriangle GetRightCandidate(TDLTriangle T1)
        {
            TDLPoint d;
            TDLTriangle T2;
            T2 = T1.NB1;
            // Coordinates equal to a base endpoint end the merge with an exception.
            if (((T2.Vertex3.X == T1.Vertex3.X) && (T2.Vertex3.Y == T1.Vertex3.Y)) ||
                ((T2.Vertex3.X == T1.Vertex1.X) && (T2.Vertex3.Y == T1.Vertex1.Y)))
            {
                throw new Exception("equal point problem GETRIGHT POSITION 1");
            }
            if (TDLPoint.Side(T1.Vertex1, T1.Vertex3, T2.Vertex3) == 1)
            {
                // A null Vertex2 in T2.NB2 means only a ghost lies behind the candidate, so it is
                // taken as is. Otherwise d is the vertex that follows the candidate point in T3's
                // cyclic order.
                if (T2.NB2.Vertex2 != null)
                {
                    TDLTriangle T3;
                    T3 = T2.NB2;
                    if (T2.Vertex3 == T3.Vertex1)
                        d = T3.Vertex2;
                    else if (T2.Vertex3 == T3.Vertex2)
                        d = T3.Vertex3;
                    else
                        d = T3.Vertex1;

                    if (((d.X == T1.Vertex3.X) && (d.Y == T1.Vertex3.Y)) ||
                        ((d.X == T1.Vertex1.X) && (d.Y == T1.Vertex1.Y)))
                    {
                        throw new Exception("equal point problem GETRIGHT POSITION 2");
                    }
                    // If d is also on Side 1 and InCircle holds for the candidate, the base
                    // endpoints and d, Flip deletes the candidate's edge. The search then restarts
                    // from the new NB1, recursing once per deleted edge.
                    if (TDLPoint.Side(T1.Vertex1, T1.Vertex3, d) == 1)
                    {
                        if (TDLPoint.InCircle(T2.Vertex3, T1.Vertex1, T1.Vertex3, d))
                        {
                            Flip(T2, T3);
                            return GetRightCandidate(T1);
                        }
                        else
                        {
                            return T2;
                        }
                    }
                    else
                    {
                        return T2;
                    }
                }
                else
                {
                    return T2;
                }
            }
            return null;
        }

        public static TDLTriangle GetLeftCandidate(TDLTriangle T1)
        {
            TDLPoint d;
            TDLTriangle T2;
            // Mirror for the left hull: the candidate is Vertex1 of T1.NB3, and d is the vertex
            // before it in T3's cyclic order.
            T2 = T1.NB3;
            if (((T2.Vertex1.X == T1.Vertex3.X) && (T2.Vertex1.Y == T1.Vertex3.Y)) ||
                ((T2.Vertex1.X == T1.Vertex1.X) && (T2.Vertex1.Y == T1.Vertex1.Y)))
            {
                throw new Exception("equal point problem GETLEFT POSITION 1");
            }
            if (TDLPoint.Side(T1.Vertex1, T1.Vertex3, T2.Vertex1) == 1)
            {
                if (T2.NB2.Vertex2 != null)
                {
                    TDLTriangle T3;
                    T3 = T2.NB2;
                    if (T2.Vertex1 == T3.Vertex3)
                        d = T3.Vertex2;
                    else if (T2.Vertex1 == T3.Vertex2)
                        d = T3.Vertex1;
                    else
                        d = T3.Vertex3;
                    if (TDLPoint.Side(T1.Vertex1, T1.Vertex3, d) == 1)
                    {
                        // InCircle receives the base endpoints first here, whereas the right
                        // search passes the candidate first.
                        if (TDLPoint.InCircle(T1.Vertex1, T1.Vertex3, T2.Vertex1, d))
                        {
                            Flip(T2, T3);
                            return GetLeftCandidate(T1);
                        }
                        else
                        {
                            return T2;
                        }
                    }
                    else
                    {
                        return T2;
                    }
                }
                else
                {
                    return T2;
                }
            }
            return null;
        }

        /// <summary>
        /// Base is T1[1], the inner seam ghost placed there by MergeLR. Each pass turns one
        /// candidate ghost into a real triangle on the base edge and moves the base up to the new
        /// edge, until neither side yields a candidate.
        /// </summary>
        public static void Merge(List<TDLTriangle> T1)
        {
            TDLTriangle Base = T1[1];
            bool Done = false;
            while (!Done)
            {
                TDLTriangle R = GetRightCandidate(Base);
                TDLTriangle L = GetLeftCandidate(Base);
                bool L1 = L != null;
                bool L2 = R != null;
                if (!L2 && !L1)
                    Done = true;
                else
                {
                    // With both candidates present, L is kept only when InCircle holds for R's
                    // point, the base endpoints and L's point; otherwise R is used. A single
                    // candidate is used directly.
                    if ((L1 & L2) && !TDLPoint.InCircle(R.Vertex3, Base.Vertex1, Base.Vertex3, L.Vertex1))
                        L1 = false;

                    if (L1)
                    {
                        // Filling Vertex2 makes L a real triangle on L.Vertex1, the base's right
                        // endpoint and L.Vertex3. The base's left endpoint then moves to
                        // L.Vertex1, and Base takes L's place in the left ghost ring.
                        L.Vertex2 = Base.Vertex3;
                        Base.Vertex1 = L.Vertex1;
                        Base.NB3 = L.NB3;
                        Base.NB3.NB1 = Base;
                        // L inherits the triangle below the base, which is the previous cross
                        // triangle or, on the first pass, the outer seam ghost. That triangle's
                        // back-link is moved from Base to L.
                        L.NB1 = Base.NB2;
                        if (L.NB1 != null)
                        {
                            if (L.NB1.NB1 == Base) L.NB1.NB1 = L;
                            if (L.NB1.NB2 == Base) L.NB1.NB2 = L;
                            if (L.NB1.NB3 == Base) L.NB1.NB3 = L;
                        }
                        Base.NB2 = L;
                        L.NB3 = Base;
                    }
                    else
                    {
                        // Same steps on the right: R becomes real on the base's left endpoint, and
                        // the base's right endpoint moves to R.Vertex3.
                        R.Vertex2 = Base.Vertex1;
                        Base.Vertex3 = R.Vertex3;
                        Base.NB1 = R.NB1;
                        Base.NB1.NB3 = Base;
                        R.NB3 = Base.NB2;
                        if (R.NB3 != null)
                        {
                            if (R.NB3.NB1 == Base) R.NB3.NB1 = R;
                            if (R.NB3.NB2 == Base) R.NB3.NB2 = R;
                            if (R.NB3.NB3 == Base) R.NB3.NB3 = R;
                        }
                        Base.NB2 = R;
                        R.NB1 = Base;
                    }
                }
            }
        }

        /// <summary>
        /// Joins two sibling triangulations. Left and Right are the first ghosts found in each
        /// child list, so each list must contain at least one ghost. Walks of both hull rings pick
        /// the seam endpoints c and cr, two new ghosts are added to the parent list around the
        /// seam, and Merge builds the cross triangles.
        /// </summary>
        public static void MergeLR(List<TDLTriangle> ParentTriangleList, List<TDLTriangle> Child1TriangleList, List<TDLTriangle> Child2TriangleList)
        {
            TDLTriangle Left, Right;
            int i;
            int j;
            TDLTriangle GhostTriangle;
            TDLTriangle GhostTriangle2;

            i = 0;
            while (Child1TriangleList[i].Vertex2 != null)
            {
                i++;
            }
            Left = Child1TriangleList[i];

            j = 0;
            while (Child2TriangleList[j].Vertex2 != null)
            {
                j++;
            }
            Right = Child2TriangleList[j];

            GhostTriangle = new TDLTriangle();
            ParentTriangleList.Add(GhostTriangle);
            GhostTriangle2 = new TDLTriangle();
            ParentTriangleList.Add(GhostTriangle2);

            TDLTriangle c;
            c = Left;
            // x holds the count for the previous edge, so the walk stops at the first left hull
            // edge whose count turns nonzero after a zero one. The count bound limits it to about
            // one pass of the ring.
            int x = CountRight(c.NB1, Right);
            bool done = false;
            int count = 0;
            int max = Child1TriangleList.Count;
            while ((!done) && (count <= max + 1))
            {
                int r = CountRight(c, Right);
                if (r != 0 && x == 0) { done = true; }
                else
                {
                    x = r;
                    c = c.NB3;
                    count++;
                }
            }

            TDLTriangle cr = Right;
            // Same search on the right hull, walking through NB1 and testing left hull points with
            // CountLeft.
            int xx = CountLeft(cr.NB3, Left);
            bool done2 = false;
            count = 0;
            max = Child2TriangleList.Count;
            while ((!done2) && (count <= max + 1))
            {
                int rr = CountLeft(cr, Left);
                if (rr != 0 && xx == 0) { done2 = true; }
                else
                {
                    xx = rr;
                    cr = cr.NB1;
                    count++;
                }
            }

            // Neither walk found a transition. c becomes the left triangle whose Vertex3 is
            // nearest Right.Vertex3, and cr the right triangle whose Vertex1 is nearest
            // Left.Vertex3, both by TDLPoint.DistanceSqr. This branch only links two ghosts
            // between them and does not run Merge.
            if ((!done && !done2))
            {
                double d = TDLPoint.DistanceSqr(Child1TriangleList[0].Vertex3, Right.Vertex3);
                c = Child1TriangleList[0];
                for (int k = 0; k < Child1TriangleList.Count; k++)
                {
                    double d2 = TDLPoint.DistanceSqr(Child1TriangleList[k].Vertex3, Right.Vertex3);
                    if (d2 < d)
                    {
                        d = d2;
                        c = Child1TriangleList[k];
                    }
                }
                d = TDLPoint.DistanceSqr(Child2TriangleList[0].Vertex1, Left.Vertex3);
                cr = Child2TriangleList[0];
                for (int k = 0; k < Child2TriangleList.Count; k++)
                {
                    double d2 = TDLPoint.DistanceSqr(Child2TriangleList[k].Vertex1, Left.Vertex3);
                    if (d2 < d)
                    {
                        d = d2;
                        cr = Child2TriangleList[k];
                    }
                }
                // GhostTriangle runs from c.Vertex3 to cr.Vertex1 and GhostTriangle2 runs back,
                // each being the other's NB2.
                GhostTriangle.Vertex3 = cr.Vertex1;
                GhostTriangle.Vertex2 = null;
                GhostTriangle.Vertex1 = c.Vertex3;
                GhostTriangle.NB1 = cr;
                GhostTriangle.NB2 = GhostTriangle2;
                GhostTriangle.NB3 = c;
                c.NB1 = GhostTriangle;
                cr.NB3 = GhostTriangle;

                GhostTriangle2.Vertex1 = cr.Vertex1;
                GhostTriangle2.Vertex2 = null;
                GhostTriangle2.Vertex3 = c.Vertex3;
                GhostTriangle2.NB1 = c.NB2;
                GhostTriangle2.NB2 = GhostTriangle;
                GhostTriangle2.NB3 = cr.NB2;
                cr.NB2.NB1 = GhostTriangle2;
                c.NB2.NB3 = GhostTriangle2;
            }
            else if ((done) && (!done2))
            {
                // Only the left walk succeeded. The right ring is searched for the ghost whose
                // edge has c.Vertex3 on Side 1 while cr.NB3's edge does not, allowing ten steps
                // past the list size.
                cr = Right;
                done2 = false;
                count = 0;
                max = Child2TriangleList.Count;
                while ((!done2) && (count <= max + 10))
                {
                    if ((TDLPoint.Side(cr.Vertex1, cr.Vertex3, c.Vertex3) == 1) && (!(TDLPoint.Side(cr.NB3.Vertex1, cr.NB3.Vertex3, c.Vertex3) == 1)))
                    { done2 = true; }
                    else
                    {
                        cr = cr.NB1;
                        count++;
                    }
                }
            }
            else if ((done2) && (!done))
            {
                // Mirror case: only the right walk succeeded, so the left ring is searched against
                // cr.Vertex1.
                c = Left;
                count = 0;
                max = Child1TriangleList.Count;
                while ((!done) && (count <= max + 10))
                {
                    if ((TDLPoint.Side(c.Vertex1, c.Vertex3, cr.Vertex1) == 1) && (!(TDLPoint.Side(c.NB1.Vertex1, c.NB1.Vertex3, cr.Vertex1) == 1)))
                    { done = true; }
                    else
                    {
                        c = c.NB3;
                        count++;
                    }
                }
            }
            if ((done) || (done2))
            {
                // GhostTriangle becomes the outer ghost, spliced into the hull ring between c.NB1
                // and cr.NB3. GhostTriangle2 becomes the inner base from c.Vertex3 to cr.Vertex1,
                // with cr as NB1 and c as NB3, which is where the candidate searches look.
                GhostTriangle.Vertex1 = cr.Vertex1;
                GhostTriangle.Vertex2 = null;
                GhostTriangle.Vertex3 = c.Vertex3;
                GhostTriangle.NB1 = c.NB1;
                GhostTriangle.NB2 = GhostTriangle2;
                GhostTriangle.NB3 = cr.NB3;
                GhostTriangle.NB1.NB3 = GhostTriangle;
                GhostTriangle.NB3.NB1 = GhostTriangle;
                GhostTriangle2.Vertex1 = c.Vertex3;
                GhostTriangle2.Vertex2 = null;
                GhostTriangle2.Vertex3 = cr.Vertex1;
                GhostTriangle2.NB1 = cr;
                GhostTriangle2.NB2 = GhostTriangle;
                GhostTriangle2.NB3 = c;
                cr.NB3 = GhostTriangle2;
                c.NB1 = GhostTriangle2;
                // The parent list holds only the two new ghosts so far, so Merge starts from
                // GhostTriangle2.
                Merge(ParentTriangleList);
            }
        }
    }
}
