/*
 * Runs MySQL stored procedures for WCF callers and for the web pages, returning the results as
 * DataSet XML. SelectData takes its parameters as the table XML that clsParamBuilder renders and
 * binds them by name. GetUser, WorkLeave and GetLaborState go through ExecuteProcedure instead,
 * which asks the server for the procedure's parameter list and fills it by position. Every call
 * opens and disposes its own connection.
 */
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using MySqlConnector;

namespace Service
{
    public class DZService : ILaborService
    {
        /// <summary>
        /// Read once from the DZService connection string entry and shared by every call.
        /// </summary>
        static string db_conn = ConfigurationManager.ConnectionStrings["DZService"].ConnectionString;

        public void SelectData(ref DataSet ds, string tablename, string sp, string param)
        {
            DataTable dtParam = new DataTable();
            // param must be XML with schema from clsParamBuilder.Render, so that ReadXml rebuilds
            // the NAME, DIRECTION and VALUE columns.
            dtParam.ReadXml(new StringReader(param));

            using (MySqlConnection conn = new MySqlConnection(db_conn))
            {
                MySqlCommand cmd = new MySqlCommand(sp, conn);
                cmd.CommandType = CommandType.StoredProcedure;
                foreach (DataRow row in dtParam.Rows)
                {
                    // Each row becomes one named parameter; DIRECTION holds the integer value of a
                    // ParameterDirection, e.g. 1 for Input.
                    cmd.Parameters.AddWithValue(Convert.ToString(row["NAME"]), row["VALUE"]).Direction = (ParameterDirection)Convert.ToInt32(row["DIRECTION"]);
                }

                MySqlDataAdapter adapter = new MySqlDataAdapter(cmd);
                // The adapter opens and closes the connection itself. With no table name the
                // result lands in the default table "Table", which WebhardDown reads as Tables[0].
                if (String.IsNullOrEmpty(tablename))
                {
                    adapter.Fill(ds);
                }
                else
                {
                    adapter.Fill(ds, tablename);
                }
            }
        }

        /// <summary>
        /// Runs the same query as the ref overload, but sp comes first here. The result is
        /// serialized without schema.
        /// </summary>
        public string SelectData(string sp, string tablename, string param)
        {
            DataSet ds = new DataSet();
            SelectData(ref ds, tablename, sp, param);
            return ds.GetXml();
        }

        public string GetUser(object[] values)
        {
            return ExecuteProcedure("DZZPR_LABOR_USER_SELECT", values);
        }

        public string WorkLeave(byte[] img, object[] values)
        {
            // The image becomes the last argument, after the caller's values.
            return ExecuteProcedure("DZZPR_LABOR_LEAVE_INSERT", values.Concat(new object[] { img }).ToArray());
        }

        public string GetLaborState(object[] values)
        {
            return ExecuteProcedure("DZZPR_LABOR_STATE_SELECT", values);
        }

        // 프로시저의 파라미터에 values 를 순서대로 넣어 실행하고 결과를 XML 로 돌려준다
        private string ExecuteProcedure(string sp, object[] values)
        {
            DataSet ds = new DataSet();
            using (MySqlConnection conn = new MySqlConnection(db_conn))
            {
                // DeriveParameters reads the procedure definition from the server, so the
                // connection must already be open.
                conn.Open();
                MySqlCommand cmd = new MySqlCommand(sp, conn);
                cmd.CommandType = CommandType.StoredProcedure;
                MySqlCommandBuilder.DeriveParameters(cmd);
                // Values fill the derived parameters by position, so their order must match the
                // procedure's declaration.
                for (int i = 0; i < values.Length; i++)
                {
                    cmd.Parameters[i].Value = values[i];
                }

                new MySqlDataAdapter(cmd).Fill(ds);
            }
            return ds.GetXml();
        }
    }
}
