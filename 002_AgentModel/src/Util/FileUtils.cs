using System;
using System.IO;

namespace AgentModel.Util
{
    public static class FileUtils
    {
        /// <summary>
        /// DB 파일이 있는 폴더 경로를 가져옵니다.
        /// 실행 파일 폴더의 상위 폴더에 있는 .database 폴더 경로를 반환합니다.
        /// </summary>
        public static string GetDatabaseFolderPath()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                DirectoryInfo parent = new DirectoryInfo(baseDir);
                // The trailing separator in BaseDirectory makes DirectoryInfo treat "bin" as the
                // folder, so Parent is its container; at a drive root Parent is null and the base
                // folder is used.
                return Path.Combine(parent.Parent?.FullName ?? baseDir, ".database");
            }
            catch
            {
                return Path.Combine(baseDir, ".database");
            }
        }
    }
}
