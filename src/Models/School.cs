namespace DapperStart.Models
{
    /// <summary>
    /// A school with its detail and teachers; both are filled by the joins, never by a posted form.
    /// </summary>
    public class School
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? City { get; set; }
        public SchoolDetail? SchoolDetail { get; set; }
        public List<Teacher> Teacher { get; set; } = new List<Teacher>();
    }
}
