/*
 * Runs one-off insert, update, delete, scalar, reader, async and transactional commands against
 * the Inventory table through Dapper, each with hard-coded values. Every action reads the injected
 * connection string, opens a new SqlConnection inside a using block so it is disposed when the
 * action ends, runs one command and then redirects to Home/Index. The exception is Transaction,
 * which renders a view. Results such as affected-row counts are held in locals and not returned.
 * No action depends on another having run first, and none share state beyond the options object.
 */
using Dapper;
using DapperStart.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using System.Data;
using System.Data.SqlClient;

namespace DapperStart.Controllers
{
    public class ExecuteController : Controller
    {
        /// <summary>
        /// Injected options holding the connection string. Value is read at the start of each
        /// action rather than cached in a string field.
        /// </summary>
        private IOptions<Connections> cs;

        public ExecuteController(IOptions<Connections> cs)
        {
            this.cs = cs;
        }

        public IActionResult InsertSingle()
        {
            string myCS = cs.Value.DefaultConnection;
            string sql = "Insert into Inventory(Name, Price, Quantity) values (@Name, @Price, @Quantity)";
            using (SqlConnection connection = new SqlConnection(myCS))
            {
                // Dapper binds each property of the anonymous object to the SQL placeholder of the
                // same name. Execute opens the closed connection for the call and returns the
                // number of affected rows, here 1 for a single insert.
                int add = connection.Execute(sql, new { Name = "Shirts", Price = 19, Quantity = 20 });
            }
            return RedirectToAction("Index", "Home");
        }

        public IActionResult InsertMultiple()
        {
            string myCS = cs.Value.DefaultConnection;
            string sql = "Insert into Inventory(Name, Price, Quantity) values (@Name, @Price, @Quantity)";
            using (SqlConnection connection = new SqlConnection(myCS))
            {
                // Given a collection, Dapper runs the statement once per element and sums the
                // affected counts. With two rows, add ends up as 2 if both inserts succeed.
                int add = connection.Execute(sql, new[]
                {
                    new {Name = "Shirts", Price = 19, Quantity = 20},
                    new {Name = "Pants", Price = 25, Quantity = 30}
                });
            }
            return RedirectToAction("Index", "Home");
        }

        public IActionResult InsertSingleDP()
        {
            string myCS = cs.Value.DefaultConnection;
            string sql = "Insert into Inventory(Name, Price, Quantity) values (@Name, @Price, @Quantity)";
            using (SqlConnection connection = new SqlConnection(myCS))
            {
                DynamicParameters dp = new DynamicParameters();
                // The arguments are name, value, DbType, direction, size, precision and scale. The
                // trailing nulls leave size, precision and scale to the provider's defaults.
                dp.Add("@Name", "Shirts", DbType.String, ParameterDirection.Input, null, null, null);
                // The int literal 19 is sent typed as Double, so the database receives 19.0
                // whatever the C# type of the value.
                dp.Add("@Price", 19, DbType.Double, ParameterDirection.Input, null, null, null);
                dp.Add("@Quantity", 20, DbType.Int32, ParameterDirection.Input, null, null, null);
                int add = connection.Execute(sql, dp);
            }
            return RedirectToAction("Index", "Home");
        }

        public IActionResult InsertMultipleDP()
        {
            string myCS = cs.Value.DefaultConnection;
            string sql = "Insert into Inventory(Name, Price, Quantity) values (@Name, @Price, @Quantity)";
            using (SqlConnection connection = new SqlConnection(myCS))
            {
                // A list of DynamicParameters works like the anonymous-object array: one execution
                // per parameter set.
                List<DynamicParameters> dp = new List<DynamicParameters>();
                DynamicParameters dp1 = new DynamicParameters();
                dp1.Add("@Name", "Shirts", DbType.String, ParameterDirection.Input, null, null, null);
                dp1.Add("@Price", 19, DbType.Double, ParameterDirection.Input, null, null, null);
                dp1.Add("@Quantity", 20, DbType.Int32, ParameterDirection.Input, null, null, null);
                dp.Add(dp1);
                // A fresh instance is required here. Adding to the old dp1 would overwrite its
                // values, and the list would hold the same object twice, so both executions would
                // insert "Pants".
                dp1 = new DynamicParameters();
                dp1.Add("@Name", "Pants", DbType.String, ParameterDirection.Input, null, null, null);
                dp1.Add("@Price", 25, DbType.Double, ParameterDirection.Input, null, null, null);
                dp1.Add("@Quantity", 30, DbType.Int32, ParameterDirection.Input, null, null, null);
                dp.Add(dp1);
                int add = connection.Execute(sql, dp);
            }
            return RedirectToAction("Index", "Home");
        }

        public IActionResult UpdateSingle()
        {
            string myCS = cs.Value.DefaultConnection;
            string sql = "Update Inventory SET Name = @Name, Price = @Price, Quantity = @Quantity Where Id = @Id";
            using (SqlConnection connection = new SqlConnection(myCS))
            {
                // Only the row with Id 1 is touched. If no such row exists the statement still
                // succeeds and update is 0.
                int update = connection.Execute(sql, new { Name = "Pants", Price = 18, Quantity = 25, Id = 1 });
            }
            return RedirectToAction("Index", "Home");
        }

