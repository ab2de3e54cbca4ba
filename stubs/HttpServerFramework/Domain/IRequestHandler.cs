// Stands in for Ralvotia.HttpServerFramework.Domain.IRequestHandler: a handler answers a request
// and returns true, or returns false to leave it to the next registered handler.
using System.Threading.Tasks;

namespace Ralvotia.HttpServerFramework.Domain
{
    public interface IRequestHandler
    {
        Task<bool> Handle(HttpRequest request, HttpResponse response);
    }
}
