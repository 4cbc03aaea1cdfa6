using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;

namespace ZenroZo.Utils
{
    /// <summary>
    /// 파일 관련 유틸리티
    /// </summary>
    public class FileUtils
    {

        /// <summary>
        /// 파일이름에서 사용할 수 없는 문자 제거
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string StripFileName(string name, string replaceString)
        {
            // trim line-breakers, in this order (\r\n), incase if used alone
            name = name.Replace("\r", "");
            name = name.Replace("\n", "");
            return System.Text.RegularExpressions.Regex.Replace(name, @"[\\/:*?""<>|]", replaceString);
        }
        /// <summary>
        /// 파일이름에서 사용할 수 없는 문자 제거
        /// </summary>
        /// <param name="name"></param>
        /// <param name="replaceChar"></param>
        /// <returns></returns>
        public static string StripFileName(string name, char replaceChar)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, replaceChar);
            }
            return name;
        }
        /// <summary>
        /// 파일 받아서 실행
        /// </summary>
        /// <param name="url"></param>
        /// <param name="filename"></param>
        public static void downloadFileAndExecute(string url, string filename)
        {
            //파일 받아서 실행
            using (WebClient wc = new WebClient())
            {
                FileInfo file = new FileInfo(filename);
                wc.DownloadFile(url, file.FullName);
                System.Diagnostics.Process.Start(file.FullName);
            }

        }
        /// <summary>
        /// 파일 받아서 저장
        /// </summary>
        /// <param name="url"></param>
        /// <param name="filename"></param>
        public static void downloadFileAndSave(string url, string filename)
        {
            //파일 받아서 저장
            using (WebClient wc = new WebClient())
            {
                FileInfo file = new FileInfo(filename);
                wc.DownloadFile(url, file.FullName);
            }

        }
        /// <summary>
        /// 파일 위치
        /// </summary>
        /// <returns></returns>
        public static string getAssemblyPath()
        {
            //프로그램 시작 경로
            return Path.GetDirectoryName(Assembly.GetAssembly(typeof(PipeDummyClient.Program)).Location);
        }

        /// <summary>
        /// 폴더 안의 파일 지우기
        /// </summary>
        /// <param name="path"></param>
        public static void deleteAllFiles(string path)
        {
            //비우기
            if (Directory.Exists(path))
            {

                string[] files = Directory.GetFiles(path);
                foreach (string file in files)
                {
                    File.Delete(file);
                }
            }
        }
        /// <summary>
        /// 폴더 지우기
        /// </summary>
        /// <param name="path"></param>
        public static void deleteDirectory(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path);
            }
        }


        /// <summary>
        /// 파일 저장하기
        /// </summary>
        /// <param name="Url"></param>
        /// <param name="saveFileFullName"></param>
        public static void SaveFileFromUrl(string Url, string saveFileFullName)
        {
            SaveFileFromBytes(saveFileFullName, GetBytesFromUrl(Url));
        }
        /// <summary>
        /// 파일 읽어오기
        /// </summary>
        /// <param name="Url"></param>
        /// <returns></returns>
        public static byte[] GetBytesFromUrl(string Url)
        {
            byte[] b;
            byte[] buffer = new byte[4096];
            using (Stream stream = GetStreamFromUrl(Url))
            {
                using (MemoryStream memStream = new MemoryStream())
                {
                    int n = 0;
                    while ((n = stream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        memStream.Write(buffer, 0, n);
                    }
                    b = memStream.ToArray();
                }
            }
            return b;
        }
        /// <summary>
        /// string 으로 받아오기
        /// </summary>
        /// <param name="Url"></param>
        /// <returns></returns>
        public static string GetStringFromUrl(string Url)
        {
            string responseString;
            using (Stream stream = GetStreamFromUrl(Url))
            {
                responseString = new StreamReader(stream).ReadToEnd();
            }
            return responseString;
        }
        /// <summary>
        /// 위치에서 파일 받아오기
        /// </summary>
        /// <param name="Url"></param>
        /// <returns></returns>
        public static Stream GetStreamFromUrl(string Url)
        {
            WebRequest wRequest = WebRequest.Create(Url);
            WebResponse wResp = wRequest.GetResponse();
            return wResp.GetResponseStream();
        }
        /// <summary>
        /// FileFullName 이랑 data 받아서 파일 저장하기
        /// </summary>
        /// <param name="FileFullName"></param>
        /// <param name="data"></param>
        public static void SaveFileFromBytes(string FileFullName, byte[] data)
        {
            using (FileStream fs = new FileStream(FileFullName, FileMode.Create))
            {
                for (int i = 0; i < data.Length; i++)
                {
                    fs.WriteByte(data[i]);
                }
            }
        }


        /// <summary>
        /// 파일 확장자만 찾기
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static string GetFileExt(string filename)
        {
            if (filename != null)
            {
                int checkIndex = filename.LastIndexOf('.');
                if (checkIndex <= 0)
                {
                    return string.Empty;
                }
                else
                {
                    return filename.Substring(checkIndex + 1);
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 파일 전부 읽어오기
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static string ReadToEnd(string filename)
        {
            StreamReader sr = null;
            try
            {
                sr = new StreamReader(filename);

                return sr.ReadToEnd();

            }
            finally
            {
                if (sr != null)
                    sr.Close();
            }
        }
        /// <summary>
        /// 파일 한줄 읽기
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static string ReadLine(string filename)
        {
            StreamReader sr = null;
            try
            {
                sr = new StreamReader(filename);

                return sr.ReadLine();

            }
            finally
            {
                if (sr != null)
                    sr.Close();
            }
        }
        /// <summary>
        /// 인코딩 받아서 파일 읽기
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public static string ReadToEnd(string filename, Encoding encoding)
        {
            StreamReader sr = null;
            try
            {
                sr = new StreamReader(filename, encoding);

                return sr.ReadToEnd();

            }
            finally
            {
                if (sr != null)
                    sr.Close();
            }
        }
        /// <summary>
        /// 파일 만들기
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="content"></param>
        public static void CreateTextFile(string filename, string content)
        {
            CreateTextFile(filename, content, Encoding.Default);
        }
        /// <summary>
        /// 파일 만들기
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="content"></param>
        /// <param name="encoding"></param>
        public static void CreateTextFile(string filename, string content, Encoding encoding)
        {
            byte[] bytes = encoding.GetBytes(content);
            SaveFileFromBytes(filename, bytes);
        }
        public static void CompressionFiles()
        {

        }
    }

}
