// Stands in for the ScreenAdorner library (ScreenAdorner.LoadingAdorner), an adorner that veils a
// window's content while it is busy, which is not served as a package. It dims the adorned element
// and takes its mouse input, except for ExcludeItem, which stays visible and usable.
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace ScreenAdorner
{
    public class LoadingAdorner : Adorner
    {
        private static readonly Brush mVeil = new SolidColorBrush(Color.FromArgb(0x80, 0x20, 0x20, 0x20));

        private UIElement mExcludeItem;

        /// <summary>The element left uncovered (a progress bar, a dialog area).</summary>
        public UIElement ExcludeItem
        {
            get { return mExcludeItem; }
            set
            {
                mExcludeItem = value;
                InvalidateVisual();
            }
        }

        /// <summary>The element ExcludeItem's position is measured against.</summary>
        public UIElement ExcludeItemParent { get; set; }

        public LoadingAdorner(UIElement adornedElement) : base(adornedElement)
        {
            IsHitTestVisible = true;
        }

        private Rect GetExcludeRect()
        {
            if (mExcludeItem == null || !mExcludeItem.IsVisible)
                return Rect.Empty;
            Visual relativeTo = (ExcludeItemParent as Visual) ?? AdornedElement;
            try
            {
                GeneralTransform transform = mExcludeItem.TransformToVisual(relativeTo);
                return transform.TransformBounds(new Rect(mExcludeItem.RenderSize));
            }
            catch (System.InvalidOperationException)
            {
                return Rect.Empty;
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            Geometry veil = new RectangleGeometry(new Rect(AdornedElement.RenderSize));
            Rect exclude = GetExcludeRect();
            if (!exclude.IsEmpty)
                veil = new CombinedGeometry(GeometryCombineMode.Exclude, veil, new RectangleGeometry(exclude));
            drawingContext.DrawGeometry(mVeil, null, veil);
        }

        protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters)
        {
            // Clicks on the excluded item pass through to it.
            Rect exclude = GetExcludeRect();
            if (!exclude.IsEmpty && exclude.Contains(hitTestParameters.HitPoint))
                return null;
            return base.HitTestCore(hitTestParameters) ?? new PointHitTestResult(this, hitTestParameters.HitPoint);
        }
    }
}
