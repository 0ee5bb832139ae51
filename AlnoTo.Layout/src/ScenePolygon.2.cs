/*
 * Wraps a list of at least three vertices and an optional tag, and derives the polygon's plane
 * once at construction with Newell's method. The method sums edge cross terms, which tolerates
 * concave or slightly non-planar outlines.
 */
using System;
using System.Collections.Generic;

namespace AlnoTo.Layout;

public sealed class ScenePolygon
{
    public IReadOnlyList<ScenePoint3> Vertices { get; }

    public ScenePlane Plane { get; }

    public object? Tag { get; }

    public ScenePolygon(IReadOnlyList<ScenePoint3> vertices, object? tag = null)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        if (vertices.Count < 3)
            throw new ArgumentException("Ein Vieleck braucht mindestens drei Eckpunkte.", nameof(vertices));
        // The list is kept by reference, while Plane is fixed here, so later changes to the list
        // do not update Plane.
        Vertices = vertices;
        Tag = tag;
        Plane = ComputeNewellPlane(vertices);
    }

    private static ScenePlane ComputeNewellPlane(IReadOnlyList<ScenePoint3> v)
    {
        double nx = 0, ny = 0, nz = 0;
        double cx = 0, cy = 0, cz = 0;
        int n = v.Count;

        for (int i = 0; i < n; i++)
        {
            var a = v[i];
            // The modulo closes the loop: for n=3, the vertex at i=2 pairs with the one at index
            // 0.
            var b = v[(i + 1) % n];
            nx += (a.Y - b.Y) * (a.Z + b.Z);
            ny += (a.Z - b.Z) * (a.X + b.X);
            nz += (a.X - b.X) * (a.Y + b.Y);
            cx += a.X; cy += a.Y; cz += a.Z;
        }

        // The vertex average anchors the plane.
        var point = new ScenePoint3(cx / n, cy / n, cz / n);
        return new ScenePlane(nx, ny, nz, point);
    }
}
