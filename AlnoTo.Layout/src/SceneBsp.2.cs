using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout;

/// <summary>
/// Back-to-front ordering of a flat polygon soup by <b>BSP tree</b>: the Fuchs/Kedem/Naylor
/// splitting partition, built from the soup and traversed for a viewpoint with a single
/// signed-distance test per node. A node's polygons are emitted in anchor-plane order relative
/// to the viewer, which is what makes concave solids repaint correctly.
/// </summary>
/// <remarks>
/// Why not just sort centroids: a centroid sort mis-orders any two faces that share
/// an XY footprint at different heights. The BSP never asks a question in XY: every
/// comparison is a plane's signed distance.
/// </remarks>
public static class SceneBsp
{
    /// <summary>Plane side tolerance in 3-D units: polygons whose vertices all lie
    /// within this distance of an anchor's plane are treated as coplanar. Coplanar
    /// polygons never split; they go to the front or back by whether their normal
    /// agrees with the anchor's.</summary>
    private const double DefaultTolerance = 1e-6;

    /// <summary>
    /// Clips <paramref name="polygon"/> against <paramref name="plane"/> (Sutherland–Hodgman, two
    /// pieces): returns the <c>front</c> piece (vertices with signed distance ≥ −<paramref name="tolerance"/>)
    /// and the <c>back</c> piece (vertices with signed distance ≤ +<paramref name="tolerance"/>).
    /// Either side is <c>null</c> when it would hold fewer than three vertices after clipping.
    /// </summary>
    /// <remarks>
    /// The tolerance defines a tiny "coplanar" band around the plane: a polygon whose every
    /// vertex lands inside the band stays whole and is classified by its own normal against
    /// the plane's. A genuine split needs at least one vertex clearly on each side
    /// (distance &gt; +<paramref name="tolerance"/> and &lt; −<paramref name="tolerance"/>);
    /// edges crossing the plane get a vertex interpolated <i>onto</i> the plane so both halves share
    /// that exact point and their silhouettes stay watertight.
    /// </remarks>
    public static (ScenePolygon? Front, ScenePolygon? Back) Split(
        ScenePolygon polygon, ScenePlane plane, double tolerance = DefaultTolerance)
    {
        System.ArgumentNullException.ThrowIfNull(polygon);
        var vertices = polygon.Vertices;
        int count = vertices.Count;
        var signed = new double[count];
        int frontCount = 0, backCount = 0;
        for (int index = 0; index < count; index++)
        {
            signed[index] = plane.SignedDistance(vertices[index]);
            if (signed[index] > tolerance)
            {
                frontCount++;
            }
            else if (signed[index] < -tolerance)
            {
                backCount++;
            }
        }

        // Whole polygon within the coplanar band, or entirely on one side: no split.
        // A coplanar face whose normal agrees with the plane's goes to the front.
        if (frontCount == 0 && backCount == 0)
        {
            // A coplanar face goes to the side its normal agrees with. A face lying in the plane
            // but facing the opposite way goes to the back.
            double dot = polygon.Plane.Nx * plane.Nx + polygon.Plane.Ny * plane.Ny + polygon.Plane.Nz * plane.Nz;
            return dot >= 0 ? (polygon, null) : (null, polygon);
        }

        // No vertex is clearly behind and some are in front, with the rest in the band. The
        // polygon stays whole on the front side.
        if (backCount == 0)
        {
            return (polygon, null);
        }

        if (frontCount == 0)
        {
            return (null, polygon);
        }

        var front = new List<ScenePoint3>(count + 1);
        var back = new List<ScenePoint3>(count + 1);
        for (int index = 0; index < count; index++)
        {
            var current = vertices[index];
            double currentSigned = signed[index];
            var next = vertices[(index + 1) % count];
            double nextSigned = signed[(index + 1) % count];

            // A vertex inside the coplanar band joins both pieces.
            if (currentSigned >= -tolerance)
            {
                front.Add(current);
            }

            if (currentSigned <= tolerance)
            {
                back.Add(current);
            }

            bool currentClear = currentSigned > tolerance, currentBack = currentSigned < -tolerance;
            bool nextClear = nextSigned > tolerance, nextBack = nextSigned < -tolerance;
            // A vertex is interpolated only when an edge runs from clearly in front to clearly
            // behind. An edge that ends inside the band adds nothing, because that vertex already
            // joined both pieces.
            if ((currentClear && nextBack) || (currentBack && nextClear))
            {
                // On-plane interpolant: the same point is added to both halves, so they join watertight there.
                double u = currentSigned / (currentSigned - nextSigned);
                var onPlane = ScenePoint3.Lerp(current, next, u);
                front.Add(onPlane);
                back.Add(onPlane);
            }
        }

        // Both pieces keep the source Tag, so fragments can be traced back to their face.
        ScenePolygon? frontPiece = front.Count >= 3 ? new ScenePolygon(front, polygon.Tag) : null;
        ScenePolygon? backPiece = back.Count >= 3 ? new ScenePolygon(back, polygon.Tag) : null;
        return (frontPiece, backPiece);
    }

