// Stand-in for the Triangle.NET triangulation plug-in (plain .NET replacement; constrained triangulation that adds no points).
using System;
using System.Collections.Generic;
using TriangleNet.Data;
using TriangleNet.Geometry;

namespace TriangleNet.Geometry {
	public class Point {
		public double X, Y;

		public Point(double x, double y) {
			X = x;
			Y = y;
		}
	}

	public class InputGeometry {
		internal List<Point> points;
		internal List<int> segments = new List<int>();
		internal List<Point> holes = new List<Point>();

		public InputGeometry(int capacity) {
			points = new List<Point>(capacity);
		}

		public void AddPoint(double x, double y) {
			points.Add(new Point(x, y));
		}

		public void AddSegment(int p0, int p1) {
			segments.Add(p0);
			segments.Add(p1);
		}

		public void AddHole(double x, double y) {
			holes.Add(new Point(x, y));
		}
	}
}

namespace TriangleNet.Data {
	public class Vertex : Point {
		public int id;

		public Vertex(double x, double y, int id) : base(x, y) {
			this.id = id;
		}
	}

	// P0, P1, P2 are vertex ids (input order), counter-clockwise.
	public class Triangle {
		public int P0, P1, P2;

		public Triangle(int p0, int p1, int p2) {
			P0 = p0;
			P1 = p1;
			P2 = p2;
		}
	}
}

namespace TriangleNet {
	// Delaunay triangulation (Bowyer-Watson inside a super-triangle), segments forced in by edge flips,
	// then triangles outside the outer segments and inside hole seeds removed by flooding across non-segment edges.
	public class Mesh {
		public List<Vertex> vertices = new List<Vertex>();
		List<Triangle> triangles = new List<Triangle>();

		public ICollection<Triangle> Triangles { get { return triangles; } }

		int n;
		double[] x, y;
		int[] canon;
		List<int[]> tris;
		Dictionary<long, int> edges;
		HashSet<long> fixedEdges;

		public void Triangulate(InputGeometry input) {
			n = input.points.Count;
			vertices.Clear();
			triangles.Clear();
			x = new double[n + 3];
			y = new double[n + 3];
			canon = new int[n];
			tris = new List<int[]>();
			edges = new Dictionary<long, int>();
			fixedEdges = new HashSet<long>();
			// Empty input gives an empty mesh here, whereas Triangle.NET throws when given fewer
			// than three input points.
			if (n == 0) return;
			double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
			for (int i = 0; i < n; i++) {
				Point p = input.points[i];
				vertices.Add(new Vertex(p.X, p.Y, i));
				x[i] = p.X;
				y[i] = p.Y;
				minX = Math.Min(minX, p.X);
				minY = Math.Min(minY, p.Y);
				maxX = Math.Max(maxX, p.X);
				maxY = Math.Max(maxY, p.Y);
			}
			double d = Math.Max(maxX - minX, maxY - minY) + 1, cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
			x[n] = cx - 20 * d; y[n] = cy - 10 * d;
			x[n + 1] = cx + 20 * d; y[n + 1] = cy - 10 * d;
			x[n + 2] = cx; y[n + 2] = cy + 20 * d;
			AddTri(n, n + 1, n + 2);

			// Repeated points are triangulated once; their segments use the first copy.
			Dictionary<(double, double), int> seen = new Dictionary<(double, double), int>();
			for (int i = 0; i < n; i++) {
				if (seen.TryGetValue((x[i], y[i]), out canon[i])) continue;
				seen[(x[i], y[i])] = canon[i] = i;
				Insert(i);
			}
			for (int s = 0; s + 1 < input.segments.Count; s += 2) {
				Enforce(canon[input.segments[s]], canon[input.segments[s + 1]]);
			}

			Stack<int> carve = new Stack<int>();
			for (int t = 0; t < tris.Count; t++) {
				if (tris[t] != null && (tris[t][0] >= n || tris[t][1] >= n || tris[t][2] >= n)) carve.Push(t);
			}
			Flood(carve);
			foreach (Point h in input.holes) {
				double inside;
				int t = Locate(h.X, h.Y, out inside);
				if (inside < 0) continue;
				carve.Push(t);
				Flood(carve);
			}
			foreach (int[] t in tris) {
				if (t != null) triangles.Add(new Triangle(t[0], t[1], t[2]));
			}
		}

		static long Key(int a, int b) {
			return ((long)a << 32) | (uint)b;
		}

		void AddTri(int a, int b, int c) {
			int t = tris.Count;
			tris.Add(new int[] { a, b, c });
			edges[Key(a, b)] = t;
			edges[Key(b, c)] = t;
			edges[Key(c, a)] = t;
		}

		void RemoveTri(int t) {
			int[] v = tris[t];
			for (int k = 0; k < 3; k++) edges.Remove(Key(v[k], v[(k + 1) % 3]));
			tris[t] = null;
		}

		double Orient(int a, int b, int c) {
			return Orient(x[a], y[a], x[b], y[b], x[c], y[c]);
		}

