/*
 * Demonstrates Dapper read patterns against Inventory and Employee: typed queries, list
 * parameters, an async untyped query, a stored procedure, multiple result sets and
 * first-or-default. Each action opens its own disposable connection from the injected options,
 * maps rows onto model classes by matching column names to property names, discards the results
 * and redirects to Home/Index.
 */
using Dapper;
using DapperStart.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using System.Data;
using System.Data.SqlClient;

namespace DapperStart.Controllers
{
    public class ReadController : Controller
    {
        private IOptions<Connections> cs;

        public ReadController(IOptions<Connections> cs)
        {
            this.cs = cs;
        }

        public IActionResult Query()
        {
            string myCS = cs.Value.DefaultConnection;
            string query = "SELECT * FROM Inventory";
            using (SqlConnection connection = new SqlConnection(myCS))
            {
                // With buffered true, Dapper reads every row into memory before returning. ToList
                // then copies that already-loaded sequence.
                var inventories = connection.Query<Inventory>(query, buffered: true).ToList<Inventory>();
            }
            return RedirectToAction("Index", "Home");
        }

        public IActionResult QueryParameter()
        {
            string myCS = cs.Value.DefaultConnection;
            string query = "SELECT * FROM Inventory where id in @Ids";
            var array = new int[] { 1, 2, 3 };
            using (SqlConnection connection = new SqlConnection(myCS))
            {
                // The int array is expanded into an IN list, so rows with Id 1, 2 or 3 are
                // returned. Ids with no matching row are simply absent.
                var inventories = connection.Query<Inventory>(query, new { Ids = array }, buffered: true).ToList<Inventory>();
            }
            return RedirectToAction("Index", "Home");
        }

        public async Task<IActionResult> QueryParameterA()
        {
            string myCS = cs.Value.DefaultConnection;
            string query = "SELECT * FROM Inventory WHERE Id = @Id";
            using (SqlConnection connection = new SqlConnection(myCS))
            {
                // With no type argument, QueryAsync yields dynamic rows whose members are the
                // column names.
                var result = await connection.QueryAsync(query, new { Id = 1 });
            }
            return RedirectToAction("Index", "Home");
        }

        public IActionResult QuerySP()
        {
            string myCS = cs.Value.DefaultConnection;
            string query = "SelectInventory";
            using (SqlConnection connection = new SqlConnection(myCS))
            {
                // Quantity is passed as a named parameter to the SelectInventory procedure, and
                // the rows it returns are mapped to Inventory.
                var Inventories = connection.Query<Inventory>(query, new { Quantity = 25 }, buffered: true, commandType: CommandType.StoredProcedure).ToList<Inventory>();
            }
            return RedirectToAction("Index", "Home");
        }

        public IActionResult QueryM()
        {
            string myCS = cs.Value.DefaultConnection;

            string sql = "SELECT * FROM Inventory;";

            using (SqlConnection connection = new SqlConnection(myCS))

            {
                var inventories = connection.Query<Inventory>(sql, buffered: true).ToList<Inventory>();
            }

            return RedirectToAction("Index", "Home");
        }

        public IActionResult QueryMultiple()
        {
            string myCS = cs.Value.DefaultConnection;

            string sql = "SELECT * FROM Inventory where Id=@Id; Select * From Employee where Name=@Name";

            using (SqlConnection connection = new SqlConnection(myCS))

            {
                // Both SELECTs go to the server in one batch. Id and Name feed the placeholders in
                // their respective statements.
                var result = connection.QueryMultiple(sql, new { Id = 1, Name = "Jordan" });
                using (result)
                {
                    // Result sets must be read in the order of the SELECTs: Inventory first, then
                    // Employee. First throws if no inventory row has Id 1.
                    Inventory inventory = result.Read<Inventory>().First();
                    List<Employee> Employees = result.Read<Employee>().ToList();
                }
            }

            return RedirectToAction("Index", "Home");
        }

        public IActionResult QueryFD()
        {
            string myCS = cs.Value.DefaultConnection;

            string sql = "SELECT * FROM Inventory;";

            using (SqlConnection connection = new SqlConnection(myCS))

            {
                // Returns the first mapped row, or null when Inventory is empty.
                var inventory = connection.QueryFirstOrDefault<Inventory>(sql);
            }

            return RedirectToAction("Index", "Home");
        }
    }
}
