// STAND-IN: Vereyon.Web's HtmlSanitizer is not served. Only the members AgentModel's HtmlSanitizerUtils
// calls; the parsing and sanitizing is handed to the served HtmlSanitizer package (Ganss.Xss).
using System.Collections.Generic;
using System.Linq;
using AngleSharp.Dom;

namespace Vereyon.Web
{
    public enum SanitizerOperation
    {
        DoNothing
    }

    public enum HtmlSanitizerCheckType
    {
        Url
    }

    public class HtmlSanitizerTagRule
    {
        internal readonly HashSet<string> AllowedAttributes = new HashSet<string>();
        internal readonly Dictionary<string, string> SetAttributes = new Dictionary<string, string>();
        internal bool RemoveWhenEmpty;

        public HtmlSanitizerTagRule SetAttribute(string name, string value)
        {
            SetAttributes[name] = value;
            return this;
        }

        // URL checking of the attribute (allowed schemes only) is done by Ganss.Xss for href/src.
        public HtmlSanitizerTagRule CheckAttribute(string name, HtmlSanitizerCheckType check)
        {
            AllowedAttributes.Add(name);
            return this;
        }

        public HtmlSanitizerTagRule RemoveEmpty()
        {
            RemoveWhenEmpty = true;
            return this;
        }

        public HtmlSanitizerTagRule AllowAttributes(string name)
        {
            AllowedAttributes.Add(name);
            return this;
        }
    }

    /// <summary>In white list mode only tags with a rule stay, each with only the attributes its rule allows.</summary>
    public class HtmlSanitizer
    {
        private readonly Dictionary<string, HtmlSanitizerTagRule> rules = new Dictionary<string, HtmlSanitizerTagRule>();

        public bool WhiteListMode { get; set; }

        public HtmlSanitizerTagRule Tag(string tagName)
        {
            if (!rules.TryGetValue(tagName, out var rule))
                rules[tagName] = rule = new HtmlSanitizerTagRule();
            return rule;
        }

        public string Sanitize(string html)
        {
            var sanitizer = new Ganss.Xss.HtmlSanitizer();
            if (WhiteListMode)
            {
                sanitizer.AllowedTags.Clear();
                sanitizer.AllowedAttributes.Clear();
                foreach (var rule in rules)
                {
                    sanitizer.AllowedTags.Add(rule.Key);
                    sanitizer.AllowedAttributes.UnionWith(rule.Value.AllowedAttributes);
                }
            }
            sanitizer.PostProcessNode += (s, e) =>
            {
                if (!(e.Node is IElement element) || !rules.TryGetValue(element.LocalName, out var rule))
                    return;
                foreach (var attribute in element.Attributes.ToList())
                    if (WhiteListMode && !rule.AllowedAttributes.Contains(attribute.Name))
                        element.RemoveAttribute(attribute.Name);
                if (rule.RemoveWhenEmpty && element.ChildElementCount == 0 && string.IsNullOrWhiteSpace(element.TextContent))
                {
                    element.Remove();
                    return;
                }
                foreach (var attribute in rule.SetAttributes)
                    element.SetAttribute(attribute.Key, attribute.Value);
            };
            return sanitizer.Sanitize(html);
        }
    }
}
