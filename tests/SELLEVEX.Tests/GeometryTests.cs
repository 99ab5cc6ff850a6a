using System;
using SELLEVEX;
using Xunit;

namespace SELLEVEX.Tests
{
   public class GeometryTests
   {
      private static TWDGeometryPart Ring(params double[] aXY)
      {
         TWDGeometryPart lPart = new TWDGeometryPart();
         for (int i = 0; i < aXY.Length; i += 2)
            lPart.AddPoint(aXY[i], aXY[i + 1], double.NaN);
         return lPart;
      }

      private static TWDGeometry Geometry(params TWDGeometryPart[] aParts)
      {
         TWDGeometry lGeometry = new TWDGeometry();
         lGeometry.Parts.AddRange(aParts);
         return lGeometry;
      }

      [Fact]
      public void EncodeDecodeRoundTripKeepsPartsPointsAndHeights()
      {
         TWDGeometry lGeometry = new TWDGeometry();
         lGeometry.AddPart().AddPoint(1.5, -2.25, 7);
         lGeometry.Parts[0].AddPoint(1e6, 0.1, double.NaN);
         lGeometry.AddPart();
         lGeometry.AddPart().AddPoint(-3, 4, 0);

         byte[] lBytes = lGeometry.Encode();
         // each part: a one-byte length prefix and 24 bytes (x, y, z) per point
         Assert.Equal(1 + 2 * 24 + 1 + 1 + 24, lBytes.Length);

         TWDGeometry lDecoded = new TWDGeometry(lBytes);
         Assert.Equal(new[] { 2, 0, 1 }, lDecoded.Parts.ConvertAll(p => p.Points.Count));
         TWDGeometryPoint lPoint = lDecoded.Parts[0].Points[0];
         Assert.Equal((1.5, -2.25, 7.0), (lPoint.x, lPoint.y, lPoint.z));
         lPoint = lDecoded.Parts[0].Points[1];
         Assert.Equal((1e6, 0.1), (lPoint.x, lPoint.y));
         Assert.True(double.IsNaN(lPoint.z));
         Assert.Equal(0.0, lDecoded.Parts[2].Points[0].z);
         Assert.Equal(lBytes, lDecoded.Encode());

         // decoding through the complex-value registry gives the same geometry
         TWDGeometry? lRegistered = TWDComplexValue.DecodeStatic(lBytes, TWDGeometry.FieldTypeStatic) as TWDGeometry;
         Assert.NotNull(lRegistered);
         Assert.Equal(lGeometry.GetJSON(), lRegistered!.GetJSON());

         Assert.Empty(new TWDGeometry().Encode());
         Assert.Empty(new TWDGeometry(Array.Empty<byte>()).Parts);
         Assert.Throws<System.IO.InvalidDataException>(() => new TWDGeometryPart(new byte[23]));
      }

      [Fact]
      public void JSONShapesByTypeReadBackBySetJSON()
      {
         TWDGeometry lPolygon = Geometry(Ring(0, 0, 10, 0, 10, 10, 0, 0), Ring(2, 2, 4, 2, 4, 4, 2, 2));
         string lPolygonJSON = lPolygon.GetJSON2D(TWDGeometryBase.gtPolygon);
         Assert.Equal("[[[0,0],[10,0],[10,10],[0,0]],[[2,2],[4,2],[4,4],[2,2]]]", lPolygonJSON);
         string lMultiJSON = lPolygon.GetJSON2D(TWDGeometryBase.gtMultiPolygonString);
         Assert.Equal("[[[[0,0],[10,0],[10,10],[0,0]],[[2,2],[4,2],[4,4],[2,2]]]]", lMultiJSON);
         // both nestings come back as one part per ring
         Assert.Equal(lPolygon.GetJSON(), new TWDGeometry(lPolygonJSON).GetJSON());
         Assert.Equal(lPolygon.GetJSON(), new TWDGeometry(lMultiJSON).GetJSON());

         Assert.Equal("[0,0]", lPolygon.GetJSON2D(TWDGeometryBase.gtPoint));
         Assert.Equal("[[0,0],[10,0],[10,10],[0,0]]", lPolygon.GetJSON2D(TWDGeometryBase.gtLineString));
         Assert.Equal("[[0,0],[0,10],[10,10],[0,0]]", lPolygon.GetJSONLatLon(TWDGeometryBase.gtLineString));

         // GetJSON writes z only where it is set, and fractions with '.'
         TWDGeometry lWithHeights = new TWDGeometry();
         lWithHeights.AddPoint(0.5, 1, 2);
         lWithHeights.AddPoint(3, 4);
         lWithHeights.AddPart().AddPoint(-1, -2, double.NaN);
         Assert.Equal("[[[0.5,1,2],[3,4]],[[-1,-2]]]", lWithHeights.GetJSON());
         TWDGeometry lRead = new TWDGeometry(lWithHeights.GetJSON());
         Assert.Equal(2.0, lRead.Parts[0].Points[0].z);
         Assert.True(double.IsNaN(lRead.Parts[0].Points[1].z));
         Assert.Equal(lWithHeights.GetJSON(), lRead.GetJSON());
      }

