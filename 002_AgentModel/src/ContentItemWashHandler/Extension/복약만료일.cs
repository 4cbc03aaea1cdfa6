/*
 * Input for the medication end date: dispensing date text and number of dosing days.
 */
using System;

namespace AgentModel.ContentItemWashHandler.Extension
{
    public class 복약만료일
    {
        public String? PharmacyDate { get; set; }
        public Int64 NumberDosingDays { get; set; }

    }
}
