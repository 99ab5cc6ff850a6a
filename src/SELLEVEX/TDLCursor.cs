/*
 * Point values are read off a triangulated net. TDLNet<T> collects keyed points, sorts them and
 * stacks duplicates. It then hands them to a TDLNode tree that divides, triangulates and merges,
 * keeps the resulting triangles minus ghosts, and can flag unsuitable ones as disabled. TDLCursor
 * answers value queries by walking neighbour links from the triangle it last stopped at to the one
 * holding the point, then interpolating on that triangle's plane. A cursor made before Triangulate
 * starts with no triangle and returns NaN.
 */
using System;

namespace SELLEVEX
{
	/* TDLCurser */

	public class TDLCursor
	{
		private TDLTriangle fCursorTriangle = null;
		/// <summary>
		/// Cleared whenever the cursor moves to a different triangle; while false, ValueAtPoint
		/// recomputes the plane normal into fNx, fNy and fNz.
		/// </summary>
		private bool fCursorCalculated = false;
        private double fNx = 0.0;
		private double fNy  = 0.0;
		private double fNz = 0.0;
	
		public TDLCursor(TDLTriangle aStartingTriangle) 
		{	
			fNx = 0.0;
			fNy = 0.0;
			fNz = 0.0;

			fCursorTriangle = aStartingTriangle;
			fCursorCalculated = false;			
		}

		/// <summary>
		/// After this every ValueAtPoint call returns NaN, because the walk needs a starting
		/// triangle and none is set again.
		/// </summary>
		public void Invalidate()
		{
			fCursorTriangle = null;
			fCursorCalculated = false;
		}

		public double ValueAtPoint(TDLPoint aPoint) 
		{
			if (fCursorTriangle != null) {
				TDLTriangle tria = fCursorTriangle;
				bool aTriaFoundClosest = false;
				bool aFound = false;

				// Each edge is tested in turn; when Side reports 1 for an edge, the walk crosses
				// to the neighbour stored for that edge (V1-V2 to NB3, V2-V3 to NB1, V3-V1 to
				// NB2). A missing neighbour ends the walk at the border with no hit; if no edge
				// reports 1, the point lies in the current triangle.
				while (!aFound) {
					tria.IsGhost();
					if (TDLPoint.Side(tria.Vertex1, tria.Vertex2, aPoint) == 1) {
						if (tria.NB3 != null) {
							tria = tria.NB3;
						}
						else {
							aFound = true;
							aTriaFoundClosest = false;
							break;
						}
					}
					else if (TDLPoint.Side(tria.Vertex2, tria.Vertex3, aPoint) == 1) {
						if (tria.NB1 != null) {
							tria = tria.NB1;
						}
						else {
							aFound = true;
							aTriaFoundClosest = false;
							break;
						}
					}
					else if (TDLPoint.Side(tria.Vertex3, tria.Vertex1, aPoint) == 1) {
						if (tria.NB2 != null) {
							tria = tria.NB2;
						}
						else {
							aFound = true;
							aTriaFoundClosest = false;
							break;
						}
					}
					else {
						aFound = true;
						aTriaFoundClosest = true;
						break;
					}
				}
								
				// The last triangle reached becomes the new start, even after a border miss, so
				// nearby queries take short walks.
				if (fCursorTriangle != tria) {
					fCursorCalculated = false;
					fCursorTriangle = tria;
				}

				if (aTriaFoundClosest && !fCursorTriangle.isDisabled) {
					if (!fCursorCalculated) {
						fCursorTriangle.CalculateNormals(ref fNx, ref fNy, ref fNz);
					}						
					// Plane through Vertex1 with normal (fNx, fNy, fNz), solved for height: normal
					// (1, 0, -1), Vertex1 at (0, 0) with value 5 and a point at x = 2 give (1*2 +
					// 0)/1 + 5 = 7.
					return ( (fNx * (aPoint.X - fCursorTriangle.Vertex1.X)) + (fNy * (aPoint.Y - fCursorTriangle.Vertex1.Y))) / (-fNz) + fCursorTriangle.Vertex1.Value;
				}
				else {
					// Disabled triangles and points beyond the border both yield NaN.
					return Double.NaN;
				}
			}
			else {
				return Double.NaN;
			}
		}
	}

	/* Triangular Net */
	public class TDLNet<T>
	{

		private readonly System.Collections.Generic.Dictionary<T, TDLPoint>  fPoints 
			= new System.Collections.Generic.Dictionary<T, TDLPoint>();
		private readonly System.Collections.Generic.List<TDLTriangle> fTriangles
			= new System.Collections.Generic.List<TDLTriangle>();

		public void Clear() 
		{
			ClearTriangles();
			fPoints.Clear();
		}

		public void ClearTriangles() 
		{
			fTriangles.Clear();
		}

