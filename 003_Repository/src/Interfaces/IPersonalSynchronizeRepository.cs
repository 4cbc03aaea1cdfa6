using AgentModel.Model.AppDatabase;
using System;

namespace Repository.Interfaces
{
    /// <summary>
    /// personal_synchronize 테이블을 관리하는 리포지토리 인터페이스
    /// 기본 CRUD 작업은 IGenericRepository에서 정의됩니다
    /// 처방전 건별 sha1_hash로 중복 방지에 사용됩니다(별도 트랙/전체 기간 스캔 시).
    /// </summary>
    public interface IPersonalSynchronizeRepository : IGenericRepository<PersonalSynchronize>
    {
        /// <summary>
        /// 가장 최근의 동기화 레코드를 날짜 기준으로 조회합니다
        /// 외부에서 사용하는 주요 메서드
        /// </summary>
        PersonalSynchronize GetLatestSyncRecord();

        /// <summary>
        /// 가장 최근의 동기화 레코드를 날짜 기준으로 조회합니다
        /// 외부에서 사용하는 주요 메서드
        /// </summary>
        PersonalSynchronize GetLatestSyncRecordByUserBizNo(String userBizNo);

        /// <summary>
        /// 별도의 DBContext를 사용하여 레코드 업데이트
        /// 내부 사용을 위한 메서드
        /// </summary>        
        void UpdateWithSeparateContext(PersonalSynchronize recored);

        /// <summary>
        /// SHA1 값으로 레코드 조회
        /// </summary>
        PersonalSynchronize GetPersonalSynchronizeBySHA1(string sha1);

        /// <summary>
        /// 환자·해시 쌍으로 동기화 레코드 조회 (personal_synchronize 저장 시 처방전 건별 중복 체크용)
        /// </summary>
        PersonalSynchronize GetLatestSyncRecordByUserBizNoAndHash(string userBizNo, string sha1);
        
        /// <summary>
        /// 기존의 AddWithSeparateContext를 Add로 변경하여 GenericRepository<PersonalSynchronize>의 Add를 덮어씁니다.
        /// PersonalSynchronize 레코드를 추가할 때는 즉시 저장되어야 하지만, 
        /// PrintRequestSyncLog 저장 로직에서 GenericRepository.Add()가 잘못 SaveChanges()를 호출하여 트랜잭션 단위 저장이 방해되는 문제가 발생합니다.
        /// 
        /// 또한, 이미 파라미터로 들어온 entity의 정보를 그대로 리턴하여 핵심 로직의 연속성을 보장합니다.
        /// </summary>
        PersonalSynchronize Add(PersonalSynchronize entity);
    }
}
