namespace DORTEVO.Core.Models
{
    /// <summary>
    /// Value equality covers all four properties, so a changed server count makes an otherwise
    /// identical city unequal.
    /// </summary>
    public sealed record City
    {
        /// <summary>
        /// Gets the unique identifier of the city.
        /// </summary>
        public string Id { get; init; }

        /// <summary>
        /// Gets the unique identifier of the country.
        /// </summary>
        public string CountryId { get; init; }

        /// <summary>
        /// Gets the name of the city.
        /// </summary>
        public string Name { get; init; }

        /// <summary>
        /// Gets the available number of servers in this city.
        /// </summary>
        public int ServersAvailable { get; init; }

        public City(string Id, string CountryId, string Name, int ServersAvailable)
        {
            this.Id = Id;
            this.CountryId = CountryId;
            this.Name = Name;
            this.ServersAvailable = ServersAvailable;
        }

        /// <summary>
        /// The outputs follow constructor order, and three of them are strings, so reordering still
        /// compiles but swaps values for callers.
        /// </summary>
        public void Deconstruct(out string Id, out string CountryId, out string Name, out int ServersAvailable)
        {
            Id = this.Id;
            CountryId = this.CountryId;
            Name = this.Name;
            ServersAvailable = this.ServersAvailable;
        }
    }
}
