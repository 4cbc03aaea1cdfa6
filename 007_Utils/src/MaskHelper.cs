using System;
using System.Text.RegularExpressions;

namespace Utils
{
    public static class MaskHelper
    {
        /// <summary>
        /// Masks a full name by showing only the first and last characters.
        /// For names of fewer than 4 characters, returns "***".
        /// </summary>
        /// <param name="name">The original patient name.</param>
        /// <returns>The masked name.</returns>
        public static string MaskPatientName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return name;

            name = name.Trim();
            int length = name.Length;
            // If the name's length is fewer than 4 characters, mask all characters.
            if (length < 4)
                return "***";

            // Keep the first and last characters; mask the rest with 3 asterisks.
            char firstChar = name[0];
            char lastChar = name[length - 1];
            return $"{firstChar}***{lastChar}";
        }

        public static string MaskDomainOnly(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return url;

            // Expected format for HTTP scheme: "http://{gateway-url}/api"
            try
            {
                var schemeParts = url.Split(new[] { "://" }, 2, StringSplitOptions.None);
                if (schemeParts.Length != 2)
                    return url; // Not the expected format

                string scheme = schemeParts[0] + "://";
                string rest = schemeParts[1];

                // Find where the path starts (i.e. the first forward slash)
                int slashIndex = rest.IndexOf('/');
                string domain = slashIndex >= 0 ? rest.Substring(0, slashIndex) : rest;
                string path = slashIndex >= 0 ? rest.Substring(slashIndex) : "";

                // Split domain by '.' and check if there are at least two labels.
                var domainLabels = domain.Split('.');
                if (domainLabels.Length <= 2)
                {
                    // For domains with only two parts (or fewer),
                    // simply return scheme + "***." + domain + path.
                    return scheme + "***." + domain + path;
                }
                // If the domain has three or more labels,
                // mask the first label and keep the last two labels.
                else
                {
                    // Here we assume that the domain label(s) before the top-level label need masking.
                    string maskedDomain = domainLabels[domainLabels.Length - 2] + "." +
                                          domainLabels[domainLabels.Length - 1];
                    return scheme + "***." + maskedDomain + path;
                }
            }
            catch
            {
                return url;
            }
        }

        public static string MaskUrlsInMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return message;

            // Regex to detect URLs (http, https, ws, wss, etc.).
            string pattern = @"\b(?:https?|wss?)://\S+\b";

            return Regex.Replace(message, pattern, m =>
            {
                string url = m.Value;

                // If URL is part of S3, mask the entire S3 URL
                if (url.Contains(".s3.dualstack.") && url.EndsWith(".amazonaws.com"))
                {
                    return MaskS3Url(url);
                }
                // Else, do domain-only masking as usual
                else
                {
                    return MaskDomainOnly(url);
                }
            });
        }
        private static string MaskS3Url(string url)
        {
            try
            {
                // 1) Separate scheme
                var schemeParts = url.Split(new[] { "://" }, 2, StringSplitOptions.None);
                if (schemeParts.Length != 2)
                    return url;

                string scheme = schemeParts[0] + "://";
                string rest = schemeParts[1];   // "s3.dualstack.ap-northeast-2.amazonaws.com/..."

                // 2) find first slash after domain
                int slashIndex = rest.IndexOf('/');
                string domain = (slashIndex >= 0) ? rest.Substring(0, slashIndex) : rest;
                string path = (slashIndex >= 0) ? rest.Substring(slashIndex) : "";

                // Replace the domain with a fixed masked form
                string maskedDomain = "***.s3.dualstack.***.amazonaws.com";

                return scheme + maskedDomain + path;
            }
            catch
            {
                return url;
            }
        }

    }
}
