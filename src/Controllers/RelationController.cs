/*
 * Maps joined rows onto object graphs with Dapper's multi-mapping. Each query returns wide rows
 * that Dapper cuts into two objects at the splitOn column, and a lambda links the second object to
 * the first. For one-to-many, a dictionary keyed by employee Id keeps one Employee per key and
 * appends each row's Address to it. Results are discarded and the actions redirect to Home/Index.
 */
using Dapper;
using DapperStart.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using System.Data.SqlClient;

namespace DapperStart.Controllers
{
    public class RelationController : Controller
    {
        private IOptions<Connections> cs;

        public RelationController(IOptions<Connections> cs)
        {
            this.cs = cs;
        }

        public IActionResult ReadOneOne()
        {
            string myCS = cs.Value.DefaultConnection;
            string sql = "SELECT * FROM Invoice AS A INNER JOIN InvoiceDetail AS B ON A.Id = B.InvoiceId;";
            using (SqlConnection connection = new SqlConnection(myCS))
            {
                // splitOn "InvoiceId" makes the columns from InvoiceId onward map to InvoiceDetail
                // and those before it to Invoice. Each joined row yields one Invoice with its
                // detail attached.
                var Invoices = connection.Query<Invoice, InvoiceDetail, Invoice>(sql,
                                    (Invoice, InvoiceDetail) =>
                                    {
                                        Invoice.InvoiceDetail = InvoiceDetail;
                                        return Invoice;
                                    },
                                            splitOn: "InvoiceId").Distinct().ToList<Invoice>();
            }
            return RedirectToAction("Index", "Home");
        }

        public IActionResult ReadOneMany()
        {
            string myCS = cs.Value.DefaultConnection;
            string sql = "SELECT * FROM Employee AS A INNER JOIN Address AS B ON A.Id = B.EmployeeID;";
            using (SqlConnection connection = new SqlConnection(myCS))
            {
                // Keyed by employee Id, so every row for the same employee is merged into a single
                // instance.
                var Dictionary = new Dictionary<int, Employee>();
                var Employees = connection.Query<Employee, Address, Employee>(sql,
                                    (employee, address) =>
                                    {
                                        Employee _employee;
                                        // The first row for an Id registers that Employee and
                                        // gives it an empty Address list. Later rows reuse the
                                        // stored instance and ignore the newly mapped duplicate.
                                        if (!Dictionary.TryGetValue(employee.Id, out _employee))
                                        {
                                            _employee = employee;
                                            _employee.Address = new List<Address>();
                                            Dictionary.Add(_employee.Id, _employee);
                                        }
                                        // With three address rows for employee 5, the cached
                                        // Employee ends with three addresses. The sequence repeats
                                        // that one object three times, which Distinct reduces to
                                        // one entry.
                                        _employee.Address.Add(address);
                                        return _employee;
                                    },
                                            splitOn: "Id").Distinct().ToList<Employee>();
            }
            return RedirectToAction("Index", "Home");
        }
    }
}
