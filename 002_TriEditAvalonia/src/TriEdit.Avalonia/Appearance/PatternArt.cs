/*
 * Generates and caches decorative vector artwork for each InterfacePattern, as a list of
 * PatternShape records in a 960 by 320 tile. Shapes picks the generator for a pattern and runs it
 * once against a Sketch seeded from the pattern's value, then stores the result so later calls get
 * the same list. Each generator calls the Sketch helpers for lines, fills, dots, leaves, bands,
 * arcs and facets, which turn points into Avalonia geometries and append them in drawing order.
 * Many generators measure horizontal distance with wrap-around, or copy points a tile to either
 * side, so the artwork can join up where it repeats sideways.
 */
using Avalonia;
using Avalonia.Media;

namespace TriEdit.Avalonia.Appearance;

internal static class PatternArt
{
    /// <summary>
    /// Width of the artwork's coordinate space. WrappedDx and the seam handling in several
    /// generators treat x as repeating with this period.
    /// </summary>
    public const double TileWidth = 960;
    /// <summary>
    /// Height of the artwork. Several generators start rows above 0 and run past this value so that
    /// partial rows at the top and bottom are still covered.
    /// </summary>
    public const double TileHeight = 320;

    /// <summary>
    /// Holds one generated list per pattern. Every read and write goes through the lock in Shapes.
    /// </summary>
    private static readonly Dictionary<InterfacePattern, IReadOnlyList<PatternShape>> Cache = new();

    public static IReadOnlyList<PatternShape> Shapes(InterfacePattern pattern)
    {
        // The lock also covers generation, so two callers asking for the same pattern at once
        // build it only once: the second waits and then finds the cached list.
        lock (Cache)
        {
            if (!Cache.TryGetValue(pattern, out var shapes))
            {
                // The seed is 1000 plus the pattern's enum value, so each pattern makes the same
                // random choices on every run and gets the same stars, vines or cells each time.
                var sketch = new Sketch(1000 + (int)pattern);
                // A pattern value with no case leaves the sketch empty, so an empty list is cached
                // and returned for it.
                switch (pattern)
                {
                    case InterfacePattern.BotanicalNetwork:
                        Botanical(sketch);
                        break;
                    case InterfacePattern.UrbanGrid:
                        Urban(sketch);
                        break;
                    case InterfacePattern.GalacticFlow:
                        Galactic(sketch);
                        break;
                    case InterfacePattern.WaveDynamics:
                        Waves(sketch);
                        break;
                    case InterfacePattern.KnottedFabric:
                        Fabric(sketch);
                        break;
                    case InterfacePattern.CellularStructure:
                        Cells(sketch);
                        break;
                    case InterfacePattern.AncientKnots:
                        Knots(sketch);
                        break;
                    case InterfacePattern.GeometricFragment:
                        Fragments(sketch);
                        break;
                }
                // The Sketch's own list is cached and handed out as read-only, so every caller
                // shares that one instance.
                shapes = sketch.Shapes;
                Cache[pattern] = shapes;
            }
            return shapes;
        }
    }

    /// <summary>Collects figures in the authored 960 by 320 space.</summary>
    private sealed class Sketch
    {
        /// <summary>
        /// Each pattern gets a fresh Sketch, so its shape list starts empty and its random sequence
        /// starts from the seed.
        /// </summary>
        public Sketch(int seed)
        {
            Shapes = new List<PatternShape>();
            Random = new Random(seed);
        }

        public List<PatternShape> Shapes { get; }
        public Random Random { get; }

        /// <summary>
        /// Returns a uniform value from min up to but not including max. For example, Next(-0.15,
        /// 0.15) gives an angle jitter of up to about 8.6 degrees either way.
        /// </summary>
        public double Next(double min, double max)
        {
            return min + Random.NextDouble() * (max - min);
        }

        public void Stroke(Geometry geometry, double thickness)
        {
            // Strokes record their thickness and a shade of zero.
            Shapes.Add(new PatternShape(geometry, PatternShapeKind.Stroke, thickness, 0));
        }

        public void Fill(Geometry geometry)
        {
            // Fills are recorded with a fixed thickness of 1.2 and a shade of zero, whatever the
            // geometry.
            Shapes.Add(new PatternShape(geometry, PatternShapeKind.Fill, 1.2, 0));
        }

        /// <summary>A polygon whose colour is shaded by light, used for faceted artwork.</summary>
        public void Facet(Geometry geometry, double shade)
        {
            // The shade is clamped to -1..1, so a computed value of 3.1 is stored as 1. Thickness
            // is stored as 0.
            Shapes.Add(new PatternShape(
                geometry,
                PatternShapeKind.Facet,
                0,
                Math.Clamp(shade, -1, 1)));
        }

        public void Line(IReadOnlyList<Point> points, double thickness, bool smooth = true)
        {
            // Fewer than two points cannot make a segment. Returning early also keeps PathThrough
            // from reading points[0] of an empty list.
            if (points.Count < 2)
            {
                return;
            }
            Stroke(PathThrough(points, smooth, false), thickness);
        }

        /// <summary>A closed filled region through the points.</summary>
        public void Shape(IReadOnlyList<Point> points, bool smooth = false)
        {
            // A closed region needs at least three corners, so shorter point lists are dropped.
            if (points.Count < 3)
            {
                return;
            }
            Fill(PathThrough(points, smooth, true));
        }

        public void Dot(Point center, double radius)
        {
            // Draws the circle as an ellipse inside the square of side 2 * radius around center.
            // For example, centre (230, 92) with radius 5 gives Rect(225, 87, 10, 10).
            Fill(new EllipseGeometry(new Rect(center.X - radius, center.Y - radius, radius * 2, radius * 2)));
        }

        public void Ring(Point center, double radius, double thickness)
        {
            Stroke(
                new EllipseGeometry(new Rect(center.X - radius, center.Y - radius, radius * 2, radius * 2)),
                thickness);
        }

        /// <summary>A leaf pointing along the angle: two Bézier halves meeting at the tip.</summary>
        public void Leaf(Point origin, double angle, double length, double width)
        {
            // Both halves take their control point from the spot halfway along the axis, pushed
            // out by width on each side. A quadratic curve reaches only half its control offset,
            // so the leaf's real half-width is width / 2. For example, origin (0,0), angle 0,
            // length 10 and width 4 give a tip at (10,0), controls at (5,4) and (5,-4), and a
            // bulge of 2 each side.
            var direction = Direction(angle);
            var across = Direction(angle + Math.PI / 2);
            var tip = Add(origin, direction, length);
            var widest = Add(origin, direction, length * 0.5);
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(origin, true);
                context.QuadraticBezierTo(Add(widest, across, width), tip);
                context.QuadraticBezierTo(Add(widest, across, -width), origin);
                context.EndFigure(true);
            }
            Fill(geometry);
        }

        /// <summary>A ribbon lying along a centre line with constant width.</summary>
        public void Band(IReadOnlyList<Point> centre, double width, double thickness)
        {
            if (centre.Count < 2)
            {
                return;
            }
            // The left and right edges are copies of the centre line, offset by half the width
            // along the local normal. Only these two edges are stroked, so the ends stay open.
            var left = new List<Point>(centre.Count);
            var right = new List<Point>(centre.Count);
            for (var i = 0; i < centre.Count; i++)
            {
                // The tangent at each point uses its two neighbours, or the point itself at either
                // end. For the points (0,0), (10,0), (20,10), the middle tangent is (20,10).
                var before = centre[Math.Max(0, i - 1)];
                var after = centre[Math.Min(centre.Count - 1, i + 1)];
                var dx = after.X - before.X;
                var dy = after.Y - before.Y;
                // The 1e-6 floor keeps the division finite when the neighbouring points coincide.
                var length = Math.Max(1e-6, Math.Sqrt(dx * dx + dy * dy));
                // Turning the tangent a quarter turn gives (-dy, dx). A tangent along +x gives the
                // normal (0,1), so the left edge lies at larger y.
                var normal = new Point(-dy / length, dx / length);
                left.Add(Add(centre[i], normal, width / 2));
                right.Add(Add(centre[i], normal, -width / 2));
            }
            Line(left, thickness);
            Line(right, thickness);
        }

