/*
 * Classifies MedicationGuideType values into A4 and A5 layout families, so callers such as the
 * textgram handler can pick size rules by family. A value listed in neither switch gives false
 * from both methods.
 */
using AgentModel.Model;

namespace AgentModel.MedicationGuide.Extension
{
    public static class MedicationGuideTypeHelper
    {
        /// <summary>
        /// True only for the three A4 variants: the plain one and the left and right pharmacy ones.
        /// </summary>
        public static bool IsA4(this MedicationGuideType type)
        {
            switch (type)
            {
                case MedicationGuideType.A4:
                case MedicationGuideType.PHARM_R_A4:
                case MedicationGuideType.PHARM_L_A4:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// The A5 family also takes the box, left, right, reserved and ETC variants, including
        /// PHARM_L and PHARM_R, whose A4 forms belong to IsA4.
        /// </summary>
        public static bool IsA5(this MedicationGuideType type)
        {
            switch (type)
            {
                case MedicationGuideType.A5:
                case MedicationGuideType.A5_BOX:
                case MedicationGuideType.EDB_L:
                case MedicationGuideType.EDB_R:
                case MedicationGuideType.PHARM_L:
                case MedicationGuideType.PHARM_R:
                case MedicationGuideType.PHARM_BOX:
                case MedicationGuideType.EDB_RESERVED_6:
                case MedicationGuideType.EDB_RESERVED_7:
                case MedicationGuideType.EDB_RESERVED_8:
                case MedicationGuideType.ETC_PM2000_01:
                case MedicationGuideType.ETC_PM2000_02:
                case MedicationGuideType.ETC_UPHARM:
                    return true;
                default:
                    return false;
            }
        }
    }
}
