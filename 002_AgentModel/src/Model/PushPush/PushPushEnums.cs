namespace AgentModel.Model.PushPush
{
    // DrugPriceQueryService counts (int)ProcessStatus == 1 as processed.
    public enum PROCESS_STATUS
    {
        NONE = 0,
        PROCESSED = 1,
        Completed = PROCESSED
    }

    public enum ITEM_STAUTS
    {
        NONE = 0
    }

    // 001 spells the members one way and 009 the other; 0 is left for no schedule.
    public enum REPEAT_TYPE
    {
        Daily = 1,
        WeekDay = 2,
        DayOfWeek = 3,
        DayOfMonth = 4,
        DAILY = Daily,
        WEEKDAY = WeekDay,
        WEEKLY = DayOfWeek,
        MONTHLY = DayOfMonth
    }

    public enum REPEAT_DAY_OF_WEEK
    {
        NONE = 0,
        Monday = 1,
        Tuesday = 2,
        Wednesday = 3,
        Thursday = 4,
        Friday = 5,
        Saturday = 6,
        Sunday = 7,
        MONDAY = Monday,
        TUESDAY = Tuesday,
        WEDNESDAY = Wednesday,
        THURSDAY = Thursday,
        FRIDAY = Friday,
        SATURDAY = Saturday,
        SUNDAY = Sunday
    }
}
