/*
 * Declares the contract for sending a REST request to an endpoint and getting back a typed
 * response, plus access to the RestSharp client used for that endpoint.
 */
using AgentModel.Model.API;
using AgentModel.Model.API.Responses.Auth;
using AgentModel.Model.API.Responses.DrugInfo;
using AgentModel.Model.API.Responses.License;
using AgentModel.Model.API.Responses.Update;
using AgentModel.Model.API.Responses.User;
using NLog;
using RestSharp;
using System.Net.Http;
using System.Net.Http.Headers;
using AgentModel.Model.API.Requests.Auth;
using System.Collections.Concurrent;
using System.Collections.Generic;
using AgentModel.Model.API.Responses.Errors;
using APIClient.Helpers;
using System.Threading.Tasks;
using AgentModel.Model.API.Responses.Dashboard;
using AgentModel.Model.API.Responses.SettingsSync;
using AgentModel.Model.WebView2Message.vo;
using AgentModel.Model.API.Responses.PrintLog;
using AgentModel.Model;

namespace APIClient.Interfaces
{
    public interface IApiExecutor
    {
        /// <summary>
        /// T must be a reference type; needHealthCheck defaults to true and skipAuth to false, so a
        /// call that sets neither asks for both the health check and authentication.
        /// </summary>
        Task<T> ExecuteAsync<T>(string endpoint, Method method, object body = null, Dictionary<string, string> headers = null, bool needHealthCheck = true, bool skipAuth = false) where T : class;

        IRestClient GetClient(string endpoint);
    }

}
