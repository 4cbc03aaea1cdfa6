/*
 * Computes when medication runs out by adding the dosing days to a yyyyMMdd dispensing date and
 * formatting the result as year.month.day with dots. A missing or unparseable date yields an empty
 * string.
 */
using System;
using System.Globalization;


namespace AgentModel.ContentItemWashHandler.Extension
{
    public static class 복약만료일Extension
    {

        public static String Handle(this 복약만료일 request)
        {


            if (DateTime.TryParseExact(request.PharmacyDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime 약국조제일자))
                return string.Format("{0:yyyy}.{0:MM}.{0:dd}", 약국조제일자.AddDays(request.NumberDosingDays));

            return "";
        }

    }
}
