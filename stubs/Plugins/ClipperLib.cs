// Stand-in for the ClipperLib polygon clipping plug-in (plain .NET replacement; hands the work to the Clipper2 package).
using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace ClipperLib {
	public struct IntPoint {
		public long X, Y;

		public IntPoint(long X, long Y) {
			this.X = X;
			this.Y = Y;
		}
	}

	public enum PolyType { ptSubject, ptClip }
	public enum ClipType { ctIntersection, ctUnion, ctDifference, ctXor }
	public enum PolyFillType { pftEvenOdd, pftNonZero, pftPositive, pftNegative }

	public class Clipper {
		Clipper64 clipper = new Clipper64();

		// Option bits as in the old API: 1 reverses the output, 4 keeps collinear points.
		public Clipper(int initOptions = 0) {
			clipper.ReverseSolution = (initOptions & 1) != 0;
			clipper.PreserveCollinear = (initOptions & 4) != 0;
		}

		public void AddPaths(List<List<IntPoint>> paths, PolyType polyType, bool closed) {
			Paths64 ps = new Paths64(paths.Count);
			foreach (List<IntPoint> path in paths) {
				Path64 p = new Path64(path.Count);
				foreach (IntPoint pt in path) p.Add(new Point64(pt.X, pt.Y));
				ps.Add(p);
			}
			if (polyType == PolyType.ptClip) clipper.AddClip(ps);
			else if (closed) clipper.AddSubject(ps);
			else clipper.AddOpenSubject(ps);
		}

		// Clipper2 takes one fill rule for both path sets; the subject's is used (callers pass the same for both).
		// Paths come back largest area first, so path 0 is the main outer boundary.
		public bool Execute(ClipType clipType, List<List<IntPoint>> solution, PolyFillType subjFillType, PolyFillType clipFillType) {
			Paths64 closed = new Paths64(), open = new Paths64();
			bool ok = clipper.Execute((Clipper2Lib.ClipType)((int)clipType + 1), (FillRule)(int)subjFillType, closed, open);
			closed.Sort((a, b) => Math.Abs(Clipper2Lib.Clipper.Area(b)).CompareTo(Math.Abs(Clipper2Lib.Clipper.Area(a))));
			closed.AddRange(open);
			solution.Clear();
			foreach (Path64 p in closed) {
				List<IntPoint> path = new List<IntPoint>(p.Count);
				foreach (Point64 pt in p) path.Add(new IntPoint(pt.X, pt.Y));
				solution.Add(path);
			}
			return ok;
		}
	}
}
