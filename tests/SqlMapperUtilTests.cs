using System;
using System.Data;
using System.Linq;
using Dapper;
using DataAccessLayer_Logging;
using ModelLayer_Logging;
using Xunit;

public class SqlMapperUtilTests
{
    public SqlMapperUtilTests() => StandIn.Ensure();

    [Fact]
    public void GetOpenConnectionOpensTheNamedOrTheFirstString()
    {
        using var named = SqlMapperUtil.GetOpenConnection("LoggingConnString");
        using var first = SqlMapperUtil.GetOpenConnection();
        Assert.Equal(ConnectionState.Open, named.State);
        Assert.Equal(ConnectionState.Open, first.State);
        // The strings being equal shows that the parameterless overload opened the same configured
        // string as "LoggingConnString".
        Assert.Equal(named.ConnectionString, first.ConnectionString);
    }

    [Fact]
    public void SqlTextWithParameters()
    {
        var method = Guid.NewGuid().ToString();
        // One INSERT with two VALUES rows reports 2 rows affected.
        Assert.Equal(2, SqlMapperUtil.InsertUpdateOrDeleteSql("INSERT INTO tblLogAPI (MethodName, Request) VALUES (@method, 'a'), (@method, 'b')", new { method }));
        // The UPDATE copies Request into Response for both rows, so the select below reads "a"
        // then "b" in Id order.
        Assert.Equal(2, SqlMapperUtil.InsertUpdateOrDeleteSql("UPDATE tblLogAPI SET Response = Request WHERE MethodName = @method", new { method }));
        Assert.Equal(new[] { "a", "b" }, SqlMapperUtil.SqlWithParams<string>("SELECT Response FROM tblLogAPI WHERE MethodName = @method ORDER BY Id", new { method }));
        // Two rows match, and SqlWithParamsSingle is expected to take the first one, which is "b"
        // when ordered by Id descending.
        Assert.Equal("b", SqlMapperUtil.SqlWithParamsSingle<tblLogAPI>("SELECT * FROM tblLogAPI WHERE MethodName = @method ORDER BY Id DESC", new { method }).Response);
    }

    [Fact]
    public void StoredProceduresGiveTheirRows()
    {
        SqlMapperUtil.InsertUpdateOrDeleteSql("CREATE PROCEDURE usp_TestLogs @MethodName NVARCHAR(200) AS SELECT MethodName, Request FROM tblLogAPI WHERE MethodName = @MethodName ORDER BY Id;", null);
        var method = Guid.NewGuid().ToString();
        foreach (var q in new[] { "q0", "q1" })
            Assert.Equal(1, SqlMapperUtil.InsertUpdateOrDeleteStoredProc("itsp_SaveApiLogs", new tblLogAPI { MethodName = method, Request = q }));
        var parms = new { MethodName = method };
        Assert.Equal(new[] { "q0", "q1" }, SqlMapperUtil.StoredProcWithParams<tblLogAPI>("usp_TestLogs", parms).Select(l => l.Request));
        // The dynamic forms return rows whose Request member must be cast to string before
        // comparing.
        Assert.Equal(new[] { "q0", "q1" }, SqlMapperUtil.StoredProcWithParamsDynamic("usp_TestLogs", parms).Select(l => (string)l.Request));
        Assert.Equal(new[] { "q0", "q1" }, SqlMapperUtil.DynamicProcWithParams<object>("usp_TestLogs", parms).Select(l => (string)l.Request));
        // With two matching rows the single-row procedure helper must throw
        // InvalidOperationException, unlike SqlWithParamsSingle above, which accepts several rows.
        Assert.Throws<InvalidOperationException>(() => SqlMapperUtil.StoredProcWithParamsSingle<tblLogAPI>("usp_TestLogs", parms));
    }

    [Fact]
    public void SingleRowProceduresGiveTheRowOrDefault()
    {
        var appId = Guid.NewGuid().ToString();
        SqlMapperUtil.InsertUpdateOrDeleteSql("INSERT INTO tblSubscriber (AppID) VALUES (@appId)", new { appId });
        Assert.Equal(appId, SqlMapperUtil.StoredProcWithParamsSingle<SubscriberResponseModel>("usp_ValidateSubscriberRequest", new { AppID = appId }).AppID);
        // No matching row must give null rather than an exception.
        Assert.Null(SqlMapperUtil.StoredProcWithParamsSingle<SubscriberResponseModel>("usp_ValidateSubscriberRequest", new { AppID = "unknown" }));
        Assert.Equal(appId, (string)SqlMapperUtil.DynamicProcWithParamsSingle<object>("usp_ValidateSubscriberRequest", new { AppID = appId }).AppID);
        Assert.Null(SqlMapperUtil.DynamicProcWithParamsSingle<object>("usp_ValidateSubscriberRequest", new { AppID = "unknown" }));
    }

    [Fact]
    public void InsertMultipleSumsTheRowsAffected()
    {
        var method = Guid.NewGuid().ToString();
        var sql = "INSERT INTO tblLogAPI (MethodName, Request, Response) VALUES (@MethodName, @Request, @Response)";
        // The rows affected by each of the three items, 1 each, must add up to 3.
        Assert.Equal(3, SqlMapperUtil.InsertMultiple(sql, Enumerable.Range(0, 3).Select(i => new tblLogAPI { MethodName = method, Request = "q" + i })));
        // An empty sequence inserts nothing, so the sum is 0.
        Assert.Equal(0, SqlMapperUtil.InsertMultiple(sql, new tblLogAPI[0]));
        Assert.Equal(3, SqlMapperUtil.SqlWithParamsSingle<int>("SELECT COUNT(*) FROM tblLogAPI WHERE MethodName = @method", new { method }));
    }

    [Fact]
    public void StoredProcInsertWithIDGivesTheOutputID()
    {
        // The procedure sets its output @ID from SCOPE_IDENTITY() after the insert.
        SqlMapperUtil.InsertUpdateOrDeleteSql("CREATE PROCEDURE usp_TestSaveLog @MethodName NVARCHAR(200), @ID INT OUTPUT AS " +
            "INSERT INTO tblLogAPI (MethodName) VALUES (@MethodName); SET @ID = SCOPE_IDENTITY();", null);
        var method = Guid.NewGuid().ToString();
        var parms = new DynamicParameters();
        parms.Add("@MethodName", method);
        // @ID is declared as an Int32 output, and the select below checks that the value returned
        // is the Id of the inserted row.
        parms.Add("@ID", dbType: DbType.Int32, direction: ParameterDirection.Output);
        int id = SqlMapperUtil.StoredProcInsertWithID<object, int>("usp_TestSaveLog", parms);
        Assert.Equal(method, SqlMapperUtil.SqlWithParamsSingle<string>("SELECT MethodName FROM tblLogAPI WHERE Id = @id", new { id }));
    }

    [Fact]
    public void SetIdentityGivesTheLastInsertOfTheConnection()
    {
        var method = Guid.NewGuid().ToString();
        long id = 0;
        using (var cnn = SqlMapperUtil.GetOpenConnection())
        {
            cnn.Execute("INSERT INTO tblLogAPI (MethodName) VALUES (@method)", new { method });
            // SetIdentity runs on the same open connection as the insert, and the identity it
            // hands to the callback must belong to that insert. The callback stores it in id.
            SqlMapperUtil.SetIdentity<long>(cnn, newId => id = newId);
        }
        Assert.Equal(method, SqlMapperUtil.SqlWithParamsSingle<string>("SELECT MethodName FROM tblLogAPI WHERE Id = @id", new { id }));
    }
}
