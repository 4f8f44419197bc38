using System.Globalization;

namespace SynoNia.Core.Studio;

/// <summary>Placing scene items on the canvas: hit-testing, moving, resizing, cropping, snapping, and
/// refitting every scene when the canvas changes size.</summary>
public static class Layout
{
    /// <summary>
    /// Width and height an item is never resized below, in canvas units; the shape-keeping resizes
    /// may still go under it on the other axis when the aspect is extreme.
    /// </summary>
    public const double MinSize = 16;
    public const double SnapDistance = 8;

    /// <summary>The fewest source pixels a crop leaves visible along an axis.</summary>
    private const int MinSourceLeft = 8;

    public static LayoutRect RectOf(SceneItem i) => new(i.X, i.Y, i.Width, i.Height);

    /// <summary>The topmost visible item under a point, or null.</summary>
    public static SceneItem? HitTest(Scene scene, double x, double y)
    {
        // Items later in the list are drawn on top, so walking from the end returns the topmost
        // hit.
        for (var n = scene.Items.Count - 1; n >= 0; n--)
            if (scene.Items[n].Visible && RectOf(scene.Items[n]).Contains(x, y))
                return scene.Items[n];
        return null;
    }

    public static void Move(SceneItem i, double dx, double dy)
    {
        i.X += dx;
        i.Y += dy;
    }

    /// <summary>The width-to-height ratio of the cropped source, or 0 when it is unknown or nothing is shown.</summary>
    public static double ContentAspect(SceneItem i, int sourceWidth, int sourceHeight)
    {
        // Crop values are source pixels, so the shown size can be zero or negative when crops meet
        // or overlap; that case and an unknown source size both give 0.
        double w = sourceWidth - i.Crop.Left - i.Crop.Right;
        double h = sourceHeight - i.Crop.Top - i.Crop.Bottom;
        return sourceWidth <= 0 || sourceHeight <= 0 || w <= 0 || h <= 0 ? 0 : w / h;
    }

    /// <summary>Drags a corner to a point, the opposite corner staying put; with <paramref name="keepShape"/>
    /// the item keeps <paramref name="aspect"/>, or its own shape when that is 0.</summary>
    public static void ResizeCorner(SceneItem i, Handle corner, double px, double py, bool keepShape, double aspect = 0)
    {
        var left = corner is Handle.TopLeft or Handle.BottomLeft;
        var top = corner is Handle.TopLeft or Handle.TopRight;
        var anchorX = left ? i.X + i.Width : i.X;
        var anchorY = top ? i.Y + i.Height : i.Y;
        // The size is measured from the fixed anchor, so dragging past the opposite corner clamps
        // at MinSize instead of flipping the item.
        var w = Math.Max(MinSize, left ? anchorX - px : px - anchorX);
        var h = Math.Max(MinSize, top ? anchorY - py : py - anchorY);
        if (keepShape && i.Width > 0 && i.Height > 0)
        {
            if (aspect <= 0) aspect = i.Width / i.Height;
            // Whichever axis was dragged further wins: a 160-wide, 50-high drag at aspect 2
            // becomes 160×80, never 100×50.
            if (w / aspect >= h) h = w / aspect;
            else w = h * aspect;
            // With the larger axis chosen both sides are already at least MinSize; these checks
            // guard the other axis once the aspect is applied.
            if (w < MinSize)
            {
                w = MinSize;
                h = w / aspect;
            }
            if (h < MinSize)
            {
                h = MinSize;
                w = h * aspect;
            }
        }
        // Left and top corners grow toward the pointer, so the position is rebuilt from the anchor
        // rather than kept.
        i.X = left ? anchorX - w : anchorX;
        i.Y = top ? anchorY - h : anchorY;
        i.Width = w;
        i.Height = h;
    }

