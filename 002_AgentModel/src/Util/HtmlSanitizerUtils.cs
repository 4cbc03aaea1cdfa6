/*
 * Reduces HTML to an allowed set of tags using the Vereyon HtmlSanitizer in whitelist mode. Each
 * public method builds a fresh sanitizer and registers the tags from one of the two dictionaries.
 * It then adds its own rules for anchors or images and returns the sanitized string. Only the
 * dictionary keys are used when registering tags, and null input always returns an empty string.
 */
using System.Collections.Generic;
using Vereyon.Web;

namespace AgentModel.Util
{
    public static class HtmlSanitizerUtils
    {
        /// <summary>
        /// Base tag set, registered through makeInstance by every method except CleanAdviceHtml.
        /// </summary>
        static Dictionary<string, SanitizerOperation> whitelist = new Dictionary<string, SanitizerOperation>()
        {
            { "ol", SanitizerOperation.DoNothing },
            { "ul", SanitizerOperation.DoNothing },
            { "li", SanitizerOperation.DoNothing },
            { "p", SanitizerOperation.DoNothing },
            { "em", SanitizerOperation.DoNothing},
            { "strong", SanitizerOperation.DoNothing},
            { "u", SanitizerOperation.DoNothing},
            { "s", SanitizerOperation.DoNothing}
        };

        /// <summary>
        /// The base tags plus h1 to h3, used only by CleanAdviceHtml.
        /// </summary>
        static Dictionary<string, SanitizerOperation> adviceWhitelist = new Dictionary<string, SanitizerOperation>()
        {
            { "h1", SanitizerOperation.DoNothing },
            { "h2", SanitizerOperation.DoNothing },
            { "h3", SanitizerOperation.DoNothing },
            { "ol", SanitizerOperation.DoNothing },
            { "ul", SanitizerOperation.DoNothing },
            { "li", SanitizerOperation.DoNothing },
            { "p", SanitizerOperation.DoNothing },
            { "em", SanitizerOperation.DoNothing},
            { "strong", SanitizerOperation.DoNothing},
            { "u", SanitizerOperation.DoNothing},
            { "s", SanitizerOperation.DoNothing}
        };

        /// <summary>
        /// A new instance per call keeps the anchor or image rules that one method adds from
        /// reaching the other methods.
        /// </summary>
        private static HtmlSanitizer makeInstance()
        {
            var sanitizer = new HtmlSanitizer()
            {
                WhiteListMode = true
            };

            foreach (var key in whitelist)
            {
                sanitizer.Tag(key.Key);
            }
            return sanitizer;
        }

        public static string CleanHtml(string dirtyHtml)
        {
            if (string.IsNullOrEmpty(dirtyHtml))
                return "";
            var sanitizer = makeInstance();

            // Anchors are kept with target forced to _blank and rel to nofollow, and href is kept
            // only if it passes the URL check.
            sanitizer.Tag("a")
                .SetAttribute("target", "_blank")
                .SetAttribute("rel", "nofollow")
                .CheckAttribute("href", HtmlSanitizerCheckType.Url)
                .RemoveEmpty();

            return sanitizer.Sanitize(dirtyHtml);
        }

        public static string CleanAdviceHtml(string dirtyHtml)
        {
            if (string.IsNullOrEmpty(dirtyHtml))
                return "";

            // Built directly rather than through makeInstance because it registers the advice tag
            // set instead of the base set.
            var sanitizer = new HtmlSanitizer()
            {
                WhiteListMode = true
            };

            foreach (var key in adviceWhitelist)
            {
                sanitizer.Tag(key.Key);
            }

            sanitizer.Tag("a")
                .SetAttribute("target", "_blank")
                .SetAttribute("rel", "nofollow")
                .CheckAttribute("href", HtmlSanitizerCheckType.Url)
                .RemoveEmpty(); ;

            // On images, only src, width and height are allowed attributes.
            sanitizer.Tag("img")
                .AllowAttributes("src")
                .AllowAttributes("width")
                .AllowAttributes("height");

            return sanitizer.Sanitize(dirtyHtml);
        }

        /// <summary>
        /// No anchor rule is registered, so only the base tags are allowed. Unlike CleanHtml, an
        /// empty string still goes through Sanitize.
        /// </summary>
        public static string CleanHtmlRemainATag(string dirtyHtml)
        {
            if (dirtyHtml == null)
                return "";

            var sanitizer = makeInstance();

            return sanitizer.Sanitize(dirtyHtml);
        }

        /// <summary>
        /// Adds images with only src to the base tags; anchors are not registered here either.
        /// </summary>
        public static string CleanHtmlRemainAWithImg(string dirtyHtml)
        {
            if (dirtyHtml == null)
                return "";

            var sanitizer = makeInstance();

            sanitizer.Tag("img")
                .AllowAttributes("src");

            return sanitizer.Sanitize(dirtyHtml);
        }
    }
}
