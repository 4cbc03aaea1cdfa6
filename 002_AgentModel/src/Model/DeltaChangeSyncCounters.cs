namespace AgentModel.Model
{
    /// <summary>
    /// 6개 테이블별 변경 건수.
    /// </summary>
    public class DeltaChangeSyncCounters
    {
        // 각 테이블의 개별 버전별로 변경된 행수를 파악함.
        public int DrugMapping;
        public int PillInfo;
        public int DrugAdditional;
        public int PharmacistAdvice;
        public int Combination;
        public int Pictogram;

        /// <summary>
        /// 변화가 한건이라도 있는지 여부.
        /// </summary>
        public bool HasAnyChange()
        {
            // True when any of the six counters is positive; negative counts count as no change.
            return this.DrugMapping > 0 || this.PillInfo > 0 || this.DrugAdditional > 0 || this.PharmacistAdvice > 0 || this.Combination > 0 || this.Pictogram > 0;
        }
    }
}
