using UnityEngine;
using System.Collections.Generic;

    /// <summary>
    /// Ear-clipping triangulation of a polygon given as an ordered contour of points.
    /// </summary>
    public static class Triangulator
    {
        /// <summary>
        /// Shoelace formula; a positive result means counter-clockwise. Example:
        /// (0,0),(1,0),(1,1),(0,1) gives 1.
        /// </summary>
        private static float Area (List<Vector2> contour) {
            // computes the surface area of a polygon
            int n = contour.Count;
            float A = 0.0f;
            for(int p = n-1, q = 0; q < n; p = q++)
            {
                A += contour[p].x * contour[q].y - contour[q].x * contour[p].y;
            }
            return A*0.5f;
        }
        
        /// <summary>
        /// Assumes ABC is counter-clockwise. Points on an edge count as inside, because each cross
        /// product only has to be non-negative.
        /// </summary>
        private static bool InsideTriangle (float Ax, float Ay ,
                                    float Bx, float By,
                                    float Cx, float Cy,
                                    float Px, float Py)
        // tests if a point is inside a triangle
        {
            float ax = Cx - Bx;  float ay = Cy - By;
            float bx = Ax - Cx;  float by = Ay - Cy;
            float cx = Bx - Ax;  float cy = By - Ay;
            float apx= Px - Ax;  float apy= Py - Ay;
            float bpx= Px - Bx;  float bpy= Py - By;
            float cpx= Px - Cx;  float cpy= Py - Cy;

            float aCROSSbp = ax * bpy - ay * bpx;
            float cCROSSap = cx * apy - cy * apx;
            float bCROSScp = bx * cpy - by * cpx;
             
            return  (aCROSSbp >= 0.0f) && (bCROSScp >= 0.0f) && (cCROSSap >= 0.0f);
        }
        
        private static bool Snip (List<Vector2> contour, int u, int v, int w, int n, int[] V)
        {
            int p;
            float Ax, Ay, Bx, By, Cx, Cy, Px, Py;
            
            Ax = contour[V[u]].x;
            Ay = contour[V[u]].y;
             
            Bx = contour[V[v]].x;
            By = contour[V[v]].y;
             
            Cx = contour[V[w]].x;
            Cy = contour[V[w]].y;
             
            // Rejects clockwise and near-collinear corners, so only convex ears are clipped.
            if (Mathf.Epsilon > (((Bx-Ax)*(Cy-Ay)) - ((By-Ay)*(Cx-Ax))) )
                return false;
             
            // An ear may be clipped only if no other remaining vertex lies inside it.
            for (p=0;p<n;p++)
            {
                if( (p == u) || (p == v) || (p == w) )
                    continue;
                Px = contour[V[p]].x;
                Py = contour[V[p]].y;
                if (InsideTriangle(Ax,Ay,Bx,By,Cx,Cy,Px,Py))
                    return false;
            }
             
            return true;
        }
        
        /// <summary>
        /// Returns indices into the original contour, three per triangle. Fewer than three points
        /// gives an empty list.
        /// </summary>
        public static List<int> Process(List<Vector2> contour)
        /* contour is a Polygon, list of vectors forming a polygon, must contain more than two vectors
        result contains a list of indices forming triangles*/
        {
            /* allocate and initialize list of Vertices in polygon */
            List<int> result = new List<int>();

            int n = contour.Count;
            if (n < 3)
                return result;
     
            // V maps positions in the shrinking polygon to contour indices. It is ordered so the
            // walk is always counter-clockwise.
            int[] V = new int[n];
     
            /* we want a counter-clockwise polygon in V */
     
            if (0.0f < Area(contour))
                for (int v=0; v<n; v++)
                    V[v] = v;
            else
                for(int v=0; v<n; v++)
                    V[v] = (n - 1) - v;
     
            int nv = n;
     
            /*  remove nv-2 Vertices, creating 1 triangle every time */
            int count = 2 * nv;   /* error detection */
     
            // Each pass tests the ear centred on the vertex after v. Count allows about two full
            // sweeps without a clip before giving up.
            for(int m = 0, v = nv - 1; nv > 2; )
            {
                /* if we loop, it is probably a non-simple polygon */
                if (0 >= (count--))
                {
                    //** Triangulate: ERROR - probable bad polygon!
                    Debug.Log("error, bad polygon");
                    // The triangles found so far are still returned.
                    return result;
                }
     
                /* three consecutive vertices in current polygon, <u,v,w> */
                int u = v; if (nv <= u) u = 0;     /* previous */
                v = u + 1; if (nv <= v) v = 0;     /* new v    */
                int w = v + 1; if (nv <= w) w = 0;     /* next     */
     
                if (Snip(contour, u, v, w, nv, V))
                {
                    /* true names of the vertices */
                    int a = V[u];
                    int b = V[v];
                    int c = V[w];
                    
                    /* output Triangle */
                    result.Add( a );
                    result.Add( b );
                    result.Add( c );
             
                    m++;
             
                    /* remove v from remaining polygon */
                    for(int s=v,t=v+1;t<nv;s++,t++) V[s] = V[t]; nv--;
                     
                    /* resest error detection counter */
                    count = 2 * nv;
                }
            }
            
            return result;
        }
    }
