using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace BeltaDex.Helpers
{
    public static class ProcessUtils
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool QueryFullProcessImageName(
            IntPtr hProcess,
            int dwFlags,
            StringBuilder lpExeName,
            ref int size);

        /// <summary>
        /// Returns null if the handle cannot be opened or the query fails.
        /// </summary>
        public static string GetExecutablePath(Process process)
        {
            try
            {
                // 1. 최대 경로 길이(1024)만큼 메모리를 확보합니다. 
                // 한 번에 처리하므로 원래 MAX_PATH(260) 대신 1024를 넉넉히 잡아도 성능상 문제 없습니다.
                int capacity = 1024;
                var sb = new StringBuilder(capacity);

                // 2. 윈도우 API 호출 (0은 Win32 경로 형식을 의미함)
                if (QueryFullProcessImageName(process.Handle, 0, sb, ref capacity))
                {
                    return sb.ToString();
                }
            }
            catch
            {
                // 액세스 권한 문제 등으로 예외 발생 시 null 반환
            }
            return null;
        }
    }
}
