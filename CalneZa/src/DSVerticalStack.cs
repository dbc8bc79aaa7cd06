/*
 * Lays children out in three vertical passes keyed on their exact VerticalOptions: Start children
 * stacked down from the top, End children stacked up from the bottom, and Fill children sharing
 * the space left between the two groups. Children with any other option, such as Center or an
 * AndExpand variant, are placed by no pass. Measuring sums every visible child's height, margins
 * and spacing, so the requested height is the natural stacked height whatever the options. A
 * Spacing change invalidates the layout so both steps run again.
 */
using System;
using Xamarin.Forms;

namespace CalneZa.View
{
    using View = Xamarin.Forms.View;

    /// <summary>
    /// A VerticalStackLayout that keeps the child order and uses the elements'
    /// VerticalOptions to lay the elements out. 
    /// </summary>
    public class DSVerticalStack : Layout<View>
    {
        static public readonly BindableProperty SpacingProperty =
            BindableProperty.Create("Spacing", typeof(double), typeof(DSVerticalStack), 6.0, BindingMode.OneWay, null, (bindable, oldvalue, newvalue) =>
            {
                ((DSVerticalStack)bindable).InvalidateLayout();
            });

        /// <summary>
        /// The amount of space that should be left between each child element.
        /// </summary>
        /// <value>The spacing.</value>
        public double Spacing
        {
            get { return (double)GetValue(SpacingProperty); }
            set { SetValue(SpacingProperty, value); }
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            // Width is at least a bounded constraint, widened to the widest child; the height
            // constraint is replaced by the summed height.
            Size size = new Size(widthConstraint, heightConstraint);

            //We can determine the 'preferred size' of our layout only be examining the children.
            double requestedHeight = 0;
            double largestW = 0;
            foreach (View child in Children)
            {
                if (child.IsVisible)
                {
                    // Children are measured unconstrained, so each reports its natural size.
                    SizeRequest s = child.Measure(
                            Double.PositiveInfinity, Double.PositiveInfinity
                        );
                    requestedHeight += s.Request.Height;
                    requestedHeight += child.Margin.Top;
                    requestedHeight += child.Margin.Bottom;

                    if (s.Request.Width > largestW)
                        largestW = s.Request.Width;

                    requestedHeight += Spacing;
                }
            }
            // Removes the spacing added after the last visible child; e.g. heights 40 and 60 with
            // Spacing 6 give 40+6+60+6-6 = 106.
            if (requestedHeight > 0)
                requestedHeight -= Spacing;

            size.Width = (widthConstraint > largestW && !Double.IsPositiveInfinity(widthConstraint) ? widthConstraint : largestW);
            size.Height = requestedHeight;

            return new SizeRequest(size);
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {

            //Layout all the Top elements.
            double dy = y;
            foreach (View child in Children)
            {
                if (child.IsVisible)
                {
                    //If this is true, then it means the child is 'Top' so it can be rendered.
                    //Also, we need to determine the height of the view based on it's last prefered height.
                    if (child.VerticalOptions.Equals(LayoutOptions.Start))
                    {
                        // A positive HeightRequest is used as is; otherwise the child's natural
                        // height is measured.
                        double childHeight = child.HeightRequest;
                        if (childHeight <= 0)
                        {
                            //The user did not specify the child's height requirements, so we have to ask it during
                            //  our layout.
                            SizeRequest sizeRequest = child.Measure(Double.PositiveInfinity, Double.PositiveInfinity);
                            childHeight = sizeRequest.Request.Height;
                        }

                        // The child starts below its top margin, and its width loses both side
                        // margins.
                        child.Layout(new Rectangle(x + child.Margin.Left, dy + child.Margin.Top, width - child.Margin.Left - child.Margin.Right, childHeight));

                        //Add the spacing at the end
                        dy += childHeight + Spacing + child.Margin.Top + child.Margin.Bottom;
                    }
                }
            }
            // topGroupEnd marks where the top group ends, including one trailing Spacing.
            double topGroupEnd = dy;

            dy = y + height;
            // Walking backwards makes the last End child the lowest, so End children keep their
            // order reading downward.
            for (int i = Children.Count - 1; i >= 0; i--)
            {
                View child = Children[i];
                if (child.IsVisible)
                {
                    //If this is true, then it means the child is 'Bottom' so it can be rendered.
                    //Also, we need to determine the height of the view based on it's last prefered height.
                    if (child.VerticalOptions.Equals(LayoutOptions.End))
                    {
                        double childHeight = child.HeightRequest;
                        if (childHeight <= 0)
                        {
                            //The user did not specify the child's height requirements, so we have to ask it during
                            //  our layout.
                            SizeRequest sizeRequest = child.Measure(Double.PositiveInfinity, Double.PositiveInfinity);
                            childHeight = sizeRequest.Request.Height;
                        }

                        // The child's bottom edge sits its bottom margin above the current floor
                        // dy.
                        child.Layout(new Rectangle(x + child.Margin.Left, dy - childHeight - child.Margin.Bottom, width - child.Margin.Left - child.Margin.Right, childHeight));
                        dy -= childHeight + Spacing + child.Margin.Top + child.Margin.Bottom;
                    }
                }
            }
            // bottomGroupStart marks the top of the bottom group, less one trailing Spacing.
            double bottomGroupStart = dy;

            int fillCount = 0;//Number of Fill items
            double totalFillMargins = 0;
            foreach (View child in Children)
            {
                if (child.IsVisible)
                {
                    if (child.VerticalOptions.Equals(LayoutOptions.Fill))
                    {
                        fillCount++;
                        totalFillMargins += child.Margin.Top + child.Margin.Bottom;
                    }
                }
            }

            // The gap bottomGroupStart-topGroupEnd, minus the Fill children's margins and the
            // Spacing between them, is divided by their count; e.g. topGroupEnd 100,
            // bottomGroupStart 400, no margins, two Fill children, Spacing 6: (300 - 6)/2 = 147 each.
            double fillHeight = ((bottomGroupStart - topGroupEnd) - totalFillMargins - (fillCount - 1) * Spacing) / fillCount;
            dy = topGroupEnd;
            foreach (View child in Children)
            {
                if (child.IsVisible)
                {
                    if (child.VerticalOptions.Equals(LayoutOptions.Fill))
                    {
                        // Fill children are placed one after another from the end of the top
                        // group, each fillHeight high.
                        child.Layout(new Rectangle(x + child.Margin.Left, dy + child.Margin.Top, width - child.Margin.Left - child.Margin.Right, fillHeight));
                        dy += fillHeight + Spacing + child.Margin.Top + child.Margin.Bottom;
                    }
                }
            }
        }
    }
}
