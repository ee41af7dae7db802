/*
 * Runs the Web API configuration once, when the ASP.NET application starts.
 */
using System.Web.Http;

namespace RalvaRa
{
    public class WebApiApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(WebApiConfig.Register);
        }
    }
}
