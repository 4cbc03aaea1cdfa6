/*
 * Generic reply carrying a success flag, a message, typed Data of T and an API host.
 */
using System;

namespace AgentModel.WebView2
{
    public class BaseCallBack<T>
    {
        public bool IsSuccess { get; set; }
        public String Message { get; set; }
        public T Data { get; set; }
        public string APIHost { get; set; }
    }
}
