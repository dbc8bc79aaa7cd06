/*
 * Base content view for screens shown by DSNavigationPage, holding the title, title image,
 * accessory and option items for a navigation bar to bind. The four lifecycle methods (appear,
 * disappear, attach, detach) share one pattern. Each runs its bindable command with the view as
 * parameter and logs. Each then walks the content's logical tree and calls the same method on
 * every descendant implementing IDSNavigationViewLifecycle. The commands are bound automatically
 * when the binding context is a DSNavigationViewModel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using CalneZa.Model;
using Xamarin.Forms;

namespace CalneZa.View
{
    [Preserve(AllMembers = true)]
    public class DSNavigationView : ContentView, INotifyPropertyChanged, IDSNavigationViewLifecycle
    {
        string _title = "";

        public int StatusBarHeight { get; set; } = 50;
        public List<DSOptionItem> Options { get; } = new List<DSOptionItem>();
        public string OptionsCancelText { get; set; } = "Cancel";

        public DSNavigationView()
        {
            this.BackgroundColor = DSColorScheme.DefaultLightBackgroundColor;
        }

        /// <summary>
        /// The transition argument is not stored; this constructor behaves like the parameterless
        /// one.
        /// </summary>
        public DSNavigationView(IAsyncDialogTransition transition) : this()
        {
        }

        /// <summary>
        /// These are declared with type object but read back through the ICommand-typed wrapper
        /// properties below.
        /// </summary>
        public static readonly BindableProperty OnAppearCommandProperty =
              BindableProperty.Create("OnAppearCommand", typeof(object), typeof(DSNavigationView), null);

        public static readonly BindableProperty OnDisappearCommandProperty =
              BindableProperty.Create("OnDisappearCommand", typeof(object), typeof(DSNavigationView), null);

        public static readonly BindableProperty OnAttachCommandProperty =
              BindableProperty.Create("OnAttachCommand", typeof(object), typeof(DSNavigationView), null);

        public static readonly BindableProperty OnDetachCommandProperty =
              BindableProperty.Create("OnDetachCommand", typeof(object), typeof(DSNavigationView), null);

        /// <summary>
        /// The property-changed callback copies each new bindable value into the CLR Title and its
        /// own _title field. Setting Title directly does not write back to TitleProperty. For
        /// example, a binding that sets "Home" gives Title == "Home", but a later view.Title = "X"
        /// leaves GetValue(TitleProperty) at "Home".
        /// </summary>
        public static readonly BindableProperty TitleProperty =
            BindableProperty.Create("Title", typeof(string), typeof(DSNavigationView), "", BindingMode.TwoWay, null, TitlePropertyChanged);

        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                _title = value;
                OnPropertyChanged("Title");
            }
        }

        public static void TitlePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            (bindable as DSNavigationView).Title = newValue as string;
        }

        ImageSource _titleImage;
        public ImageSource TitleImage
        {
            get
            {
                return _titleImage;
            }
            set
            {
                _titleImage = value;
                OnPropertyChanged("TitleImage");
            }
        }

        public DSNavigationPage NavigationPage { get; set; }
        public DSNavigationContainer NavigationContainer { get; set; }

        DSOptionItem _leftAccessoryItem;
        public DSOptionItem LeftAccessoryItem
        {
            get
            {
                return _leftAccessoryItem;
            }
            set
            {
                _leftAccessoryItem = value;
                OnPropertyChanged("LeftAccessoryItem");
            }
        }

        DSOptionItem _rightAccessoryItem;
        public DSOptionItem RightAccessoryItem
        {
            get
            {
                return _rightAccessoryItem;
            }
            set
            {
                _rightAccessoryItem = value;
                OnPropertyChanged("RightAccessoryItem");
            }
        }

        ImageSource _optionsImage;
        public ImageSource OptionsButtonImage
        {
            get
            {
                return _optionsImage;
            }
            set
            {
                _optionsImage = value;
                OnPropertyChanged("OptionsButtonImage");
            }
        }
        public object AttachedObject { get; set; }
        public bool IsAppeared { get; private set; }

        /// <summary>
        /// Visits in post-order, children before parent, and includes the parent itself.
        /// LogicalChildren is copied with ToArray so callbacks that change the tree don't break the
        /// enumeration.
        /// </summary>
        void ExecuteForElementAndAllChildren(Element parent, Action<Element> action)
        {
            foreach (var child in parent.LogicalChildren.ToArray())
            {
                ExecuteForElementAndAllChildren(child, action);
            }
            action(parent);
        }

        public virtual void OnAppear()
        {
            // IsAppeared is set before the command runs, so the command already sees the view as
            // appeared.
            IsAppeared = true;
            if (OnAppearCommand != null)
            {
                OnAppearCommand.Execute(this);
            }
            Console.WriteLine("OnAppear: " + Title + " - " + this.ToString());

            var content = Content;
            if (content != null)
            {
                ExecuteForElementAndAllChildren(content, (Element child) =>
            {
                if (child is IDSNavigationViewLifecycle lifecycle)
                {
                    lifecycle.OnAppear();
                }
            });
            }

            // Layout is forced only on appear; the other three lifecycle methods don't trigger it.
            ForceLayout();
        }

        public virtual void OnDisappear()
        {
            // IsAppeared is cleared before the command and the descendants are notified.
            IsAppeared = false;
            if (OnDisappearCommand != null)
            {
                OnDisappearCommand.Execute(this);
            }
            Console.WriteLine("OnDisappear: " + Title + " - " + this.ToString());

            var content = Content;
            if (content != null)
            {
                ExecuteForElementAndAllChildren(content, (Element child) =>
            {
                if (child is IDSNavigationViewLifecycle lifecycle)
                {
                    lifecycle.OnDisappear();
                }
            });
            }
        }

        /// <summary>
        /// Attach and detach don't change IsAppeared. DSNavigationPage calls OnAttach on push
        /// before OnAppear.
        /// </summary>
        public virtual void OnAttach()
        {
            if (OnAttachCommand != null)
            {
                OnAttachCommand.Execute(this);
            }
            Console.WriteLine("OnAttach: " + Title + " - " + this.ToString());

            var content = Content;
            if (content != null)
            {
                ExecuteForElementAndAllChildren(content, (Element child) =>
            {
                if (child is IDSNavigationViewLifecycle lifecycle)
                {
                    lifecycle.OnAttach();
                }
            });
            }
        }

        /// <summary>
        /// DSNavigationPage calls this after OnDisappear when popping, or alone when a view below
        /// the top is dismissed.
        /// </summary>
        public virtual void OnDetach()
        {
            if (OnDetachCommand != null)
            {
                OnDetachCommand.Execute(this);
            }
            Console.WriteLine("OnDetach: " + Title + " - " + this.ToString());

            var content = Content;
            if (content != null)
            {
                ExecuteForElementAndAllChildren(content, (Element child) =>
            {
                if (child is IDSNavigationViewLifecycle lifecycle)
                {
                    lifecycle.OnDetach();
                }
            });
            }
        }

        public ICommand OnAppearCommand
        {
            get
            {
                return (ICommand)GetValue(OnAppearCommandProperty);
            }
            set
            {
                SetValue(OnAppearCommandProperty, value);
            }
        }

        public ICommand OnDisappearCommand
        {
            get
            {
                return (ICommand)GetValue(OnDisappearCommandProperty);
            }
            set
            {
                SetValue(OnDisappearCommandProperty, value);
            }
        }


        public ICommand OnAttachCommand
        {
            get
            {
                return (ICommand)GetValue(OnAttachCommandProperty);
            }
            set
            {
                SetValue(OnAttachCommandProperty, value);
            }
        }

        public ICommand OnDetachCommand
        {
            get
            {
                return (ICommand)GetValue(OnDetachCommandProperty);
            }
            set
            {
                SetValue(OnDetachCommandProperty, value);
            }
        }

        /// <summary>
        /// The paths resolve against the view model's OnAppearCommand and related properties. Any
        /// other context leaves the command properties as they are, including bindings set by an
        /// earlier view-model context.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (BindingContext is DSNavigationViewModel)
            {
                SetBinding(OnAppearCommandProperty, new Binding("OnAppearCommand"));
                SetBinding(OnDisappearCommandProperty, new Binding("OnDisappearCommand"));
                SetBinding(OnAttachCommandProperty, new Binding("OnAttachCommand"));
                SetBinding(OnDetachCommandProperty, new Binding("OnDetachCommand"));
            }
        }
    }

}
