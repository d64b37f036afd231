// Part of the UI Toolkit stand-in (UnityEngine.UIElements): reads UXML (System.Xml) and builds its elements:
// each tag makes the element type it names, its attributes set the element's properties (name, class, style,
// text, value, ...), <Style src> adds a style sheet, <Template>/<Instance> clone another UXML file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    internal static class UxmlReader
    {
        // Attributes named differently from the property they set.
        static readonly Dictionary<string, string> renamed = new Dictionary<string, string>
        {
            ["password"] = "isPasswordField",
            ["readonly"] = "isReadOnly",
            ["is-delayed"] = "isDelayed",
            ["mask-character"] = "maskChar",
            ["tabindex"] = "tabIndex",
        };

        // Set after the others, so that ranges and choices are known first.
        static readonly string[] last = { "index", "value" };

        public static void Fill(VisualTreeAsset asset, VisualElement target)
        {
            var doc = XDocument.Parse(asset.uxml ?? "<UXML/>");
            var templates = new Dictionary<string, VisualTreeAsset>();
            foreach (var x in doc.Root.Elements().Where(x => x.Name.LocalName == "Template"))
            {
                var template = VisualTreeAsset.FromFile(Resolve(asset, (string)x.Attribute("src") ?? (string)x.Attribute("path")));
                if (template != null) templates[(string)x.Attribute("name") ?? template.name] = template;
            }
            foreach (var x in doc.Root.Elements())
            {
                var kind = x.Name.LocalName;
                if (kind == "Style")
                {
                    var sheet = LoadSheet(asset, x);
                    if (sheet != null) target.styleSheets.Add(sheet);
                }
                else if (kind != "Template")
                {
                    var e = Create(asset, x, templates);
                    if (e != null) target.Add(e);
                }
            }
        }

        public static List<StyleSheet> StyleSheets(VisualTreeAsset asset)
        {
            var list = new List<StyleSheet>();
            if (string.IsNullOrEmpty(asset.uxml)) return list;
            foreach (var x in XDocument.Parse(asset.uxml).Descendants().Where(d => d.Name.LocalName == "Style"))
            {
                var sheet = LoadSheet(asset, x);
                if (sheet != null) list.Add(sheet);
            }
            return list;
        }

        static StyleSheet LoadSheet(VisualTreeAsset asset, XElement x) =>
            StyleSheet.FromFile(Resolve(asset, (string)x.Attribute("src") ?? (string)x.Attribute("path")));

        // A src path, relative to the UXML file's folder; project paths and file ids are dropped.
        static string Resolve(VisualTreeAsset asset, string src)
        {
            if (string.IsNullOrEmpty(src)) return "";
            // Unity finds a src through its asset database using the guid after "?"; here only the
            // path text counts, tried under the UXML file's folder and then by file name alone, so
            // with folder "ui" the src "/Assets/Menu/a.uss" gives "ui/Assets/Menu/a.uss" if that
            // file exists, else "ui/a.uss".
            src = src.Split('?')[0].Replace("project://database/", "");
            var folder = asset.folder ?? ".";
            var direct = Path.Combine(folder, src.TrimStart('/'));
            return File.Exists(direct) ? direct : Path.Combine(folder, Path.GetFileName(src));
        }

        static VisualElement Create(VisualTreeAsset asset, XElement x, Dictionary<string, VisualTreeAsset> templates)
        {
            VisualElement e;
            var kind = x.Name.LocalName;
            if (kind == "Instance" || kind == "TemplateContainer" && x.Attribute("template") != null)
            {
                templates.TryGetValue((string)x.Attribute("template") ?? "", out var template);
                e = template != null ? template.CloneTree() : new TemplateContainer();
            }
            else
            {
                var type = ElementType(kind, x.Name.NamespaceName);
                if (type == null) return null;
                e = (VisualElement)Activator.CreateInstance(type);
            }
            foreach (var a in x.Attributes().Where(a => !a.IsNamespaceDeclaration && !last.Contains(a.Name.LocalName)))
                SetAttribute(e, a.Name.LocalName, a.Value);
            foreach (var name in last)
                if (x.Attribute(name) != null) SetAttribute(e, name, x.Attribute(name).Value);
            foreach (var c in x.Elements())
            {
                if (c.Name.LocalName == "Style")
                {
                    var sheet = LoadSheet(asset, c);
                    if (sheet != null) e.styleSheets.Add(sheet);
                }
                else if (c.Name.LocalName != "AttributeOverrides")
                {
                    var child = Create(asset, c, templates);
                    if (child != null) e.Add(child);
                }
            }
            return e;
        }

        // The element type a tag names: a UI Toolkit type, or any loaded type by its full name.
        static Type ElementType(string localName, string xmlNamespace)
        {
            var own = typeof(VisualElement).Assembly.GetType("UnityEngine.UIElements." + localName);
            if (own != null && typeof(VisualElement).IsAssignableFrom(own) && !own.IsAbstract) return own;
            var full = localName.Contains('.') ? localName : (string.IsNullOrEmpty(xmlNamespace) ? localName : xmlNamespace + "." + localName);
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var t = assembly.GetType(full);
                if (t != null && typeof(VisualElement).IsAssignableFrom(t) && !t.IsAbstract) return t;
            }
            Debug.LogWarning("UXML: unknown element type " + full);
            return typeof(VisualElement);
        }

        static void SetAttribute(VisualElement e, string attribute, string text)
        {
            switch (attribute)
            {
                case "class":
                    foreach (var c in text.Split(' ', StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
                    return;
                case "style":
                    foreach (var d in StyleText.Declarations(text)) StyleText.Apply(e.style, d.Key, d.Value);
                    return;
                case "enabled":
                    e.SetEnabled(!string.Equals(text, "false", StringComparison.OrdinalIgnoreCase));
                    return;
                case "placeholder-text":
                    if (e is TextField field) field.textEdition.placeholder = text;
                    return;
                case "choices":
                    if (e is DropdownField dropdown) dropdown.choices = text.Split(',').Select(s => s.Trim()).ToList();
                    return;
            }
            if (!renamed.TryGetValue(attribute, out var name)) name = StyleText.Camel(attribute);
            var property = e.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(p => p.Name == name && p.CanWrite && p.SetMethod.IsPublic && p.GetIndexParameters().Length == 0);
            if (property == null) return;
            var value = Convert(text, property.PropertyType);
            if (value != null) property.SetValue(e, value);
        }

        static object Convert(string text, Type t)
        {
            var inv = CultureInfo.InvariantCulture;
            if (t == typeof(string)) return text;
            if (t == typeof(bool)) return bool.TryParse(text, out var b) ? b : null;
            if (t == typeof(int)) return int.TryParse(text, NumberStyles.Integer, inv, out var i) ? i : null;
            if (t == typeof(long)) return long.TryParse(text, NumberStyles.Integer, inv, out var l) ? l : null;
            if (t == typeof(float)) return float.TryParse(text, NumberStyles.Float, inv, out var f) ? f : null;
            if (t == typeof(double)) return double.TryParse(text, NumberStyles.Float, inv, out var d) ? d : null;
            if (t == typeof(char)) return text.Length > 0 ? text[0] : null;
            if (t.IsEnum) return Enum.TryParse(t, StyleText.Pascal(text), true, out var v) ? v : null;
            if (t == typeof(Length)) return StyleText.TryNumber(text, out var px) ? new Length(px) : null;
            if (typeof(IList).IsAssignableFrom(t) && t.IsGenericType && t.GetGenericArguments()[0] == typeof(string))
                return text.Split(',').Select(s => s.Trim()).ToList();
            return null;
        }
    }
}
