// Stands in for Ralvotia.HttpServerFramework.Domain.RequestMethod, the HTTP request methods the
// server parses.
namespace Ralvotia.HttpServerFramework.Domain
{
    public enum RequestMethod
    {
        GET
    }
}
