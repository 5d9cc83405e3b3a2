/*
 * Lays out a vertical stack of PDF pages from their sizes, scrolls them itself through
 * IScrollInfo, and creates visuals only for pages in or next to the viewport. SetPages replaces
 * the page set and resets all state. Reflow derives the scale, each page's top and the scroll
 * extents. MeasureOverride reflows when the size changes and then realizes nearby pages, and
 * ArrangeOverride places them shifted by the scroll offsets. Page bitmaps arrive tagged with a
 * generation string, stale ones are dropped, and the cache is trimmed by count and bytes so that
 * pages far from the current page are evicted. ViewChanged is raised later at Background
 * dispatcher priority, one call per burst of changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Lorvidex
{
    internal sealed class ContinuousViewport : Panel, IScrollInfo
    {
        /// <summary>
        /// The byte budget counts 4 bytes per pixel, as CachedBytes does, and ImageLimit caps how
        /// many bitmaps are cached at once.
        /// </summary>
        private const long ImageBudget = 64L * 1024 * 1024; private const int ImageLimit = 6;
        /// <summary>
        /// Header is the caption row above each page's media, PageMargin is the outer margin, and
        /// Gap is the space after each page slot.
        /// </summary>
        private const double PageMargin = 24.0, Header = 24.0, Gap = 24.0;
        /// <summary>
        /// realized holds only the visuals currently in Children, while images caches bitmaps
        /// whether or not their page is realized.
        /// </summary>
        private readonly Dictionary<int, PageVisual> realized = new Dictionary<int, PageVisual>();
        private readonly Dictionary<int, BitmapSource> images = new Dictionary<int, BitmapSource>();
        private readonly HashSet<int> failedImages = new HashSet<int>();
        /// <summary>
        /// A single overlay is hosted inside the media grid of overlayPage, and only while that
        /// page is realized.
        /// </summary>
        private UIElement overlay; private int overlayPage = -1;
        /// <summary>
        /// tops has one entry more than sizes: tops[i] is the top of page i's slot, and the last
        /// entry is the total content height.
        /// </summary>
        private Size[] sizes = new Size[0]; private double[] tops = new double[0];
        private double width, height, scale = 1, zoom = 1, maxWidth = 1;
        private double extentWidth, extentHeight, x, y;
        private bool fitWidth = true, notificationPending;
        private string generation = "";
        /// <summary>
        /// TrimImages never evicts the image of PinnedPage.
        /// </summary>
        internal int PinnedPage = -1; internal event Action ViewChanged;
        /// <summary>
        /// Receives the page index, the press position as fractions of the page media's width and
        /// height, and the click count, and returning true marks the mouse event handled.
        /// </summary>
        internal Func<int, Point, int, bool> PagePress { get; set; }
        internal int PageCount => sizes.Length; internal int RealizedCount => realized.Count;
        internal int CachedCount => images.Count;
        /// <summary>
        /// Recomputed on each call, for example a 1600×2200 bitmap counts 14,080,000 bytes.
        /// </summary>
        internal long CachedBytes => images.Values.Sum(image => (long)image.PixelWidth * image.PixelHeight * 4);
        internal string Generation => generation;
        internal ContinuousViewport()
        {
            ClipToBounds = true; Background = new SolidColorBrush(Color.FromRgb(239, 243, 249));
            Focusable = true; AutomationProperties.SetName(this, "Continuous PDF pages");
        }
        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        /// <summary>
        /// NaN becomes 0 and a negative maximum is treated as 0, so the result always lies in [0,
        /// max(0, maximum)].
        /// </summary>
        private static double Clamp(double value, double maximum) =>
            double.IsNaN(value) ? 0 : Math.Max(0, Math.Min(Math.Max(0, maximum), value));
        internal void SetPages(string snapshot, Size[] pages)
        {
            // Validation runs before any field changes, so rejected input leaves the previous page
            // set intact.
            if (snapshot == null || pages == null || pages.Length > 20000 || pages.Any(p =>
                !Finite(p.Width) || !Finite(p.Height) || p.Width <= 0 || p.Height <= 0 || p.Width > 1000000 || p.Height > 1000000))
                throw new ArgumentException("Invalid continuous page dimensions.");
            // The array is cloned so that later changes to the caller's array cannot alter the
            // layout.
            generation = snapshot; sizes = (Size[])pages.Clone();
            maxWidth = sizes.Length == 0 ? 1 : sizes.Max(p => p.Width);
            // The overlay is cleared before the realized visuals are dropped, which detaches it
            // from its old media grid.
            SetOverlay(-1, null); PinnedPage = -1;
            tops = new double[sizes.Length + 1]; x = y = 0;
            images.Clear(); failedImages.Clear(); realized.Clear(); Children.Clear();
            // No anchor is passed because positions in the old page set do not map onto the new
            // one.
            Reflow(null); InvalidateMeasure(); Notify();
        }
        internal void SetOverlay(int index, UIElement element)
        {
            // If the element and page are unchanged, this only tries to attach it, for example
            // after the page has been realized.
            if (ReferenceEquals(overlay, element) && overlayPage == index) { AttachOverlay(); return; }
            // The overlay is removed from its current panel first, because a WPF visual can have
            // only one parent.
            if (overlay != null && VisualTreeHelper.GetParent(overlay) is Panel oldParent) oldParent.Children.Remove(overlay);
            overlay = element; overlayPage = index; AttachOverlay();
        }
        private void AttachOverlay()
        {
            // If the page is not realized yet, Realize calls this again once the page's visual
            // exists.
            if (overlay != null && realized.TryGetValue(overlayPage, out var page) &&
                VisualTreeHelper.GetParent(overlay) == null) page.Media.Children.Add(overlay);
        }
        internal void SetZoom(double value, bool widthFit)
        {
            if (!Finite(value) || value < 0.35 || value > 5) throw new ArgumentOutOfRangeException(nameof(value));
            // The anchor is captured before the scale changes, so the point at the viewport centre
            // stays centred after the zoom.
            var anchor = CaptureAnchor();
            zoom = value; fitWidth = widthFit; Reflow(anchor); InvalidateMeasure(); Notify();
        }
        /// <summary>
        /// This is the page whose slot contains the viewport's vertical centre, or -1 when there
        /// are no pages.
        /// </summary>
        internal int CurrentPage => PageAt(y + height / 2);
        internal Anchor CaptureAnchor()
        {
            int page = CurrentPage; if (page < 0) return null;
            Rect b = PageBounds(page);
            // Stores the centre as a fraction of the page bounds: with a centre at 300 and a page
            // top of 200 and height of 400, Y is 0.25.
            return new Anchor { Page = page, X = Clamp((x + width / 2 - b.Left) / b.Width, 1),
                Y = Clamp((y + height / 2 - b.Top) / b.Height, 1) };
        }
        internal void RestoreAnchor(Anchor anchor)
        {
            if (anchor == null || anchor.Page < 0 || anchor.Page >= sizes.Length) return;
            Rect b = PageBounds(anchor.Page);
            // This is the inverse of CaptureAnchor: it scrolls so the stored fraction sits at the
            // viewport centre, clamped to the scroll range.
            x = Clamp(b.Left + Clamp(anchor.X, 1) * b.Width - width / 2, extentWidth - width);
            y = Clamp(b.Top + Clamp(anchor.Y, 1) * b.Height - height / 2, extentHeight - height);
            InvalidateMeasure(); if (ScrollOwner != null) ScrollOwner.InvalidateScrollInfo(); Notify();
        }
        internal void GoToPage(int index)
        {
            if (index < 0 || index >= sizes.Length) throw new ArgumentOutOfRangeException(nameof(index));
            // The offset is the slot top, including the caption. Near the end the clamp can stop
            // the page short of the top.
            SetVerticalOffset(tops[index]);
        }
        /// <summary>
        /// The realized indices are ordered by distance from the current page, with ties going to
        /// the lower index.
        /// </summary>
        internal int[] NearbyPages => realized.Keys.OrderBy(index => Math.Abs(index - CurrentPage)).ThenBy(index => index).ToArray();
        /// <summary>
        /// These are content coordinates: the page is centred horizontally in the extent, and its
        /// top skips the caption row.
        /// </summary>
        internal Rect PageBounds(int index) => new Rect((extentWidth - sizes[index].Width * scale) / 2, tops[index] + Header,
            sizes[index].Width * scale, sizes[index].Height * scale);
        internal bool HasPageImage(int index) => images.ContainsKey(index);
        internal Size PageSize(int index) => sizes[index];
        internal bool SetPageImage(string snapshot, int index, BitmapSource bitmap)
        {
            // A stale snapshot or an out-of-range index returns false. A null, unfrozen or
            // oversized bitmap throws.
            if (snapshot != generation || index < 0 || index >= sizes.Length) return false;
            if (bitmap == null || !bitmap.IsFrozen || bitmap.PixelWidth > 1601 || bitmap.PixelHeight > 2201)
                throw new ArgumentException("Invalid continuous page image.");
            images[index] = bitmap; failedImages.Remove(index); TrimImages(); UpdateImages();
            // Returns false if trimming evicted the new bitmap straight away because it was far
            // from the current page.
            return images.ContainsKey(index);
        }
        internal void PageFailed(string snapshot, int index)
        {
            // Marking a failure removes no cached image, and a later SetPageImage clears the mark.
            if (snapshot != generation) return; failedImages.Add(index); UpdateImages();
        }
        private void TrimImages()
        {
            while (images.Count > ImageLimit || CachedBytes > ImageBudget)
            {
                // The page farthest from the current page goes first, with ties going to the
                // lowest index, until both limits hold.
                int remove = images.Keys.Where(index => index != PinnedPage)
                    .OrderByDescending(index => Math.Abs(index - CurrentPage)).ThenBy(index => index).First();
                images.Remove(remove);
            }
        }
        private void UpdateImages()
        {
            foreach (var pair in realized)
            {
                BitmapSource bitmap; pair.Value.Image.Source = images.TryGetValue(pair.Key, out bitmap) ? bitmap : null;
                // The caption reads "Page n", plus a retry or loading suffix while no image is
                // cached.
                pair.Value.Caption.Text = "Page " + (pair.Key + 1) + (bitmap == null ? (failedImages.Contains(pair.Key) ? " · Choose page to retry" : " · Loading…") : "");
            }
        }
        private void Reflow(Anchor anchor)
        {
            double viewWidth = Math.Max(80, width - PageMargin * 2);
            // Fit-width scales the widest page to the viewport width less the margins: 848 wide
            // gives 800, and with a widest page of 400 at zoom 1 the scale is 2.
            scale = viewWidth / maxWidth * zoom;
            if (!fitWidth && sizes.Length > 0)
                scale = Math.Min(viewWidth / maxWidth, Math.Max(80, height - PageMargin * 2 - Header) / sizes[0].Height) * zoom;
            extentWidth = Math.Max(width, maxWidth * scale + PageMargin * 2);
            if (tops.Length > 0) { tops[0] = PageMargin;
                for (int index = 0; index < sizes.Length; index++)
                    tops[index + 1] = tops[index] + Math.Max(80, sizes[index].Height * scale + Header) + Gap; }
            // The extent is never smaller than the viewport, so the offsets clamp to 0 when the
            // content is shorter.
            extentHeight = sizes.Length == 0 ? height : Math.Max(height, tops[sizes.Length]);
            // The offsets are re-clamped to the new extents before any anchor is restored.
            x = Clamp(x, extentWidth - width); y = Clamp(y, extentHeight - height);
            if (anchor != null) RestoreAnchor(anchor);
            if (ScrollOwner != null) ScrollOwner.InvalidateScrollInfo();
        }
        private int PageAt(double position)
        {
            if (sizes.Length == 0) return -1;
            // The binary search covers slots 0 to n-1 only and returns the last slot whose top is
            // at or before the position. With tops 24, 524 and 1024, position 600 gives 1.
            // Positions above the first top give 0.
            int low = 0, high = sizes.Length;
            while (low + 1 < high) { int middle = (low + high) / 2;
                if (tops[middle] <= position) low = middle; else high = middle; }
            return low;
        }
        private void Realize()
        {
            if (sizes.Length == 0) return;
            // One extra page is realized above and one below the visible range.
            int first = Math.Max(0, PageAt(y) - 1), last = Math.Min(sizes.Length - 1, PageAt(y + height) + 1);
            // ToArray takes a snapshot because the loop removes entries from realized.
            foreach (int index in realized.Keys.Where(index => index < first || index > last).ToArray())
            { if (index == overlayPage && overlay != null) realized[index].Media.Children.Remove(overlay);
              Children.Remove(realized[index].Root); realized.Remove(index); }
            for (int page = first; page <= last; page++) if (!realized.ContainsKey(page))
            {
                var root = new Grid();
                root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(Header) });
                root.RowDefinitions.Add(new RowDefinition());
                var caption = new TextBlock { FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(89, 103, 122)), VerticalAlignment = VerticalAlignment.Center };
                root.Children.Add(caption);
                var image = new Image { Stretch = Stretch.Fill };
                var media = new Grid { Background = Brushes.White };
                media.Children.Add(image); Grid.SetRow(media, 1); root.Children.Add(media);
                // The page index is copied so that each handler keeps its own page.
                int selected = page; media.PreviewMouseLeftButtonDown += (s, e) => {
                    if (PagePress != null && media.ActualWidth > 0 && media.ActualHeight > 0) {
                        Point p = e.GetPosition(media);
                        // The position is normalised by the media size, so it does not depend on
                        // zoom.
                        if (PagePress(selected, new Point(p.X / media.ActualWidth, p.Y / media.ActualHeight), e.ClickCount)) e.Handled = true; } };
                AutomationProperties.SetName(root, "PDF page " + (page + 1));
                realized[page] = new PageVisual { Root = root, Media = media, Image = image, Caption = caption };
                Children.Add(root);
            }
            // Trimming runs here because the current page may have moved, and UpdateImages fills
            // in the newly created visuals.
            AttachOverlay(); TrimImages(); UpdateImages();
        }
        protected override Size MeasureOverride(Size available)
        {
            // An infinite or NaN size falls back to 600×700.
            double nextWidth = Finite(available.Width) ? Math.Max(0, available.Width) : 600;
            double nextHeight = Finite(available.Height) ? Math.Max(0, available.Height) : 700;
            // A reflow happens only when the size changes by more than 0.01, and the anchor is
            // kept across it.
            if (Math.Abs(nextWidth - width) > 0.01 || Math.Abs(nextHeight - height) > 0.01) {
                var anchor = CaptureAnchor(); width = nextWidth; height = nextHeight; Reflow(anchor); }
            Realize();
            foreach (var pair in realized) { Rect b = PageBounds(pair.Key); pair.Value.Root.Measure(new Size(b.Width, b.Height + Header)); }
            return new Size(width, height);
        }
        protected override Size ArrangeOverride(Size finalSize)
        {
            // Content coordinates are shifted by the scroll offsets, and the top moves up by
            // Header because each root includes the caption row.
            foreach (var pair in realized) { Rect b = PageBounds(pair.Key); pair.Value.Root.Arrange(new Rect(b.Left - x, b.Top - Header - y, b.Width, b.Height + Header)); }
            Notify(); return finalSize;
        }
        private void Notify()
        {
            // While a callback is queued, further calls add nothing, so a burst of changes raises
            // ViewChanged once.
            if (notificationPending) return; notificationPending = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => {
                notificationPending = false; if (ViewChanged != null) ViewChanged(); }));
        }
        public bool CanHorizontallyScroll { get; set; }
        public bool CanVerticallyScroll { get; set; }
        public double ExtentWidth { get { return extentWidth; } }
        public double ExtentHeight { get { return extentHeight; } }
        public double ViewportWidth { get { return width; } }
        public double ViewportHeight { get { return height; } }
        public double HorizontalOffset { get { return x; } }
        public double VerticalOffset { get { return y; } }
        public ScrollViewer ScrollOwner { get; set; }
        public void SetHorizontalOffset(double value)
        { double next = Clamp(value, extentWidth - width); if (Math.Abs(next - x) < .01) return; x = next; InvalidateMeasure(); if (ScrollOwner != null) ScrollOwner.InvalidateScrollInfo(); Notify(); }
        public void SetVerticalOffset(double value)
        { double next = Clamp(value, extentHeight - height); if (Math.Abs(next - y) < .01) return; y = next; InvalidateMeasure(); if (ScrollOwner != null) ScrollOwner.InvalidateScrollInfo(); Notify(); }
        public void LineDown() => SetVerticalOffset(y + 24);
        public void LineUp() => SetVerticalOffset(y - 24);
        public void LineRight() => SetHorizontalOffset(x + 24);
        public void LineLeft() => SetHorizontalOffset(x - 24);
        /// <summary>
        /// A page step overlaps the previous view by 48, but it is never less than 24.
        /// </summary>
        public void PageDown() => SetVerticalOffset(y + Math.Max(24, height - 48));
        public void PageUp() => SetVerticalOffset(y - Math.Max(24, height - 48));
        public void PageRight() => SetHorizontalOffset(x + width);
        public void PageLeft() => SetHorizontalOffset(x - width);
        /// <summary>
        /// A negative WheelScrollLines setting scrolls one page per notch. Otherwise each line is
        /// 24.
        /// </summary>
        public void MouseWheelDown() { if (SystemParameters.WheelScrollLines < 0) PageDown(); else SetVerticalOffset(y + 24 * SystemParameters.WheelScrollLines); }
        public void MouseWheelUp() { if (SystemParameters.WheelScrollLines < 0) PageUp(); else SetVerticalOffset(y - 24 * SystemParameters.WheelScrollLines); }
        public void MouseWheelLeft() { LineLeft(); }
        public void MouseWheelRight() { LineRight(); }
        public Rect MakeVisible(Visual visual, Rect rectangle)
        {
            // A visual that is neither this panel nor its descendant returns Rect.Empty.
            if (visual == null || rectangle.IsEmpty || (!IsAncestorOf(visual) && visual != this)) return Rect.Empty;
            Rect bounds = visual == this ? rectangle : visual.TransformToAncestor(this).TransformBounds(rectangle);
            double old = x, oldVertical = y;
            // The view scrolls on an axis only when exactly one edge is outside. A rectangle
            // inside the view or wider than it leaves that axis alone.
            if ((bounds.Left < 0) != (bounds.Right > width)) SetHorizontalOffset(bounds.Left < 0 ? x + bounds.Left : x + bounds.Right - width);
            if ((bounds.Top < 0) != (bounds.Bottom > height)) SetVerticalOffset(bounds.Top < 0 ? y + bounds.Top : y + bounds.Bottom - height);
            // The result is the rectangle moved by the scroll just applied and clipped to the
            // viewport.
            bounds.Offset(old - x, oldVertical - y); bounds.Intersect(new Rect(0, 0, width, height)); return bounds;
        }
        /// <summary>
        /// Holds a page index and the viewport centre's position within that page, as fractions
        /// from 0 to 1.
        /// </summary>
        internal sealed class Anchor { internal int Page; internal double X, Y; }
        /// <summary>
        /// Root stacks the caption row above Media, and Media holds the Image and any overlay.
        /// </summary>
        private sealed class PageVisual { internal Grid Root, Media; internal Image Image; internal TextBlock Caption; }
    }
}
