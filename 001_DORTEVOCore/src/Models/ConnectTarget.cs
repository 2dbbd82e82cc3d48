/*
 * Nested records describe where to connect: the fastest server, or a country, city or server
 * picked by id.
 */
namespace DORTEVO.Core.Models;

public abstract record ConnectTarget
{
    public sealed record Fastest() : ConnectTarget;

    public sealed record InCountry(string CountryId) : ConnectTarget;

    public sealed record InCity(string CityId) : ConnectTarget;

    public sealed record OnServer(string ServerId) : ConnectTarget;
}
