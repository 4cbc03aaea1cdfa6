/*
 * Carries the outcome of one schedule operation: success with a DTO, or failure with a message and
 * an HTTP-style status code.
 */
using PushQuery.Models;

namespace PushQuery
{
    public class ScheduleResult
    {
        /// <summary>
        /// The setters are private, so instances come only from the four factory methods below.
        /// </summary>
        public bool IsSuccess { get; private set; }
        public ResPushCollectSchedule Data { get; private set; }
        public string Message { get; private set; }
        public string ResultCode { get; private set; }

        public static ScheduleResult Ok(ResPushCollectSchedule data)
        {
            // A success leaves ResultCode null; only failures set it to 400, 404 or 409.
            return new ScheduleResult { IsSuccess = true, Data = data, Message = "OK" };
        }

        public static ScheduleResult Fail(string message)
        {
            return new ScheduleResult { IsSuccess = false, Message = message, ResultCode = "400" };
        }

        public static ScheduleResult NotFound(string message)
        {
            return new ScheduleResult { IsSuccess = false, Message = message, ResultCode = "404" };
        }

        public static ScheduleResult Conflict(string message)
        {
            return new ScheduleResult { IsSuccess = false, Message = message, ResultCode = "409" };
        }
    }
}
