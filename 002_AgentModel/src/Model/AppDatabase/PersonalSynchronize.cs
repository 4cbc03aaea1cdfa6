using AgentModel.Model.Enums;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AgentModel.Model.AppDatabase
{
    /// <summary>
    /// Id is the key, so one user's sync state can span several rows.
    /// </summary>
    [Table("PersonalSynchronize")]
    public class PersonalSynchronize
    {
        [Key]
        public int Id { get; set; }
        public string Sha1Hash { get; set; }        // 파일의 Sha1Hash
        public DateTime LastFileUpdated { get; set; }       // 개인 데이터 파일이 업데이트 된 날짜(다운로드 된 파일의 LastModifiedDataTime)
        public DateTime SynchronizedTime { get; set; }    // 사용자 PC에서 마지막으로 동기화 한 날짜
        public FileStatus FileStatus { get; set; }  // 파일의 상태
        /// <summary>
        /// Identifies whose personal data the file holds.
        /// </summary>
        public string UserBizNo { get; set; }       // 개인데이터에 로그인한 사용자의 bizNo
    }
}
