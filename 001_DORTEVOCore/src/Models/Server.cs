using System;

namespace DORTEVO.Core.Models
{
    /// <summary>
    /// Value equality compares every property, including the nested Country and City records by
    /// value. ParsedProtocol takes no part, because it has no stored field.
    /// </summary>
    public sealed record Server
    {
        /// <summary>
        /// Gets the unique identifier of the server.
        /// </summary>
        public string Id { get; init; }

        /// <summary>
        /// Gets the network the server belongs to.
        /// </summary>
        public string Network { get; init; }

        /// <summary>
        /// Gets the country ID where the server is located.
        /// </summary>
        public string CountryId { get; init; }

        /// <summary>
        /// Gets the city ID where the server is located.
        /// </summary>
        public string CityId { get; init; }

        /// <summary>
        /// Gets the name of the server.
        /// </summary>
        public string Name { get; init; }

        /// <summary>
        /// Gets the server IP address or hostname.
        /// </summary>
        public string Address { get; init; }

        /// <summary>
        /// Gets a value indicating whether the server is accepting new connections.
        /// </summary>
        public bool IsAvailable { get; init; }

        /// <summary>
        /// Gets the current server load.
        /// </summary>
        public double Load { get; init; }

        /// <summary>
        /// Gets the server software version.
        /// </summary>
        public string Version { get; init; }

        /// <summary>
        /// Gets the geographic latitude of the server.
        /// </summary>
        public double Latitude { get; init; }

        /// <summary>
        /// Gets the geographic longitude of the server.
        /// </summary>
        public double Longitude { get; init; }

        /// <summary>
        /// Gets the upload speed.
        /// </summary>
        public long UploadSpeed { get; init; }

        /// <summary>
        /// Gets the download speed.
        /// </summary>
        public long DownloadSpeed { get; init; }

        /// <summary>
        /// Gets the VPN protocol used by the server.
        /// </summary>
        public string Protocol { get; init; }

        /// <summary>
        /// Gets the server type.
        /// </summary>
        public string Type { get; init; }

        /// <summary>
        /// Gets the country heirachy for a server.
        /// </summary>
        public ServerCountry? Country { get; init; }

        /// <summary>
        /// Gets the city heirachy for a server.
        /// </summary>
        public ServerCity? City { get; init; }

        /// <summary>
        /// Country and City default to null, so a server can be built from its IDs alone. Nothing
        /// here checks that they agree with CountryId and CityId.
        /// </summary>
        public Server(string Id, string Network, string CountryId, string CityId, string Name, string Address, bool IsAvailable, double Load, string Version, double Latitude, double Longitude, long UploadSpeed, long DownloadSpeed, string Protocol, string Type, ServerCountry? Country = null, ServerCity? City = null)
        {
            this.Id = Id;
            this.Network = Network;
            this.CountryId = CountryId;
            this.CityId = CityId;
            this.Name = Name;
            this.Address = Address;
            this.IsAvailable = IsAvailable;
            this.Load = Load;
            this.Version = Version;
            // Latitude and Longitude are adjacent doubles, so swapped arguments compile without
            // error.
            this.Latitude = Latitude;
            this.Longitude = Longitude;
            this.UploadSpeed = UploadSpeed;
            this.DownloadSpeed = DownloadSpeed;
            // Protocol stays as raw text. ParsedProtocol parses it again on every read, so a
            // with-expression that changes Protocol also changes the parsed value.
            this.Protocol = Protocol;
            this.Type = Type;
            this.Country = Country;
            this.City = City;
        }

        /// <summary>
        /// Gets the parsed protocol enum value.
        /// </summary>
        public Protocol? ParsedProtocol => Models.Protocols.Parse(Protocol);

        /// <summary>
        /// The seventeen outputs follow constructor order. Many share a type (string, double,
        /// long), so a reorder compiles but swaps values for callers.
        /// </summary>
        public void Deconstruct(out string Id, out string Network, out string CountryId, out string CityId, out string Name, out string Address, out bool IsAvailable, out double Load, out string Version, out double Latitude, out double Longitude, out long UploadSpeed, out long DownloadSpeed, out string Protocol, out string Type, out ServerCountry? Country, out ServerCity? City)
        {
            Id = this.Id;
            Network = this.Network;
            CountryId = this.CountryId;
            CityId = this.CityId;
            Name = this.Name;
            Address = this.Address;
            IsAvailable = this.IsAvailable;
            Load = this.Load;
            Version = this.Version;
            Latitude = this.Latitude;
            Longitude = this.Longitude;
            UploadSpeed = this.UploadSpeed;
            DownloadSpeed = this.DownloadSpeed;
            Protocol = this.Protocol;
            Type = this.Type;
            Country = this.Country;
            City = this.City;
        }
    }
}