    /// <summary>Drags a side to an edge and grows or shrinks the other axis around the centre to keep the shape.</summary>
    public static void ResizeSideKeepingShape(SceneItem i, Handle side, double edge, double aspect)
    {
        if (aspect <= 0)
            aspect = i.Width > 0 && i.Height > 0 ? i.Width / i.Height : 16.0 / 9;
        // Centre and far edges are taken before ResizeSide changes the item, since the second axis
        // is recentred on the old centre and a left or top drag keeps the old far edge.
        var centreX = i.X + i.Width / 2;
        var centreY = i.Y + i.Height / 2;
        var right = i.X + i.Width;
        var bottom = i.Y + i.Height;
        ResizeSide(i, side, edge);
        if (side is Handle.Left or Handle.Right)
        {
            // Clamping height can widen the item past the dragged edge; the width is then
            // recomputed from it so the shape stays exact.
            i.Height = Math.Max(MinSize, i.Width / aspect);
            i.Width = i.Height * aspect;
            // The widened item is pinned to the old right edge, so a left drag never moves the
            // opposite side.
            if (side == Handle.Left) i.X = right - i.Width;
            i.Y = centreY - i.Height / 2;
            return;
        }
        i.Width = Math.Max(MinSize, i.Height * aspect);
        i.Height = i.Width / aspect;
        if (side == Handle.Top) i.Y = bottom - i.Height;
        i.X = centreX - i.Width / 2;
    }

    /// <summary>Sets the height from the width and the aspect, keeping the vertical centre.</summary>
    public static void FixShape(SceneItem i, double aspect)
    {
        if (aspect <= 0 || i.Width <= 0) return;
        var centreY = i.Y + i.Height / 2;
        i.Height = i.Width / aspect;
        i.Y = centreY - i.Height / 2;
    }

    /// <summary>Drags one side to an edge, the opposite side staying put, never below <see cref="MinSize"/>.</summary>
    public static void ResizeSide(SceneItem i, Handle side, double edge)
    {
        switch (side)
        {
            case Handle.Left:
                var right = i.X + i.Width;
                // The left edge stops MinSize short of the right edge, so the right edge stays
                // exactly where it was.
                i.X = Math.Min(edge, right - MinSize);
                i.Width = right - i.X;
                return;
            case Handle.Right:
                i.Width = Math.Max(MinSize, edge - i.X);
                return;
            case Handle.Top:
                var bottom = i.Y + i.Height;
                i.Y = Math.Min(edge, bottom - MinSize);
                i.Height = bottom - i.Y;
                return;
            case Handle.Bottom:
                i.Height = Math.Max(MinSize, edge - i.Y);
                return;
        }
    }

    /// <summary>Crops a side by a distance on the canvas, turned into whole source pixels; the item's
    /// edge moves with the crop, so what stays visible keeps its place and scale.</summary>
    public static void CropSide(SceneItem i, Handle side, double inward, int sourceWidth, int sourceHeight)
    {
        var crop = i.Crop;
        if (side is Handle.Left or Handle.Right)
        {
            var shown = sourceWidth - crop.Left - crop.Right;
            if (shown <= 0 || i.Width <= 0) return;
            // Canvas units per source pixel along this axis; an item 640 wide showing 1280 pixels
            // has scale 0.5.
            var scale = i.Width / shown;
            // Negative inward uncrops, at most back to zero crop; cropping stops with
            // MinSourceLeft pixels still shown. Rounding to whole pixels keeps the crop integral.
            var pixels = (int)Math.Round(Math.Clamp(inward / scale,
                -(side == Handle.Left ? crop.Left : crop.Right), Math.Max(0, shown - MinSourceLeft)));
            // The item edge moves by the rounded pixel count, not the raw drag, so the content
            // stays aligned with the crop: at scale 0.5 a 7-unit drag is 14 pixels and 7 units.
            var moved = pixels * scale;
            if (side == Handle.Left)
            {
                crop = crop with { Left = crop.Left + pixels };
                i.X += moved;
            }
            else
            {
                crop = crop with { Right = crop.Right + pixels };
            }
            i.Width -= moved;
        }
        else if (side is Handle.Top or Handle.Bottom)
        {
            var shown = sourceHeight - crop.Top - crop.Bottom;
            if (shown <= 0 || i.Height <= 0) return;
            var scale = i.Height / shown;
            var pixels = (int)Math.Round(Math.Clamp(inward / scale,
                -(side == Handle.Top ? crop.Top : crop.Bottom), Math.Max(0, shown - MinSourceLeft)));
            var moved = pixels * scale;
            if (side == Handle.Top)
            {
                crop = crop with { Top = crop.Top + pixels };
                i.Y += moved;
            }
            else
            {
                crop = crop with { Bottom = crop.Bottom + pixels };
            }
            i.Height -= moved;
        }
        i.Crop = crop;
    }

