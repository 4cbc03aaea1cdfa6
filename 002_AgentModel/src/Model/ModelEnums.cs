namespace AgentModel.Model
{
    // The setting 복약안내문타입 is cast to this type: A4 is 0 and A5 is 1 (AppDefaults); Vertical is the
    // A4 portrait guide, Contents the other name of 복약안내문_내용.
    public enum MedicationGuideType
    {
        A4 = 0,
        A5 = 1,
        복약안내문_내용 = 4,
        Horizontal,
        LandscapePrintOut,
        A5_BOX,
        EDB_L,
        EDB_R,
        PHARM_L,
        PHARM_R,
        PHARM_BOX,
        EDB_RESERVED_6,
        EDB_RESERVED_7,
        EDB_RESERVED_8,
        ETC_PM2000_01,
        ETC_PM2000_02,
        ETC_UPHARM,
        PHARM_L_A4,
        PHARM_R_A4,
        Vertical = A4,
        Contents = 복약안내문_내용
    }

    public enum PrintKind
    {
        OnlyA5
    }

    public enum PrintOption
    {
    }
}
