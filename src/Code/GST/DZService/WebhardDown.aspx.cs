/*
 * Streams one blob of a share to the browser as an attachment. The share GUID and file name come
 * from the route. The share row, fetched through DZService.SelectData, supplies the owner's
 * container and the blob prefix. When no share row matches, nothing is written.
 */
using System;
using System.Data;
using GST.Library;

using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;

namespace Service
{
    public partial class WebhardDown : System.Web.UI.Page
    {
        static string storage_name = System.Configuration.ConfigurationManager.AppSettings["STORAGE_NAME"].ToString();
        static string storage_key = System.Configuration.ConfigurationManager.AppSettings["STORAGE_KEY"].ToString();
        /// <summary>
        /// Filled in with the account name and key from the app settings on each request.
        /// </summary>
        static string storage_conn = "DefaultEndpointsProtocol=https;AccountName={0};AccountKey={1}";

        protected void Page_Load(object sender, EventArgs e)
        {
            string no_guid = this.Page.RouteData.Values["guid"].ToString();
            string file = this.Page.RouteData.Values["file"].ToString();

            DZService dzservice = new DZService();
            DataSet ds = new DataSet();
            clsParamBuilder param = new clsParamBuilder(clsParamBuilder.BuilderParamType.SP);
            param.Add("@NO_GUID", ParameterDirection.Input, 0, 0, 0, SqlDbType.VarChar, no_guid);
            // An empty table name leaves the result in the first, default table.
            dzservice.SelectData(ref ds, "", "DZZPR_WH_SHARE_EX_SELECT", param.Render());

            if (ds.Tables[0].Rows.Count > 0)
            {
                DataRow row = ds.Tables[0].Rows[0];
                string id_owner = Convert.ToString(row["ID_OWNER"]);
                string prefix = Convert.ToString(row["CD_PREFIX"]);

                CloudStorageAccount storageAccount = CloudStorageAccount.Parse(string.Format(storage_conn, storage_name, storage_key));
                CloudBlobClient bbClient = storageAccount.CreateCloudBlobClient();
                CloudBlobContainer container = bbClient.GetContainerReference(id_owner);
                CloudBlockBlob blob = container.GetBlockBlobReference(prefix + file);

                // Clears any buffered page output so that only the blob bytes are sent.
                Response.Clear();
                Response.ContentType = "application/octet-stream";
                // filename* with UTF-8 percent-encoding carries non-ASCII names, e.g. a b.txt is
                // sent as a%20b.txt.
                Response.AddHeader("Content-Disposition", "attachment; filename*=UTF-8''" + Uri.EscapeDataString(file));
                blob.DownloadToStream(Response.OutputStream);
                // Ends the response so the page markup is not rendered after the file.
                Response.End();
            }
        }
    }
}
