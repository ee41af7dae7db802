/*
 * Routes Web API requests only through attribute routes, with no convention-based route table.
 */
using System.Web.Http;

namespace RalvaRa
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            config.MapHttpAttributeRoutes();
        }
    }
}
