// Stand-in for the Silverlight plug-in runtime: builds an element tree from embedded XAML, with the
// attributes that these types have (others are ignored), event handlers by name, and {Binding Path} and
// {Binding Path, Mode=TwoWay} against the inherited DataContext.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;

namespace Silverlight
{
    internal static class Xaml
    {
        private static readonly Dictionary<string, Type> Types = typeof(Xaml).Assembly.GetTypes()
            .Where(t => t.IsPublic && t.Namespace.StartsWith("System.Windows")).ToDictionary(t => t.Name);

        internal static void Load(object component, Uri uri)
        {
            string name = uri.OriginalString.Substring(uri.OriginalString.IndexOf("component/") + 10);
            using (var stream = component.GetType().Assembly.GetManifestResourceStream(name))
                Fill(component, XElement.Load(stream), component as FrameworkElement);
            Binding.RefreshAll();
        }

        private static void Fill(object target, XElement xaml, FrameworkElement root)
        {
            foreach (XAttribute attribute in xaml.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                string name = attribute.Name.LocalName, value = attribute.Value;
                if (name == "Name")
                {
                    ((FrameworkElement)target).Name = value;
                    (root.Names ?? (root.Names = new Dictionary<string, object>()))[value] = target;
                    continue;
                }
                if (attribute.Name.Namespace != XNamespace.None)
                    continue;
                EventInfo handler = target.GetType().GetEvent(name);
                // Attached properties such as Canvas.Left find no property of that name and are
                // skipped here, whereas Silverlight's XAML sets them.
                PropertyInfo property = target.GetType().GetProperty(name);
                Match binding = Regex.Match(value, @"^\{Binding (\w+)(, Mode=TwoWay)?\}$");
                if (handler != null)
                    handler.AddEventHandler(target, Delegate.CreateDelegate(handler.EventHandlerType, root, value));
                else if (property == null || !property.CanWrite)
                    continue;
                else if (binding.Success)
                    Binding.All.Add(new Binding { Element = (FrameworkElement)target, Target = property, Path = binding.Groups[1].Value, TwoWay = binding.Groups[2].Success });
                else
                    property.SetValue(target, Convert(value, property.PropertyType));
            }
            // Property elements, whose names hold a dot, such as Canvas.Background, are skipped
            // here; Silverlight's XAML sets the property from them.
            foreach (XElement child in xaml.Elements().Where(e => !e.Name.LocalName.Contains('.')))
            {
                var element = (UIElement)Activator.CreateInstance(Types[child.Name.LocalName]);
                Fill(element, child, root);
                if (target is Panel panel)
                    panel.Children.Add(element);
                else
                    target.GetType().GetProperty(target is Border ? "Child" : "Content").SetValue(target, element);
            }
        }

        private static object Convert(string value, Type type)
        {
            // Takes only colour names that Colors defines; Silverlight's XAML also accepts hex
            // such as #FFFF0000, which finds no property here and throws.
            if (type == typeof(Brush))
                return new SolidColorBrush((Color)typeof(Colors).GetProperty(value).GetValue(null));
            if (type.IsEnum)
                return Enum.Parse(type, value);
            if (type == typeof(object))
                return value;
            return System.Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A property of an element bound to a property of its DataContext, refreshed on PropertyChanged.</summary>
    internal class Binding
    {
        internal static readonly List<Binding> All = new List<Binding>();
        internal FrameworkElement Element;
        internal PropertyInfo Target;
        internal string Path;
        internal bool TwoWay;
        private object _source;
        private bool _refreshing;

        internal static void RefreshAll()
        {
            foreach (Binding binding in All.ToArray())
                binding.Refresh();
        }

        /// <summary>Writes a TwoWay source; text that does not convert leaves the source as it is.</summary>
        internal static void WriteBack(FrameworkElement element)
        {
            foreach (Binding binding in All.Where(b => b.Element == element && b.TwoWay && !b._refreshing && b._source != null))
            {
                PropertyInfo property = binding._source.GetType().GetProperty(binding.Path);
                try
                {
                    property.SetValue(binding._source, System.Convert.ChangeType(binding.Target.GetValue(element), property.PropertyType));
                }
                catch (Exception e) when (e is FormatException || e is OverflowException)
                {
                }
            }
        }

        private void Refresh()
        {
            object context = Element.DataContext;
            if (context != _source)
            {
                if (_source is INotifyPropertyChanged old)
                    old.PropertyChanged -= SourceChanged;
                _source = context;
                if (context is INotifyPropertyChanged source)
                    source.PropertyChanged += SourceChanged;
            }
            if (context == null)
                return;
            object value = context.GetType().GetProperty(Path).GetValue(context);
            _refreshing = true;
            Target.SetValue(Element, Target.PropertyType == typeof(string) ? value?.ToString() : value);
            _refreshing = false;
        }

        private void SourceChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == Path)
                Refresh();
        }
    }
}
