namespace Example.Models
{
    /// <summary>
    /// A row of the example's people.
    /// </summary>
    public class Person
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public int Number { get; set; }

        public DateTimeOffset Joined { get; set; }
    }
}
