/*
 * End-to-end tests that drive the running site over HTTP and the service over WCF, and seed their
 * data straight into the database and blob storage. Share and Blob create a share row and its
 * container so the pages have something to list. Browser replays WebForms postbacks with a client
 * that keeps cookies, so uploads and deletes stay tied to one session. Labor opens a WCF channel,
 * and Row turns the DataSet XML the service returns back into rows for assertions. Each test
 * builds fresh GUID-keyed data, so no test depends on another.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ServiceModel;
using System.Text.RegularExpressions;
using GST.Library;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using MySqlConnector;
using Xunit;

namespace Service.Tests
{
    // run.sh 가 띄운 사이트, MariaDB, Azurite 에 대해 돌린다
    public class DZServiceTests
    {
        /// <summary>
        /// Base address of the site; both the Webhard pages and the DZService.svc endpoint are
        /// reached under it.
        /// </summary>
        const string Site = "http://127.0.0.1:8080";

        static void Sql(string sql)
        {
            // Each call opens its own connection and runs one statement with no result set; it is
            // used to seed rows and to change them in the middle of a test.
            using (MySqlConnection conn = new MySqlConnection("Server=127.0.0.1;Port=3307;Database=dzservice;User ID=dz;Password=dz"))
            {
                conn.Open();
                new MySqlCommand(sql, conn).ExecuteNonQuery();
            }
        }

        // 공유 한 건과 소유자의 컨테이너(이름 = guid)
        static string Share(string access)
        {
            string guid = Guid.NewGuid().ToString();
            // The GUID fills both of the first two columns, so the share's owner, and with it the
            // container, is that same GUID. The 'docs/' prefix matches the path Blob builds, and
            // the access code goes into the title so the page heading shows which share was
            // loaded.
            Sql("INSERT INTO DZZ_WH_SHARE VALUES ('" + guid + "', '" + guid + "', 'docs/', 'R&D 공유 " + access + "', '" + access + "')");
            // CreateIfNotExists lets the container step run again without error for the same name.
            CloudStorageAccount.DevelopmentStorageAccount.CreateCloudBlobClient().GetContainerReference(guid).CreateIfNotExists();
            return guid;
        }

        static CloudBlockBlob Blob(string guid, string name)
        {
            // Blob names are the share prefix plus the file name, e.g. "a b.txt" becomes docs/a
            // b.txt in the container named by the GUID.
            return CloudStorageAccount.DevelopmentStorageAccount.CreateCloudBlobClient().GetContainerReference(guid).GetBlockBlobReference("docs/" + name);
        }

        /// <summary>
        /// Acts as one browser session: the cookie container keeps the session cookie across
        /// requests, and Page always holds the last HTML received.
        /// </summary>
        class Browser
        {
            HttpClient http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
            string url;
            public string Page;

            public Browser(string guid)
            {
                url = Site + "/Webhard/" + guid;
                // The first GET both fetches the listing and picks up the session cookie.
                Page = http.GetStringAsync(url).Result;
            }

            // 버튼을 누른 것처럼 폼을 보낸다
            public string Post(string button, string field, string value, string filename)
            {
                MultipartFormDataContent form = new MultipartFormDataContent();
                foreach (string name in new[] { "__VIEWSTATE", "__EVENTVALIDATION" })
                {
                    // The hidden WebForms fields are scraped from the current Page; if a field is
                    // absent the failed match gives an empty string rather than an exception.
                    form.Add(new StringContent(Regex.Match(Page, "id=\"" + name + "\" value=\"([^\"]*)\"").Groups[1].Value), name);
                }
                // Posting a button's name with any value makes the page raise that button's click
                // handler.
                form.Add(new StringContent("x"), button);
                StringContent content = new StringContent(value);
                // With a filename this part is sent as a file upload; with null it is an ordinary
                // form field. The field name is quoted by hand.
                content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"" + field + "\"", FileName = filename };
                form.Add(content);
                // Page is replaced by the response, so the next post carries fresh view state.
                return Page = http.PostAsync(url, form).Result.Content.ReadAsStringAsync().Result;
            }

            public string Upload(string name)
            {
                // The file body is a fixed prefix plus the name, so tests can check the stored
                // content exactly.
                return Post("btnUpload", "fileupload", "내용 " + name, "\"" + name + "\"");
            }

            public string Delete(string name)
            {
                // Delete names the file through the hidden field rather than a file part.
                return Post("btnDelete", "hdnFileName", name, null);
            }
        }

        [Fact]
        public void ReadShareListsItsBlobsAsLinks()
        {
            string guid = Share("R");
            Blob(guid, "a b.txt").UploadText("a");

            string page = new Browser(guid).Page;

            // For read access, the title's ampersand comes back HTML-encoded, the space in the
            // link is %20-encoded, and no upload control is rendered.
            Assert.Contains("<h2>R&amp;D 공유 R</h2>", page);
            Assert.Contains("<a href='/Webhard/" + guid + "/a%20b.txt'>a b.txt</a>", page);
            Assert.DoesNotContain("fileupload", page);
        }

        [Fact]
        public void UnknownShareShowsAnEmptyList()
        {
            // A GUID with no share row renders no table cells at all.
            Assert.DoesNotContain("<td>", new Browser(Guid.NewGuid().ToString()).Page);
        }

        [Fact]
        public void UploadIsListedOnlyForTheUploadingBrowser()
        {
            string guid = Share("A");
            Browser browser = new Browser(guid);

            browser.Upload("one 1.txt");
            string page = browser.Upload("two.txt");

            Assert.Contains("<th>삭제</th>", page);
            Assert.Contains("one%201.txt'>one 1.txt</a>", page);
            Assert.Contains("two.txt'>two.txt</a>", page);
            Assert.Equal("내용 two.txt", Blob(guid, "two.txt").DownloadText());
            // A new Browser brings its own cookies and does not see the file the first session
            // uploaded.
            Assert.DoesNotContain("two.txt", new Browser(guid).Page);
            // Uploading a name that already exists is refused with an alert.
            Assert.Contains("alert('이미 존재하는 파일입니다. 삭제 및 이름변경 후 진행하십시오.')", browser.Upload("two.txt"));
        }

        [Fact]
        public void UploadToAShareTurnedReadIsRefused()
        {
            string guid = Share("A");
            Browser browser = new Browser(guid);
            // Access changes after the page has loaded with upload allowed, so the refusal must
            // come from a check made at postback time.
            Sql("UPDATE DZZ_WH_SHARE SET CD_ACCESS = 'R' WHERE NO_GUID = '" + guid + "'");

            Assert.Contains("alert('업로드 권한이 없습니다.')", browser.Upload("one.txt"));
            Assert.False(Blob(guid, "one.txt").Exists());
        }

        [Fact]
        public void DeleteRemovesOwnFile()
        {
            string guid = Share("A");
            Browser browser = new Browser(guid);
            browser.Upload("one.txt");

            // The returned page no longer lists the file, and the blob is gone too.
            Assert.DoesNotContain(">one.txt</a>", browser.Delete("one.txt"));
            Assert.False(Blob(guid, "one.txt").Exists());
        }

        [Fact]
        public void DeleteOfAnotherBrowsersOrAMissingFileIsRefused()
        {
            string guid = Share("A");
            new Browser(guid).Upload("one.txt");
            Browser other = new Browser(guid);

            // A second session cannot delete another session's upload and the blob stays; a name
            // with no blob gives a different alert.
            Assert.Contains("alert('삭제 권한이 없습니다.')", other.Delete("one.txt"));
            Assert.True(Blob(guid, "one.txt").Exists());
            Assert.Contains("alert('파일이 존재하지 않습니다.')", other.Delete("none.txt"));
        }

        [Fact]
        public void DownloadSendsAListedBlob()
        {
            string guid = Share("R");
            Blob(guid, "한글 이름.txt").UploadText("한글 내용");
            // Takes the first link on the listing, which is the only blob in this share.
            string link = Regex.Match(new Browser(guid).Page, "<a href='([^']*)'").Groups[1].Value;

            // A new HttpClient without the session cookie, so the download is shown to need no
            // session.
            HttpContent content = new HttpClient().GetAsync(Site + link).Result.Content;

            Assert.Equal("attachment", content.Headers.ContentDisposition.DispositionType);
            // filename* carries percent-encoded UTF-8, so it is unescaped before comparing with
            // the non-ASCII name.
            Assert.Equal("한글 이름.txt", Uri.UnescapeDataString(content.Headers.ContentDisposition.FileNameStar));
            Assert.Equal("한글 내용", content.ReadAsStringAsync().Result);
        }

        static ILaborService Labor()
        {
            // Each call creates a new channel using a basic HTTP binding to the .svc endpoint.
            return new ChannelFactory<ILaborService>(new BasicHttpBinding(), new EndpointAddress(Site + "/DZService.svc")).CreateChannel();
        }

        // 서비스가 돌려준 DataSet XML 의 첫 행
        static DataRow Row(string xml, string table)
        {
            DataSet ds = new DataSet();
            ds.ReadXml(new StringReader(xml));
            // GetXml writes no schema, so a result with no rows leaves no table element in the
            // XML; that case returns null.
            return ds.Tables.Contains(table) ? ds.Tables[table].Rows[0] : null;
        }

        static object[] User()
        {
            // Twenty hex characters of a new GUID give a fresh user id for each test.
            string id = Guid.NewGuid().ToString("N").Substring(0, 20);
            Sql("INSERT INTO DZZ_LABOR_USER VALUES ('" + id + "', '홍길동')");
            // Returned as the argument array that the service hands to the procedure by position.
            return new object[] { id };
        }

        [Fact]
        public void GetUserReturnsTheUsersRow()
        {
            Assert.Equal("홍길동", Row(Labor().GetUser(User()), "Table")["NM_USER"]);
            // An unknown id yields no rows, so there is no Table element.
            Assert.Null(Row(Labor().GetUser(new object[] { "nobody" }), "Table"));
        }

        [Fact]
        public void WorkLeaveTurnsTheStateToLeave()
        {
            object[] user = User();

            Assert.Equal("WORK", Row(Labor().GetLaborState(user), "Table")["CD_STATE"]);
            // The byte array is sent as the image, which WorkLeave appends after the user values.
            DataRow leave = Row(Labor().WorkLeave(new byte[] { 1, 2, 3 }, user), "Table");
            DataRow state = Row(Labor().GetLaborState(user), "Table");

            // XML without schema reads back as strings; the date part of DT_LEAVE must be today's
            // local date.
            Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), (string)leave["DT_LEAVE"]);
            // The state row reports the same leave time that WorkLeave returned.
            Assert.Equal(leave["DT_LEAVE"], state["DT_LEAVE"]);
            Assert.Equal("LEAVE", state["CD_STATE"]);
        }

        [Fact]
        public void SelectDataReturnsTheShareInTheNamedTable()
        {
            string guid = Share("R");
            clsParamBuilder param = new clsParamBuilder(clsParamBuilder.BuilderParamType.SP);
            param.Add("@NO_GUID", ParameterDirection.Input, 0, 0, 0, SqlDbType.VarChar, guid);

            // Passing "DATA" as the table name puts the result in a table of that name instead of
            // the default "Table".
            Assert.Equal("R&D 공유 R", Row(Labor().SelectData("DZZPR_WH_SHARE_EX_SELECT", "DATA", param.Render()), "DATA")["NM_SHARE"]);
        }

        [Fact]
        public void AnUnknownProcedureComesBackAsAFault()
        {
            string param = new clsParamBuilder(clsParamBuilder.BuilderParamType.SP).Render();

            // An empty parameter list and a nonexistent procedure; the server-side exception
            // reaches the client as a FaultException.
            Assert.Throws<FaultException>(() => Labor().SelectData("DZZPR_NONE", "", param));
        }
    }
}
