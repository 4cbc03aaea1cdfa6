namespace AgentModel.Model.NamedPipe
{
    // ToString gives the language code ("ko", "en"); the spellings sharing a value are declared in this
    // order so that the code is the name ToString picks.
    public enum TEXT_LANGUAGE
    {
        None = -1,
        KO = 0,
        Kor = 0,
        KOREAN = 0,
        ko = 0,
        Eng = 1,
        en = 1,
        ENGLISH = 1
    }

    public enum A5_PRINT_PRESCRIPTION_AREA_TYPE
    {
        복용법
    }

    // Zero is an ordinary covered drug, which gets no prefix.
    public enum INSURANCE_MATCH_TYPE
    {
        비급여 = 1,
        본인100 = 2
    }

    public enum RalvitraUserType
    {
        ERP_Pharmacy,
        ERP_Hospital
    }

    public enum ERP_KIND
    {
        ERP_UNKNOWN = 0,
        UNKNOWN = ERP_UNKNOWN,
        SITEPREVIEW = 99
    }

    public enum KIOSK_TYPE
    {
        MEDICATION
    }

    public enum PAYMENT_TYPE
    {
        CASH
    }

    public enum SURCHARGE_TYPE
    {
    }

    public enum INSURANCE_TYPE
    {
    }

    public enum PRINT_TYPE
    {
    }
}