      [Fact]
      public void PointInPolygonByCrossingNumber()
      {
         TWDGeometryPart lOpenSquare = Ring(0, 0, 10, 0, 10, 10, 0, 10);
         TWDGeometryPart lClosedSquare = Ring(0, 0, 10, 0, 10, 10, 0, 10, 0, 0);
         foreach (TWDGeometryPart lSquare in new[] { lOpenSquare, lClosedSquare })
         {
            Assert.True(lSquare.CN_PnPoly(5, 5));
            Assert.True(lSquare.CN_PnPoly(9.999, 0.001));
            Assert.False(lSquare.CN_PnPoly(10.001, 5));
            Assert.False(lSquare.CN_PnPoly(-1, 5));
            Assert.False(lSquare.CN_PnPoly(5, 11));
            // on an edge: left and bottom count as inside, right and top as outside
            Assert.True(lSquare.CN_PnPoly(0, 5));
            Assert.True(lSquare.CN_PnPoly(5, 0));
            Assert.False(lSquare.CN_PnPoly(10, 5));
            Assert.False(lSquare.CN_PnPoly(5, 10));
         }

         // a ray through a vertex is counted once
         TWDGeometryPart lDiamond = Ring(5, 0, 10, 5, 5, 10, 0, 5);
         Assert.True(lDiamond.CN_PnPoly(2, 5));
         Assert.False(lDiamond.CN_PnPoly(-1, 5));
         // the notch of a U shape is outside
         TWDGeometryPart lU = Ring(0, 0, 9, 0, 9, 9, 6, 9, 6, 3, 3, 3, 3, 9, 0, 9);
         Assert.False(lU.CN_PnPoly(4.5, 6));
         Assert.True(lU.CN_PnPoly(1.5, 6));
         Assert.True(lU.CN_PnPoly(7.5, 6));
         Assert.False(Ring(0, 0, 10, 10).CN_PnPoly(5, 5));

         TWDGeometry lGeometry = Geometry(Ring(20, 20, 30, 20, 30, 30), lOpenSquare);
         Assert.False(lGeometry.PointInFirstPart(5, 5));
         Assert.True(lGeometry.PointInAnyPart(5, 5));
         Assert.False(new TWDGeometry().PointInAnyPart(5, 5));
      }

      [Fact]
      public void ClosePolygonAppendsTheFirstPointOnlyWhenOpen()
      {
         TWDGeometryPart lPart = new TWDGeometryPart();
         lPart.AddPoint(0, 0, 1);
         lPart.AddPoint(4, 0, 2);
         lPart.AddPoint(4, 3, 3);
         Assert.True(lPart.ClosePolygon());
         Assert.Equal(4, lPart.Points.Count);
         TWDGeometryPoint lLast = lPart.Points[3];
         Assert.Equal((0.0, 0.0, 1.0), (lLast.x, lLast.y, lLast.z));
         // a new point, so moving the ring moves its first point once
         Assert.NotSame(lPart.Points[0], lLast);
         Assert.False(lPart.ClosePolygon());
         Assert.Equal(4, lPart.Points.Count);

         Assert.False(new TWDGeometryPart().ClosePolygon());
         Assert.False(Ring(1, 1, 2, 2, 1, 1).ClosePolygon());

         TWDGeometry lGeometry = Geometry(Ring(0, 0, 1, 0, 0, 0), Ring(0, 0, 1, 0, 1, 1));
         Assert.True(lGeometry.ClosePolygons());
         Assert.Equal(new[] { 3, 4 }, lGeometry.Parts.ConvertAll(p => p.Points.Count));
         Assert.False(lGeometry.ClosePolygons());
      }

      [Fact]
      public void LineIntersection()
      {
         Assert.True(TWDLine2D.Intersects(new TWDLine2D(0, 0, 10, 10), new TWDLine2D(0, 10, 10, 0)));
         // an end point touching the other segment, and collinear overlap, count as intersecting
         Assert.True(TWDLine2D.Intersects(new TWDLine2D(0, 0, 10, 0), new TWDLine2D(5, 0, 5, 5)));
         Assert.True(TWDLine2D.Intersects(new TWDLine2D(0, 0, 10, 0), new TWDLine2D(5, 0, 15, 0)));
         Assert.False(TWDLine2D.Intersects(new TWDLine2D(0, 0, 10, 0), new TWDLine2D(0, 1, 10, 1)));
         Assert.False(TWDLine2D.Intersects(new TWDLine2D(0, 0, 10, 0), new TWDLine2D(11, 0, 20, 0)));
         // the lines would cross only beyond the end of the first segment
         Assert.False(TWDLine2D.Intersects(new TWDLine2D(0, 0, 4, 4), new TWDLine2D(0, 10, 10, 0)));

         TWDGeometry lSquare = Geometry(Ring(0, 0, 10, 0, 10, 10, 0, 10, 0, 0));
         Assert.True(lSquare.IntersectsSortOf(Geometry(Ring(5, 5, 15, 5, 15, 15))));
         // only edges are tested: a ring wholly inside does not intersect
         Assert.False(lSquare.IntersectsSortOf(Geometry(Ring(2, 2, 4, 2, 4, 4, 2, 2))));
      }

      [Fact]
      public void LengthDistanceAndSignedArea()
      {
         TWDGeometryPart lPart = Ring(0, 0, 3, 0, 3, 4);
         Assert.Equal(5.0, lPart.Points[0].Distance(lPart.Points[2]));
         Assert.Equal(7.0, lPart.Length);
         Assert.Equal(6.0, lPart.Area());
         lPart.Points.Reverse();
         Assert.Equal(-6.0, lPart.Area());

         TWDPoint2D lOnLine = Geometry(Ring(0, 0, 3, 0, 3, 4)).PointOnPolygon(5);
         Assert.Equal((3.0, 2.0), (lOnLine.x, lOnLine.y));
      }
   }
}
