using System;
using System.Globalization;

namespace AgentModel.MedicationGuide
{
    public static class DateTimeExtension
    {
        /// <summary>
        /// Full years (만 나이) from the birth date to today, e.g. "45"; an unknown date (MinValue) gives "".
        /// </summary>
        public static string ToAge(this DateTime birthDate)
        {
            if (birthDate == DateTime.MinValue)
                return "";
            var today = DateTime.Today;
            int age = today.Year - birthDate.Year;
            if (birthDate.Date > today.AddYears(-age))
                age--;
            return Math.Max(age, 0).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// US style for the board, 'MMM d, yyyy', e.g. "Jan 10, 2024".
        /// </summary>
        public static string ToStringForBoardUsStyle(this DateTime date)
            => date.ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
    }
}
