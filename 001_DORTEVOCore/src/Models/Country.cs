namespace DORTEVO.Core.Models
{
    /// <summary>
    /// Value equality covers every property, so two countries with the same Id but different
    /// ServersAvailable or IsLocked are not equal.
    /// </summary>
    public sealed record Country
    {
        /// <summary>
        /// Gets the unique identifier of the country.
        /// </summary>
        public string Id { get; init; }

        /// <summary>
        /// Name of the country.
        /// </summary>
        public string Name { get; init; }

        /// <summary>
        /// Code of the country.
        /// Examples: "AU", "NZ", "US"
        /// </summary>
        public string Code { get; init; }

        /// <summary>
        /// Gets the available number of servers in this country.
        /// </summary>
        public int ServersAvailable { get; init; }

        /// <summary>
        /// Gets a value indicating whether the country is locked.
        /// </summary>
        public bool IsLocked { get; init; }

        /// <summary>
        /// Parameter names match the properties, which System.Text.Json needs to bind this
        /// constructor.
        /// </summary>
        public Country(string Id, string Name, string Code, int ServersAvailable, bool IsLocked)
        {
            this.Id = Id;
            this.Name = Name;
            this.Code = Code;
            this.ServersAvailable = ServersAvailable;
            this.IsLocked = IsLocked;
        }

        /// <summary>
        /// Keep the outputs in constructor order, since positional deconstruction depends on it.
        /// </summary>
        public void Deconstruct(out string Id, out string Name, out string Code, out int ServersAvailable, out bool IsLocked)
        {
            Id = this.Id;
            Name = this.Name;
            Code = this.Code;
            ServersAvailable = this.ServersAvailable;
            IsLocked = this.IsLocked;
        }
    }
}
