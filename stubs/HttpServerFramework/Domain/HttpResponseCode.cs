// Stands in for Ralvotia.HttpServerFramework.Domain.HttpResponseCode, the status codes the server
// and its handlers answer with.
namespace Ralvotia.HttpServerFramework.Domain
{
    public enum HttpResponseCode
    {
        Ok = 200,
        PartialContent = 206,
        BadRequest = 400,
        NotFound = 404,
        PayloadTooLarge = 413,
        RangeNotSatisfiable = 416,
        InternalServerError = 500,
        NotImplemented = 501
    }
}
