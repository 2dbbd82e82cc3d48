namespace DORTEVO.Core.Services;

using DORTEVO.Core.Models;

/* A destination the customer has actually connected to.

   ServerProtocol carries the protocol that was negotiated so a reconnect
   can point back at it; rows recorded without one leave it null. */
public sealed record RecentLocation(
    string Label,
    string? CountryId,
    string? CountryCode,
    string? CityId,
    string? ServerId,
    Protocol? ServerProtocol = null)
{
    /* The most specific level that was recorded. */
    public ConnectTarget Target =>
        this.ServerId is not null ? new ConnectTarget.OnServer(this.ServerId)
        : this.CityId is not null ? new ConnectTarget.InCity(this.CityId)
        : this.CountryId is not null ? new ConnectTarget.InCountry(this.CountryId)
        : new ConnectTarget.Fastest();

    /// <summary>
    /// Returns only Label, so two rows with the same label but different targets read the same as
    /// text.
    /// </summary>
    public override string ToString() => this.Label;
}