        /// <summary>
        /// Angles are radians as used by Direction, with y pointing down, so a clockwise sweep
        /// follows increasing angle. The large-arc flag is set once the span is more than half a
        /// turn, so callers pass to &gt; from.
        /// </summary>
        public void Arc(Point center, double radius, double from, double to, double thickness)
        {
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(Add(center, Direction(from), radius), false);
                context.ArcTo(
                    Add(center, Direction(to), radius),
                    new Size(radius, radius),
                    0,
                    to - from > Math.PI,
                    SweepDirection.Clockwise);
                context.EndFigure(false);
            }
            Stroke(geometry, thickness);
        }

        /// <summary>A path through points: smoothed with Catmull-Rom into Béziers, or straight.</summary>
        public static StreamGeometry PathThrough(IReadOnlyList<Point> points, bool smooth, bool closed)
        {
            // points must have at least one entry, because points[0] starts the figure. Line and
            // Shape check the count before calling.
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(points[0], closed);
                if (!smooth)
                {
                    for (var i = 1; i < points.Count; i++)
                    {
                        context.LineTo(points[i]);
                    }
                }
                else
                {
                    // Catmull-Rom: each segment's control points come from its neighbours,
                    // and a closed shape wraps so the curve returns to where it began.
                    var count = points.Count;
                    Point At(int index)
                    {
                        if (!closed)
                        {
                            // Open paths clamp the index, so the first and last points stand in
                            // for their missing neighbours and the end tangents use only one real
                            // neighbour.
                            return points[Math.Clamp(index, 0, count - 1)];
                        }
                        // The double modulo maps negative indices back into range. Index -1 with
                        // count 5 gives ((-1 % 5) + 5) % 5 = 4.
                        return points[((index % count) + count) % count];
                    }
                    // Open paths have count - 1 segments. Closed paths add one more, from the last
                    // point back to the first, so 4 points give 3 or 4 cubic curves.
                    var segments = closed ? count : count - 1;
                    for (var i = 0; i < segments; i++)
                    {
                        var p0 = At(i - 1);
                        var p1 = At(i);
                        var p2 = At(i + 1);
                        var p3 = At(i + 2);
                        // The first control point is p1 plus a sixth of the chord from p0 to p2.
                        // The second is p2 minus a sixth of the chord from p1 to p3. This makes
                        // each curve pass through p1 and p2 with tangents shared with the
                        // neighbouring segments.
                        var first = new Point(p1.X + (p2.X - p0.X) / 6, p1.Y + (p2.Y - p0.Y) / 6);
                        var second = new Point(p2.X - (p3.X - p1.X) / 6, p2.Y - (p3.Y - p1.Y) / 6);
                        context.CubicBezierTo(first, second, p2);
                    }
                }
                context.EndFigure(closed);
            }
            return geometry;
        }
    }

    /// <summary>
    /// Unit vector for an angle in radians. With screen y pointing down, an angle of π/2 points
    /// downward.
    /// </summary>
    private static Point Direction(double angle) => new(Math.Cos(angle), Math.Sin(angle));

    /// <summary>
    /// Moves point along direction by distance. With a unit direction the step is exactly distance
    /// long, and a negative distance moves backwards.
    /// </summary>
    private static Point Add(Point point, Point direction, double distance) =>
        new(point.X + direction.X * distance, point.Y + direction.Y * distance);

    private static double Distance(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>The horizontal gap between two x positions when the pattern repeats sideways.</summary>
    private static double WrappedDx(double a, double b)
    {
        // Takes the gap modulo the width, then the shorter way round. For a = 10 and b = 950: 940
        // % 960 = 940, and min(940, 20) = 20. The result always lies between 0 and 480.
        var d = Math.Abs(a - b) % TileWidth;
        return Math.Min(d, TileWidth - d);
    }

    private static void Botanical(Sketch s)
    {
        // Flower stars with leaves spiralling outward, and wandering vines between them.
        foreach (var (centre, size, petals) in new[] { (new Point(230, 92), 22.0, 10), (new Point(705, 118), 18.0, 9) })
        {
            // The flower always gets 10 petals. The tuple's petals value instead sets how many
            // vines leave it: 10 for the first flower and 9 for the second.
            Flower(s, centre, size, 10);
            s.Ring(centre, size * 1.45, 1.0);
            for (var i = 0; i < petals; i++)
            {
                // Vines are spread evenly round the flower with up to 0.15 radians of jitter. They
                // start at 1.5 times the flower's size, just outside its ring at 1.45.
                var direction = i * Math.PI * 2 / petals + s.Next(-0.15, 0.15);
                // Depth 0 lets these vines branch twice more.
                Vine(s, Add(centre, Direction(direction), size * 1.5), direction, s.Next(150, 250), 1.6, 0);
            }
        }
        foreach (var start in new[] { new Point(468, 26), new Point(470, 296), new Point(18, 300), new Point(940, 18) })
        {
            // Edge vines start at depth 1, so they can branch only once more. They are also
            // shorter, at 60 to 110 units.
            Vine(s, start, s.Next(0, Math.PI * 2), s.Next(60, 110), 1.2, 1);
        }
    }

    /// <summary>
    /// Grows a centre line in 5-unit steps and places a leaf or a sub-vine at uneven intervals. It
    /// then strokes the line and caps its end with a small flower or a dot. A branch is only made
    /// while depth is below 2, so vines nest at most three levels deep.
    /// </summary>
    private static void Vine(Sketch s, Point start, double angle, double length, double thickness, int depth)
    {
        // A centre line that turns gently, with leaves fanning off at the trimmed stubs.
        var centre = new List<Point> { start };
        var point = start;
        var heading = angle;
        // A small fixed turn bends the whole vine one way by up to 0.012 radians a step. The sine
        // term, with its random phase, makes it wander from side to side.
        var turn = s.Next(-0.012, 0.012);
        var phase = s.Next(0, 10);
        // nextLeaf is a distance along the vine. The first leaf comes after 8 to 16 units, then
        // one every 11 to 19 units, switching sides each time.
        var nextLeaf = s.Next(8, 16);
        var side = s.Random.Next(2) == 0 ? -1 : 1;
        // travelled is the distance before each step. A length of 150 gives 30 steps and 31 centre
        // points.
        for (var travelled = 0.0; travelled < length; travelled += 5)
        {
            heading += turn + Math.Sin(travelled / 34 + phase) * 0.035;
            point = Add(point, Direction(heading), 5);
            centre.Add(point);
            if (travelled < nextLeaf)
            {
                continue;
            }
            nextLeaf += s.Next(11, 19);
            side = -side;
            // stub falls from 1 at the base to near 0 at the tip. Leaves shrink from 13 to 6 long,
            // and the chance of a branch drops from 20% near the start to 4% near the end.
            var stub = 1 - travelled / length;
            var outward = heading + side * s.Next(0.55, 1.05);
            if (depth < 2 && s.Random.NextDouble() < 0.16 * stub + 0.04)
            {
                // Branches are 25% to 45% as long as this vine and 70% as thick.
                Vine(s, point, outward, length * s.Next(0.25, 0.45), thickness * 0.7, depth + 1);
            }
            else
            {
                s.Leaf(point, outward, 6 + 7 * stub, 2.2 + 2.2 * stub);
            }
        }
        // The stem is added after its own leaves and branches, so it comes later in the shape list
        // than they do.
        s.Line(centre, thickness);
        // 55% of vine tips get a small flower. Random.Next(5, 7) excludes 7, so it has 5 or 6
        // petals.
        if (s.Random.NextDouble() < 0.55)
        {
            Flower(s, point, s.Next(4.5, 8), s.Random.Next(5, 7));
        }
        else
        {
            s.Dot(point, 2.1);
        }
    }

    private static void Flower(Sketch s, Point centre, double radius, int petals)
    {
        // Pointed petal halves meeting at the tip, with an eye at the centre.
        var rotation = s.Next(0, Math.PI);
        for (var i = 0; i < petals; i++)
        {
            var angle = rotation + i * Math.PI * 2 / petals;
            // Each petal starts 22% of the radius out from the centre and is as long as the
            // radius. Flowers with more than 7 petals get narrower petals: 0.36 of the radius
            // instead of 0.55.
            s.Leaf(Add(centre, Direction(angle), radius * 0.22), angle, radius, radius * (petals > 7 ? 0.36 : 0.55));
        }
        s.Dot(centre, Math.Max(1.6, radius * 0.24));
        // Only the two main flowers, with radii 22 and 18, are above 12. They get a ring of small
        // dots set halfway between their petals.
        if (radius > 12)
        {
            for (var i = 0; i < petals; i++)
            {
                s.Dot(Add(centre, Direction(rotation + (i + 0.5) * Math.PI * 2 / petals), radius * 0.42), 1.1);
            }
        }
    }

    private static void Urban(Sketch s)
    {
        // Concentric arcs cut into angular sectors — spokes, ring segments, and a twinkle of dots.
        var centre = new Point(610, 110);
        // Six radii give five bands of sectors. The outer radius of 260 also sets how far the
        // brick grid keeps away from the centre.
        var radii = new[] { 30.0, 64, 104, 150, 202, 260 };
        // 32 evenly spaced spokes with slight jitter. The same angles set the sector edges and the
        // radial lines, so the two line up.
        var spokes = Enumerable.Range(0, 32).Select(i => i * Math.PI * 2 / 32 + s.Next(-0.04, 0.04)).ToArray();
        for (var ring = 0; ring < radii.Length - 1; ring++)
        {
            // Each sector is inset 3.5 from both rings, leaving a 7-unit gutter where the ring
            // arcs are drawn.
            var inner = radii[ring] + 3.5;
            var outer = radii[ring + 1] - 3.5;
            for (var spoke = 0; spoke < 32; spoke++)
            {
                // About 18% of sectors are left out.
                if (s.Random.NextDouble() < 0.18)
                {
                    continue;
                }
                var from = spokes[spoke];
                // The last sector wraps round to the first spoke, and a full turn is added so that
                // to stays above from.
                var to = spokes[(spoke + 1) % 32] + (spoke == 31 ? Math.PI * 2 : 0);
                // The innermost band keeps whole sectors. The other bands split each sector into 1
                // to 3 pieces.
                var pieces = ring == 0 ? 1 : s.Random.Next(1, 4);
                for (var piece = 0; piece < pieces; piece++)
                {
                    // 2.6 / inner is the angle whose arc at the inner radius is 2.6 long, so the
                    // gaps between pieces have the same width there. For the first band, inner =
                    // 33.5 gives about 0.078 radians on each side.
                    var a = from + (to - from) * piece / pieces + 2.6 / inner;
                    var b = from + (to - from) * (piece + 1) / pieces - 2.6 / inner;
                    Sector(s, centre, inner, outer, a, b);
                }
            }
        }
        foreach (var radius in radii)
        {
            var start = s.Next(0, Math.PI * 2);
            // Each ring is walked once round from a random start, in dashes of 0.5 to 1.6 radians.
            // The last dash is clipped to finish the turn, and about 12% of dashes are skipped to
            // leave gaps.
            for (var angle = start; angle < start + Math.PI * 2 - 0.05; )
            {
                var length = Math.Min(s.Next(0.5, 1.6), start + Math.PI * 2 - angle);
                if (s.Random.NextDouble() > 0.12)
                {
                    // The three inner rings, at 30, 64 and 104, are drawn heavier.
                    s.Arc(centre, radius, angle, angle + length, radius < 110 ? 1.6 : 1.2);
                }
                angle += length;
            }
        }
        // Every fourth spoke is a thick line from the innermost ring out to 420, past the edge of
        // the disc. The others run from the second ring to somewhere between 220 and 290.
        for (var i = 0; i < 32; i++)
        {
            var direction = Direction(spokes[i]);
            var isLong = i % 4 == 0;
            var endRadius = isLong ? 420 : radii[^1] + s.Next(-40, 30);
            s.Line(
                new[] { Add(centre, direction, isLong ? radii[0] : radii[1]), Add(centre, direction, endRadius) },
                isLong ? 2.2 : 1,
                false);
        }
        s.Ring(centre, 13, 1.4);
        s.Dot(centre, 5);
        // The rest of the tile is covered in 32 by 24 cells. Rows start one cell above the tile
        // and end one below it, so the edges are filled.
        for (double cellX = 0; cellX < TileWidth; cellX += 32)
        {
            for (double cellY = -24; cellY < TileHeight + 24; cellY += 24)
            {
                // Distance to the disc uses the wrapped horizontal gap. Cells whose centre lies
                // within 284 of the disc centre, which is 260 plus 24, are skipped.
                var dx = WrappedDx(cellX + 16, centre.X);
                var dy = cellY + 12 - centre.Y;
                if (Math.Sqrt(dx * dx + dy * dy) < radii[^1] + 24)
                {
                    continue;
                }
                var x = cellX + 2.5;
                var y = cellY + 2.5;
                var width = 27.0;
                var height = 19.0;
                // About 12% of cells become four dots at a quarter and three quarters of the
                // width, and 30% and 70% of the height.
                if (s.Random.NextDouble() < 0.12)
                {
                    for (var corner = 0; corner < 4; corner++)
                    {
                        s.Dot(new Point(x + width * (0.25 + 0.5 * (corner % 2)), y + height * (0.3 + 0.4 * (corner / 2))), 2.2);
                    }
                    continue;
                }
                // Other cells split into 1 to 3 blocks side by side with gaps of 1.6. For example,
                // two pieces of the 27-wide cell are 11.9 wide each.
                var pieces = s.Random.Next(1, 4);
                for (var piece = 0; piece < pieces; piece++)
                {
                    s.Shape(RectanglePoints(x + piece * width / pieces + 0.8, y, width / pieces - 1.6, height));
                }
            }
        }
    }

    /// <summary>
    /// Builds an annular wedge: out along the from edge, clockwise round the outer arc, in along
    /// the to edge, then counter-clockwise round the inner arc. An empty or inverted range, such as
    /// a piece whose inset leaves to ≤ from, draws nothing.
    /// </summary>
    private static void Sector(Sketch s, Point centre, double inner, double outer, double from, double to)
    {
        if (to <= from || outer <= inner)
        {
            return;
        }

        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(Add(centre, Direction(from), inner), true);
            context.LineTo(Add(centre, Direction(from), outer));
            context.ArcTo(
                Add(centre, Direction(to), outer),
                new Size(outer, outer),
                0,
                to - from > Math.PI,
                SweepDirection.Clockwise);
            context.LineTo(Add(centre, Direction(to), inner));
            context.ArcTo(
                Add(centre, Direction(from), inner),
                new Size(inner, inner),
                0,
                to - from > Math.PI,
                SweepDirection.CounterClockwise);
            context.EndFigure(true);
        }
        s.Fill(geometry);
    }

    /// <summary>
    /// Corners run from the top-left round to the bottom-left, which is clockwise on screen.
    /// </summary>
    private static Point[] RectanglePoints(double x, double y, double width, double height)
    {
        return new[] { new Point(x, y), new Point(x + width, y), new Point(x + width, y + height), new Point(x, y + height) };
    }

    private static void Galactic(Sketch s)
    {
        // Two spiral galaxies, a wash of small stars, and a few four-point sparkles.
        Galaxy(s, new Point(330, 100), 140, 3, 1);
        Galaxy(s, new Point(800, 66), 60, 2, -1);
        for (var i = 0; i < 240; i++)
        {
            s.Dot(new Point(s.Next(0, TileWidth), s.Next(0, TileHeight)), s.Next(0.5, 1.5));
        }
        for (var i = 0; i < 12; i++)
        {
            // Sparkle centres keep 10 units clear of the top and bottom edges.
            Sparkle(s, new Point(s.Next(0, TileWidth), s.Next(10, 310)), s.Next(2.5, 5.5));
        }
    }

    private static void Galaxy(Sketch s, Point centre, double radius, int arms, int turn)
    {
        // Along winding outward, sweeping further round and growing wider as it goes.
        Point Along(double t, double offset, double baseAngle)
        {
            // t runs from 0 at the core to 1 at the rim. The distance from the centre grows from
            // 10% of radius to the full radius, and the angle advances in proportion to t times
            // turn.
            var angle = baseAngle + turn * t * 7.5398223686155035;
            return Add(centre, Direction(angle), radius * (0.1 + 0.9 * Math.Pow(t, 0.85)) + offset);
        }
        s.Dot(centre, radius * 0.075);
        // Seven short curved rays swirl round the core. Each runs from 10% to 32% of the radius
        // while turning through 1.3π.
        for (var ray = 0; ray < 7; ray++)
        {
            var angle = ray * Math.PI * 2 / 7;
            var points = new List<Point>();
            for (var along = 0.0; along <= 1.0001; along += 0.05)
            {
                points.Add(Add(centre, Direction(angle + turn * along * 1.3 * Math.PI), radius * (0.1 + 0.22 * along)));
            }
            s.Line(points, 1);
        }
        for (var arm = 0; arm < arms; arm++)
        {
            var baseAngle = arm * Math.PI * 2 / arms + s.Next(-0.2, 0.2);
            // The filled ribbon covers only the part of the spiral from t = 0.02 to 0.62. The
            // spiral's end at t = 1 is still used for the filament.
            const double armStart = 0.02;
            const double armEnd = 0.62;
            // A filled ribbon along the arm, tapering towards its ends.
            var left = new List<Point>();
            var right = new List<Point>();
            for (var t = armStart; t <= armEnd; t += 0.01)
            {
                // The half-width falls from about 7% of the radius towards 0.5 at armEnd. For
                // radius 140 at t = 0.02: 9.8 × 0.968^0.9 + 0.5 ≈ 10.0.
                var width = radius * 0.07 * Math.Pow(1 - t / armEnd, 0.9) + 0.5;
                var here = Along(t, 0, baseAngle);
                // A point slightly further along gives the local direction. The normal is that
                // direction turned a quarter turn and divided by its length.
                var ahead = Along(t + 0.004, 0, baseAngle);
                var dx = Distance(here, ahead);
                var normal = new Point(-(ahead.Y - here.Y) / Math.Max(1e-6, dx), (ahead.X - here.X) / Math.Max(1e-6, dx));
                left.Add(Add(here, normal, width));
                right.Add(Add(here, normal, -width));
            }
            // Reversing the right edge and appending it makes one outline that runs out along one
            // side and back along the other, which Shape then closes.
            right.Reverse();
            left.AddRange(right);
            s.Shape(left);
            // The star count scales with radius: 210 per arm for radius 140 and 90 for radius 60.
            var stars = (int)(radius * 1.5);
            for (var i = 0; i < stars; i++)
            {
                // Raising a uniform value to the power 0.8 pushes t towards larger values, so more
                // stars fall further out along the arm.
                var t = Math.Pow(s.Random.NextDouble(), 0.8);
                // Stars scatter sideways by up to sweep, which widens further out. Their size
                // shrinks with t, scales with the galaxy's radius and never drops below 0.5.
                var sweep = 3 + radius * 0.16 * t;
                var point = Along(t, s.Next(-sweep, sweep), baseAngle + s.Next(-0.05, 0.05));
                s.Dot(point, Math.Max(0.5, (2.4 - 1.7 * t) * (radius / 150 * 0.6 + 0.4) + s.Next(-0.3, 0.4)));
            }
            // The filament starts at the spiral's end at t = 1. Its heading is that point's radial
            // direction turned a quarter turn in the direction of spin.
            Filament(s, Along(1, 0, baseAngle), baseAngle + turn * 7.5398223686155035 + turn * Math.PI / 2, radius * 0.5, 2);
        }
    }

    /// <summary>
    /// Walks in 4-unit steps, turning by up to 0.18 radians each time and dropping a bead at each
    /// step. Each branch is 40% as long and one depth lower, so depth 2 allows branches of branches
    /// but no further.
    /// </summary>
    private static void Filament(Sketch s, Point start, double heading, double length, int depth)
    {
        // A wandering line of beads, with faint filaments branching off it.
        var point = start;
        for (var travelled = 0.0; travelled < length; travelled += 4)
        {
            heading += s.Next(-0.18, 0.18);
            point = Add(point, Direction(heading), 4);
            s.Dot(point, s.Next(0.5, 1.1));
            if (depth > 0 && s.Random.NextDouble() < 0.06)
            {
                Filament(s, point, heading + s.Next(-1, 1), length * 0.4, depth - 1);
            }
        }
    }

    private static void Sparkle(Sketch s, Point centre, double size)
    {
        // A four-pointed star made of long and short rays.
        var points = new List<Point>();
        for (var i = 0; i < 8; i++)
        {
            // Eight points alternate between long and short rays, starting straight up at -π/2 on
            // screen. The inner points sit at 28% of size, giving a four-pointed star.
            points.Add(Add(centre, Direction(i * Math.PI / 4 - Math.PI / 2), i % 2 == 0 ? size : size * 0.28));
        }
        s.Shape(points);
    }

    private static void Waves(Sketch s)
    {
        // Stacked sine bands, each nudged along, with curling waves riding the crests.
        for (var band = 0; band * 30.0 < 350; band++)
        {
            var baseline = 6 + band * 30.0;
            // Odd bands shift by half the 120 wavelength, and every band also gets a sine-based
            // nudge of up to 16, so neighbouring bands fall out of step.
            var shift = (band % 2) * 120 / 2.0 + Math.Sin(band * 1.3) * 16;
            for (var line = 0; line < 3; line++)
            {
                // Each band has three lines, each 5 lower and flatter than the last, with
                // amplitudes 7, 5.6 and 4.2.
                var amplitude = 7 - line * 1.4;
                var points = new List<Point>();
                // Points run every 8 units from 0 to 960 inclusive. The 120 wavelength fits into
                // 960 exactly eight times, so each line ends at the height it started.
                for (double x = 0; x <= TileWidth + 0.001; x += 8)
                {
                    points.Add(new Point(x, baseline + line * 5 + amplitude * Math.Sin(Math.PI * 2 * (x - shift) / 120)));
                }
                s.Line(points, line == 0 ? 1.5 : 0.9);
            }
            for (var each = 0; each < 8; each++)
            {
                // At x = shift - 30 the sine is -1, so the first line is at its highest point on
                // screen, baseline - 7, where the curl sits. There is one curl per wavelength,
                // wrapped into 0..960.
                var x = shift - 30.0 + each * 120;
                Curl(s, new Point(((x % TileWidth) + TileWidth) % TileWidth, baseline - 7), 6.5);
            }
        }
    }

    private static void Curl(Sketch s, Point crest, double size)
    {
        // An arc that opens around the crest and closes with a flourish.
        var start = new Point(crest.X + size * 0.6, crest.Y + size * 0.9);
        var line = new List<Point>();
        for (var t = 0.0; t <= 1.0001; t += 0.04)
        {
            // Circles round an anchor below and to the right of the crest for 1.6 turns, while the
            // radius shrinks from size to 20% of size, making an inward spiral.
            line.Add(Add(start, Direction(-Math.PI * 0.75 + t * 1.6 * Math.PI * 2), size * (1 - 0.8 * t)));
        }
        s.Line(line, 1.1);
    }

    private static void Fabric(Sketch s)
    {
        // Three bundles of strands sway across the tile, breaking at their crossings so
        // they pass over and under one another.
        var weave = new
        {
            bundles = new[] { (160.0, 118.0, 1, 0.0), (160.0, 118.0, 1, Math.PI), (160.0, 70.0, 2, Math.PI / 2) }
        };
        // The vertical centre of a bundle at x. Each sine has a whole number of periods across the
        // tile, so every bundle meets itself at the seam.
        double Centre(int bundle, double x)
        {
            var (offset, amplitude, frequency, phase) = weave.bundles[bundle];
            return offset + amplitude * Math.Sin(Math.PI * 2 * frequency * x / TileWidth + phase);
        }
        // At successive crossings of each pair the gap falls alternately in one bundle and
        // then the other, which makes the over-under weave.
        var crossings = new List<(int, double)>();
        // index counts crossings over every pair, so the alternation carries on from one pair into
        // the next.
        var index = 0;
        for (var warp = 0; warp < weave.bundles.Length; warp++)
        {
            for (var weft = warp + 1; weft < weave.bundles.Length; weft++)
            {
                // Crossings returns the x positions where the two bundle centres change order. For
                // bundles 0 and 1, whose difference is 236·sin(2πx/960), these are 0.25 and
                // 480.25.
                foreach (var x in Crossings(t => Centre(warp, t) - Centre(weft, t)))
                {
                    // The bundle recorded is the one whose strands break at that crossing.
                    crossings.Add(((index++ % 2 == 0 ? weft : warp), x));
                }
            }
        }
        for (var bundle = 0; bundle < weave.bundles.Length; bundle++)
        {
            // Five strands per bundle, 5.2 apart. The two outermost strands are drawn thicker.
            for (var strand = -2; strand <= 2; strand++)
            {
                var line = new List<Point>();
                for (double x = 0; x <= TileWidth + 0.001; x += 6)
                {
                    // Points within 22 of a crossing where this bundle breaks are dropped, and the
                    // run collected so far is stroked. Line ignores runs of fewer than two points,
                    // so consecutive dropped points add nothing.
                    if (crossings.Any(gap => gap.Item1 == bundle && WrappedDx(gap.Item2, x) < 22))
                    {
                        s.Line(line, 1.1);
                        line = new List<Point>();
                        continue;
                    }
                    line.Add(new Point(x, Centre(bundle, x) + strand * 5.2));
                }
                // Strokes the run still open at the right edge.
                s.Line(line, strand is -2 or 2 ? 1.4 : 1);
            }
        }
        // Chequered bars fill the open squares away from every bundle.
        for (double x = 0; x < TileWidth; x += 18)
        {
            for (double y = -18; y < TileHeight + 18; y += 18)
            {
                var middleX = x + 9;
                var middleY = y + 9;
                // Squares whose middle lies within 25 of any bundle's centre line are skipped.
                if (Enumerable.Range(0, weave.bundles.Length).Any(bundle => Math.Abs(Centre(bundle, middleX) - middleY) < 25))
                {
                    continue;
                }
                // Alternate squares draw three horizontal or three vertical bars. Math.Floor puts
                // y = -18 into row -1.
                var chequer = ((int)(x / 18) + (int)Math.Floor(y / 18)) % 2;
                // The row above the tile can make the sum -1, and -1 % 2 is -1 in C#. This maps
                // that back into 0 or 1.
                chequer = ((chequer % 2) + 2) % 2;
                for (var line = 0; line < 3; line++)
                {
                    var offset = 2.2 + line * 5;
                    s.Shape(chequer == 0 ? RectanglePoints(x + 2, y + offset, 14, 3.2) : RectanglePoints(x + offset, y + 2, 3.2, 14));
                }
            }
        }
    }

    /// <summary>Where a track horizontally crosses a level, as wrapped x positions.</summary>
    private static List<double> Crossings(Func<double, double> difference)
    {
        // Samples the difference every 0.5 units, starting at -0.25 so the first interval
        // straddles x = 0. Each sign change records the x of the later sample, which keeps every
        // result between 0.25 and 959.75. A change that starts from an exact zero is not recorded.
        var found = new List<double>();
        var previous = difference(-0.25);
        for (double x = 0.25; x < TileWidth; x += 0.5)
        {
            var current = difference(x);
            if (Math.Sign(current) != Math.Sign(previous) && previous != 0)
            {
                found.Add(x);
            }
            previous = current;
        }
        return found;
    }

    private static void Cells(Sketch s)
    {
        // Cells with varying spacing, growing in one padded copy as they cross either edge.
        double Spacing(double x) => 17 + 13 * (0.5 + 0.5 * Math.Sin(Math.PI * 2 * x / TileWidth - 1));
        var centres = new List<Point>();
        // Columns advance by 92% of the local spacing. Each column reaches one spacing above and
        // below the tile.
        for (double x = 0; x < TileWidth - 1; )
        {
            var spacing = Spacing(x);
            for (var y = -spacing; y < TileHeight + spacing; y += spacing)
            {
                // Each centre is jittered by up to 38% of the spacing on each axis.
                centres.Add(new Point(x + s.Next(-0.38, 0.38) * spacing, y + s.Next(-0.38, 0.38) * spacing));
            }
            x += spacing * 0.92;
        }
        // Each centre is also copied a tile to the left and right, so cells at the edges are
        // clipped by neighbours across the seam. Only the original centres become cells.
        var allCentres = new List<Point>(centres.Count * 3);
        foreach (var point in centres)
        {
            allCentres.Add(point);
            allCentres.Add(new Point(point.X - TileWidth, point.Y));
            allCentres.Add(new Point(point.X + TileWidth, point.Y));
        }
        foreach (var seed in centres)
        {
            // Clip the surrounding area by the bisector with each neighbour (Sutherland-Hodgman).
            var reach = Spacing(seed.X) * 2.6;
            List<Point> cell = new()
            {
                new(seed.X - reach, seed.Y - reach),
                new(seed.X + reach, seed.Y - reach),
                new(seed.X + reach, seed.Y + reach),
                new(seed.X - reach, seed.Y + reach),
            };
            foreach (var other in allCentres)
            {
                // other == seed skips the seed itself. Its shifted copies are a whole tile width
                // away, which is far beyond the reach test, since 30 × 2.6 × 1.6 = 124.8.
                if (other == seed || Math.Abs(other.X - seed.X) > reach * 1.6 || Math.Abs(other.Y - seed.Y) > reach * 1.6)
                {
                    continue;
                }
                cell = ClipHalfPlane(cell, seed, other);
                // Clipping stops once fewer than three corners are left.
                if (cell.Count < 3)
                {
                    break;
                }
            }
            if (cell.Count < 3)
            {
                continue;
            }
            // Each corner is pulled 2.4 towards the seed, leaving gutters between cells. For
            // example, a corner 10 away ends up 7.6 away. The factor never goes below 0.2, so a
            // corner close to the seed is shrunk rather than pulled past it.
            var inset = cell.Select(point =>
            {
                var radius = Math.Max(1e-6, Distance(point, seed));
                var reduced = Math.Max(0.2, (radius - 2.4) / radius);
                return new Point(seed.X + (point.X - seed.X) * reduced, seed.Y + (point.Y - seed.Y) * reduced);
            }).ToList();
            // Curve the cell through midpoints of its edges: each vertex pulls towards its
            // neighbours, which is what makes a soap bubble round.
            s.Fill(Rounded(inset));
        }
    }

    /// <summary>The part of a polygon on seed's side of the line halfway to the other point.</summary>
    private static List<Point> ClipHalfPlane(List<Point> polygon, Point seed, Point other)
    {
        // Side is positive on the other point's side of the bisector. Corners with Side ≤ 0 are
        // kept, and an intersection point is added wherever an edge changes side. For seed (0,0)
        // and other (10,0), the edge from (4,0) to (8,0) has sides -10 and 30, giving amount 0.25
        // and the point (5,0).
        var middleX = (seed.X + other.X) / 2;
        var middleY = (seed.Y + other.Y) / 2;
        var normalX = other.X - seed.X;
        var normalY = other.Y - seed.Y;
        double Side(Point point) => (point.X - middleX) * normalX + (point.Y - middleY) * normalY;
        var result = new List<Point>(polygon.Count + 2);
        for (var i = 0; i < polygon.Count; i++)
        {
            var current = polygon[i];
            var next = polygon[(i + 1) % polygon.Count];
            var currentSide = Side(current);
            var nextSide = Side(next);
            if (currentSide <= 0)
            {
                result.Add(current);
            }
            // The <= comparisons bind before !=, so this tests whether the two ends of the edge
            // lie on different sides.
            if (currentSide <= 0 != nextSide <= 0)
            {
                var amount = currentSide / (currentSide - nextSide);
                result.Add(new Point(current.X + (next.X - current.X) * amount, current.Y + (next.Y - current.Y) * amount));
            }
        }
        return result;
    }

    /// <summary>A closed polygon whose corners are replaced by arcs through edge midpoints.</summary>
    private static StreamGeometry Rounded(IReadOnlyList<Point> polygon)
    {
        // Each corner becomes the control point of a quadratic curve running between the midpoints
        // of its two edges. The outline starts and ends at the first midpoint.
        Point Middle(int index)
        {
            var p = polygon[index % polygon.Count];
            var n = polygon[(index + 1) % polygon.Count];
            return new Point((p.X + n.X) / 2, (p.Y + n.Y) / 2);
        }
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(Middle(0), true);
            // The loop runs count times, using each corner once as a control point, and wraps back
            // to corner 0 at the end.
            for (var i = 1; i <= polygon.Count; i++)
            {
                context.QuadraticBezierTo(polygon[i % polygon.Count], Middle(i));
            }
            context.EndFigure(true);
            return geometry;
        }
    }

    private static void Knots(Sketch s)
    {
        // Two rows of double spirals, straight cords along the bands, and four braided
        // strands passing over and under at their crossings.
        DoubleSpiralRow(s, 26, 0, 1);
        DoubleSpiralRow(s, 212, 80, -1);
        // Straight cords along the bands, with a row of beads beside them.
        foreach (var bandEdge in new[] { 60.0, 65.0, 171.0, 176.0 })
        {
            // Four straight cords in two pairs 5 apart, at 60 and 65, and at 171 and 176.
            s.Line(new[] { new Point(0, bandEdge), new Point(TileWidth, bandEdge) }, 1.1, false);
        }
        // Beads every 40 units, just above the upper pair at y = 56 and just below the lower pair
        // at y = 181, with the lower row offset by 20.
        for (double x = 20; x < TileWidth; x += 40)
        {
            s.Dot(new Point(x, 56), 1.6);
            s.Dot(new Point(x + 20, 181), 1.6);
        }
        const double baseline = 118;
        const double amplitude = 36;
        // The four strands share a baseline and amplitude, each a quarter period (40) apart. The
        // 160 period fits six times into the tile, so the strands meet themselves at the seam.
        double Centre(int strand, double x) => baseline + amplitude * Math.Sin(Math.PI * 2 * x / 160 + strand * Math.PI / 2);
        // At successive crossings of each pair the break falls alternately in one strand and
        // then the other, so the double ribbons read as a woven braid.
        var crossings = new List<(int, double)>();
        // index runs over every pair, so the alternation continues from one pair into the next.
        var index = 0;
        for (var a = 0; a < 4; a++)
        {
            for (var b = a + 1; b < 4; b++)
            {
                foreach (var x in Crossings(t => Centre(a, t) - Centre(b, t)))
                {
                    crossings.Add(((index++ % 2 == 0 ? a : b), x));
                }
            }
        }
        for (var strand = 0; strand < 4; strand++)
        {
            var line = new List<Point>();
            // Samples every 3 units. A strand's run breaks within 8 of each crossing assigned to
            // it, and each run is drawn as a band 7 wide.
            for (double x = 0; x <= TileWidth + 0.001; x += 3)
            {
                if (crossings.Any(crossing => crossing.Item1 == strand && WrappedDx(crossing.Item2, x) < 8))
                {
                    s.Band(line, 7, 1.1);
                    line = new List<Point>();
                    continue;
                }
                line.Add(new Point(x, Centre(strand, x)));
            }
            // Draws the run still open at the right edge.
            s.Band(line, 7, 1.1);
        }
    }

    /// <summary>
    /// Six cells, 160 apart. Each has a spiral round a left centre and one round a right centre 80
    /// further on, joined into one centre line and drawn as a single band.
    /// </summary>
    private static void DoubleSpiralRow(Sketch s, double y, double offset, int flip)
    {
        // Two mirrored spirals in ribbons 5.5 wide, joined by a bezier strand.
        const double sweep = 13.823007675795091;
        for (var cell = 0; cell < 6; cell++)
        {
            var left = new Point(offset + cell * 160.0 + 40, y);
            var right = new Point(left.X + 80, y);
            // outward points up on screen when flip > 0 and down otherwise. The left spiral ends
            // 25 from its centre on that side, and the right spiral starts 25 out on the opposite
            // side.
            var outward = flip > 0 ? -Math.PI / 2 : Math.PI / 2;
            var inward = -outward;
            var line = new List<Point>();
            for (var t = 0.0; t <= 1.0001; t += 0.01)
            {
                // As t goes from 0 to 1 the radius grows from 3 to 25, while the angle unwinds by
                // sweep until it reaches outward.
                line.Add(Add(left, Direction(outward - flip * (sweep - t * sweep)), 3 + 22 * t));
            }
            var leftEnd = line[^1];
            var rightEnd = Add(right, Direction(inward), 25);
            // Both control points lie 34 along the horizontal, so the joining curve leaves and
            // arrives level.
            var firstControl = new Point(leftEnd.X + 34, leftEnd.Y);
            var secondControl = new Point(rightEnd.X - 34, rightEnd.Y);

            // Only the inner samples from 0.05 to 0.95 are added, because both ends of the joining
            // curve are already points of the spirals.
            for (var t = 0.05; t <= 0.951; t += 0.05)
            {
                line.Add(Bezier(leftEnd, firstControl, secondControl, rightEnd, t));
            }
            // The right spiral is traced from the outside in, so the centre line runs on from the
            // joining curve into its core.
            for (var t = 1.0; t >= -0.0001; t -= 0.01)
            {
                line.Add(Add(right, Direction(inward - flip * (sweep - t * sweep)), 3 + 22 * t));
            }
            s.Band(line, 5.5, 1);
            // Dots mark the two spiral centres.
            s.Dot(left, 2.2);
            s.Dot(right, 2.2);
        }
    }

    private static Point Bezier(Point p0, Point p1, Point p2, Point p3, double t)
    {
        // Cubic Bézier in Bernstein form. The four weights sum to 1, so t = 0 gives p0 and t = 1
        // gives p3.
        var u = 1 - t;
        var a = u * u * u;
        var b = 3 * u * u * t;
        var c = 3 * u * t * t;
        var d = t * t * t;
        return new Point(
            a * p0.X + b * p1.X + c * p2.X + d * p3.X,
            a * p0.Y + b * p1.Y + c * p2.Y + d * p3.Y);
    }

    private static void Fragments(Sketch s)
    {
        // Shaded icosahedra floating over a background of lit triangular facets.
        var light = Normalize((-0.45, -0.65, 0.62));
        // Up to seven solids of differing sizes, kept apart across the tile edges.
        var solids = new List<(Point, double)>();
        // Up to 200 attempts to place seven solids. A candidate is kept only if it lies at least
        // both radii plus 60 from every kept solid, measured with wrap-around, so fewer than seven
        // may be placed.
        for (var attempt = 0; attempt < 200 && solids.Count < 7; attempt++)
        {
            var candidate = (
                new Point(s.Next(0, TileWidth), s.Next(55, 265)),
                s.Next(18, 34));
            var clear = solids.All(other =>
            {
                var gap = Math.Sqrt(Math.Pow(WrappedDx(other.Item1.X, candidate.Item1.X), 2) + Math.Pow(other.Item1.Y - candidate.Item1.Y, 2));
                return gap >= other.Item2 + candidate.Item2 + 60;
            });
            if (clear)
            {
                solids.Add(candidate);
            }
        }
        // A jittered grid of points with random heights, copied a tile to either side so
        // the facets meet across the edges.
        var decorations = new List<(Point, double)>();
        // 15 columns, 64 apart, span the 960 width. Rows -1 to 6 reach from above the tile to
        // below it, from y = -64 to 384 before jitter. Each point gets a height between 0 and 1.
        for (var column = 0; column < 15; column++)
        {
            for (var row = -1; row <= 6; row++)
            {
                decorations.Add((new Point(column * 64.0 + s.Next(-22, 22), row * 64.0 + s.Next(-22, 22)), s.Next(0, 1)));
            }
        }
        var dots = new List<Point>();
        var sizes = new List<double>();
        foreach (var (centre, big) in decorations)
        {
            // Each point is also copied a tile to the left and right, but only copies within 128
            // of the tile are kept, so triangles along the seams are built from them.
            foreach (var copy in new[] { -TileWidth, 0.0, TileWidth })
            {
                var x = centre.X + copy;
                if (x < -128 || x > TileWidth + 128)
                {
                    continue;
                }
                dots.Add(new Point(x, centre.Y));
                sizes.Add(big);
            }
        }
        // Subtracting the flat-facet brightness gives a level facet a shade of 0. Tilted facets
        // come out lighter or darker, scaled by 2.5.
        var highlight = light.Item3;
        foreach (var (i, j, k) in Delaunay(dots))
        {
            // Triangles are kept only when their centroid x lies from 0 up to 960, which drops
            // those made entirely from copies. Triangles within a solid's radius plus 14 of a
            // solid, on both the wrapped x axis and the y axis, are also skipped.
            var corner = (dots[i].X + dots[j].X + dots[k].X) / 3;
            if (corner < 0 || corner >= TileWidth || solids.Any(solid =>
                    WrappedDx(solid.Item1.X, corner) < solid.Item2 + 14
                    && Math.Abs(solid.Item1.Y - (dots[i].Y + dots[j].Y + dots[k].Y) / 3) < solid.Item2 + 14))
            {
                continue;
            }
            // Height times 36 becomes the third coordinate. Normal returns the unit normal with z
            // ≥ 0.
            var normal = Normal(
                (dots[i].X, dots[i].Y, sizes[i] * 36),
                (dots[j].X, dots[j].Y, sizes[j] * 36),
                (dots[k].X, dots[k].Y, sizes[k] * 36));
            s.Facet(Sketch.PathThrough(new[] { dots[i], dots[j], dots[k] }, false, true), (Dot(normal, light) - highlight) * 2.5);
        }
        // Solids are added after every background facet, so they come later in the shape list.
        foreach (var (centre, radius) in solids)
        {
            Solid(s, centre, radius, light);
        }
    }

    private static void Solid(Sketch s, Point centre, double radius, (double, double, double) light)
    {
        var yaw = s.Next(0, Math.PI * 2);
        var pitch = s.Next(0, Math.PI * 2);
        var roll = s.Next(0, Math.PI * 2);
        // Turn the solid at random, then project the turned points straight onto the tile.
        var vertices = Icosahedron.Vertices.Select(vertex => Rotate(vertex, yaw, pitch, roll)).ToArray();
        // Straight-on projection: z is dropped, and x and y are scaled by radius around the
        // centre.
        Point Project((double X, double Y, double Z) vertex) =>
            new(centre.X + vertex.X * radius, centre.Y + vertex.Y * radius);
        var faces = new List<(double depth, Point[] projected, double shade)>();
        foreach (var (a, b, c) in Icosahedron.Faces)
        {
            // Normal always returns z ≥ 0, so it is flipped here to point away from the solid's
            // centre, using the face's middle. Faces whose outward normal then has z ≤ 0 face away
            // from the viewer and are skipped.
            var normal = Normal(vertices[a], vertices[b], vertices[c]);
            var middle = (
                (vertices[a].X + vertices[b].X + vertices[c].X) / 3,
                (vertices[a].Y + vertices[b].Y + vertices[c].Y) / 3,
                (vertices[a].Z + vertices[b].Z + vertices[c].Z) / 3);
            if (Dot(normal, middle) < 0)
            {
                normal = (-normal.Item1, -normal.Item2, -normal.Item3);
            }
            if (normal.Item3 <= 0)
            {
                continue;
            }
            // The shade is the brightness relative to 0.45, doubled. A face with dot product 0.95
            // gets 1, and one with -0.05 gets -1.
            faces.Add((middle.Item3, new[] { Project(vertices[a]), Project(vertices[b]), Project(vertices[c]) }, (Dot(normal, light) - 0.45) * 2));
        }
        // Back to front, so the nearer faces cover the farther ones.
        foreach (var face in faces.OrderBy(face => face.depth))
        {
            s.Facet(Sketch.PathThrough(face.projected, false, true), face.shade);
        }
    }

    /// <summary>
    /// Turns a point about the y axis by yaw, then about x by pitch, then about z by roll. Each
    /// turn keeps the vector's length, so unit vertices stay on the unit sphere.
    /// </summary>
    private static (double X, double Y, double Z) Rotate((double X, double Y, double Z) v, double yaw, double pitch, double roll)
    {
        var (x, y, z) = v;
        var x1 = x * Math.Cos(yaw) + z * Math.Sin(yaw);
        var z1 = -x * Math.Sin(yaw) + z * Math.Cos(yaw);
        x = x1;
        z = z1;
        var y1 = y * Math.Cos(pitch) - z * Math.Sin(pitch);
        z1 = y * Math.Sin(pitch) + z * Math.Cos(pitch);
        y = y1;
        z = z1;
        var x2 = x * Math.Cos(roll) - y * Math.Sin(roll);
        var y2 = x * Math.Sin(roll) + y * Math.Cos(roll);
        x = x2;
        y = y2;
        return (x, y, z);
    }

    /// <summary>
    /// Cross product of two edges, normalised and flipped so that z is never negative. The winding
    /// order of a, b and c therefore does not change the result.
    /// </summary>
    private static (double, double, double) Normal((double X, double Y, double Z) a,
        (double X, double Y, double Z) b,
        (double X, double Y, double Z) c)
    {
        var u = (b.X - a.X, b.Y - a.Y, b.Z - a.Z);
        var v = (c.X - a.X, c.Y - a.Y, c.Z - a.Z);
        var n = Normalize((u.Item2 * v.Item3 - u.Item3 * v.Item2, u.Item3 * v.Item1 - u.Item1 * v.Item3, u.Item1 * v.Item2 - u.Item2 * v.Item1));
        return n.Item3 < 0 ? (-n.Item1, -n.Item2, -n.Item3) : n;
    }

    private static (double X, double Y, double Z) Normalize((double X, double Y, double Z) v)
    {
        // The length is floored at 1e-9, so a zero vector comes back as zeros instead of dividing
        // by zero.
        var length = Math.Max(1e-9, Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z));
        return (v.X / length, v.Y / length, v.Z / length);
    }

    private static double Dot((double X, double Y, double Z) a, (double X, double Y, double Z) b) =>
        a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    /// <summary>The twelve points of a regular icosahedron, normalised onto the unit sphere.</summary>
    private static class Icosahedron
    {
        /// <summary>
        /// Static fields initialise in the order they are written. Vertices must come before Faces,
        /// because BuildFaces reads Vertices.
        /// </summary>
        public static readonly (double X, double Y, double Z)[] Vertices = BuildVertices();
        /// <summary>Its twenty faces, each a trio of point indices.</summary>
        public static readonly (int, int, int)[] Faces = BuildFaces();
        private static (double, double, double)[] BuildVertices()
        {
            // tau is the golden ratio. The cyclic orderings of (0, ±1, ±tau) give the 12 vertices.
            var tau = (1 + Math.Sqrt(5)) / 2;
            var points = new List<(double X, double Y, double Z)>();
            foreach (var sign1 in new[] { -1.0, 1.0 })
            {
                foreach (var sign2 in new[] { -tau, tau })
                {
                    points.Add((0, sign1, sign2));
                    points.Add((sign1, sign2, 0));
                    points.Add((sign2, 0, sign1));
                }
            }
            return points.Select(Normalize).ToArray();
        }
        private static (int, int, int)[] BuildFaces()
        {
            double Length((double X, double Y, double Z) a, (double X, double Y, double Z) b) =>
                Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2) + Math.Pow(a.Z - b.Z, 2));
            // The edge length is the smallest distance between any two points.
            var edge = Enumerable.Range(1, Vertices.Length - 1).Min(index => Length(Vertices[0], Vertices[index]));
            // Two vertices share an edge when their distance matches the edge length to within
            // 1e-6.
            bool Joined(int a, int b) => Math.Abs(Length(Vertices[a], Vertices[b]) - edge) < 1e-6;
            var faces = new List<(int, int, int)>();
            // Each triple with a < b < c whose three pairs are all joined is a face, found once.
            // The winding is not kept consistent, so Solid orients normals from each face's middle
            // instead.
            for (var a = 0; a < Vertices.Length; a++)
            {
                for (var b = a + 1; b < Vertices.Length; b++)
                {
                    if (!Joined(a, b))
                    {
                        continue;
                    }
                    for (var c = b + 1; c < Vertices.Length; c++)
                    {
                        if (Joined(a, c) && Joined(b, c))
                        {
                            faces.Add((a, b, c));
                        }
                    }
                }
            }
            return faces.ToArray();
        }
    }

    /// <summary>Triangles joining nearby points without letting any circumcircle hold a third.</summary>
    private static List<(int, int, int)> Delaunay(IReadOnlyList<Point> points)
    {
        // Bowyer-Watson: a supertriangle holding everything, then each point replacing the
        // triangles whose circumcircle it breaks.
        bool Shares((int, int, int) triangle, int u, int v) =>
            (triangle.Item1 == u || triangle.Item2 == u || triangle.Item3 == u)
            && (triangle.Item1 == v || triangle.Item2 == v || triangle.Item3 == v);
        // Bounding box of the input points. The points must not be empty, because Min and Max need
        // at least one element.
        var minimumX = points.Min(point => point.X);
        var maximumX = points.Max(point => point.X);
        var minimumY = points.Min(point => point.Y);
        var maximumY = points.Max(point => point.Y);
        // reach is ten times the larger side of the box, which puts the corners of the enclosing
        // triangle far outside every point.
        var reach = Math.Max(maximumX - minimumX, maximumY - minimumY) * 10;
        var middle = new Point((minimumX + maximumX) / 2, (minimumY + maximumY) / 2);
        var all = points.ToList();
        all.Add(new Point(middle.X - reach, middle.Y - reach));
        all.Add(new Point(middle.X, middle.Y + reach));
        all.Add(new Point(middle.X + reach, middle.Y - reach));
        // The enclosing triangle's corners take indices count, count + 1 and count + 2, which is
        // how they are found and removed at the end.
        var added = points.Count;
        var triangles = new List<(int, int, int)> { (added, added + 1, added + 2) };
        for (var index = 0; index < added; index++)
        {
            var point = all[index];
            // Finds every current triangle whose circumcircle strictly contains the new point.
            // Each insertion scans all triangles, so the work grows roughly with the square of the
            // point count.
            var broken = triangles.Where(triangle => InCircumcircle(point, all[triangle.Item1], all[triangle.Item2], all[triangle.Item3])).ToList();
            var hole = new List<(int, int)>();
            foreach (var triangle in broken)
            {
                var edges = new[] { (triangle.Item1, triangle.Item2), (triangle.Item2, triangle.Item3), (triangle.Item3, triangle.Item1) };
                foreach (var (a, b) in edges)
                {
                    // An edge is on the boundary of the hole when no other broken triangle shares
                    // it. Shared edges lie inside the hole and vanish.
                    if (!broken.Any(other => other != triangle && Shares(other, a, b)))
                    {
                        hole.Add((a, b));
                    }
                }
            }
            triangles.RemoveAll(broken.Contains);
            foreach (var (a, b) in hole)
            {
                // Joins each boundary edge to the new point, filling the hole with a fan of
                // triangles.
                triangles.Add((a, b, index));
            }
        }
        triangles.RemoveAll(triangle => triangle.Item1 >= added || triangle.Item2 >= added || triangle.Item3 >= added);
        return triangles;
    }

    private static bool InCircumcircle(Point p, Point a, Point b, Point c)
    {
        // Finds the circumcentre from the determinant formula. For a(0,0), b(2,0), c(0,2), the
        // determinant is 8, the centre is (1,1) and the squared radius is 2.
        var determinant = 2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
        // Points that are collinear, or nearly so, have no usable circle, so nothing counts as
        // inside.
        if (Math.Abs(determinant) < 1e-9)
        {
            return false;
        }
        var q1 = a.X * a.X + a.Y * a.Y;
        var q2 = b.X * b.X + b.Y * b.Y;
        var q3 = c.X * c.X + c.Y * c.Y;
        var centreX = (q1 * (b.Y - c.Y) + q2 * (c.Y - a.Y) + q3 * (a.Y - b.Y)) / determinant;
        var centreY = (q1 * (c.X - b.X) + q2 * (a.X - c.X) + q3 * (b.X - a.X)) / determinant;
        var radiusSquared = (a.X - centreX) * (a.X - centreX) + (a.Y - centreY) * (a.Y - centreY);
        // The 1e-9 margin makes a point lying on the circle count as outside.
        return (p.X - centreX) * (p.X - centreX) + (p.Y - centreY) * (p.Y - centreY) < radiusSquared - 1e-9;
    }
}
