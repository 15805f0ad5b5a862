// The library's example: needs the SQL Server stand-in (or a SQL Server with db/schema.sql) running.
using System;
using DataAccessLayer_Logging;
using ModelLayer_Logging;

// Registers a fresh subscriber AppID straight into tblSubscriber, then calls each
// LoggingRepository method once and prints what it gives back. The output covers the result of
// saving an API log, the number of rows with the method name "Example", the AppID found for the
// registered and for an unknown subscriber, and the logistic row that SaveLogisticRequestResponse
// returns. The count includes rows from earlier runs against the same database, because the method
// name is fixed.
var repository = new LoggingRepository();
// The "N" format gives 32 hex digits with no dashes, so each run registers an AppID that no
// earlier run used.
var appId = "example-" + Guid.NewGuid().ToString("N");
SqlMapperUtil.InsertUpdateOrDeleteSql("INSERT INTO tblSubscriber (AppID) VALUES (@AppID)", new { AppID = appId });

Console.WriteLine("SaveApiLogs returned " + repository.SaveApiLogs(new tblLogAPI { MethodName = "Example", Request = "{\"ping\":1}", Response = "{\"pong\":1}" }));
Console.WriteLine("Logs saved: " + SqlMapperUtil.SqlWithParamsSingle<int>("SELECT COUNT(*) FROM tblLogAPI WHERE MethodName = @Name", new { Name = "Example" }));
Console.WriteLine("Registered " + appId + ": " + repository.ValidateSubscriberRequest(new SubscriberResponseModel { AppID = appId })?.AppID);
// An AppID that was never inserted is expected to give null, which prints as "null".
Console.WriteLine("Unknown AppID: " + (repository.ValidateSubscriberRequest(new SubscriberResponseModel { AppID = "unknown" }) == null ? "null" : "found"));
// .Result blocks until the task finishes, and a failure surfaces as an AggregateException.
var saved = repository.SaveLogisticRequestResponse(new LogisticRequestResponseModel
{ OrderDetailId = 42, BodyType = "Request", Body = "{\"order\":42}", MethodName = "CreateShipment", Header = "Content-Type: application/json" }).Result;
Console.WriteLine($"Saved logistic row: {saved.OrderDetailId} {saved.BodyType} {saved.MethodName} {saved.Body} {saved.Header}");
