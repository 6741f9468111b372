/*
 * At application start, maps /Webhard/{guid} to the share listing page and /Webhard/{guid}/{file}
 * to the download page.
 */
using System;
using System.Web.Routing;

namespace Service
{
    public class Global : System.Web.HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            RouteTable.Routes.MapPageRoute("Webhard", "Webhard/{guid}", "~/Webhard.aspx");
            RouteTable.Routes.MapPageRoute("WebhardDown", "Webhard/{guid}/{file}", "~/WebhardDown.aspx");
        }
    }
}
