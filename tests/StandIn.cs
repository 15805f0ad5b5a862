using System;
using System.IO;

// Starts the SQL Server stand-in once, on the port that src/App.config names.
static class StandIn
{
    static StandIn() => SqlServerStandIn.Start(14330, Path.Combine(AppContext.BaseDirectory, "../../../../db/schema.sql"));

    public static void Ensure() { }
}
