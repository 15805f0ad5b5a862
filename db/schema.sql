CREATE TABLE tblLogAPI (Id INT IDENTITY(1,1) PRIMARY KEY, MethodName NVARCHAR(200), Request NVARCHAR(MAX), Response NVARCHAR(MAX));
CREATE TABLE tblSubscriber (AppID NVARCHAR(100) PRIMARY KEY);
CREATE TABLE tblLogisticRequestResponse (Id INT IDENTITY(1,1) PRIMARY KEY, OrderDetailId INT, BodyType NVARCHAR(50),
    Body NVARCHAR(MAX), MethodName NVARCHAR(200), Header NVARCHAR(MAX));
GO
CREATE PROCEDURE itsp_SaveApiLogs @MethodName NVARCHAR(200), @Request NVARCHAR(MAX), @Response NVARCHAR(MAX)
AS
    INSERT INTO tblLogAPI (MethodName, Request, Response) VALUES (@MethodName, @Request, @Response);
GO
CREATE PROCEDURE usp_ValidateSubscriberRequest @AppID NVARCHAR(100)
AS
    SELECT AppID FROM tblSubscriber WHERE AppID = @AppID;
GO
CREATE PROCEDURE usp_SaveLogisticRequestResponse @OrderDetailId INT, @BodyType NVARCHAR(50), @Body NVARCHAR(MAX),
    @MethodName NVARCHAR(200), @Header NVARCHAR(MAX)
AS
    INSERT INTO tblLogisticRequestResponse (OrderDetailId, BodyType, Body, MethodName, Header)
        VALUES (@OrderDetailId, @BodyType, @Body, @MethodName, @Header);
    SELECT OrderDetailId, BodyType, Body, MethodName, Header FROM tblLogisticRequestResponse WHERE Id = SCOPE_IDENTITY();
GO
