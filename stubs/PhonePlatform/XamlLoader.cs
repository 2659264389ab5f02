/*
 * Stand-in of the Windows Phone 7 platform: Application.LoadComponent's XAML reader. It builds the
 * stand-in elements of an embedded .xaml by reflection: the root element is the component itself;
 * children go into Children, Items or Content; property elements fill their collection; an attribute
 * naming an event is wired to the component's handler; one naming a property is converted to its
 * type; what the stand-in doesn't model is passed over; x:Name registers the element for FindName.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Xml.Linq;

namespace System.Windows
{
    internal static class XamlLoader
    {
        public static readonly XNamespace c_Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

        public static void Load(object a_Component, Uri a_Uri)
        {
            Fill(a_Component, Read(a_Component.GetType().Assembly, a_Uri), a_Component);
        }

        /// <summary>
        /// Reads the .xaml that "/Assembly;component/Page.xaml" or "/Page.xaml" names from the assembly's resources
        /// </summary>
        public static XElement Read(Assembly a_Assembly, Uri a_Uri)
        {
            var l_Path = a_Uri.OriginalString.Split('?')[0];
            var l_Component = l_Path.IndexOf(";component/", StringComparison.Ordinal);
            l_Path = l_Component >= 0 ? l_Path.Substring(l_Component + 11) : l_Path.TrimStart('/');
            using (var l_Stream = a_Assembly.GetManifestResourceStream(l_Path))
            {
                if (l_Stream == null)
                {
                    throw new InvalidOperationException("No XAML resource for " + a_Uri);
                }

                return XElement.Load(l_Stream);
            }
        }

        private static void Fill(object a_Element, XElement a_Xml, object a_Component)
        {
            var l_Type = a_Element.GetType();
            foreach (var l_Attribute in a_Xml.Attributes())
            {
                var l_Name = l_Attribute.Name.LocalName;
                if (l_Attribute.Name == c_Xaml + "Name")
                {
                    ((FrameworkElement)a_Element).Name = l_Attribute.Value;
                    ((FrameworkElement)a_Component).RegisterName(l_Attribute.Value, a_Element);
                    continue;
                }

                // Markup extensions such as {Binding} or {StaticResource} are dropped here, unlike
                // Silverlight, which applies them.
                if (l_Attribute.IsNamespaceDeclaration || l_Attribute.Name.Namespace != XNamespace.None || l_Attribute.Value.StartsWith("{"))
                {
                    continue;
                }

                var l_Event = l_Type.GetEvent(l_Name);
                if (l_Event != null)
                {
                    var l_Handler = a_Component.GetType().GetMethod(l_Attribute.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    l_Event.AddEventHandler(a_Element, Delegate.CreateDelegate(l_Event.EventHandlerType, a_Component, l_Handler));
                    continue;
                }

                var l_Property = l_Type.GetProperty(l_Name);
                // A name with no writable property, attached ones such as Grid.Row included, is
                // passed over, where Silverlight sets attached properties and rejects unknown
                // names.
                if (l_Property != null && l_Property.CanWrite)
                {
                    l_Property.SetValue(a_Element, Convert(l_Attribute.Value, l_Property.PropertyType));
                }
            }

            foreach (var l_Child in a_Xml.Elements())
            {
                var l_Dot = l_Child.Name.LocalName.IndexOf('.');
                if (l_Dot >= 0)
                {
                    // A property element whose property is not a list, such as Button.Content, is
                    // passed over with its children, where Silverlight sets the property.
                    var l_Collection = l_Type.GetProperty(l_Child.Name.LocalName.Substring(l_Dot + 1))?.GetValue(a_Element) as IList;
                    foreach (var l_Item in l_Collection == null ? Enumerable.Empty<XElement>() : l_Child.Elements())
                    {
                        l_Collection.Add(Create(l_Item, a_Component));
                    }

                    continue;
                }

                var l_Created = Create(l_Child, a_Component);
                if (a_Element is Panel)
                {
                    ((Panel)a_Element).Children.Add((UIElement)l_Created);
                }
                else if (a_Element is ItemsControl)
                {
                    ((ItemsControl)a_Element).Items.Add(l_Created);
                }
                else
                {
                    l_Type.GetProperty("Content").SetValue(a_Element, l_Created);
                }
            }
        }

        private static object Create(XElement a_Xml, object a_Component)
        {
            var l_Namespace = a_Xml.Name.NamespaceName;
            var l_TypeName = (l_Namespace.StartsWith("clr-namespace:") ? l_Namespace.Substring(14).Split(';')[0] : "System.Windows.Controls") + "." + a_Xml.Name.LocalName;
            var l_Type = AppDomain.CurrentDomain.GetAssemblies().Select(a_Assembly => a_Assembly.GetType(l_TypeName)).FirstOrDefault(a_Type => a_Type != null);
            if (l_Type == null)
            {
                throw new InvalidOperationException("The phone stand-in has no element " + l_TypeName);
            }

            var l_Element = Activator.CreateInstance(l_Type);
            Fill(l_Element, a_Xml, a_Component);
            return l_Element;
        }

        private static object Convert(string a_Value, Type a_Type)
        {
            var l_Type = Nullable.GetUnderlyingType(a_Type) ?? a_Type;
            if (l_Type.IsEnum)
            {
                return Enum.Parse(l_Type, a_Value);
            }

            // A string for any other type goes through ChangeType, so an Image Source path throws
            // here, where Silverlight's converter makes a BitmapImage.
            return l_Type == typeof(object) ? a_Value : System.Convert.ChangeType(a_Value, l_Type, CultureInfo.InvariantCulture);
        }
    }
}