		static double Orient(double ax, double ay, double bx, double by, double cx, double cy) {
			return (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
		}

		// Positive when d lies inside the circumcircle of the counter-clockwise triangle t.
		double InCircle(int[] t, int d) {
			double adx = x[t[0]] - x[d], ady = y[t[0]] - y[d];
			double bdx = x[t[1]] - x[d], bdy = y[t[1]] - y[d];
			double cdx = x[t[2]] - x[d], cdy = y[t[2]] - y[d];
			return (adx * adx + ady * ady) * (bdx * cdy - cdx * bdy)
				+ (bdx * bdx + bdy * bdy) * (cdx * ady - adx * cdy)
				+ (cdx * cdx + cdy * cdy) * (adx * bdy - bdx * ady);
		}

		// The live triangle that best contains (px, py); inside >= 0 when the point is in it or on its edge.
		int Locate(double px, double py, out double inside) {
			int best = -1;
			inside = double.MinValue;
			for (int t = 0; t < tris.Count; t++) {
				int[] v = tris[t];
				if (v == null) continue;
				double m = Math.Min(Orient(x[v[0]], y[v[0]], x[v[1]], y[v[1]], px, py),
					Math.Min(Orient(x[v[1]], y[v[1]], x[v[2]], y[v[2]], px, py), Orient(x[v[2]], y[v[2]], x[v[0]], y[v[0]], px, py)));
				if (m > inside) {
					inside = m;
					best = t;
				}
			}
			return best;
		}

		// Walks from the newest triangle toward p; falls back to a full search.
		int Walk(int p) {
			int t = tris.Count - 1;
			for (int steps = 0; steps < tris.Count; steps++) {
				int[] v = tris[t];
				int next = -1;
				for (int k = 0; k < 3 && next < 0; k++) {
					if (Orient(v[k], v[(k + 1) % 3], p) < 0 && !edges.TryGetValue(Key(v[(k + 1) % 3], v[k]), out next)) next = -1;
				}
				if (next < 0) return t;
				t = next;
			}
			double inside;
			return Locate(x[p], y[p], out inside);
		}

		void Insert(int p) {
			int start = Walk(p);
			HashSet<int> cavity = new HashSet<int> { start };
			Stack<int> stack = new Stack<int>();
			stack.Push(start);
			while (stack.Count > 0) {
				int[] v = tris[stack.Pop()];
				for (int k = 0; k < 3; k++) {
					int nb;
					if (edges.TryGetValue(Key(v[(k + 1) % 3], v[k]), out nb) && !cavity.Contains(nb) && InCircle(tris[nb], p) > 0) {
						cavity.Add(nb);
						stack.Push(nb);
					}
				}
			}
			// Grow the cavity until every rim edge sees p on its left, so the new fan is valid.
			List<int> rim = new List<int>(), grow = new List<int>();
			do {
				foreach (int g in grow) cavity.Add(g);
				rim.Clear();
				grow.Clear();
				foreach (int c in cavity) {
					int[] v = tris[c];
					for (int k = 0; k < 3; k++) {
						int a = v[k], b = v[(k + 1) % 3], nb;
						bool has = edges.TryGetValue(Key(b, a), out nb);
						if (has && cavity.Contains(nb)) continue;
						if (has && Orient(a, b, p) <= 0) grow.Add(nb);
						else { rim.Add(a); rim.Add(b); }
					}
				}
			} while (grow.Count > 0);
			foreach (int c in cavity) RemoveTri(c);
			for (int i = 0; i < rim.Count; i += 2) AddTri(rim[i], rim[i + 1], p);
		}

		bool Crosses(int a, int b, int u, int v) {
			if (u == a || u == b || v == a || v == b) return false;
			return Math.Sign(Orient(a, b, u)) * Math.Sign(Orient(a, b, v)) < 0
				&& Math.Sign(Orient(u, v, a)) * Math.Sign(Orient(u, v, b)) < 0;
		}

		int Third(int t, int u, int v) {
			int[] p = tris[t];
			return p[0] != u && p[0] != v ? p[0] : p[1] != u && p[1] != v ? p[1] : p[2];
		}

		void Enforce(int a, int b) {
			if (a == b || edges.ContainsKey(Key(a, b)) || edges.ContainsKey(Key(b, a))) {
				fixedEdges.Add(Key(a, b));
				fixedEdges.Add(Key(b, a));
				return;
			}
			// A vertex lying on the segment splits it in two.
			for (int w = 0; w < n; w++) {
				if (canon[w] == w && w != a && w != b && Orient(a, b, w) == 0
					&& (x[w] - x[a]) * (x[w] - x[b]) + (y[w] - y[a]) * (y[w] - y[b]) < 0) {
					Enforce(a, w);
					Enforce(w, b);
					return;
				}
			}
			fixedEdges.Add(Key(a, b));
			fixedEdges.Add(Key(b, a));
			Queue<long> cross = new Queue<long>();
			foreach (int[] t in tris) {
				if (t == null) continue;
				for (int k = 0; k < 3; k++) {
					int u = t[k], v = t[(k + 1) % 3];
					if (u < v && Crosses(a, b, u, v)) cross.Enqueue(Key(u, v));
				}
			}
			// Flip crossing edges whose two triangles form a convex quad; retry the others later.
			for (int guard = 0; cross.Count > 0 && guard < 1000000; guard++) {
				long e = cross.Dequeue();
				int u = (int)(e >> 32), v = (int)(uint)e;
				int t1 = edges[Key(u, v)], t2 = edges[Key(v, u)];
				int p = Third(t1, u, v), q = Third(t2, u, v);
				if (Orient(u, q, p) > 0 && Orient(v, p, q) > 0) {
					RemoveTri(t1);
					RemoveTri(t2);
					AddTri(u, q, p);
					AddTri(v, p, q);
					if (Crosses(a, b, p, q)) cross.Enqueue(Key(p, q));
				} else {
					cross.Enqueue(e);
				}
			}
		}

		void Flood(Stack<int> stack) {
			while (stack.Count > 0) {
				int t = stack.Pop();
				int[] v = tris[t];
				if (v == null) continue;
				RemoveTri(t);
				for (int k = 0; k < 3; k++) {
					int a = v[k], b = v[(k + 1) % 3], nb;
					if (!fixedEdges.Contains(Key(a, b)) && edges.TryGetValue(Key(b, a), out nb)) stack.Push(nb);
				}
			}
		}
	}
}
