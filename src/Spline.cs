using UnityEngine;
using System.Collections.Generic;

// Helper class for maths with splines and points
public class Spline : MonoBehaviour
{
    public class SplinePosition
    {
        public Vector3 pos;
        public Vector3 dir;
        // if a point is returned, index is the previous point of the spline
        public int index;
    }

    /// <summary>
    /// When true, UpdateRealPoints may repeat the first point at the end to close the loop.
    /// </summary>
    public bool closedSpline =false;

    /// <summary>
    /// Minimum distance between neighbouring sampled points in RealPoints.
    /// </summary>
    public float PointInterval = 10;
    
    public bool useRaycast = true;
    // list of points for manual spline definition in editor 
    public List<Vector3> Points = new List<Vector3>
{
    Vector3.zero,
    Vector3.forward * 10,
    Vector3.forward * 20,
    Vector3.forward * 30
};
    
    // points after the applied spline maths (used to check spline forward, side forces and in-between points for road meshes etc.)
    public List<Vector3> RealPoints = new List<Vector3>();
    public List<Vector3> Directions = new List<Vector3>();
    
    /// <summary>
    /// Pairs of inclusive RealPoints index ranges, read as start then end; an unpaired last entry
    /// is ignored.
    /// </summary>
    public List<int> NoGoPoints = new List<int>();

    /// <summary>
    /// Same pairing as NoGoPoints.
    /// </summary>
    public List<int> BoostPoints = new List<int>();

    /// <summary>
    /// GetPoint and GetPointWithIndex return this one shared object, so each call overwrites what
    /// an earlier caller holds.
    /// </summary>
    SplinePosition result = new SplinePosition();

    // determine Spline correction on turns or zigzag points. 
    // This variable prevents to correct spline to zero after no-go zone was passed in checkpoints.
    // Incase of cheating as correcting spline to zero, laps are counted immediatelly after passing the nogo zone.
    public int ValidateSplineIndex(int lastSplineIndex)
    {
        // An index inside a no-go range is moved back to one before the range start. Example:
        // range {20,30} and index 25 give 19.
        for (int i = 0; i < NoGoPoints.Count - 1; i += 2)
        {
            if (lastSplineIndex >= NoGoPoints[i] && lastSplineIndex <= NoGoPoints[i + 1])
            {
                return NoGoPoints[i] - 1;
            }
        }

        return lastSplineIndex;
    }

    public bool CheckForBoostPoint(int lastSplineIndex)
    {
        for (int i = 0; i < BoostPoints.Count - 1; i += 2)
        {
            if (lastSplineIndex >= BoostPoints[i] && lastSplineIndex <= BoostPoints[i + 1])
            {
                return true;
            }
        }
        return false;
    }

