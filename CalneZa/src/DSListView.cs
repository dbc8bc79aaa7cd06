/*
 * A ListView that forwards taps to a bindable ItemClickCommand and clears the selection. It
 * scrolls to an item when a ScrollToItemMessageName message arrives through MessagingCenter. It
 * also maps an item to its flat index for a caller-supplied ReloadRowAction. Both constructors run
 * Setup, so each instance subscribes once.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;
using CalneZa;

namespace CalneZa.View
{
	[Preserve(AllMembers = true)]
	public class DSListView : ListView
	{

		public static readonly BindableProperty ItemClickCommandProperty = BindableProperty.Create("ItemClickCommand", typeof(object), typeof(DSListView));

		/// <summary>
		/// Sending this message with an item or group as argument makes every subscribed DSListView
		/// that holds it scroll there.
		/// </summary>
		public static string ScrollToItemMessageName = $"{nameof(DSListView)}_ScrollToItem";

		public DSListView() : base()
		{
			Setup();
		}

		public DSListView(ListViewCachingStrategy strategy) : base(strategy)
		{
			Setup();
		}

		private void Setup()
		{
			ItemTapped += DSListView_ItemTapped;

			MessagingCenter.Subscribe<object, object>(this, ScrollToItemMessageName, (sender, arg) =>
			{
				if (ItemsSource == null)
				{
					return;
				}
				if (IsGroupingEnabled)
				{
					foreach (System.Collections.IEnumerable grouping in ItemsSource)
					{
						// Matching uses reference equality on object, so an equal but distinct
						// instance is not found; a matching group scrolls to its start without
						// animation.
						if (grouping == arg)
						{
							ScrollTo(grouping, ScrollToPosition.Start, false);
							break;
						}

						foreach (var item in grouping)
						{
							if (item == arg)
							{
								ScrollTo(item, grouping, ScrollToPosition.Start, false);
								break;
							}
						}
					}
				}
				else
				{
					foreach (var item in ItemsSource)
					{
						if (item == arg)
						{
							ScrollTo(item, ScrollToPosition.Start, true);
							return;
						}
					}
				}
			}, null);
		}

		public ICommand ItemClickCommand
		{
			get { return (ICommand)GetValue(ItemClickCommandProperty); }
			set { SetValue(ItemClickCommandProperty, value); }
		}

		private void DSListView_ItemTapped(object sender, ItemTappedEventArgs e)
		{
			if (e.Item != null && ItemClickCommand != null && ItemClickCommand.CanExecute(e.Item))
			{
				ItemClickCommand.Execute(e.Item);
			}

			// Cleared after every tap, including when no command runs, so no row stays selected.
			SelectedItem = null;
		}



		public Action<int> ReloadRowAction { get; set; }

		/// <summary>
		/// The index is the position in the flat ItemsSource; for the third element it is 2. When
		/// the item is not found, the action is not called.
		/// </summary>
		public void ReloadItem(object item)
		{
			var index = 0;
			var found = false;

			foreach (var source in ItemsSource)
			{
				if (item == source)
				{
					found = true;
					break;
				}

				index++;
			}

			if (found)
			{
				ReloadRowAction?.Invoke(index);
			}
		}
	}

}