    /// <summary>Snaps a rectangle to the canvas's edges or centre lines when it is within <paramref name="distance"/> of them.</summary>
    public static LayoutRect Snap(LayoutRect r, int canvasWidth, int canvasHeight, double distance = SnapDistance)
    {
        var x = r.X;
        var y = r.Y;
        // Each axis snaps to one target only, tested edge first, then the far edge, then the
        // centre, so a small item near two targets takes the first.
        if (Math.Abs(r.X) <= distance) x = 0;
        else if (Math.Abs(r.Right - canvasWidth) <= distance) x = canvasWidth - r.W;
        else if (Math.Abs(r.X + r.W / 2 - canvasWidth / 2.0) <= distance) x = canvasWidth / 2.0 - r.W / 2;
        if (Math.Abs(r.Y) <= distance) y = 0;
        else if (Math.Abs(r.Bottom - canvasHeight) <= distance) y = canvasHeight - r.H;
        else if (Math.Abs(r.Y + r.H / 2 - canvasHeight / 2.0) <= distance) y = canvasHeight / 2.0 - r.H / 2;
        return r with { X = x, Y = y };
    }

    /// <summary>Scales the item to the largest size of the cropped source's shape that fits the canvas, centred.</summary>
    public static void Fit(SceneItem i, int sourceWidth, int sourceHeight, int canvasWidth, int canvasHeight)
    {
        // At least one pixel per axis, so an over-cropped source never divides by zero.
        double w = Math.Max(1, sourceWidth - i.Crop.Left - i.Crop.Right);
        double h = Math.Max(1, sourceHeight - i.Crop.Top - i.Crop.Bottom);
        // The smaller of the two ratios keeps the shape inside the canvas: a 1920×1080 source on a
        // 1080×1920 canvas gets 0.5625, 1080×607.5.
        var scale = Math.Min(canvasWidth / w, canvasHeight / h);
        i.Width = w * scale;
        i.Height = h * scale;
        Center(i, canvasWidth, canvasHeight);
    }

    public static void Stretch(SceneItem i, int canvasWidth, int canvasHeight)
    {
        i.X = 0;
        i.Y = 0;
        i.Width = canvasWidth;
        i.Height = canvasHeight;
    }

    public static void Center(SceneItem i, int canvasWidth, int canvasHeight)
    {
        i.X = (canvasWidth - i.Width) / 2;
        i.Y = (canvasHeight - i.Height) / 2;
    }

    /// <summary>Changes the canvas size and carries every scene along: sources drawn at the canvas's size
    /// are redrawn at the new one and stretched over it, items that filled the canvas are fitted to it again,
    /// and the rest are scaled and kept near the edge or centre they sat at.</summary>
    /// <param name="sourceSize">A source's size by its id, when known, to refit full-canvas items to.</param>
    public static void Reshape(StudioCollection c, int width, int height, Func<string, (int, int)?>? sourceSize = null)
    {
        var ow = c.Canvas.Width;
        var oh = c.Canvas.Height;
        // With no old size to scale from, or no change, only the canvas size is set.
        if (ow <= 0 || oh <= 0 || ow == width && oh == height)
        {
            c.Canvas.Width = width;
            c.Canvas.Height = height;
            return;
        }
        // Uniform scale by the tighter axis, so non-full items keep their shape: 1920×1080 to
        // 1280×1024 scales by 0.667.
        var scale = Math.Min((double)width / ow, (double)height / oh);
        var items = c.Scenes.SelectMany(sc => sc.Items).Where(i => i.Width > 0 && i.Height > 0).ToList();
        // Full-canvas items are picked against the old size, before anything moves.
        var full = items.Where(i => FillsCanvas(i, ow, oh)).ToHashSet();
        // A source is redrawn at the new size only when every item showing it filled the canvas;
        // one partial item keeps the source as it is.
        var cards = c.Sources
            .Where(src => DrawnAtCanvasSize(src)
                && items.Any(i => i.SourceId == src.Id)
                && items.Where(i => i.SourceId == src.Id).All(full.Contains))
            .Select(src => src.Id)
            .ToHashSet();
        foreach (var source in c.Sources.Where(x => cards.Contains(x.Id)))
            Redraw(source, width, height, (double)height / oh);
        foreach (var scene in c.Scenes)
        {
            foreach (var item in scene.Items)
            {
                if (item.Width <= 0 || item.Height <= 0) continue;
                if (cards.Contains(item.SourceId))
                {
                    Stretch(item, width, height);
                }
                else if (full.Contains(item))
                {
                    // A known source size refits the item to its cropped shape; otherwise the
                    // item's own shape is fitted.
                    if (sourceSize?.Invoke(item.SourceId) is { } size && size.Item1 > 0 && size.Item2 > 0)
                    {
                        Fit(item, size.Item1, size.Item2, width, height);
                        continue;
                    }
                    var fit = Math.Min(width / item.Width, height / item.Height);
                    item.Width *= fit;
                    item.Height *= fit;
                    Center(item, width, height);
                }
                else
                {
                    var w = item.Width * scale;
                    var h = item.Height * scale;
                    item.X = Anchored(item.X, item.Width, ow, w, width, scale);
                    item.Y = Anchored(item.Y, item.Height, oh, h, height, scale);
                    item.Width = w;
                    item.Height = h;
                }
            }
        }
        c.Canvas.Width = width;
        c.Canvas.Height = height;
    }