        public IActionResult UpdateMultiple()
        {
            string myCS = cs.Value.DefaultConnection;
            string sql = "Update Inventory SET Name = @Name, Price = @Price, Quantity = @Quantity Where Id = @Id";
            using (SqlConnection connection = new SqlConnection(myCS))
            {
                // Each element runs as its own UPDATE. update totals the matched rows, anywhere
                // from 0 to 2.
                int update = connection.Execute(sql, new[]
                {
                    new {Name = "Pants", Price =18, Quantity = 25, Id = 1},
                    new {Name = "Skirts", Price = 26, Quantity = 35, Id = 2}
                });
            }
            return RedirectToAction("Index", "Home");
        }

        public IActionResult DeleteSingle()
        {
            string myCS = cs.Value.DefaultConnection;
            string sql = "Delete From Inventory Where Id = @Id";
            using (SqlConnection connection = new SqlConnection(myCS))
            {
                int delete = connection.Execute(sql, new { Id = 1 });
            }
            return RedirectToAction("Index", "Home");
        }

        public IActionResult DeleteMultiple()
        {
            string myCS = cs.Value.DefaultConnection;
            string sql = "Delete From Inventory Where Id = @Id";
            using (SqlConnection connection = new SqlConnection(myCS))
            {
                // Two separate DELETE executions, one per anonymous object. Ids that are already
                // gone simply add 0 to the count.
                int delete = connection.Execute(sql, new[] { new { Id = 1 }, new { Id = 2 } });
            }
            return RedirectToAction("Index", "Home");
        }

        public IActionResult DeleteInCommand()
        {
            string myCS = cs.Value.DefaultConnection;
            // Dapper expands "IN @Ids" into one parameter per array element, so three ids produce
            // a list of three parameters in a single statement.
            string sql = "Delete From Inventory Where Id IN @Ids";
            using (SqlConnection connection = new SqlConnection(myCS))
            {
                var array = new int[] { 1, 2, 3 };
                int delete = connection.Execute(sql, new { Ids = array });
            }
            return RedirectToAction("Index", "Home");
        }

        public IActionResult InsertSingleSP()
        {
            string myCS = cs.Value.DefaultConnection;
            string sql = "CreateInventory";
            using (SqlConnection connection = new SqlConnection(myCS))
            {
                // With CommandType.StoredProcedure, sql is treated as the procedure name and the
                // object's properties are passed as its named parameters.
                int add = connection.Execute(sql, new { Name = "Skirts", Price = 29, Quantity = 100 }, commandType: CommandType.StoredProcedure);
            }
            return RedirectToAction("Index", "Home");
        }

        public IActionResult InsertMultipleSP()
        {
            string myCS = cs.Value.DefaultConnection;
            string sql = "CreateInventory";
            using (SqlConnection connection = new SqlConnection(myCS))
            {
                // The procedure is called once per element, three calls in total. add sums
                // whatever affected counts those calls report.
                int add = connection.Execute(sql, new[]
                {
                     new { Name = "Skirts", Price = 29, Quantity = 100 },
                    new { Name = "Coats", Price = 69, Quantity = 200 },
                       new { Name = "Caps", Price = 9, Quantity = 400 }
                }
                , commandType: CommandType.StoredProcedure);
            }
            return RedirectToAction("Index", "Home");
        }

        public IActionResult Scalar()
        {
            string myCS = cs.Value.DefaultConnection;
            string sql = "SELECT Count(*) FROM Inventory";
            using (SqlConnection connection = new SqlConnection(myCS))
            {
                // ExecuteScalar<int> takes the first column of the first row, which is the COUNT
                // result here.
                int count = connection.ExecuteScalar<int>(sql);
            }
            return RedirectToAction("Index", "Home");
        }

        public IActionResult Reader()
        {
            string myCS = cs.Value.DefaultConnection;
            string sql = "SELECT * FROM Inventory";
            using (SqlConnection connection = new SqlConnection(myCS))
            {
                // The reader depends on the open connection, so DataTable.Load must consume it
                // inside this using block, before the connection is disposed.
                IDataReader idr = connection.ExecuteReader(sql);
                DataTable datatable = new DataTable();
                datatable.Load(idr);
            }
            return RedirectToAction("Index", "Home");
        }

        public async Task<IActionResult> InsertSingleA()
        {
            string myCS = cs.Value.DefaultConnection;
            string sql = "Insert into Inventory(Name, Price, Quantity) values (@Name, @Price, @Quantity)";
            using (SqlConnection connection = new SqlConnection(myCS))
            {
                // The async variant frees the request thread while the insert runs. The connection
                // is still disposed only after the await completes.
                int add = await connection.ExecuteAsync(sql, new { Name = "Shoes", Price = 99, Quantity = 200 });
            }
            return RedirectToAction("Index", "Home");
        }

        public IActionResult Transaction()
        {
            string myCS = cs.Value.DefaultConnection;
            string sql = "Insert into Inventory(Name, Price, Quantity) values (@Name, @Price, @Quantity)";
            using (SqlConnection connection = new SqlConnection(myCS))
            {
                // BeginTransaction needs an already open connection, unlike Execute, which can
                // open one itself.
                connection.Open();
                using (SqlTransaction tran = connection.BeginTransaction())
                {
                    // The transaction must be passed explicitly. Otherwise the command would run
                    // outside it on a connection that has a pending transaction.
                    int add = connection.Execute(sql, new { Name = "x1", Price = 1, Quantity = 2 }, transaction: tran);
                    // If Commit is not reached, disposing tran rolls the insert back.
                    tran.Commit();
                }
            }
            // Renders the view for this action instead of redirecting like the other actions.
            return View();
        }
    }
}
