// Stand-in for Revit's API: points, transforms, curves, faces and solids, with real math.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        const double Tolerance = 1.0e-6;
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double d) => new XYZ(a.X * d, a.Y * d, a.Z * d);
        public static XYZ operator /(XYZ a, double d) => new XYZ(a.X / d, a.Y / d, a.Z / d);

        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public XYZ Normalize() => this / GetLength();
        public double DistanceTo(XYZ o) => (this - o).GetLength();
        public XYZ Negate() => -this;
        public bool IsAlmostEqualTo(XYZ o) => IsAlmostEqualTo(o, Tolerance);
        public bool IsAlmostEqualTo(XYZ o, double tolerance) =>
            Math.Abs(X - o.X) <= tolerance && Math.Abs(Y - o.Y) <= tolerance && Math.Abs(Z - o.Z) <= tolerance;
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
        public static UV operator +(UV a, UV b) => new UV(a.U + b.U, a.V + b.V);
        public static UV operator -(UV a, UV b) => new UV(a.U - b.U, a.V - b.V);
        public static UV operator /(UV a, double d) => new UV(a.U / d, a.V / d);
    }

    public class Transform
    {
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        public static Transform Identity => new Transform();
        public static Transform CreateTranslation(XYZ v) => new Transform { Origin = v };
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public Transform Inverse
        {
            get
            {
                XYZ a = BasisX, b = BasisY, c = BasisZ;
                double det = a.DotProduct(b.CrossProduct(c));
                // Rows of the inverse matrix are the cross products divided by the determinant.
                XYZ r0 = b.CrossProduct(c) / det, r1 = c.CrossProduct(a) / det, r2 = a.CrossProduct(b) / det;
                var inv = new Transform { BasisX = new XYZ(r0.X, r1.X, r2.X), BasisY = new XYZ(r0.Y, r1.Y, r2.Y), BasisZ = new XYZ(r0.Z, r1.Z, r2.Z) };
                inv.Origin = -inv.OfVector(Origin);
                return inv;
            }
        }
    }

    public class Plane : GeometryObject
    {
        public XYZ Origin { get; private set; }
        public XYZ Normal { get; private set; }
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) => new Plane { Origin = origin, Normal = normal.Normalize() };
        public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY) =>
            new Plane { Origin = origin, Normal = basisX.CrossProduct(basisY).Normalize() };
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; }
        public UV Max { get; }
    }

    public class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public XYZ MinimumPoint { get; }
        public XYZ MaximumPoint { get; }
    }

    public abstract class GeometryObject
    {
        internal virtual GeometryObject Transformed(Transform t) => this;
    }

    public class Reference
    {
        internal Reference(Element element) { ElementId = element.Id; }
        public ElementId ElementId { get; }
        internal Plane Plane;
        internal Curve Curve;
    }

    public class ReferenceArray : IEnumerable<Reference>
    {
        readonly List<Reference> items = new List<Reference>();
        public void Append(Reference reference) => items.Add(reference);
        public int Size => items.Count;
        public IEnumerator<Reference> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ReferencePointArray
    {
        readonly List<ReferencePoint> items = new List<ReferencePoint>();
        public void Append(ReferencePoint point) => items.Add(point);
        public int Size => items.Count;
        public ReferencePoint this[int index] => items[index];
    }

    public abstract class Curve : GeometryObject
    {
        Reference reference;
        public Reference Reference => reference;
        /// <summary>The point at a parameter; normalized parameters run from 0 at the start to 1 at the end.</summary>
        public abstract XYZ Evaluate(double parameter, bool normalized);
        /// <summary>
        /// Any index is passed on to Evaluate, so 2 gives a point past the end and -1 one before
        /// the start, whereas Revit throws for an index other than 0 or 1.
        /// </summary>
        public XYZ GetEndPoint(int index) => Evaluate(index, true);
        /// <summary>
        /// This always returns 17 evenly spaced points, so the Length below is a sum of chords,
        /// slightly under the true length of a curved curve such as the spline here. Revit
        /// tessellates to a tolerance and reports the exact length.
        /// </summary>
        public virtual IList<XYZ> Tessellate() => Enumerable.Range(0, 17).Select(i => Evaluate(i / 16.0, true)).ToList();
        public virtual double Length
        {
            get
            {
                var pts = Tessellate();
                return pts.Zip(pts.Skip(1), (a, b) => a.DistanceTo(b)).Sum();
            }
        }
        internal abstract Curve Map(Func<XYZ, XYZ> f);
        internal override GeometryObject Transformed(Transform t) => Map(t.OfPoint);
        internal Curve WithReference(Element e)
        {
            var c = (Curve)MemberwiseClone();
            c.reference = new Reference(e) { Curve = c };
            return c;
        }
    }

    public class Line : Curve
    {
        XYZ p0, p1;
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            // The limit of 1e-9 is far below Revit's short-curve tolerance, so lines that Revit
            // rejects as too short are built here. Revit also throws a different exception type.
            if (endpoint1.DistanceTo(endpoint2) < 1.0e-9) throw new ArgumentException("The points are too close.");
            return new Line { p0 = endpoint1, p1 = endpoint2 };
        }
        public XYZ Direction => (p1 - p0).Normalize();
        public override double Length => p0.DistanceTo(p1);
        public override XYZ Evaluate(double parameter, bool normalized) => p0 + (p1 - p0) * (normalized ? parameter : parameter / Length);
        public override IList<XYZ> Tessellate() => new List<XYZ> { p0, p1 };
        internal override Curve Map(Func<XYZ, XYZ> f) => CreateBound(f(p0), f(p1));
    }

    public class Arc : Curve
    {
        XYZ center, xAxis, yAxis;
        double radius, start, end;

        /// <summary>
        /// The axes are normalized but not checked to be perpendicular, whereas Revit throws when
        /// the two axes are not unit length and perpendicular.
        /// </summary>
        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis) =>
            new Arc { center = center, radius = radius, start = startAngle, end = endAngle, xAxis = xAxis.Normalize(), yAxis = yAxis.Normalize() };

        /// <summary>The arc from end0 to end1 through pointOnArc.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            XYZ a = end1 - end0, b = pointOnArc - end0;
            XYZ n = a.CrossProduct(b);
            if (n.GetLength() < 1.0e-12) throw new ArgumentException("The points are on one line.");
            // Circumcentre of the triangle end0, end1, pointOnArc.
            XYZ c = end0 + (n.CrossProduct(a) * b.DotProduct(b) + b.CrossProduct(n) * a.DotProduct(a)) / (2 * n.DotProduct(n));
            XYZ x = (end0 - c).Normalize();
            XYZ y = n.Normalize().CrossProduct(x);
            double Angle(XYZ p)
            {
                double t = Math.Atan2((p - c).DotProduct(y), (p - c).DotProduct(x));
                return t < 0 ? t + 2 * Math.PI : t;
            }
            if (Angle(pointOnArc) > Angle(end1)) y = -y;
            return Create(c, end0.DistanceTo(c), 0, Angle(end1), x, y);
        }

        public override XYZ Evaluate(double parameter, bool normalized)
        {
            double t = normalized ? start + parameter * (end - start) : parameter;
            return center + xAxis * (radius * Math.Cos(t)) + yAxis * (radius * Math.Sin(t));
        }
        public override double Length => radius * Math.Abs(end - start);
        /// <summary>The area between the arc and its chord, r²/2·(θ − sin θ), along the side the arc turns to.</summary>
        internal XYZ SegmentVector() => xAxis.CrossProduct(yAxis) * (radius * radius / 2 * (end - start - Math.Sin(end - start)));
        internal override Curve Map(Func<XYZ, XYZ> f)
        {
            XYZ c = f(center);
            return Create(c, radius, start, end, f(center + xAxis) - c, f(center + yAxis) - c);
        }
    }

    /// <summary>A spline with its control points as a Bézier curve.</summary>
    public class NurbSpline : Curve
    {
        List<XYZ> points;
        /// <summary>
        /// The weights are only counted and then dropped, and the control points form one Bézier of
        /// degree count − 1 with no knots. Revit builds a weighted B-spline, so the curve generally
        /// differs from Revit's for the same input.
        /// </summary>
        public static Curve CreateCurve(IList<XYZ> controlPoints, IList<double> weights)
        {
            if (controlPoints.Count < 2 || weights.Count != controlPoints.Count) throw new ArgumentException("A spline needs two points or more and a weight for each.");
            return new NurbSpline { points = controlPoints.ToList() };
        }
        static XYZ Bezier(List<XYZ> pts, double t)
        {
            var p = pts.ToList();
            for (int k = p.Count - 1; k > 0; k--)
                for (int i = 0; i < k; i++) p[i] = p[i] * (1 - t) + p[i + 1] * t;
            return p[0];
        }
        static List<XYZ> Hodograph(List<XYZ> pts) => pts.Zip(pts.Skip(1), (a, b) => (b - a) * (pts.Count - 1)).ToList();
        /// <summary>
        /// The normalized flag is ignored here and in ComputeDerivatives, so a raw parameter is
        /// read as one from 0 to 1, whereas Revit maps raw spline parameters over the knot range.
        /// </summary>
        public override XYZ Evaluate(double parameter, bool normalized) => Bezier(points, parameter);
        /// <summary>Origin is the point, BasisX the first and BasisY the second derivative, BasisZ their cross product.</summary>
        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            var d1 = Hodograph(points);
            XYZ first = Bezier(d1, parameter);
            XYZ second = d1.Count > 1 ? Bezier(Hodograph(d1), parameter) : XYZ.Zero;
            return new Transform { Origin = Evaluate(parameter, true), BasisX = first, BasisY = second, BasisZ = first.CrossProduct(second) };
        }
        internal override Curve Map(Func<XYZ, XYZ> f) => new NurbSpline { points = points.Select(f).ToList() };
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        readonly List<Curve> curves = new List<Curve>();
        public static CurveLoop Create(IList<Curve> curves)
        {
            for (int i = 1; i < curves.Count; i++)
                if (!curves[i - 1].GetEndPoint(1).IsAlmostEqualTo(curves[i].GetEndPoint(0)))
                    throw new ArgumentException("The curves do not form a contiguous loop.");
            var loop = new CurveLoop();
            loop.curves.AddRange(curves);
            return loop;
        }
        /// <summary>
        /// Unlike Create here and unlike Revit's Append, this does no contiguity check; Revit
        /// throws when the curve does not start where the last one ends.
        /// </summary>
        public void Append(Curve curve) => curves.Add(curve);
        public bool IsOpen() => curves.Count == 0 || !curves.Last().GetEndPoint(1).IsAlmostEqualTo(curves[0].GetEndPoint(0));
        internal CurveLoop Map(Func<XYZ, XYZ> f) => Create(curves.Select(c => c.Map(f)).ToList());
        internal List<XYZ> Points() => curves.SelectMany(c => c.Tessellate().Take(c.Tessellate().Count - 1)).ToList();
        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Newell's vector: its length is the enclosed area, its direction the normal. An arc
        /// counts exactly, as its chord plus its circular segment.</summary>
        internal XYZ AreaVector()
        {
            var p = curves.SelectMany(c => c is Arc ? new[] { c.GetEndPoint(0) } : c.Tessellate().Take(c.Tessellate().Count - 1)).ToList();
            var sum = XYZ.Zero;
            for (int i = 0; i < p.Count; i++) sum += p[i].CrossProduct(p[(i + 1) % p.Count]);
            return curves.OfType<Arc>().Aggregate(sum / 2, (s, arc) => s + arc.SegmentVector());
        }
    }

    public class Edge : GeometryObject
    {
        readonly Curve curve;
        internal Edge(Curve edgeCurve) { curve = edgeCurve; }
        public Curve AsCurve() => curve;
        public XYZ Evaluate(double parameter) => curve.Evaluate(parameter, true);
    }

    public class EdgeArray : IEnumerable<Edge>
    {
        readonly List<Edge> items;
        internal EdgeArray(IEnumerable<Edge> edges) { items = edges.ToList(); }
        public IEnumerator<Edge> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class FaceArray : IEnumerable<Face>
    {
        readonly List<Face> items;
        internal FaceArray(IEnumerable<Face> faces) { items = faces.ToList(); }
        public Face this[int index] => items[index];
        public IEnumerator<Face> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Face : GeometryObject
    {
        internal List<CurveLoop> loops;
        public IList<CurveLoop> GetEdgesAsCurveLoops() => loops.ToList();
        public abstract double Area { get; }
        public abstract XYZ Evaluate(UV point);
        public abstract BoundingBoxUV GetBoundingBox();
    }

    public class PlanarFace : Face
    {
        internal PlanarFace(XYZ normal, List<CurveLoop> faceLoops)
        {
            loops = faceLoops;
            FaceNormal = normal.Normalize();
            var pts = loops[0].Points();
            Origin = pts[0];
            XVector = (pts[1] - pts[0]).Normalize();
            YVector = FaceNormal.CrossProduct(XVector);
        }
        public XYZ FaceNormal { get; }
        public XYZ Origin { get; }
        public XYZ XVector { get; }
        public XYZ YVector { get; }
        public override double Area => loops[0].AreaVector().GetLength() - loops.Skip(1).Sum(l => l.AreaVector().GetLength());
        public override XYZ Evaluate(UV point) => Origin + XVector * point.U + YVector * point.V;
        public override BoundingBoxUV GetBoundingBox()
        {
            var uv = loops.SelectMany(l => l.Points()).Select(p => new UV((p - Origin).DotProduct(XVector), (p - Origin).DotProduct(YVector))).ToList();
            return new BoundingBoxUV(uv.Min(p => p.U), uv.Min(p => p.V), uv.Max(p => p.U), uv.Max(p => p.V));
        }
        internal override GeometryObject Transformed(Transform t) => new PlanarFace(t.OfVector(FaceNormal), loops.Select(l => l.Map(t.OfPoint)).ToList());
    }

    /// <summary>The side of an extrusion along a curve other than a line.</summary>
    public class RuledFace : Face
    {
        readonly Curve along;
        readonly XYZ offset;
        internal RuledFace(Curve curve, XYZ direction)
        {
            along = curve;
            offset = direction;
            var top = curve.Map(p => p + direction);
            var loop = new CurveLoop();
            foreach (var c in new[] { curve, Line.CreateBound(curve.GetEndPoint(1), top.GetEndPoint(1)), top, Line.CreateBound(top.GetEndPoint(0), curve.GetEndPoint(0)) })
                loop.Append(c);
            loops = new List<CurveLoop> { loop };
        }
        public override double Area => along.Length * offset.GetLength();
        public override XYZ Evaluate(UV point) => along.Evaluate(point.U, true) + offset * point.V;
        public override BoundingBoxUV GetBoundingBox() => new BoundingBoxUV(0, 0, 1, 1);
        internal override GeometryObject Transformed(Transform t) => new RuledFace(along.Map(t.OfPoint), t.OfVector(offset));
    }

    public class Solid : GeometryObject
    {
        readonly List<Face> faces;
        readonly List<Edge> edges;
        readonly double volume;
        internal Solid(List<Face> solidFaces, List<Edge> solidEdges, double solidVolume) { faces = solidFaces; edges = solidEdges; volume = solidVolume; }
        public FaceArray Faces => new FaceArray(faces);
        public EdgeArray Edges => new EdgeArray(edges);
        public double Volume => volume;
        internal override GeometryObject Transformed(Transform t) =>
            new Solid(faces.Select(f => (Face)f.Transformed(t)).ToList(), edges.Select(e => new Edge(e.AsCurve().Map(t.OfPoint))).ToList(), volume);

        internal static Solid FromBox(XYZ min, XYZ max)
        {
            XYZ p1 = min, p2 = new XYZ(max.X, min.Y, min.Z), p3 = new XYZ(max.X, max.Y, min.Z), p4 = new XYZ(min.X, max.Y, min.Z);
            var loop = CurveLoop.Create(new List<Curve> { Line.CreateBound(p1, p2), Line.CreateBound(p2, p3), Line.CreateBound(p3, p4), Line.CreateBound(p4, p1) });
            return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, max.Z - min.Z);
        }
    }

    public class SolidOptions
    {
        /// <summary>
        /// Both ids are dropped, whereas Revit's SolidOptions keeps them as MaterialId and
        /// GraphicsStyleId.
        /// </summary>
        public SolidOptions(ElementId materialId, ElementId graphicsStyleId) { }
    }

    public static class GeometryCreationUtilities
    {
        /// <summary>A solid with the profile as its bottom face, the moved profile as its top, and a side face per curve.</summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            if (extrusionDist <= 0 || profileLoops.Count == 0 || profileLoops.Any(l => l.IsOpen())) throw new ArgumentException("The profile or distance cannot make a solid.");
            XYZ dir = extrusionDir.Normalize();
            XYZ d = dir * extrusionDist;
            var faces = new List<Face> { new PlanarFace(-dir, profileLoops.ToList()), new PlanarFace(dir, profileLoops.Select(l => l.Map(p => p + d)).ToList()) };
            var edges = new List<Edge>();
            foreach (var loop in profileLoops)
                foreach (var c in loop)
                {
                    XYZ a = c.GetEndPoint(0), b = c.GetEndPoint(1);
                    faces.Add(c is Line
                        ? new PlanarFace((b - a).CrossProduct(dir), new List<CurveLoop> { CurveLoop.Create(new List<Curve> { c, Line.CreateBound(b, b + d), Line.CreateBound(b + d, a + d), Line.CreateBound(a + d, a) }) })
                        : new RuledFace(c, d));
                    edges.Add(new Edge(c));
                    edges.Add(new Edge(c.Map(p => p + d)));
                    edges.Add(new Edge(Line.CreateBound(a, a + d)));
                }
            double area = profileLoops[0].AreaVector().GetLength() - profileLoops.Skip(1).Sum(l => l.AreaVector().GetLength());
            double cos = Math.Abs(profileLoops[0].AreaVector().Normalize().DotProduct(dir));
            return new Solid(faces, edges, area * extrusionDist * cos);
        }
    }

    public class Options
    {
        public View View { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        readonly List<GeometryObject> objects;
        internal GeometryElement(IEnumerable<GeometryObject> geometry) { objects = geometry.ToList(); }
        public GeometryElement GetTransformed(Transform transform) => new GeometryElement(objects.Select(o => o.Transformed(transform)));
        public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        internal override GeometryObject Transformed(Transform t) => GetTransformed(t);
    }

    public class GeometryInstance : GeometryObject
    {
        readonly GeometryElement symbol;
        readonly Transform transform;
        internal GeometryInstance(GeometryElement symbolGeometry, Transform instanceTransform) { symbol = symbolGeometry; transform = instanceTransform; }
        public GeometryElement GetInstanceGeometry() => symbol.GetTransformed(transform);
        /// <summary>
        /// An instance nested in a GeometryElement comes back unmoved, so GetTransformed leaves its
        /// geometry where it was, whereas Revit applies the transform to nested instances too.
        /// </summary>
        internal override GeometryObject Transformed(Transform t) => this;
    }
}
