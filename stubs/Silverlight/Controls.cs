// Stand-in for the Silverlight plug-in runtime: the elements and controls that the project uses, with the
// members that it calls. Layout is not computed; WriteableBitmap draws Canvas, Image and Rectangle.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows.Browser;
using System.Windows.Input;
using System.Windows.Media;
using Silverlight;

namespace System.Windows
{
    public enum Visibility { Visible, Collapsed }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedEventArgs : EventArgs { }

    /// <summary>Identity of an attached property, such as Canvas.Left.</summary>
    public class DependencyProperty { }

    public class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> _values = new Dictionary<DependencyProperty, object>();

        public void SetValue(DependencyProperty property, object value) => _values[property] = value;
        /// <summary>
        /// A property that was never set gives null here; Silverlight returns the property's
        /// default value, such as 0 for Canvas.ZIndex.
        /// </summary>
        public object GetValue(DependencyProperty property) => _values.GetValueOrDefault(property);
    }

    public abstract class UIElement : DependencyObject
    {
        internal UIElement Parent;
        public Visibility Visibility { get; set; }
        public Transform RenderTransform { get; set; }
        public event MouseButtonEventHandler MouseLeftButtonUp;

        internal void RaiseMouseLeftButtonUp() => MouseLeftButtonUp?.Invoke(this, new MouseButtonEventArgs());
    }

    public abstract class FrameworkElement : UIElement
    {
        private object _dataContext;
        internal Dictionary<string, object> Names;
        public string Name { get; set; }
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        public event RoutedEventHandler Loaded;

        /// <summary>Inherited from the parent when not set; setting it refreshes the bindings.</summary>
        public object DataContext
        {
            get => _dataContext ?? (Parent as FrameworkElement)?.DataContext;
            set { _dataContext = value; Binding.RefreshAll(); }
        }

        public object FindName(string name)
        {
            for (FrameworkElement e = this; e != null; e = e.Parent as FrameworkElement)
                if (e.Names != null && e.Names.TryGetValue(name, out object found))
                    return found;
            return null;
        }

        internal void RaiseLoaded() => Loaded?.Invoke(this, new RoutedEventArgs());
    }
}

namespace System.Windows.Input
{
    public class MouseButtonEventArgs : RoutedEventArgs { }

    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);
}

namespace System.Windows.Shapes
{
    public class Rectangle : FrameworkElement
    {
        public Brush Fill { get; set; }
    }
}

namespace System.Windows.Controls
{
    public class UIElementCollection : Collection<UIElement>
    {
        private readonly UIElement _owner;

        internal UIElementCollection(UIElement owner) { _owner = owner; }

        protected override void InsertItem(int index, UIElement item)
        {
            item.Parent = _owner;
            base.InsertItem(index, item);
        }
    }

    public abstract class Panel : FrameworkElement
    {
        protected Panel() { Children = new UIElementCollection(this); }

        public Brush Background { get; set; }
        public UIElementCollection Children { get; }
    }

    public class Canvas : Panel
    {
        public static readonly DependencyProperty LeftProperty = new DependencyProperty(), TopProperty = new DependencyProperty(),
            ZIndexProperty = new DependencyProperty();
    }

    public class Grid : Panel { }

    public class StackPanel : Panel { }

    public class Border : FrameworkElement
    {
        private UIElement _child;

        public UIElement Child { get => _child; set { _child = value; value.Parent = this; } }
    }

    public class Control : FrameworkElement { }

    public class ContentControl : Control
    {
        private object _content;

        public object Content { get => _content; set { _content = value; if (value is UIElement e) e.Parent = this; } }
    }

