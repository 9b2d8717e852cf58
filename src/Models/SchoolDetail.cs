/*
 * Plain data holders for a school's details and its teachers. Both carry a SchoolId, the string
 * properties are nullable, and the int properties default to zero.
 */
namespace DapperStart.Models
{
    public class SchoolDetail
    {
        public int SchoolId { get; set; }
        public string? PrincipalName { get; set; }
        public int EstablishYear { get; set; }
        public string? Address { get; set; }
        public string? Level { get; set; }
        public string? Telephone { get; set; }
        public int TotalStudent { get; set; }
    }

    public class Teacher
    {
        public int Id { get; set; }
        public int SchoolId { get; set; }
        public string? Name { get; set; }
        public string? Address { get; set; }
        public string? Qualification { get; set; }
        public int Salary { get; set; }
    }
}
