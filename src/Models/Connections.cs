namespace DapperStart.Models
{
    /// <summary>
    /// The ConnectionStrings section of the settings; every controller reads DefaultConnection.
    /// </summary>
    public class Connections
    {
        public string? DefaultConnection { get; set; }
    }
}
