/*
 * Supplies ApiTransport with HTTP clients: the pooled active client, or a fresh one the caller
 * disposes, along with mirror selection and change events.
 */
using System.Net;

namespace DORTEVO.Core.Mirrors
{
    public interface IMirrorRouter
    {
        IReadOnlyList<IPAddress> ActiveAddresses();
        HttpClient CreateFreshClient();
        HttpClient GetActiveClient();
        void ResetConnections();
        Task ReevaluateAsync(CancellationToken ct = default);
        void SetMirrors(IReadOnlyList<Mirror> mirrors);
        event EventHandler<ActiveEndpoint> Changed;
        ActiveEndpoint Current { get; }
        bool UseKnownAddresses { get; set; }
    }
}
