namespace DORTEVO.Core.Models
{
    /// <summary>
    /// A Country with the same Id, Name and Code is never equal to this record, since record
    /// equality also compares the type.
    /// </summary>
    public sealed record ServerCountry
    {
        /// <summary>
        /// Gets the country ID.
        /// </summary>
        public string Id { get; init; }

        /// <summary>
        /// Gets the country name.
        /// </summary>
        public string Name { get; init; }

        /// <summary>
        /// Gets the country code.
        /// </summary>
        public string Code { get; init; }

        public ServerCountry(string Id, string Name, string Code)
        {
            this.Id = Id;
            this.Name = Name;
            this.Code = Code;
        }

        public void Deconstruct(out string Id, out string Name, out string Code)
        {
            Id = this.Id;
            Name = this.Name;
            Code = this.Code;
        }
    }
}
