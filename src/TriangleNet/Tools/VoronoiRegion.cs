/*
 * Holds one cell of a Voronoi diagram: the generating vertex, whose id becomes the region id, and
 * the points that outline the cell. Points are kept in the order Add is called. A region starts
 * out bounded until a caller sets Bounded to false.
 */
namespace TriangleNet.Tools {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using TriangleNet.Data;
    using TriangleNet.Geometry;


    /// <summary>
    /// Represents a region of <see cref="VoronoiBase">Voronoi diagram</see>.
    /// </summary>
    public class VoronoiRegion {

        // List of points forming the voronoi region

        int id;

        Point generator;
        /// <summary>
        /// Vertices hands out this same list, so changes made through that property change the
        /// region.
        /// </summary>
        List<Point> vertices;

        bool bounded;

        public VoronoiRegion(Vertex generator) {
            this.id = generator.id;
            this.generator = generator;

            this.vertices = new List<Point>();
            this.bounded = true;

        }

        public int ID { get { return id; } }

        public Point Generator { get { return generator; } }

        public ICollection<Point> Vertices { get { return vertices; } }

        public bool Bounded {
            get { return this.bounded; }
            set { this.bounded = value; }
        }

        public void Add(Point point) {
            vertices.Add(point);
        }

        public void Add(List<Point> points) {
            vertices.AddRange(points);
        }

        public override string ToString() {
            // Prints only the id, for example "R-ID 7".
            return String.Format("R-ID {0}", this.id);
        }
    }
}
