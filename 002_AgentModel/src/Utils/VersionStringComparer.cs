/*
 * Orders dotted version strings numerically part by part, treating missing or non-numeric parts as
 * 0.
 */
using System.Collections.Generic;
using System.Linq;

namespace AgentModel.Utils
{
    public class VersionStringComparer : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            if (x == y)
                return 0;

            var xParts = x.Split('.');
            var yParts = y.Split('.');

            var maxLength = new List<int> { xParts.Length, yParts.Length }.Max();

            for (var i = 0; i < maxLength; i++)
            {
                if (!int.TryParse(xParts.ElementAtOrDefault(i), out var xPart))
                    xPart = 0;

                if (!int.TryParse(yParts.ElementAtOrDefault(i), out var yPart))
                    yPart = 0;

                // Example: "1.10" vs "1.9" gives 1 because 10 > 9, and "1.2" equals "1.2.0".
                if (xPart > yPart) return 1;
                if (yPart > xPart) return -1;
            }
            return 0;
        }
    }
}
