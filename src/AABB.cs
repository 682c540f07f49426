using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Axis-aligned bounds of a 2D point set.
/// </summary>
class AABB : object {
    public float minX;
    public float maxX;
    public float minY;
    public float maxY;

    public AABB() {
    }

    /// <summary>
    /// The list must hold at least one point or indexing throws.
    /// </summary>
    public void Calculate(List<Vector2> points) {
        var p = points[0];
        minX = p.x;
        maxX = p.x;
        minY = p.y;
        maxY = p.y;
        for (int i = 0; i < points.Count; i++) {
            p = points[i];
            if (p.x < minX) {
                minX = p.x;
            } 
            if (p.x > maxX) {
                maxX = p.x;
            }
            if (p.y < minY) {
                minY = p.y;
            } 
            if (p.y > maxY) {
                maxY = p.y;
            }
        }
    }

    public Vector2 GetCenter() {
        return new Vector2((minX + maxX ) / 2.0f, (minY + maxY) / 2.0f);
    }

    /// <summary>
    /// Requires strict enclosure by the given box on all four sides; touching edges return false.
    /// </summary>
    public bool FitsInside(AABB box) {
        // checks if we fit completely inside given aabb
        if (box.minX < minX && box.maxX > maxX && box.minY < minY && box.maxY > maxY) {
            return true;
        }
        return false;
    }
}
