/*
 * Tests TWDGeometry in three forms: its binary encoding, its JSON text and its list of parts. Each
 * test builds a geometry from parts, converts it and compares the result, and the last test checks
 * a ring's signed area against Reverse. The two static helpers build rings with no heights, so z
 * stays NaN in the JSON and area tests.
 */
using System;
using SELLEVEX;
using Xunit;

namespace SELLEVEX.Tests
{
   public class GeometryTests
   {
      /// <summary>
      /// Reads aXY as x, y pairs and gives each point a NaN height; Ring(0, 0, 3, 0, 3, 4) gives
      /// the three points (0,0), (3,0) and (3,4).
      /// </summary>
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
         // The parts are added in the order given, so their order in GetJSON and in Encode follows
         // the argument order.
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

         // Two points, then an empty part, then one point: (1 + 48) + 1 + (1 + 24) = 75 bytes.
         byte[] lBytes = lGeometry.Encode();
         // each part: a one-byte length prefix and 24 bytes (x, y, z) per point
         Assert.Equal(1 + 2 * 24 + 1 + 1 + 24, lBytes.Length);

         TWDGeometry lDecoded = new TWDGeometry(lBytes);
         // Part order and the empty middle part both come back from the bytes: point counts 2, 0,
         // 1.
         Assert.Equal(new[] { 2, 0, 1 }, lDecoded.Parts.ConvertAll(p => p.Points.Count));
         TWDGeometryPoint lPoint = lDecoded.Parts[0].Points[0];
         Assert.Equal((1.5, -2.25, 7.0), (lPoint.x, lPoint.y, lPoint.z));
         lPoint = lDecoded.Parts[0].Points[1];
         Assert.Equal((1e6, 0.1), (lPoint.x, lPoint.y));
         // A NaN height is kept through the bytes, not turned into 0.
         Assert.True(double.IsNaN(lPoint.z));
         // A height of 0 decodes as 0, which keeps it apart from the NaN "no height" case above.
         Assert.Equal(0.0, lDecoded.Parts[2].Points[0].z);
         // Encoding the decoded geometry again gives the same bytes.
         Assert.Equal(lBytes, lDecoded.Encode());

         // decoding through the complex-value registry gives the same geometry
         TWDGeometry? lRegistered = TWDComplexValue.DecodeStatic(lBytes, TWDGeometry.FieldTypeStatic) as TWDGeometry;
         Assert.NotNull(lRegistered);
         Assert.Equal(lGeometry.GetJSON(), lRegistered!.GetJSON());

         // No parts encode to no bytes, and no bytes decode to no parts; a part given 23 bytes,
         // fewer than one point's 24, is refused with InvalidDataException.
         Assert.Empty(new TWDGeometry().Encode());
         Assert.Empty(new TWDGeometry(Array.Empty<byte>()).Parts);
         Assert.Throws<System.IO.InvalidDataException>(() => new TWDGeometryPart(new byte[23]));
      }

      [Fact]
      public void JSONShapesByTypeReadBackBySetJSON()
      {
         // An outer ring with a hole, each closed by repeating its first point at the end.
         TWDGeometry lPolygon = Geometry(Ring(0, 0, 10, 0, 10, 10, 0, 0), Ring(2, 2, 4, 2, 4, 4, 2, 2));
         string lPolygonJSON = lPolygon.GetJSON2D(TWDGeometryBase.gtPolygon);
         Assert.Equal("[[[0,0],[10,0],[10,10],[0,0]],[[2,2],[4,2],[4,4],[2,2]]]", lPolygonJSON);
         // The multipolygon form wraps the same rings in one more level of brackets.
         string lMultiJSON = lPolygon.GetJSON2D(TWDGeometryBase.gtMultiPolygonString);
         Assert.Equal("[[[[0,0],[10,0],[10,10],[0,0]],[[2,2],[4,2],[4,4],[2,2]]]]", lMultiJSON);
         // both nestings come back as one part per ring
         Assert.Equal(lPolygon.GetJSON(), new TWDGeometry(lPolygonJSON).GetJSON());
         Assert.Equal(lPolygon.GetJSON(), new TWDGeometry(lMultiJSON).GetJSON());

         // The point form writes only the first point of the first part, and the line-string form
         // only the first part.
         Assert.Equal("[0,0]", lPolygon.GetJSON2D(TWDGeometryBase.gtPoint));
         Assert.Equal("[[0,0],[10,0],[10,10],[0,0]]", lPolygon.GetJSON2D(TWDGeometryBase.gtLineString));

         // GetJSON writes z only where it is set, and fractions with '.'
         TWDGeometry lWithHeights = new TWDGeometry();
         // The expected JSON shows this point going into a first part, so the geometry's AddPoint
         // needs no AddPart before it.
         lWithHeights.AddPoint(0.5, 1, 2);
         lWithHeights.AddPoint(3, 4);
         lWithHeights.AddPart().AddPoint(-1, -2, double.NaN);
         Assert.Equal("[[[0.5,1,2],[3,4]],[[-1,-2]]]", lWithHeights.GetJSON());
         TWDGeometry lRead = new TWDGeometry(lWithHeights.GetJSON());
         Assert.Equal(2.0, lRead.Parts[0].Points[0].z);
         // A point written without z reads back with a NaN height.
         Assert.True(double.IsNaN(lRead.Parts[0].Points[1].z));
         Assert.Equal(lWithHeights.GetJSON(), lRead.GetJSON());
      }

      [Fact]
      public void SignedAreaTellsTheRingsTurnAndReverseTurnsIt()
      {
         // the store editor's "Fix winding" reverses a geometry whose first ring has a negative area:
         // this counter-clockwise ring has a positive area, and Reverse turns it and the sign
         TWDGeometry lGeometry = Geometry(Ring(0, 0, 3, 0, 3, 4));
         // By the shoelace sum, (0*0 - 3*0) + (3*4 - 3*0) + (3*0 - 0*4) = 12; half of that is 6,
         // and the sign is positive because the turn is counter-clockwise.
         Assert.Equal(6.0, lGeometry.Parts[0].Area());
         // Reverse inverts the point order, so the same sum gives -6.
         lGeometry.Reverse();
         Assert.Equal(-6.0, lGeometry.Parts[0].Area());
      }
   }
}
