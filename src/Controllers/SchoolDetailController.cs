/*
 * Edits the single detail record of a school, keyed throughout by the school's id rather than by a
 * detail id. The GET form loads any existing row and the POST hands all fields to a stored
 * procedure. Every write returns to the School controller's ReadSSD listing.
 */
using System.Linq;
using Dapper;
using System.Data.SqlClient;
using System.Data;
using DapperStart.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Options;
using System.ComponentModel.DataAnnotations;

namespace DapperStart.Controllers;

public class SchoolDetailController : Controller
{
    private IOptions<Connections> cs;

    public SchoolDetailController(IOptions<Connections> cs)
    {
        this.cs=cs;
    }

    public IActionResult Read()
    {
        return View();
    }

    public IActionResult CreateUpdate(int id)
    {
        string cn = cs.Value.DefaultConnection;

        string q = "SELECT * FROM SchoolDetail Where SchoolId=@SchoolId";

        SchoolDetail schoolDetail = new SchoolDetail();

        using (SqlConnection c = new SqlConnection(cn))
        {
            // When the school has no detail yet, FirstOrDefault yields null and the view gets null
            // instead of the empty SchoolDetail.
            schoolDetail = c.Query<SchoolDetail>(q, new {SchoolId = id}).FirstOrDefault();
        }

        return View(schoolDetail);
    }

    [HttpPost]
    public IActionResult CreateUpdate(SchoolDetail schoolDetail, int id)
    {
        if(ModelState.IsValid)
        {
            // SchoolId comes from the route id, not from the posted model, so the form does not
            // need to carry it.
            string cn = cs.Value.DefaultConnection;

            using (SqlConnection c = new SqlConnection(cn))
            {
                // can insert or update depend situation no need to worry with error
                int rowCount = c.Execute("CreateUpdateSchoolDetail", new {SchoolId=id, PrincipalName=schoolDetail.PrincipalName, EstablishYear=schoolDetail.EstablishYear, Address=schoolDetail.Address, Level=schoolDetail.Level, Telephone=schoolDetail.Telephone, TotalStudent=schoolDetail.TotalStudent}, commandType: CommandType.StoredProcedure);
            }
            return RedirectToAction("ReadSSD", "School");
        }
        else
        {
            return View();
        }
    }

    [HttpPost]
    public IActionResult Delete(int id)
    {
        string cn = cs.Value.DefaultConnection;

        string q = "Delete From SchoolDetail Where SchoolId = @Id";

        using (SqlConnection c = new SqlConnection(cn))
        {
            // Removes rows by SchoolId, so id here is the school's id.
            int rowCount = c.Execute(q, new {Id = id});
        }

        return RedirectToAction("ReadSSD", "School");
    }
}
