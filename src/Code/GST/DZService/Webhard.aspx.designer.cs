namespace Service
{
    public partial class Webhard
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Literal litTitle;

        protected global::System.Web.UI.WebControls.Panel pnlUpload;

        protected global::System.Web.UI.WebControls.FileUpload fileupload;

        protected global::System.Web.UI.WebControls.Button btnUpload;

        protected global::System.Web.UI.WebControls.Panel pnlFiles;

        protected global::System.Web.UI.WebControls.Literal litHead;

        protected global::System.Web.UI.WebControls.Literal litFiles;

        protected global::System.Web.UI.WebControls.HiddenField hdnFileName;

        protected global::System.Web.UI.WebControls.Button btnDelete;
    }
}
