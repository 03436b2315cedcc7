/*
 * Holds each ship's outline as display-unit polygons keyed by ship id and derives collision data
 * from them. HitPolys yields the hull, then detached parts, then extra hit polygons. HitRadius
 * takes the farthest vertex of those. RotatedHitbox turns them to each of the 16 facings at
 * position scale. It builds a type's whole table on first request and caches it in a dictionary
 * guarded by a lock.
 */
namespace Lanretia.Core.Sim;

/// <summary>Ship silhouettes in display units.</summary>
public sealed class HullShape
{
    public required (double X, double Y)[] Hull;
    /// <summary>Detached parts, each its own closed polygon (eg Harrier wing tips).</summary>
    public (double X, double Y)[][] Parts = Array.Empty<(double, double)[]>();
    /// <summary>Extra polygons that count for hit tests in addition to the hull and parts.</summary>
    public (double X, double Y)[][] HitExtra = Array.Empty<(double, double)[]>();
}

public static class Hulls
{
    /// <summary>Hull outline given for one side and mirrored left-right.</summary>
    public static (double X, double Y)[] Mirror(params (double X, double Y)[] pts)
    {
        var all = new List<(double, double)>(pts);
        // Walks backward and skips points on the X = 0 axis so they are not doubled:
        // Mirror((0,-9),(3,-2),(0,4)) yields (0,-9),(3,-2),(0,4),(-3,-2).
        for (int i = pts.Length - 1; i >= 0; i--)
            if (pts[i].X != 0) all.Add((-pts[i].X, pts[i].Y));
        return all.ToArray();
    }

    /// <summary>
    /// Each hull starts at its nose on the -Y axis, which is angle 0 of the fixed-point compass, so
    /// facing 0 needs no rotation.
    /// </summary>
    public static readonly Dictionary<string, HullShape> Shapes = new()
    {
        ["kestrel"] = new() { Hull = Mirror((0,-11),(2,-6),(4,-2),(9,3),(9,8),(5,6),(2,8)) },
        ["bulwark"] = new() { Hull = Mirror((0,-23),(7,-20),(12,-12),(16,-4),(17,8),(14,17),(8,20),(4,18)) },
        ["wraith"]  = new() { Hull = Mirror((0,-13),(3,-6),(7,-1),(13,1),(11,8),(6,5),(3,9),(0,6)) },
        ["harrier"] = new() { Hull = Mirror((0,-17),(4,-14),(6,-8),(6,12),(4,16),(0,15)),
                               Parts = new (double, double)[][]{ new (double, double)[]{(7,-7),(13,-3),(14,11),(8,13)}, new (double, double)[]{(-7,-7),(-13,-3),(-14,11),(-8,13)} } },
        ["mantis"]  = new() { Hull = Mirror((0,-8),(3,-4),(5,3),(3,10),(0,8)),
                               Parts = new (double, double)[][]{ new (double, double)[]{(3,-3),(7,-8),(9,-13),(9,-6),(6,0)}, new (double, double)[]{(-3,-3),(-7,-8),(-9,-13),(-9,-6),(-6,0)} } },
        ["tempest"] = new() { Hull = Mirror((0,-15),(3,-10),(4,-4),(4,10),(2,13),(0,12)),
                               HitExtra = new (double, double)[][]{ new (double, double)[] { (12.5,1), (10.8,7.2), (6.3,11.8), (0,13.5), (-6.2,11.8), (-10.8,7.2), (-12.5,1), (-10.8,-5.3), (-6.3,-9.8), (0,-11.5), (6.3,-9.8), (10.8,-5.3) } } },
        ["warden"]  = new() { Hull = Mirror((0,-15),(8,-11),(13,-3),(14,5),(10,13),(5,15)) },
        ["wisp"]    = new() { Hull = Mirror((0,-9),(3,-2),(5,3),(2,7),(0,4)) },
    };

    /// <summary>
    /// Keyed by ship type, then indexed by facing, polygon and point. It is a shared static, so
    /// every read and write goes through lock (Rotated).
    /// </summary>
    static readonly Dictionary<string, (int, int)[][][]> Rotated = new();

    public static IEnumerable<(double, double)[]> HitPolys(string type)
    {
        var s = Shapes[type];
        yield return s.Hull;
        foreach (var p in s.Parts) yield return p;
        foreach (var p in s.HitExtra) yield return p;
    }

    public static int HitRadius(string type)
    {
        double m = 0;
        foreach (var poly in HitPolys(type))
            foreach (var (x, y) in poly) m = Math.Max(m, Math.Sqrt(x * x + y * y));
        // Rounded up and kept in display units: wisp's farthest vertex (0,-9) gives 9.
        return (int)Math.Ceiling(m);
    }

    /// <summary>Collision polygons rotated to one of 16 facings, in position units; cached.</summary>
    public static (int, int)[][] RotatedHitbox(string type, int facing)
    {
        // The lock also covers the build, so two threads cannot fill the same type at once.
        lock (Rotated)
        {
            if (!Rotated.TryGetValue(type, out var table))
            {
                var src = HitPolys(type).ToArray();
                table = new (int, int)[Fixed.NumFacings][][];
                for (int f = 0; f < Fixed.NumFacings; f++)
                {
                    int a = Fixed.FacingToAngle(f);
                    // cs and sn are table values scaled by 16384. Facing 0 gives cs = 16384, sn =
                    // 0 (identity). Facing 4 gives cs = 0, sn = 16384, which sends kestrel's nose
                    // (0,-11), scaled to (0,-44), to (44, 0).
                    long cs = -Fixed.SineTab[a & (Fixed.FullCircle - 1)];
                    long sn = Fixed.SineTab[(a + Fixed.Quadrant) & (Fixed.FullCircle - 1)];
                    table[f] = src.Select(poly => poly.Select(pt =>
                    {
                        double x = Fixed.Px(1) * pt.Item1, y = Fixed.Px(1) * pt.Item2;
                        // Truncation toward zero drops fractions, so rotated points can sit up to
                        // one unit inside the exact rotation.
                        return ((int)Math.Truncate((x * cs - y * sn) / Fixed.SinScale),
                                (int)Math.Truncate((x * sn + y * cs) / Fixed.SinScale));
                    }).ToArray()).ToArray();
                }
                Rotated[type] = table;
            }
            // The facing is masked, so 17 reads the same entry as 1.
            return table[facing & (Fixed.NumFacings - 1)];
        }
    }
}
