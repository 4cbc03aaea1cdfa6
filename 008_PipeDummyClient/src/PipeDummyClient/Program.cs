using System;
using System.Security.Principal;
using Newtonsoft.Json;
using NamedPipeWrapper;

namespace PipeDummyClient
{
    class Program
    {
        private const string DefaultPipeName = "PlldocAgentPipe";
        private const string ReqTemplatePipeName = "ReqTemplateAgentPipe";
        static void Main(string[] args)
        {
            Console.WriteLine("Running in CLIENT mode");
            Console.WriteLine("Press 'q' to exit");
            new MyClient(DefaultPipeName);

            Console.WriteLine("Press any key to exit...");
            Console.ReadKey();

        }
    }
}
