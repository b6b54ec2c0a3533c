/*
 * Declares one asynchronous call that turns a Nexus request into a response.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace Buddies.Net
{
    public interface INexusHttp
    {
        Task<NexusResponse> Send(NexusRequest request);
    }
}
