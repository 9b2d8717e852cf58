/*
 * Creates a Customer table, a table type and a stored procedure, then inserts five sample
 * customers through that procedure in one call using a table-valued parameter. The CREATE
 * statements need those objects not to exist yet, so a second run throws at the first CREATE.
 */
using System;
using System.Data;
using Dapper;
using System.Data.SqlClient;
using DapperStart.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Options;

namespace DapperStart.Controllers;

public class SeedController : Controller
{
    private IOptions<Connections> cs;

    public SeedController(IOptions<Connections> cs)
    {
        this.cs=cs;
    }

    public IActionResult Seed()
    {
        string cn = cs.Value.DefaultConnection;

        string q1 = @"
                    CREATE TABLE [Customer]
                    (
	                    [Id] [INT] IDENTITY(1,1) NOT NULL,
	                    [Name] [VARCHAR](20) NULL,
   	                    [Email] [VARCHAR](20) NULL,
	
	                    CONSTRAINT [PK_Customer] PRIMARY KEY CLUSTERED 
	                    (
		                    [Id] ASC
	                    )
                    )
		                    ";
        string q2 = @"
                    CREATE TYPE TVP_Customer AS TABLE
                    (
	                    [Name] [VARCHAR](20) NULL,
	                    [Email] [VARCHAR](20) NULL
                    )
		                    ";

        string q3 = @"
                    CREATE PROCEDURE Customer_Seed
	                    @Customers TVP_Customer READONLY
                    AS
                    BEGIN
	                    INSERT INTO Customer (Name,Email)
	                    SELECT Name, Email
	                    FROM @Customers
                    END
		                    ";

        using (SqlConnection c = new SqlConnection(cn))
        {
            // Each CREATE runs as its own command because CREATE PROCEDURE must be alone in its
            // batch, and the type is created before the procedure that takes it.
            c.Execute(q1);
            c.Execute(q2);
            c.Execute(q3);

            // Columns are matched to TVP_Customer by position, so Name must stay before Email.
            DataTable customers = new DataTable();
            customers.Columns.Add("Name");
            customers.Columns.Add("Email");

            for(int i=0; i<5; i++)
            {
                // Yields Name_0/Email_0 through Name_4/Email_4, which fit the VARCHAR(20) columns.
                customers.Rows.Add("Name_"+i, "Email_"+i);
            }

            c.Execute("Customer_Seed", new {Customers=customers.AsTableValuedParameter("TVP_Customer")}, commandType: CommandType.StoredProcedure);
        }
        return RedirectToAction("Index", "Home");
    }
}