        public bool Triangulate(int aDepth, double aMaxEdgeLengthY = Double.NaN, double aXYRatio = 1.0)
        {

            // Fewer than three points cannot form a triangle, so the stored triangles are left as
            // they were and false is returned.
            if (fPoints.Count > 2)
            {
				System.Collections.Generic.List<TDLPoint> aPointList = new System.Collections.Generic.List<TDLPoint>();
				foreach (System.Collections.Generic.KeyValuePair<T, TDLPoint> pair in fPoints) {
                    aPointList.Add( pair.Value );
                }

				aPointList.Sort( TDLNode.CompareXY );

                // we now expect all duplicats on the top of the stack
                if (TDLPoint.StackDuplicates(aPointList) > 0)
                {
					// The flag passed is aDepth >= 0, so a negative depth changes how stacked
					// duplicate values are ordered.
					TDLPoint.OrderValuesInStack(aPointList, (aDepth >= 0));
                }

                // The root node covers the whole sorted list, indices 0 to Count, and is divided,
                // triangulated and merged in that order.
                TDLNode root = new TDLNode(aPointList, 0, aPointList.Count, -1);
                root.DevidePoints(aDepth);
                root.Triangulate(aDepth);
                root.Merge(aDepth);

                ClearTriangles();

                foreach (TDLTriangle t in root.GetTriangles())
                {
                    fTriangles.Add(t);
                }

                // Emptying the node's list after copying means the node tree no longer lists these
                // triangles.
                root.GetTriangles().Clear();

                // Ghosts are dropped before disabling, so the disabling pass visits only the
                // remaining triangles.
                RemoveGhostsTriangles();

                // NaN, the default, skips disabling; disabled triangles stay in the list, but
                // cursors return NaN over them.
                if (!Double.IsNaN(aMaxEdgeLengthY))
                {
                    DisableTooLongEdgesAndNoData(aMaxEdgeLengthY, aXYRatio);
                }

                return true;

            }

            return false;
        }

        public TDLExtent PointsToExtent() {
            TDLExtent extent = new TDLExtent(TDLExtent.NoWorld);
			foreach (System.Collections.Generic.KeyValuePair<T, TDLPoint> p in fPoints) {
				extent.ExtendExtent(p.Value);
            }

            return extent;
        }

        public TDLCursor GetCursor() 
		{
			// With no triangles the cursor starts empty and every lookup returns NaN.
			return new TDLCursor( fTriangles.Count > 0 ? fTriangles[0] : null );
		}
        
		/// <summary>
		/// Returns the net's own dictionary, so points added through it are the ones the next
		/// Triangulate uses.
		/// </summary>
		public System.Collections.Generic.Dictionary<T, TDLPoint> GetPoints() 
		{
			return fPoints;
		}

		public System.Collections.Generic.List<TDLTriangle> GetTriangles() 
		{
			return fTriangles;
		}

		/// <summary>
		/// Unlink is called on each ghost and its slot nulled; survivors are then shifted down in
		/// order and the tail trimmed. For example, [A, g, B, g, C] becomes [A, B, C, null, C], and
		/// removing the last two leaves [A, B, C].
		/// </summary>
		protected int RemoveGhostsTriangles() 
		{
			int aRemovedItems = 0;
			for (int i = 0; i < fTriangles.Count; i++) {
				TDLTriangle triangle = fTriangles[i];
				if (triangle.IsGhost()) { 
					triangle.Unlink();
					fTriangles[i] = null;
					aRemovedItems++;
				}
			}

            if (aRemovedItems > 0)
            {
                int insertIndex = 0;
                int scanIndex = 0;
                while (scanIndex < fTriangles.Count)
                {
                    if (fTriangles[scanIndex] != null)
                    {
                        if (scanIndex != insertIndex)
                        {
                            fTriangles[insertIndex] = fTriangles[scanIndex];
                        }

                        scanIndex++;
                        insertIndex++;
                    }
                    else
                        scanIndex++;
                }

                fTriangles.RemoveRange(fTriangles.Count - aRemovedItems, aRemovedItems);
            }

            return aRemovedItems;
		}

        private int DisableTooLongEdgesAndNoData(double aMaxEdgeLengthY, double aXYRatio)
        {
            // Counts only triangles newly disabled here; ones already disabled are skipped and not
            // rechecked.
            int aDisabled = 0;
            foreach (TDLTriangle tria in fTriangles)
            {
                if (!tria.isDisabled)
                {
                    if (tria.HasNoData() || tria.HasTooLongEdge(aMaxEdgeLengthY, aXYRatio))
                    {
                        tria.isDisabled = true;
                        aDisabled++;
                    }
                }
            }

            return aDisabled;
        }

        public void PrintPoints()
        {
            foreach (System.Collections.Generic.KeyValuePair<T, TDLPoint> pair in fPoints)
            {
            }
        }
    }
}