    public bool CheckIfNoGO (int index)
    {
        for (int i = 0; i < NoGoPoints.Count - 1; i += 2)
        {
            // Tests index - 1, so with range {20,30} the indices 21 to 31 count as no-go.
            if (index - 1 >= NoGoPoints[i] && index - 1 <= NoGoPoints[i + 1])
            {
                return true;
            }
        }
        return false;
    }
    // cobic bezier curve point from 4 cointrol points and t value
    public static Vector3 GetPoint(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
    {
        // t is clamped to [0,1], so values outside return the end points.
        t = Mathf.Clamp01(t);
        float oneMinusT = 1f - t;
        return
            oneMinusT * oneMinusT * oneMinusT * p0 +
            3f * oneMinusT * oneMinusT * t * p1 +
            3f * oneMinusT * t * t * p2 +
            t * t * t * p3;
    }

    // quadratic bezier curve point from 3 cointrol points and t value
    public static Vector3 GetPoint(Vector3 p0, Vector3 p1, Vector3 p2, float t)
    {
        t = Mathf.Clamp01(t);
        float oneMinusT = 1f - t;
        return
            oneMinusT * oneMinusT * p0 +

            2f * oneMinusT * t * p1 +
            t * t * p2;
    }

    // a method to return a point in a given line
    public static Vector3 GetPointInLine(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 AP = p - a;       //Vector from A to P   
        Vector3 AB = b - a;       //Vector from A to B  

        float magnitudeAB = AB.sqrMagnitude;     //Magnitude of AB vector (it's length squared)     
        // Projection parameter along AB: 0 at a, 1 at b. Example: a=(0,0,0), b=(10,0,0), p=(4,3,0)
        // gives 0.4 and returns (4,0,0).
        float distance = Vector3.Dot(AP, AB) / magnitudeAB;


        if (distance <= 0.0f)
        {
            return a;
        }
        else if (distance >= 1.0f)
        {
            return b;
        }

        return a + AB * distance;

    }

    // a method to return a point in a given line including distance t
    public static Vector3 GetPointInLine(Vector3 p, Vector3 a, Vector3 b, out float distance)
    {
        Vector3 AP = p - a;       //Vector from A to P   
        Vector3 AB = b - a;       //Vector from A to B  

        float magnitudeAB = AB.sqrMagnitude;     //Magnitude of AB vector (it's length squared)     
        // The out distance is not clamped, so it can fall below 0 or above 1 while the returned
        // point is clamped.
        distance = Vector3.Dot(AP, AB) / magnitudeAB;


        if (distance <= 0.0f)
        {
            return a;
        }
        else if (distance >= 1.0f)
        {
            return b;
        }

        return a + AB * distance;

    }

    // adds a point to the list in editor in a manual manner (widthout the raycast)
    public void AddPoint(Vector3 p)
    {
        // add the point to the correct position on the points list
        if (Points.Count > 1)
        {
            // Inserts p beside the closest existing point. It goes after that point if p lies
            // ahead along the local segment direction, otherwise before it.
            int ClosestPointIndex = -1;
            for (int i = 0; i < Points.Count; ++i)
            {
                if (ClosestPointIndex == -1 || Vector3.Distance(Points[i], p) < Vector3.Distance(Points[ClosestPointIndex], p))
                {
                    ClosestPointIndex = i;
                }
            }

            // At index 0 the first segment gives the direction. Otherwise the segment from the
            // point before the closest one is used.
            int first = Mathf.Clamp(ClosestPointIndex - 1, 0, Points.Count - 1);
            int second = first + 1;

            Vector3 forward = (Points[second] - Points[first]).normalized;

            if (Vector3.Dot(p - Points[ClosestPointIndex], forward) >= 0)
            {
                Points.Insert(ClosestPointIndex + 1, p);
            }
            else
            {
                Points.Insert(ClosestPointIndex, p);

            }
        }
        else
        {
            // With one point or none, p is simply appended.
            Points.Add(p);
        }
    }
    // samples the control points into real points and directions
    public void UpdateRealPoints()
    {
        // Control points form chained cubic segments sharing endpoints: 0-3, 3-6, and so on.
        // Points after the last multiple of 3 are not sampled. At least two points are needed,
        // because Points[1] is read.
        RealPoints.Clear();
        Directions.Clear();

        if (Points.Count > 0)
        {
            // getting first position and initiating the first direction and position(the first and the last point always remain the same)
            Vector3 prevPos = Points[0];
            RealPoints.Add(prevPos);
            Directions.Add((Points[1] - Points[0]).normalized);

            // iterating points to get directions
            for (int j = 3; j < Points.Count; j += 3)
            {
                // curve distance for better spline accuracy estimation
                Vector3 diffj = Points[j] - Points[j - 3];
                float distj = diffj.magnitude;

                // Ten samples per unit of chord length. Example: segment ends 10 apart give 100
                // steps.
                int t_steps = (int)(distj * 10);

                float recipS = 1.0f / t_steps;

                // iterating cubic curve in the given range of control points and setting point interval
                for (int i = 0; i <= t_steps; ++i)
                {
                    float t = Mathf.Clamp01(i * recipS);
                    
                    Vector3 pos = GetPoint(Points[j - 3], Points[j - 2], Points[j - 1], Points[j], t);
                    // using pointinterval variable to add only points in distance equal or greater than specified
                    if (Vector3.Distance(prevPos, pos) >= PointInterval)
                    {
                        if(Vector3.Distance(prevPos, pos) > 50)
                        {
                            Debug.LogError("UpdateRealPoints");
                        }
                        Directions.Add((pos - prevPos).normalized);
                        RealPoints.Add(pos);
                        prevPos = pos;
                    }
                }
                
            }

            // Closes the loop by repeating the first point and direction when the end is already
            // within PointInterval of the start.
            if (closedSpline && Vector3.Distance(RealPoints[RealPoints.Count - 1], RealPoints[0]) < PointInterval)
            {
                RealPoints.Add(RealPoints[0]);
                Directions.Add(Directions[0]);
            }
        }
    }

    public void ClearRealPoints()
    {
        RealPoints.Clear();
    }
	
    /// <summary>
    /// p is in world space. Checks limit points from startIndex, wrapping to 0; a limit of 0 or
    /// less checks all points.
    /// </summary>
    public int GetClosestIndex(Vector3 p, int startIndex = 0, int limit = 10)
    {
        if(limit <= 0)
        {
            limit = RealPoints.Count;
        }
        int indexClosest = 0;

        p = transform.InverseTransformPoint(p);


        float lowestSqrMagnitude = Mathf.Infinity;
        int indexes = Mathf.Clamp(limit, 1, RealPoints.Count);
        float sqrMagnitude;

        for (int i = startIndex; indexes > 0; --indexes, ++i)
        {
            if (i >= RealPoints.Count)
            {
                i = 0;
            }

            sqrMagnitude = (p - RealPoints[i]).sqrMagnitude;

            if (sqrMagnitude < lowestSqrMagnitude)
            {
                lowestSqrMagnitude = sqrMagnitude;
                indexClosest = i;
            }
        }
		
        return indexClosest;				
    }


    /// <summary>
    /// t maps to RealPoints by index, not by arc length. Example: 11 points and t=0.25 give 2.5,
    /// halfway between points 2 and 3, with index 2. Returns null when there are no points.
    /// </summary>
    public SplinePosition GetPoint(float t, bool localPosition = false )
    {
        if(RealPoints.Count > 0)
        {
            if(RealPoints.Count == 1)
            {
                result.pos = RealPoints[0];
                result.dir = Directions[0];
                result.index = 0;
            }
            else
            {
                if (t >= 1)
                {
                    return GetPointWithIndex(RealPoints.Count - 1, localPosition);
                }
                else if (t <= 0)
                {
                    return GetPointWithIndex(0, localPosition);
                }
                else
                {
                    float realIndex = t * (RealPoints.Count - 1);
                    int floorIndex = (int)realIndex;
                    float lerpStep = realIndex - floorIndex;

                    int nextIndex = Mathf.Clamp(floorIndex + 1, 0, RealPoints.Count - 1);

                    result.pos = Vector3.Lerp(RealPoints[nextIndex-1], RealPoints[nextIndex], lerpStep);

                    result.dir = Vector3.Lerp(Directions[nextIndex - 1], Directions[nextIndex], lerpStep).normalized;

                    result.index = floorIndex;
                }
            }
            // Results are in world space unless localPosition is set.
            if (!localPosition)
            {
                result.pos = transform.TransformPoint(result.pos);
                result.dir = transform.TransformDirection(result.dir);
            }
            return result;
        }


        return null;
    }


    public SplinePosition GetPointWithIndex(int index, bool localPosition = false)
    {
        index = Mathf.Clamp(index, 0, RealPoints.Count-1);
        result.pos = GetPosition(index, localPosition);
        result.dir = GetDirection(index, localPosition);
        result.index = index;
        
        return result;
    }

    public Vector3 GetDirection(int index, bool localPosition = false)
    {
        index = Mathf.Clamp(index, 0, RealPoints.Count-1);
        if (localPosition)
        {
            return Directions[index];
        }
        else
        {
            return transform.TransformDirection(Directions[index]);
        }
    }

    public Vector3 GetPosition(int index, bool localPosition = false)
    {
        index = Mathf.Clamp(index, 0, RealPoints.Count-1);
        if (localPosition)
        {
            return RealPoints[index];
        }
        else
        {
            return transform.TransformPoint(RealPoints[index]);
        }
    }

    /// <summary>
    /// Wraps at most once. Example: 10 points, i=8, add=3 gives 1. Larger steps are not reduced
    /// further.
    /// </summary>
    public int NextRealPoint(int i, int add)
    {
        i += add;
        if(i > RealPoints.Count-1)
        {
            i -= RealPoints.Count;
        }
        else if (i < 0)
        {
            i += RealPoints.Count;
        }
        return i;
    }


    /// <summary>
    /// Same wrap as NextRealPoint, over the control points.
    /// </summary>
    public int NextPoint(int i, int add)
    {
        i += add;
        if (i > Points.Count - 1)
        {
            i -= Points.Count;
        }
        else if (i < 0)
        {
            i += Points.Count;
        }
        return i;
    }
}
