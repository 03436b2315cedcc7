/*
 * Integer trigonometry and wrapping arithmetic for the simulation. Angles run 0..63 around the
 * circle and facings 0..15, four angle steps apart. Sine and Cosine scale a magnitude by a
 * 64-entry table stored at 16384 per unit, and Arctan maps a vector back to an angle. WrapDelta
 * and Wrap handle axes that wrap at a given size, and NextRandom steps a Park-Miller generator.
 */
namespace Lanretia.Core.Sim;

/// <summary>Fixed-point real-number emulation. Positions scale 2
/// (4 = one display size-1); velocities scale 5 (32 = one display step).</summary>
public static class Fixed
{
    public const int CircleShift = 6, FullCircle = 1 << CircleShift;
    public const int HalfCircle = FullCircle >> 1, Quadrant = FullCircle >> 2, Octant = FullCircle >> 3;
    public const int FacingShift = 4, NumFacings = 1 << FacingShift;
    public const int SinShift = 14, SinScale = 1 << SinShift;
    public const int OneShift = 2, ScaledOne = 1 << OneShift;
    public const int VelocityShift = 5, VelocityScale = 1 << VelocityShift;

    public static int Px(int n) => n << OneShift;
    public static int W2V(int n) => n << VelocityShift;

    private static readonly int[] AtanTab = { 0, 0, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 4, 4, 4, 4, 5, 5, 5, 5, 6, 6, 6, 6, 7, 7, 7, 7, 7, 7, 8, 8, 8 };

    private static int[] BuildSineTab()
    {
        double[] quarter = { 1, 0.995185, 0.980785, 0.95694, 0.92388, 0.881921, 0.83147, 0.77301, 0.707107, 0.634393, 0.55557, 0.471397, 0.382683, 0.290285, 0.19509, 0.098017, 0 };
        var t = new int[FullCircle];
        for (int i = 0; i < FullCircle; i++)
        {
            // Index 0 holds -16384 and index 16 holds 0, so angle 0 gives (Cosine, Sine) = (0, -m)
            // and angle 16 gives (m, 0): angles turn from -Y toward +X.
            t[i] = i <= 16 ? -(int)(quarter[i] * SinScale)
                : i <= 32 ? (int)(quarter[32 - i] * SinScale)
                : i <= 48 ? (int)(quarter[i - 32] * SinScale)
                : -(int)(quarter[FullCircle - i] * SinScale);
        }
        return t;
    }
    public static readonly int[] SineTab = BuildSineTab();

    public static int NormAngle(int a) => a & (FullCircle - 1);
    public static int NormFacing(int f) => f & (NumFacings - 1);
    public static int FacingToAngle(int f) => f << (CircleShift - FacingShift);
    /// <summary>
    /// Adding 2 rounds to the nearest facing. Angles 62 and 63 give 16, so callers mask the result
    /// with NormFacing or &amp; 0xF.
    /// </summary>
    public static int AngleToFacing(int a) => (a + 2) >> (CircleShift - FacingShift);

    /// <summary>
    /// The long product keeps table value times magnitude from overflowing before the shift:
    /// Sine(0, 100) = -16384 * 100 &gt;&gt; 14 = -100.
    /// </summary>
    public static int Sine(int a, int m) => (int)(((long)SineTab[a & (FullCircle - 1)] * m) >> SinShift);
    public static int Cosine(int a, int m) => Sine(a + Quadrant, m);

    public static int Arctan(int dx, int dy)
    {
        long x = dx, y = dy;
        // A zero vector returns FullCircle (64), which lies outside the normal 0..63 range, as a
        // marker.
        if (x == 0 && y == 0) return FullCircle;
        if (x < 0) x = -x;
        if (y < 0) y = -y;
        // The smaller-over-larger ratio times 32, rounded, indexes AtanTab (0..32). For example,
        // (10, 0) gives 16 - AtanTab[0] = 16 and (0, -10) gives 0. The signs of dx and dy then
        // reflect the angle into the right quadrant.
        int a = x > y ? Quadrant - AtanTab[(y * 32 + (x >> 1)) / x] : AtanTab[(x * 32 + (y >> 1)) / y];
        if (dx < 0) a = FullCircle - a;
        if (dy > 0) a = HalfCircle - a;
        return NormAngle(a);
    }

    public static int Isqrt(long n)
    {
        if (n <= 0) return 0;
        // Math.Sqrt gives a close start, and the two loops correct any floating rounding so the
        // result is the exact floor: 26 gives 5.
        long i = (long)Math.Sqrt(n);
        while (i * i > n) i--;
        while ((i + 1) * (i + 1) <= n) i++;
        return (int)i;
    }

    /// <summary>Shortest delta along a wrapping axis of the given size.</summary>
    public static int WrapDelta(int d, int size)
    {
        d %= size;
        // With size 100: 70 becomes -30, -70 becomes 30, and exactly half (50 or -50) keeps its
        // sign.
        if (d < 0) return -d <= size >> 1 ? d : size + d;
        return d <= size >> 1 ? d : d - size;
    }

    public static int Wrap(int v, int size)
    {
        v %= size;
        return v < 0 ? v + size : v;
    }

    /// <summary>Park-Miller step; seed cycles through 1..2^31-2.</summary>
    public static int NextRandom(int seed)
    {
        // C# % keeps the dividend's sign, so a non-positive remainder is lifted back into the
        // positive range.
        long r = ((long)seed * 16807) % 2147483647L;
        return (int)(r <= 0 ? r + 2147483646 : r);
    }
}
