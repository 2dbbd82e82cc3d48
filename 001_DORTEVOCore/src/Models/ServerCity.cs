namespace DORTEVO.Core.Models
{
    public sealed record ServerCity
    {
        /// <summary>
        /// Gets the city ID.
        /// </summary>
        public string Id { get; init; }

        /// <summary>
        /// Gets the country ID.
        /// </summary>
        public string CountryId { get; init; }

        /// <summary>
        /// Gets the city name.
        /// </summary>
        public string Name { get; init; }

        public ServerCity(string Id, string CountryId, string Name)
        {
            this.Id = Id;
            this.CountryId = CountryId;
            this.Name = Name;
        }

        /// <summary>
        /// All three outputs are strings, so changing their order compiles but swaps Id, CountryId
        /// and Name for callers.
        /// </summary>
        public void Deconstruct(out string Id, out string CountryId, out string Name)
        {
            Id = this.Id;
            CountryId = this.CountryId;
            Name = this.Name;
        }
    }
}
