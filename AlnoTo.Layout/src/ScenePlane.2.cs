/*
 * Stores a plane as a unit normal plus offset D, so SignedDistance returns Nx*x + Ny*y + Nz*z + D:
 * zero on the plane, positive on the normal's side. Flipped negates all four values to swap the
 * sides.
 */
using System;

namespace AlnoTo.Layout;

public readonly struct ScenePlane
{
    public double Nx { get; }
    public double Ny { get; }
    public double Nz { get; }
    public double D { get; }

    public ScenePlane(double nx, double ny, double nz, ScenePoint3 pointOnPlane)
    {
        var len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        // A normal shorter than 1e-12 cannot be normalized, so the plane falls back to z =
        // pointOnPlane.Z.
        if (len < 1e-12)
        {
            Nx = 0; Ny = 0; Nz = 1;
            D = -pointOnPlane.Z;
            return;
        }
        Nx = nx / len;
        Ny = ny / len;
        Nz = nz / len;
        D = -(Nx * pointOnPlane.X + Ny * pointOnPlane.Y + Nz * pointOnPlane.Z);
    }

    private ScenePlane(double nx, double ny, double nz, double d)
    {
        Nx = nx; Ny = ny; Nz = nz; D = d;
    }

    public double SignedDistance(ScenePoint3 p)
        => Nx * p.X + Ny * p.Y + Nz * p.Z + D;

    public ScenePlane Flipped() => new(-Nx, -Ny, -Nz, -D);
}
