/*
 * A list row view that carries an index and two tag objects without keeping those objects alive.
 */
using System;
using Xamarin.Forms;
namespace CalneZa.View
{
    public class DSTableItemView : ContentView
    {
        public DSTableItemView() : base()
        {
            HorizontalOptions = LayoutOptions.FillAndExpand;
            VerticalOptions = LayoutOptions.Start;
            BackgroundColor = Color.Transparent;
        }
        public int FlattenedItemIndex { get; set; }
        /// <summary>
        /// A weak reference lets the tagged data be collected while the view lives; Tag returns
        /// null when it was never set or has been collected.
        /// </summary>
        WeakReference<object> _tag;
        public object Tag
        {
            get
            {
                object tag = null;
                _tag?.TryGetTarget(out tag);
                return tag;
            }
            set
            {
                _tag = new WeakReference<object>(value);
            }
        }
        WeakReference<object> _groupTag;
        /// <summary>
        /// Held weakly like Tag, for the row's group.
        /// </summary>
        public object GroupTag
        {
            get
            {
                object tag = null;
                _groupTag?.TryGetTarget(out tag);
                return tag;
            }
            set
            {
                _groupTag = new WeakReference<object>(value);
            }
        }
    }
}
