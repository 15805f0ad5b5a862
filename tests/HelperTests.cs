/*
 * Checks the reflection helpers without a database. ToDataTable must make one column per property
 * in declaration order, with nullable types unwrapped, and one row per item with nulls as DBNull.
 * GetParametersFromObject must build parameters from an object's properties, leaving out the
 * ignored names. GetPropertyValue and SetPropertyValue must find properties by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataAccessLayer_Logging;
using ModelLayer_Logging;
using Xunit;

public class HelperTests
{
    /// <summary>
    /// Id is a nullable int and Fixed is get-only, which covers the type unwrapping and the
    /// read-only cases below.
    /// </summary>
    class Row { public int? Id { get; set; } public string Name { get; set; } public string Fixed => "x"; }

    [Fact]
    public void ToDataTableGivesAColumnAPropertyAndARowAnItem()
    {
        var table = new List<Row> { new Row { Id = 1, Name = "a" }, new Row() }.ToDataTable();
        Assert.Equal(new[] { "Id", "Name", "Fixed" }, table.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
        Assert.Equal(typeof(int), table.Columns["Id"].DataType);
        Assert.Equal(new object[] { 1, "a", "x" }, table.Rows[0].ItemArray);
        // The default Row has a null Id and Name, which become DBNull.Value, while the computed
        // Fixed still gives "x".
        Assert.Equal(new object[] { DBNull.Value, DBNull.Value, "x" }, table.Rows[1].ItemArray);
    }

    [Fact]
    public void GetParametersFromObjectPrefixesAllButTheIgnored()
    {
        var log = new tblLogAPI { MethodName = "m", Request = "q", Response = "r" };
        var parms = SqlMapperUtil.GetParametersFromObject(log, new[] { "Request" });
        Assert.Equal(new[] { "MethodName", "Response" }, parms.ParameterNames.OrderBy(n => n));
        // Get finds the value under "@Response" even though ParameterNames lists it as "Response".
        Assert.Equal("r", parms.Get<string>("@Response"));
        // Passing null as the ignore list keeps all three properties.
        Assert.Equal(3, SqlMapperUtil.GetParametersFromObject(log, null).ParameterNames.Count());
    }

    [Fact]
    public void GetAndSetPropertyValueByName()
    {
        var row = new Row { Name = "a" };
        Assert.Equal("a", SqlMapperUtil.GetPropertyValue(row, "NAME"));
        Assert.Null(SqlMapperUtil.GetPropertyValue(row, "Missing"));
        SqlMapperUtil.SetPropertyValue(row, "Name", "b");
        // Lower-case "name" does not match when setting, so Name stays "b", unlike the
        // case-insensitive lookup of "NAME" above. Setting the get-only Fixed is ignored without
        // throwing.
        SqlMapperUtil.SetPropertyValue(row, "name", "c");
        SqlMapperUtil.SetPropertyValue(row, "Fixed", "y");
        Assert.Equal("b", row.Name);
        Assert.Equal("x", row.Fixed);
    }
}