    /// <summary>Orders <paramref name="polygons"/> back-to-front for a viewer sitting at <paramref name="viewer"/>.</summary>
    /// <param name="polygons">A flat soup of polygons (the scene's faces).</param>
    /// <param name="viewer">The eye point.</param>
    /// <param name="tolerance">Coplanarity band passed to <see cref="Split"/>.</param>
    /// <returns>The polygons, split where needed, in the order they should be drawn.</returns>
    public static IReadOnlyList<ScenePolygon> BackToFront(
        IReadOnlyList<ScenePolygon> polygons, ScenePoint3 viewer, double tolerance = DefaultTolerance)
    {
        System.ArgumentNullException.ThrowIfNull(polygons);
        Node? root = Build(polygons.ToList(), tolerance);
        var order = new List<ScenePolygon>();
        Traverse(root, viewer, order);
        return order;
    }

    /// <summary>
    /// Builds the binary space partition: the first polygon becomes a node's anchor, every
    /// other polygon is split at its plane and routed into the front- or back-half list for
    /// the respective subtree.
    /// </summary>
    private static Node? Build(List<ScenePolygon> polygons, double tolerance)
    {
        if (polygons.Count == 0)
        {
            return null;
        }

        // The input order decides which planes partition the soup, and so how many split pieces
        // result.
        var anchor = polygons[0];
        var plane = anchor.Plane;
        var front = new List<ScenePolygon>();
        var back = new List<ScenePolygon>();
        for (int index = 1; index < polygons.Count; index++)
        {
            var candidate = polygons[index];
            // A polygon straddling the plane ends up as two pieces, one in each subtree.
            var (frontHalf, backHalf) = Split(candidate, plane, tolerance);
            if (frontHalf is not null)
            {
                front.Add(frontHalf);
            }

            if (backHalf is not null)
            {
                back.Add(backHalf);
            }
        }

        return new Node
        {
            Anchor = anchor,
            Front = Build(front, tolerance),
            Back = Build(back, tolerance)
        };
    }

    private static void Traverse(Node? node, ScenePoint3 viewer, List<ScenePolygon> output)
    {
        if (node is null)
        {
            return;
        }

        // viewer in front of the anchor's plane <=> signed distance >= 0: draw the farther (back)
        // half first, then the anchor, then the nearer (front) half, so nearer geometry paints later
        // and wins on every seam.
        if (node.Anchor.Plane.SignedDistance(viewer) >= 0)
        {
            Traverse(node.Back, viewer, output);
            output.Add(node.Anchor);
            Traverse(node.Front, viewer, output);
        }
        else
        {
            Traverse(node.Front, viewer, output);
            output.Add(node.Anchor);
            Traverse(node.Back, viewer, output);
        }
    }

    private sealed class Node
    {
        public required ScenePolygon Anchor { get; init; }
        public Node? Front { get; init; }
        public Node? Back { get; init; }
    }
}
