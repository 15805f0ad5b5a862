/*
 * Static Dapper helpers that open a SqlConnection from configuration, run plain SQL or stored
 * procedures, and shape the results as typed lists, single rows or dynamic rows. Every query
 * method gets its connection from GetOpenConnection and disposes it in a using block once the
 * results are read. A null connection name selects the first configured connection string. The
 * reflection helpers build Dapper parameters from an object's properties, read and write
 * properties by name, and flatten a list into a DataTable.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Runtime;





namespace DataAccessLayer_Logging
{
    public static class SqlMapperUtil
    {
        /// <summary>
        /// Returns a connection that is already open; the caller owns it and must dispose it. With
        /// no name, the first entry of ConnectionStrings is used.
        /// </summary>
        public static SqlConnection GetOpenConnection(string name = null)
        {
            SqlConnection cnn ;
            if (name == null)
                cnn = new SqlConnection(ConfigurationManager.ConnectionStrings[0].ConnectionString);
            else
                cnn = new SqlConnection(ConfigurationManager.ConnectionStrings[name].ConnectionString);

            cnn.Open();
            return cnn;
        }

        /// <summary>
        /// Executes sql once per entity on one connection, binding each entity's properties as
        /// parameters, and sums the affected-row counts; for example, three entities that each
        /// insert one row return 3. The commands run separately, so an exception partway leaves the
        /// earlier rows written.
        /// </summary>
        public static int InsertMultiple<T>(string sql, IEnumerable<T> entities, string connectionName = null)
            where T : class, new()
        {
            using (var cnn = GetOpenConnection(connectionName))
            {
                var rt = 0;
                foreach (T ent in entities)
                {
                    rt += cnn.Execute(sql, ent);
                }
                return rt;
            }
        }
        /// <summary>
        /// Builds one column per property, in TypeDescriptor order, then one row per item with its
        /// values in that same order.
        /// </summary>
        public static DataTable ToDataTable<T>(this IList<T> list)
        {
            PropertyDescriptorCollection props = TypeDescriptor.GetProperties(typeof(T));
            DataTable table = new DataTable();
            for (int i = 0; i < props.Count; i++)
            {
                PropertyDescriptor prop = props[i];
                // DataTable columns cannot be Nullable<T>, so an int? property becomes an int
                // column; null values are stored as DBNull below.
                table.Columns.Add(prop.Name, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);
            }
            object[] values = new object[props.Count];
            foreach (T item in list)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    values[i] = props[i].GetValue(item) ?? DBNull.Value;
                }
                table.Rows.Add(values);
            }
            return table;
        }
        /// <summary>
        /// Adds an @-prefixed parameter for every public instance property whose name is not in the
        /// ignore list, compared case-sensitively. A null list is replaced by a one-element array
        /// before the Contains checks.
        /// </summary>
        public static DynamicParameters GetParametersFromObject(object obj, string[] propertyNamesToIgnore)
        {
            if (propertyNamesToIgnore == null)
                propertyNamesToIgnore = new string[] { string.Empty };
            DynamicParameters dynamicParams = new DynamicParameters();

            foreach (PropertyInfo prop in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!propertyNamesToIgnore.Contains(prop.Name))
                {
                    dynamicParams.Add("@" + prop.Name, prop.GetValue(obj, null));
                }
            }

            return dynamicParams;
        }
        public static void SetIdentity<T>(IDbConnection connection, Action<T> setId)
        {
            // @@IDENTITY is scoped to the session, so this must run on the same connection that
            // did the insert; Single throws unless exactly one row comes back.
            dynamic identity = connection.Query("SELECT @@IDENTITY AS Id").Single();
            T newId = (T)identity.Id;
            setId(newId);
        }
        public static object GetPropertyValue(object target, string propertyName)
        {
            // Matches names case-insensitively and keeps scanning, so if several properties differ
            // only by case, the last one wins; returns null when none match.
            var properties = target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            object retVal = null;
            foreach (var prop in properties)
            {
                if (string.Compare(prop.Name, propertyName, true) == 0)
                {
                    retVal = prop.GetValue(target, null);
                }
            }
            return retVal;
        }
        public static void SetPropertyValue(object p, String propName, Object value)
        {
            // GetProperty matches the name case-sensitively; a missing or read-only property is
            // skipped silently instead of throwing.
            PropertyInfo prop = p.GetType().GetProperty(propName);
            if (prop == null)
                return;

            if (!prop.CanWrite)
                return;

            prop.SetValue(p, value, null);
        }
        private static string connectionString = ConfigurationManager.ConnectionStrings[0].ConnectionString;
        public static List<T> StoredProcWithParams<T>(string procname, object parms, string connectionName = null)
        {
            using (var cnn = GetOpenConnection(connectionName))
            {
                return cnn.Query<T>(procname, parms, commandType: CommandType.StoredProcedure).ToList();

            }

        }
        public static List<dynamic> StoredProcWithParamsDynamic(string procname, object parms, string connectionName = null)
        {
            using (var cnn = GetOpenConnection(connectionName))
            {
                return cnn.Query(procname, parms, commandType: CommandType.StoredProcedure).ToList();
            }
        }
        public static U StoredProcInsertWithID<T, U>(string procName, DynamicParameters parms, string connectionName = null)
        {
            using (var cnn = GetOpenConnection(connectionName))
            {
                cnn.Execute(procName, parms, commandType: CommandType.StoredProcedure);
                // Reads the value of the @ID parameter after execution, so parms must declare @ID
                // as an output parameter before the call.
                return parms.Get<U>("@ID");
            }

        }
        public static List<T> SqlWithParams<T>(string sql, object parms, string connectionnName = null)
        {
            using (var cnn = GetOpenConnection(connectionnName))
            {

                return cnn.Query<T>(sql, parms).ToList();

            }
        }
        public static int InsertUpdateOrDeleteSql(string sql, object parms, string connectionName = null)
        {
            using (var cnn = GetOpenConnection(connectionName))
            {
                return cnn.Execute(sql, parms);
            }
        }
        public static int InsertUpdateOrDeleteStoredProc(string procName, object parms, string connectionName = null)
        {
            using (var cnn = GetOpenConnection(connectionName))
            {
                return cnn.Execute(procName, parms, commandType: CommandType.StoredProcedure);
            }
        }
        public static T SqlWithParamsSingle<T>(string sql, object parms, string connectionName = null)
        {
            using (var cnn = GetOpenConnection(connectionName))
            {

                return cnn.Query<T>(sql, parms).FirstOrDefault();


            }
        }
        public static dynamic DynamicProcWithParamsSingle<T>(string sql, object parms, string connectionName = null)
        {
            using (var cnn = GetOpenConnection(connectionName))
            {

                return cnn.Query(sql, parms, commandType: CommandType.StoredProcedure).FirstOrDefault();
            }
        }
        public static IEnumerable<dynamic> DynamicProcWithParams<T>(string sql, object parms, string connectionName = null)
        {
            using (var cnn = GetOpenConnection(connectionName))
            {

                return cnn.Query(sql, parms, commandType: CommandType.StoredProcedure);
            }
        }
        public static T StoredProcWithParamsSingle<T>(string procname, object parms, string connectionName = null)
        {
            using (var cnn = GetOpenConnection(connectionName))
            {
                // SingleOrDefault throws if the procedure returns more than one row, unlike
                // SqlWithParamsSingle, which takes the first row.
                return cnn.Query<T>(procname, parms, commandType: CommandType.StoredProcedure).SingleOrDefault();

            }

        }
    }
}
