/*
 * Classifies an API exception as an invalid-user error by checking its message for either of two
 * fixed substrings.
 */
using AgentModel.Model.API.Responses.Errors;

namespace APIClient.Helpers
{
    public static class ApiResponseErrorHelper
    {
        public static bool IsInvalidUser(APIResponseException ex)
        {
            if (ex == null) return false;
            // A null message gives false, not an exception.
            return ex.Message?.Contains("Unauthorized") == true
                || ex.Message?.Contains("잘못된 유저") == true;
        }
    }
}
