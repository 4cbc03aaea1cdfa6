using NLog;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Web;

namespace BeltaDex.Helpers
{
	public static class UrlHelper
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Keys already in baseUrl's query are overwritten by queryParams, not duplicated. ToString
		/// re-encodes the whole query. An invalid baseUrl throws from UriBuilder, which sits
		/// outside the try below, so that error reaches the caller.
		/// </summary>
		public static void OpenUrlWithQuery(string baseUrl, Dictionary<string, string> queryParams)
		{
			// Use UriBuilder to handle URL parsing and modification
			UriBuilder uriBuilder = new UriBuilder(baseUrl);

			// Parse existing query parameters and add new ones
			NameValueCollection query = HttpUtility.ParseQueryString(uriBuilder.Query);

			// Set the query parameters
			if (queryParams != null)
			{
				foreach (var param in queryParams)
				{
					query[param.Key] = param.Value;
				}
			}

			uriBuilder.Query = query.ToString();
			string modifiedUrl = uriBuilder.ToString();

			// Open the URL in the default browser
			try
			{
				// UseShellExecute hands the URL to the shell, which opens it in the user's default
				// browser. Launch failures are only logged, never rethrown.
				Process.Start(new ProcessStartInfo
				{
					FileName = modifiedUrl,
					UseShellExecute = true // This is equivalent to ShellExecute in C++
				});
			}
			catch (Exception ex)
			{
				logger.Error("Failed to open the browser: " + ex.Message);
			}
		}

		// List of URLs that require authentication
		public static readonly List<string> authRequiredUrls = new List<string>
		{
			"https://www.pharmacy-portal.example/Profile/ModifyPharmPlace",
			"https://www.pharmacy-portal.example/Profile/ManageLogins"
		};

		/// <summary>
		/// Exact, case-sensitive match against the list, so a URL with a query string, a fragment
		/// or a trailing slash is not flagged.
		/// </summary>
		public static bool IsAuthenticationRequiredForUrl(string url)
		{
			return authRequiredUrls.Contains(url);
		}
	}
}
