/*
 * Writes API log entries and logistic request/response records, and looks up a subscriber by
 * AppID, each through a stored procedure run by SQLDapperHelper. Every method assigns a fresh
 * helper to the shared dapperHelper field just before its call.
 */
using ModelLayer_Logging;
using System;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Dapper;
namespace DataAccessLayer_Logging
{
    public class LoggingRepository
    {
        SQLDapperHelper dapperHelper;
        public int SaveApiLogs(tblLogAPI objLog)
        {
         int response = 0;
            try
            {
                dapperHelper = new SQLDapperHelper();
                // The whole log object is passed, so Dapper turns each of its public properties
                // into a stored-procedure parameter of the same name.
                dapperHelper.Execute("itsp_SaveApiLogs", objLog);
            }
            catch (Exception ex)
            {
                
            }
            return response;
        }

        public SubscriberResponseModel ValidateSubscriberRequest(SubscriberResponseModel objparam)
        {
            try
            {
                var response = new SubscriberResponseModel();
                DynamicParameters dynamicParams = new DynamicParameters();
                dynamicParams.Add("AppID", objparam.AppID);               

                dapperHelper = new SQLDapperHelper();
                // Only AppID is sent to the procedure; when no row comes back, the result is the
                // default of SubscriberResponseModel.
                response = dapperHelper.QueryFirstOrDefault<SubscriberResponseModel>("usp_ValidateSubscriberRequest", dynamicParams);

                return response;
            }
            catch (Exception ex)
            {
                throw (ex);
            }
        }
        public Task<LogisticRequestResponseModel> SaveLogisticRequestResponse(LogisticRequestResponseModel objparam)
        {
            try
            {
                var response = new LogisticRequestResponseModel();
                DynamicParameters dynamicParams = new DynamicParameters();




                dynamicParams.Add("OrderDetailId", objparam.OrderDetailId);
                dynamicParams.Add("BodyType", objparam.BodyType);
                dynamicParams.Add("Body", objparam.Body);
                dynamicParams.Add("MethodName", objparam.MethodName);
                dynamicParams.Add("Header", objparam.Header);

                dapperHelper = new SQLDapperHelper();
                response = dapperHelper.QueryFirstOrDefault<LogisticRequestResponseModel>("usp_SaveLogisticRequestResponse", dynamicParams);

                // The query has already run synchronously by this point; its result is only
                // wrapped in a completed task.
                return (Task.FromResult(response));
            }
            catch (Exception ex)
            {
                throw (ex);
            }
        }
    }
}