    public class UserControl : ContentControl { }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
    }

    public class TextBox : Control
    {
        private string _text = "";

        /// <summary>A TwoWay binding writes its source when the text changes.</summary>
        public string Text { get => _text; set { _text = value ?? ""; Binding.WriteBack(this); } }
    }

    public class PasswordBox : Control
    {
        public string Password { get; set; } = "";
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
        public Stretch Stretch { get; set; }
    }

    /// <summary>The page is not drawn: its address is its state.</summary>
    public class WebBrowser : FrameworkElement
    {
        public Uri Source { get; set; }

        /// <summary>
        /// Only the address is recorded; no page is fetched or loaded, unlike Silverlight's
        /// WebBrowser.
        /// </summary>
        public void Navigate(Uri uri) => Source = uri;
    }

    public abstract class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        protected virtual void OnClick() => Click?.Invoke(this, new RoutedEventArgs());
        internal void PerformClick() => OnClick();
    }

    public class Button : ButtonBase { }

    public class HyperlinkButton : ButtonBase
    {
        public Uri NavigateUri { get; set; }
        public string TargetName { get; set; }

        protected override void OnClick()
        {
            base.OnClick();
            if (NavigateUri != null)
                HtmlPage.Window.Navigate(NavigateUri, TargetName);
        }
    }

    public class CheckBox : ButtonBase
    {
        public bool? IsChecked { get; set; } = false;
    }

    public class SelectionChangedEventArgs : RoutedEventArgs { }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class ListBox : Control
    {
        private IEnumerable _itemsSource;
        private object _selectedItem;
        public string DisplayMemberPath { get; set; }
        public event SelectionChangedEventHandler SelectionChanged;

        /// <summary>When the selected item leaves the source, the selection clears.</summary>
        public IEnumerable ItemsSource
        {
            get => _itemsSource;
            set
            {
                if (_itemsSource is INotifyCollectionChanged old)
                    old.CollectionChanged -= ItemsChanged;
                if ((_itemsSource = value) is INotifyCollectionChanged source)
                    source.CollectionChanged += ItemsChanged;
            }
        }

        /// <summary>
        /// Items come only from ItemsSource. Without a list source, this gives a new empty array,
        /// so items cannot be added directly as in Silverlight.
        /// </summary>
        public IList Items => _itemsSource as IList ?? new object[0];

        public object SelectedItem
        {
            get => _selectedItem;
            // SelectionChanged is raised on every set, even when the same item is set again;
            // Silverlight raises it only when the selection really changes.
            set { _selectedItem = value; SelectionChanged?.Invoke(this, new SelectionChangedEventArgs()); }
        }

        public int SelectedIndex { get => Items.IndexOf(_selectedItem); set => SelectedItem = value < 0 ? null : Items[value]; }

        private void ItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (_selectedItem != null && !Items.Contains(_selectedItem))
                SelectedItem = null;
        }
    }

    public class ChildWindow : ContentControl
    {
        private bool? _dialogResult;
        public event EventHandler Closed;

        /// <summary>Setting it closes the window, as in Silverlight.</summary>
        public bool? DialogResult { get => _dialogResult; set { _dialogResult = value; Close(); } }

        /// <summary>
        /// The window is not drawn and does not block the page. It is only listed in Host.Windows,
        /// where Find and Show look for elements, and its opening is printed.
        /// </summary>
        public void Show()
        {
            Host.Windows.Add(this);
            Host.Print("window opened: " + GetType().Name);
        }

        public void Close()
        {
            if (!Host.Windows.Remove(this))
                return;
            Host.Print("window closed: " + GetType().Name);
            Closed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The host's click command answers the dialog with its paths; none cancels it.</summary>
    public class OpenFileDialog
    {
        public string Filter { get; set; }
        public int FilterIndex { get; set; }
        public bool Multiselect { get; set; }
        public IEnumerable<FileInfo> Files { get; private set; }

        public bool? ShowDialog()
        {
            FileInfo[] files = Array.ConvertAll(Host.TakeAnswers(), path => new FileInfo(path));
            Files = files;
            return files.Length > 0;
        }
    }

    public class SaveFileDialog
    {
        private string _path;
        public string DefaultExt { get; set; }
        public string Filter { get; set; }
        public int FilterIndex { get; set; }

        public bool? ShowDialog() => (_path = Host.TakeAnswers().FirstOrDefault()) != null;
        public Stream OpenFile() => new FileStream(_path, FileMode.Create, FileAccess.ReadWrite);
    }
}
