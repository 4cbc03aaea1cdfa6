using System;
using System.IO;
using System.Security.Principal;
using Newtonsoft.Json;
using NamedPipeWrapper;
using AgentModel.Model.NamedPipe;
using ZenroZo.Utils;

namespace PipeDummyClient
{
    class MyClient
    {
        private readonly NamedPipeClient<string> _client;
        private bool KeepRunning
        {
            get
            {
                var info = Console.ReadKey();
                if (info.Key == ConsoleKey.Q)
                    return false;
                else
                    return true;
            }
        }
        /// <summary>
        /// 클라이언트 생성
        /// </summary>
        /// <param name="pipeName"></param>
        public MyClient(string pipeName)
        {
            this._client = new NamedPipeClient<string>(pipeName, ".");
            this._client.ServerMessage += OnServerMessage;
            this._client.Disconnected += OnDisconnected;
            this._client.Error += OnError;

            this._client.Start();

            int i = 0;
            // loop until client signals stop
            while (KeepRunning)
            {
                i++;
                string json;
                Console.WriteLine($"sendMessage!!! ");

                // 실제 데이터
                var dataPath = Path.Combine(FileUtils.getAssemblyPath(), "data.json");
                string reqJson = File.ReadAllText(dataPath);
                var req = JsonConvert.DeserializeObject<RalvitraRequest>(reqJson);
                req.PatientName = req.PatientName + ":" + i.ToString();

                json = JsonConvert.SerializeObject(req, Formatting.Indented);

                Console.WriteLine($"prepareing Request: ");

                sendMessage(json);


            }
            this._client.Stop();
        }
        /// <summary>
        /// 클라이언트 소실
        /// </summary>
        /// <param name="connection"></param>
        private void OnDisconnected(NamedPipeConnection<string, string> connection)
        {

        }
        /// <summary>
        /// 클라이언트 메세지 보내기
        /// </summary>
        /// <param name="jsonString"></param>
        public void sendMessage(string jsonString)
        {

            _client.PushMessage(jsonString);
        }
        private void OnServerMessage(NamedPipeConnection<string, string> connection, string message)
        {
            Console.WriteLine("Server says: {0}", message);
            System.Threading.Thread.Sleep(1000);
        }

        private void OnError(Exception exception)
        {
            Console.Error.WriteLine("ERROR: {0}", exception);
        }

    }
}
