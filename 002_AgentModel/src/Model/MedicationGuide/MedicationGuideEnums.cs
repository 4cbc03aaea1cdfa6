namespace AgentModel.Model.MedicationGuide
{
    public enum PillTakeType
    {
        기본형
    }

    public enum 만2세미만나이표시
    {
        Age
    }
}
