using System;
using System.Linq;
using DataAccessLayer_Logging;
using ModelLayer_Logging;
using Xunit;

public class RepositoryTests
{
    public RepositoryTests() => StandIn.Ensure();

    static string Register()
    {
        var appId = Guid.NewGuid().ToString();
        SqlMapperUtil.InsertUpdateOrDeleteSql("INSERT INTO tblSubscriber (AppID) VALUES (@AppID)", new { AppID = appId });
        return appId;
    }

    [Fact]
    public void SaveApiLogsStoresEachLog()
    {
        var method = Guid.NewGuid().ToString();
        var repository = new LoggingRepository();
        // The test expects 0 from each successful save.
        Assert.Equal(0, repository.SaveApiLogs(new tblLogAPI { MethodName = method, Request = "q1", Response = "r1" }));
        // A null Response reads back as null, which concatenates as nothing, giving "q2:".
        Assert.Equal(0, repository.SaveApiLogs(new tblLogAPI { MethodName = method, Request = "q2", Response = null }));
        var logs = SqlMapperUtil.SqlWithParams<tblLogAPI>("SELECT * FROM tblLogAPI WHERE MethodName = @method ORDER BY Id", new { method });
        Assert.Equal(new[] { "q1:r1", "q2:" }, logs.Select(l => l.Request + ":" + l.Response));
    }

    [Fact]
    public void ValidateSubscriberRequestFindsOnlyRegisteredAppIDs()
    {
        var appId = Register();
        var repository = new LoggingRepository();
        Assert.Equal(appId, repository.ValidateSubscriberRequest(new SubscriberResponseModel { AppID = appId }).AppID);
        Assert.Null(repository.ValidateSubscriberRequest(new SubscriberResponseModel { AppID = "unknown" }));
    }

    [Fact]
    public void SaveLogisticRequestResponseGivesBackTheSavedRow()
    {
        // At 5000 characters, or 10000 bytes in UTF-16, the body is longer than a sized nvarchar's
        // 4000 characters and needs more than one TDS packet.
        var body = new string('b', 5000);
        var task = new LoggingRepository().SaveLogisticRequestResponse(new LogisticRequestResponseModel
        { OrderDetailId = 7, BodyType = "Response", Body = body, MethodName = "Track", Header = "h" });
        // The assertion requires the task to be already completed when the call returns.
        Assert.True(task.IsCompletedSuccessfully);
        var row = task.Result;
        Assert.Equal((7, "Response", body, "Track", "h"), (row.OrderDetailId, row.BodyType, row.Body, row.MethodName, row.Header));
    }

    [Fact]
    public void HelperQueryListsWhatTheProcedureReturns()
    {
        var appId = Register();
        // Query gets only a procedure name here, so the helper is expected to run it as a stored
        // procedure.
        var rows = new SQLDapperHelper().Query<SubscriberResponseModel>("usp_ValidateSubscriberRequest", new { AppID = appId });
        Assert.Equal(appId, Assert.Single(rows).AppID);
    }
}
