/*
 * Lists, uploads and deletes files in Azure Blob storage for a share named by the "guid" route
 * value. Each request loads the share row through DZZPR_WH_SHARE_EX_SELECT: ID_OWNER names the
 * container, CD_PREFIX the blob-name prefix, NM_SHARE the title, and CD_ACCESS the mode. A random
 * key kept in the "webhard" cookie tags each visitor; uploads store it in the blob's "user"
 * metadata. In mode "A" only blobs carrying the caller's key are listed or deletable. Page_Load
 * renders the list first, and the button handlers render it again after a change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Configuration;
using System.Data;
using GST.Library;

// 참조 추가
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;

namespace Service
{
    public partial class Webhard : System.Web.UI.Page
    {
        /// <summary>
        /// Static fields are read once, when the class is first used; a missing setting makes
        /// ToString throw at that point.
        /// </summary>
        static string storage_name = System.Configuration.ConfigurationManager.AppSettings["STORAGE_NAME"].ToString();
        static string storage_key = System.Configuration.ConfigurationManager.AppSettings["STORAGE_KEY"].ToString();
        /// <summary>
        /// Template that CreateStorageAccountFromConnectionString fills with the account name and
        /// key.
        /// </summary>
        static string storage_conn = "DefaultEndpointsProtocol=https;AccountName={0};AccountKey={1}";

        /// <summary>
        /// Per-request visitor key, empty until GetCookie runs, so every path must call GetCookie
        /// before comparing it with blob metadata.
        /// </summary>
        private string skey = "";

        /// <summary>
        /// The catch blocks rethrow unchanged, so parse errors reach the caller. SelectFiles does
        /// not catch them; the upload and delete handlers turn them into an alert.
        /// </summary>
        private static CloudStorageAccount CreateStorageAccountFromConnectionString(string name, string key)
        {
            string storageConnectionString = string.Format(storage_conn, name, key);

            CloudStorageAccount storageAccount;
            try
            {
                storageAccount = CloudStorageAccount.Parse(storageConnectionString);
            }
            catch (FormatException)
            {
                throw;
            }
            catch (ArgumentException)
            {
                throw;
            }

            return storageAccount;
        }

        /// <summary>
        /// Issues a fresh GUID key in a cookie valid for three days; a replaced key no longer
        /// matches blobs uploaded under the old one.
        /// </summary>
        private void MakeCookie()
        {
            skey = Guid.NewGuid().ToString();

            HttpCookie Cookie = new HttpCookie("webhard");
            Cookie.Expires = DateTime.Now.AddDays(3);
            Cookie["skey"] = skey;
            Response.Cookies.Add(Cookie);
        }

        /// <summary>
        /// Reuses the cookie key when present and non-empty, otherwise issues a new one, so skey is
        /// never empty afterwards.
        /// </summary>
        private void GetCookie()
        {
            if(Request.Cookies["webhard"] != null)
            {
                skey = Request.Cookies["webhard"]["skey"];
                if (String.IsNullOrEmpty(skey))
                {
                    MakeCookie();
                }
            }
            else
            {
                MakeCookie();
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // Registers the page's postback script so client-side code in the rendered links can
            // post back.
            ClientScript.GetPostBackEventReference(this, string.Empty);
            SelectFiles();
        }

        private void SelectFiles()
        {
            string html = "";

            // Without a guid route value, nothing is queried and litFiles ends up empty.
            if (this.Page.RouteData.Values["guid"] != null)
            {
                string no_guid = this.Page.RouteData.Values["guid"].ToString();
                GetCookie();

                DZService dzservice = new DZService();
                DataSet ds = new DataSet();
                clsParamBuilder param = new clsParamBuilder(clsParamBuilder.BuilderParamType.SP);
                param.Add("@NO_GUID", ParameterDirection.Input, 0, 0, 0, SqlDbType.VarChar, no_guid);
                dzservice.SelectData(ref ds, "", "DZZPR_WH_SHARE_EX_SELECT", param.Render());

                // An unknown guid yields no row, leaving the title unset and the list empty.
                if (ds.Tables[0].Rows.Count > 0)
                {
                    DataRow row = ds.Tables[0].Rows[0];
                    string id_owner = Convert.ToString(row["ID_OWNER"]);
                    string prefix = Convert.ToString(row["CD_PREFIX"]);
                    string nm_share = Convert.ToString(row["NM_SHARE"]);
                    string cd_access = Convert.ToString(row["CD_ACCESS"]);

                    litTitle.Text = HttpUtility.HtmlEncode(nm_share);
                    // Mode "A" reveals the upload panel and adds the delete column header that
                    // matches the extra cell written per row below.
                    if (cd_access == "A")
                    {
                        pnlUpload.Visible = true;
                        litHead.Text = "<th>삭제</th>";
                    }

                    CloudStorageAccount storageAccount = CreateStorageAccountFromConnectionString(storage_name, storage_key);
                    CloudBlobClient bbClient = storageAccount.CreateCloudBlobClient();

                    CloudBlobContainer container = bbClient.GetContainerReference(id_owner);

                    // With useFlatBlobListing false, only items directly under the prefix come
                    // back as blobs, and deeper paths come back as CloudBlobDirectory entries. For
                    // example, prefix "s1/" returns "s1/a.txt" as a blob and "s1/sub/" as a
                    // directory.
                    IEnumerable<IListBlobItem> fileList = container.ListBlobs(prefix, false, BlobListingDetails.None, null, null);

                    List<IListBlobItem> dirs = fileList.Where(b => b is CloudBlobDirectory).ToList();
                    List<IListBlobItem> files = fileList.Where(b => b is CloudBlockBlob).ToList();

                    // Counts blobs before the per-visitor filter below, so the panel can be
                    // visible with no rows.
                    if(files.Count == 0)
                    {
                        pnlFiles.Visible = false;
                    }
                    else
                    {
                        pnlFiles.Visible = true;
                    }

                    foreach (var file in files)
                    {
                        CloudBlockBlob bbfile = (CloudBlockBlob)file;
                        bool bView = true;
                        // In mode "A" each blob's metadata is fetched with its own request. A blob
                        // is shown only if its "user" value equals this visitor's key, and a blob
                        // without that entry is hidden. Other modes show every blob.
                        if (cd_access == "A")
                        {
                            bbfile.FetchAttributes();
                            if (bbfile.Metadata.ContainsKey("user"))
                            {
                                if (bbfile.Metadata["user"] != skey)
                                {
                                    bView = false;
                                }
                            }
                            else
                            {
                                bView = false;
                            }
                        }

                        if (bView)
                        {
                            string filename = bbfile.Name;
                            // Keeps the text after the last slash; for example "s1/report.pdf"
                            // becomes "report.pdf".
                            filename = filename.Substring(filename.LastIndexOf("/") + 1);

                            html += "<tr>";
                            html += "<td>";
                            // The link path is /Webhard/{guid}/{name}, URL-path-encoded and then
                            // attribute-encoded; the visible text is HTML-encoded.
                            html += "<a href='" + HttpUtility.HtmlAttributeEncode("/Webhard/" + no_guid + "/" + HttpUtility.UrlPathEncode(filename)) + "'>" + HttpUtility.HtmlEncode(filename) + "</a>";
                            html += "</td>";

                            if (cd_access == "A")
                            {
                                html += "<td>";
                                // The name is JavaScript-string-encoded for the quoted argument,
                                // then attribute-encoded because it sits inside the onclick
                                // attribute.
                                html += "&nbsp;<a href='#' onclick='fnDelete(\"" + HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(filename)) + "\")'>삭제</a>";
                                html += "</td>";
                            }

                            html += "</tr>";
                        }
                    }
                }
            }
            // Assigned on every path, so an early exit clears any earlier listing.
            litFiles.Text = html;
        }

        protected void btnUpload_Click(object sender, EventArgs e)
        {
            
            // Only the first posted file is handled.
            if (Request.Files.Count > 0)
            {
                if (this.Page.RouteData.Values["guid"] != null)
                {
                    string no_guid = this.Page.RouteData.Values["guid"].ToString();
                    GetCookie();

                    try
                    {
                        DZService dzservice = new DZService();
                        DataSet ds = new DataSet();
                        clsParamBuilder param = new clsParamBuilder(clsParamBuilder.BuilderParamType.SP);
                        param.Add("@NO_GUID", ParameterDirection.Input, 0, 0, 0, SqlDbType.VarChar, no_guid);
                        dzservice.SelectData(ref ds, "", "DZZPR_WH_SHARE_EX_SELECT", param.Render());

                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            DataRow row = ds.Tables[0].Rows[0];
                            string id_owner = Convert.ToString(row["ID_OWNER"]);
                            string prefix = Convert.ToString(row["CD_PREFIX"]);
                            string nm_share = Convert.ToString(row["NM_SHARE"]);
                            string cd_access = Convert.ToString(row["CD_ACCESS"]);

                            string filename = Request.Files[0].FileName;
                            // Strips any client directory, for clients that send a full Windows
                            // path; for example "C:\\tmp\\a.txt" becomes "a.txt".
                            filename = filename.Substring(filename.LastIndexOf("\\") + 1);


                            // Thrown inside the try, so the catch below shows the message as an
                            // alert rather than failing the page.
                            if (cd_access != "A")
                            {
                                throw new Exception("업로드 권한이 없습니다.");
                            }

                            CloudStorageAccount storageAccount = CreateStorageAccountFromConnectionString(storage_name, storage_key);
                            CloudBlobClient bbClient = storageAccount.CreateCloudBlobClient();
                            CloudBlobContainer container = bbClient.GetContainerReference(id_owner);
                            // Creates the owner's container as private on first upload.
                            container.CreateIfNotExists(BlobContainerPublicAccessType.Off);

                            // The blob name is the prefix joined to the file name with no
                            // separator added. btnDelete_Click rebuilds the name the same way.
                            CloudBlockBlob blob = container.GetBlockBlobReference(prefix + filename);

                            // Existing names are rejected rather than overwritten.
                            if (blob.Exists())
                            {
                                throw new Exception("이미 존재하는 파일입니다. 삭제 및 이름변경 후 진행하십시오.");
                            }

                            // Upload and metadata are separate calls. Until SetMetadata succeeds,
                            // the blob has no "user" entry, so mode "A" hides it and
                            // btnDelete_Click refuses to delete it.
                            blob.UploadFromStream(Request.Files[0].InputStream);
                            blob.Metadata["user"] = skey;
                            blob.SetMetadata();

                            // Re-renders so the new file appears; this replaces the list Page_Load
                            // built earlier in this request.
                            SelectFiles();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Shows any failure, including the permission and duplicate checks, as a
                        // browser alert, with the message JavaScript-encoded.
                        ClientScript.RegisterClientScriptBlock(GetType(), "alert", "alert('" + HttpUtility.JavaScriptStringEncode(ex.Message) + "');", true);
                    }
                }
            }
        }

        protected void btnDelete_Click(object sender, EventArgs e)
        {
            if (this.Page.RouteData.Values["guid"] != null)
            {
                string no_guid = this.Page.RouteData.Values["guid"].ToString();
                GetCookie();

                try
                {
                    DZService dzservice = new DZService();
                    DataSet ds = new DataSet();
                    clsParamBuilder param = new clsParamBuilder(clsParamBuilder.BuilderParamType.SP);
                    param.Add("@NO_GUID", ParameterDirection.Input, 0, 0, 0, SqlDbType.VarChar, no_guid);
                    dzservice.SelectData(ref ds, "", "DZZPR_WH_SHARE_EX_SELECT", param.Render());

                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        DataRow row = ds.Tables[0].Rows[0];
                        string id_owner = Convert.ToString(row["ID_OWNER"]);
                        string prefix = Convert.ToString(row["CD_PREFIX"]);
                        string nm_share = Convert.ToString(row["NM_SHARE"]);
                        string cd_access = Convert.ToString(row["CD_ACCESS"]);

                        // The name comes from the hidden field posted by the client, not from the
                        // listing, so the checks below are what limit what can be deleted.
                        string file = hdnFileName.Value;

                        if (cd_access != "A")
                        {
                            throw new Exception("삭제 권한이 없습니다.");
                        }

                        CloudStorageAccount storageAccount = CreateStorageAccountFromConnectionString(storage_name, storage_key);
                        CloudBlobClient bbClient = storageAccount.CreateCloudBlobClient();
                        CloudBlobContainer container = bbClient.GetContainerReference(id_owner);
                        // A missing container is created empty, so the next check reports the file
                        // as not existing.
                        container.CreateIfNotExists(BlobContainerPublicAccessType.Off);

                        CloudBlockBlob blob = container.GetBlockBlobReference(prefix + file);

                        if (!blob.Exists())
                        {
                            throw new Exception("파일이 존재하지 않습니다.");
                        }

                        blob.FetchAttributes();
                        // Deletion requires the blob's "user" metadata to equal this visitor's
                        // cookie key; a blob without that entry is refused.
                        if (!blob.Metadata.ContainsKey("user") || blob.Metadata["user"] != skey)
                        {
                            throw new Exception("삭제 권한이 없습니다.");
                        }

                        blob.Delete();

                        // Re-renders so the deleted file disappears from the list built in
                        // Page_Load.
                        SelectFiles();
                    }
                }
                catch (Exception ex)
                {
                    ClientScript.RegisterClientScriptBlock(GetType(), "alert", "alert('" + HttpUtility.JavaScriptStringEncode(ex.Message) + "');", true);
                }
            }
        }
    }
}
