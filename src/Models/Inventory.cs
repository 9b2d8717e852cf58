namespace DapperStart.Models
{
    /// <summary>
    /// One Inventory row; Price is a floating value (FLOAT column).
    /// </summary>
    public class Inventory
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public double Price { get; set; }
        public int Quantity { get; set; }
    }

    /// <summary>
    /// An employee with its addresses, filled by the one-to-many mapping.
    /// </summary>
    public class Employee
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public List<Address> Address { get; set; } = new List<Address>();
    }

    /// <summary>
    /// Address rows link to an employee through EmployeeId; Id comes first for the split.
    /// </summary>
    public class Address
    {
        public int Id { get; set; }
        public int EmployeeId { get; set; }
        public string? Street { get; set; }
    }

    /// <summary>
    /// An invoice with its one detail, filled by the one-to-one mapping.
    /// </summary>
    public class Invoice
    {
        public int Id { get; set; }
        public string? Number { get; set; }
        public InvoiceDetail? InvoiceDetail { get; set; }
    }

    /// <summary>
    /// The detail of one invoice; InvoiceId comes first for the split.
    /// </summary>
    public class InvoiceDetail
    {
        public int InvoiceId { get; set; }
        public string? Description { get; set; }
    }
}
