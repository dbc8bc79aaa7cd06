/*
 * A grouped list: rows are DSTableItemViews stacked in a DSScrollView. An entry of ItemsSource for
 * which a group header template exists (by its template name, else GroupHeaderTemplate) and that
 * is enumerable becomes a group header followed by a row for each of its items; every other entry
 * is a plain row. Row templates are chosen the same way from ItemTemplates and ItemTemplate. The
 * rows are rebuilt whenever ItemsSource or a group raises CollectionChanged. A tap on a row runs
 * ItemClickCommand with its entry.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace CalneZa.View
{
    [Preserve(AllMembers = true)]
    public class DSTableView : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create("ItemsSource", typeof(IEnumerable), typeof(DSTableView), null, propertyChanged: (b, o, n) => ((DSTableView)b).Reload(false));

        public static readonly BindableProperty ItemClickCommandProperty =
            BindableProperty.Create("ItemClickCommand", typeof(ICommand), typeof(DSTableView));

        public static readonly BindableProperty ItemTemplateProperty =
            BindableProperty.Create("ItemTemplate", typeof(DataTemplate), typeof(DSTableView), null, propertyChanged: (b, o, n) => ((DSTableView)b).Reload(true));

        public static readonly BindableProperty GroupHeaderTemplatesProperty =
            BindableProperty.Create("GroupHeaderTemplates", typeof(DSTypeNameDataTemplateDictionary), typeof(DSTableView), null, propertyChanged: (b, o, n) => ((DSTableView)b).Reload(true));

        readonly DSScrollView _scrollView = new DSScrollView();
        readonly DSVerticalStack _stack = new DSVerticalStack { Spacing = 0 };
        readonly List<INotifyCollectionChanged> _observed = new List<INotifyCollectionChanged>();

        public DSTableView()
        {
            _scrollView.Content = _stack;
            Content = _scrollView;
        }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public ICommand ItemClickCommand
        {
            get { return (ICommand)GetValue(ItemClickCommandProperty); }
            set { SetValue(ItemClickCommandProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        public DSTypeNameDataTemplateDictionary GroupHeaderTemplates
        {
            get { return (DSTypeNameDataTemplateDictionary)GetValue(GroupHeaderTemplatesProperty); }
            set { SetValue(GroupHeaderTemplatesProperty, value); }
        }

        DSTypeNameDataTemplateDictionary _itemTemplates;
        public DSTypeNameDataTemplateDictionary ItemTemplates
        {
            get { return _itemTemplates; }
            set { _itemTemplates = value; Reload(true); }
        }

        DataTemplate _groupHeaderTemplate;
        public DataTemplate GroupHeaderTemplate
        {
            get { return _groupHeaderTemplate; }
            set { _groupHeaderTemplate = value; Reload(true); }
        }

        public double ItemHeight { get; set; } = 40;
        public double GroupHeaderHeight { get; set; } = 40;
        public bool KeepScrollPositionOnRefresh { get; set; }

        public async Task ScrollToItem(object item, bool animated)
        {
            var row = _stack.Children.OfType<DSTableItemView>().FirstOrDefault(r => r.Tag == item);
            if (row != null)
            {
                var y = _stack.Children.TakeWhile(r => r != row).Sum(r => r.HeightRequest);
                await _scrollView.ScrollToAsync(0, y, animated);
            }
        }

        static DataTemplate Find(DSTypeNameDataTemplateDictionary templates, object entry)
        {
            var key = (entry as ITemplateItem)?.TemplateName ?? entry.GetType().Name;
            return templates != null && templates.ContainsKey(key) ? templates.Get(key) : null;
        }

        void Reload(bool keepScrollPosition)
        {
            foreach (var observed in _observed)
            {
                observed.CollectionChanged -= Collection_Changed;
            }
            _observed.Clear();
            _stack.Children.Clear();

            var source = ItemsSource;
            if (source == null)
            {
                return;
            }
            Observe(source);
            foreach (var entry in source.Cast<object>().ToList())
            {
                var headerTemplate = Find(GroupHeaderTemplates, entry) ?? GroupHeaderTemplate;
                if (headerTemplate != null && entry is IEnumerable group && !(entry is string))
                {
                    AddRow(entry, null, headerTemplate, GroupHeaderHeight);
                    Observe(group);
                    foreach (var item in group.Cast<object>().ToList())
                    {
                        AddRow(item, entry, Find(ItemTemplates, item) ?? ItemTemplate, ItemHeight);
                    }
                }
                else
                {
                    AddRow(entry, null, Find(ItemTemplates, entry) ?? ItemTemplate, ItemHeight);
                }
            }
            if (!keepScrollPosition && !KeepScrollPositionOnRefresh)
            {
                _scrollView.ScrollY = 0;
            }
        }

        void Observe(IEnumerable collection)
        {
            if (collection is INotifyCollectionChanged observable)
            {
                observable.CollectionChanged += Collection_Changed;
                _observed.Add(observable);
            }
        }

        void Collection_Changed(object sender, NotifyCollectionChangedEventArgs e)
        {
            Reload(true);
        }

        void AddRow(object entry, object group, DataTemplate template, double height)
        {
            if (template is DataTemplateSelector selector)
            {
                template = selector.SelectTemplate(entry, this);
            }
            var content = template?.CreateContent();
            var row = new DSTableItemView
            {
                Content = content is ViewCell cell ? cell.View : content as Xamarin.Forms.View,
                HeightRequest = (entry as ITableItem)?.Height ?? height,
                FlattenedItemIndex = _stack.Children.Count,
                Tag = entry,
                GroupTag = group,
                BindingContext = entry
            };
            var tap = new TapGestureRecognizer();
            tap.Tapped += (sender, e) =>
            {
                var command = ItemClickCommand;
                var tapped = ((DSTableItemView)sender).Tag;
                if (command != null && command.CanExecute(tapped))
                {
                    command.Execute(tapped);
                }
            };
            row.GestureRecognizers.Add(tap);
            _stack.Children.Add(row);
        }
    }
}
