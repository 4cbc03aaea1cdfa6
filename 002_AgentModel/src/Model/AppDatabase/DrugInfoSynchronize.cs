using AgentModel.Model.Enums;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AgentModel.Model.AppDatabase
{
    /// <summary>
    /// The SHA-1 hash is the key, so each distinct file content has one row.
    /// </summary>
    [Table("DrugInfoSynchronize")]
    public class DrugInfoSynchronize
    {
        [Key]
        public string Sha1Hash { get; set; }        // 파일의 Sha1Hash
        public string LatestVersion { get; set; }   // 현재 클라이언트가 관리하고 있는 약물정보파일의 버전
        public string CdnFileUrl { get; set; }      // 파일을 다운로드할 수 있는 주소
        /// <summary>
        /// Holds the server file time, not the local download time.
        /// </summary>
        public DateTime LastFileUpdated { get; set; }       // DrugInfo파일이 업데이트 된 날짜(다운로드 된 파일의 LastModifiedDataTime)
        public bool IsZipCompress { get; set; }     // 파일이 zip으로 압축되어있는지에 대한 여부
        public DateTime SynchronizedTime { get; set; }    // 사용자 PC에서 마지막으로 동기화 한 날짜
        public FileStatus FileStatus { get; set; }  // 약물정보파일의 상태
    }
}
