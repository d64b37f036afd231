// Stand-in for UI Toolkit's UnityEngine.UIElements.StyleSheet: a USS style sheet asset, read from its text
// into rules (selectors and declarations).
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace UnityEngine.UIElements
{
    public class StyleSheet : ScriptableObject
    {
        internal sealed class Rule
        {
            public List<StyleSelector> selectors = new List<StyleSelector>();
            public List<KeyValuePair<string, string>> declarations;
            public int order;
        }

        internal readonly List<Rule> rules = new List<Rule>();

        // Stand-in helper: a style sheet read from a .uss file (used by Resources.Load<StyleSheet> and UXML <Style src>).
        public static StyleSheet FromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var sheet = FromText(File.ReadAllText(path));
            sheet.name = Path.GetFileNameWithoutExtension(path);
            return sheet;
        }

        internal static StyleSheet FromText(string uss)
        {
            var sheet = CreateInstance<StyleSheet>();
            sheet.Read(uss);
            return sheet;
        }

        internal void Read(string uss)
        {
            uss = Regex.Replace(uss ?? "", @"/\*.*?\*/", "", RegexOptions.Singleline);
            foreach (Match m in Regex.Matches(uss, @"([^{}]+)\{([^{}]*)\}"))
            {
                var rule = new Rule { declarations = StyleText.Declarations(m.Groups[2].Value), order = rules.Count };
                foreach (var s in m.Groups[1].Value.Split(','))
                {
                    var selector = StyleSelector.Parse(s);
                    if (selector != null) rule.selectors.Add(selector);
                }
                if (rule.selectors.Count > 0) rules.Add(rule);
            }
        }
    }
}