    /// <summary>Whether a source draws itself at the canvas's size: a text box with a set box size, a browser or a test pattern.</summary>
    private static bool DrawnAtCanvasSize(StudioSource s) =>
        s.Kind == SourceKind.Text && s.GetInt("boxWidth", 0) > 0 && s.GetInt("boxHeight", 0) > 0
        || s.Kind is SourceKind.Browser or SourceKind.TestPattern;

    /// <summary>Sets a source drawn at the canvas's size to the new size; a text's font scales with the height.</summary>
    private static void Redraw(StudioSource s, int width, int height, double fontScale)
    {
        var w = width.ToString(CultureInfo.InvariantCulture);
        var h = height.ToString(CultureInfo.InvariantCulture);
        if (s.Kind == SourceKind.Text)
        {
            s.Settings["boxWidth"] = w;
            s.Settings["boxHeight"] = h;
            var size = s.GetInt("size", 0);
            if (size > 0)
                s.Settings["size"] = Math.Max(8, (int)Math.Round(size * fontScale)).ToString(CultureInfo.InvariantCulture);
        }
        else if (s.Kind == SourceKind.Browser)
        {
            s.Settings["width"] = w;
            s.Settings["height"] = h;
        }
    }

    /// <summary>Whether an item covers nearly the whole canvas along one axis and at least half of it along the other.</summary>
    public static bool FillsCanvas(SceneItem i, int canvasWidth, int canvasHeight)
    {
        // Only the part inside the canvas counts, so an item hanging off an edge is not counted as
        // full.
        var coveredW = Math.Min((double)canvasWidth, i.X + i.Width) - Math.Max(0, i.X);
        var coveredH = Math.Min((double)canvasHeight, i.Y + i.Height) - Math.Max(0, i.Y);
        var fw = coveredW / canvasWidth;
        var fh = coveredH / canvasHeight;
        // Either axis may be the near-full one, so a full-height pillar at least half as wide
        // counts as filling the canvas.
        return fw >= 0.95 && fh >= 0.5 || fh >= 0.95 && fw >= 0.5;
    }

    /// <summary>An item's new position along an axis: kept at the same distance (scaled) from the near edge,
    /// the far edge or the centre, whichever third of the old length its centre lay in.</summary>
    private static double Anchored(double pos, double size, int oldLength, double newSize, int newLength, double k)
    {
        var centre = pos + size / 2;
        // In the first third the near-edge offset scales; in the last third the far-edge gap
        // scales; otherwise the centre's offset from the middle scales.
        if (centre < oldLength / 3.0) return pos * k;
        if (centre > oldLength * 2 / 3.0) return newLength - (oldLength - pos - size) * k - newSize;
        return newLength / 2.0 + (centre - oldLength / 2.0) * k - newSize / 2;
    }
}
