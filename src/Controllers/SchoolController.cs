/*
 * Serves the School pages: two listings that join School to SchoolDetail or to Teacher and build
 * object graphs with Dapper multi-mapping, create and update actions that write School rows, and a
 * delete that also clears the school's dependent rows. Every action opens its own SqlConnection
 * from the injected DefaultConnection and disposes it before returning. Each write redirects to
 * ReadSSD, so that listing is where the user lands after any change.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using System.Data.SqlClient;
using DapperStart.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Options;
using System.ComponentModel.DataAnnotations;

namespace DapperStart.Controllers;

public class SchoolController : Controller
{
    private IOptions<Connections> cs;

    public SchoolController(IOptions<Connections> cs)
    {
        this.cs=cs;
    }

    public IActionResult ReadSSD()
    {
        string cn = cs.Value.DefaultConnection;

        string q = "SELECT * FROM School AS A LEFT JOIN SchoolDetail AS B ON A.Id = B.SchoolId;";  

        List<School> schools;

        using (SqlConnection c = new SqlConnection(cn))
        {
            // With splitOn SchoolId, the columns from SchoolId onward fill the SchoolDetail and
            // the earlier ones fill the School. A school with no detail row gets a null
            // SchoolDetail.
            schools = c.Query<School, SchoolDetail, School>(q, (school, schoolDetail) => 
            {
            school.SchoolDetail = schoolDetail;
            return school;
            }, splitOn: "SchoolId").Distinct().ToList();
        }

        return View(schools);
    }

    public IActionResult ReadST()
    {
        string cn = cs.Value.DefaultConnection;

        string q = "SELECT * FROM School AS A LEFT JOIN Teacher AS B ON A.Id = B.SchoolId;";

        using (SqlConnection c = new SqlConnection(cn))
        {
            // Keyed by School.Id, so every row of the same school reuses one School object and its
            // Teacher list fills up across rows.
            Dictionary<int, School> dict = new Dictionary<int, School>();
            // With splitOn Id, the Teacher columns begin at the teacher table's Id, the second Id
            // in the row. Dapper yields one result per row, so a school with two teachers comes
            // back twice as the same reference, and Distinct keeps one. For example, rows (1,T1)
            // and (1,T2) give a single school 1 with two teachers.
            var schools = c.Query<School, Teacher, School>(q, (school, teacher) =>
            {          
            if (!dict.TryGetValue(school.Id, out School? schoolEntry))
            {
                schoolEntry = school;
                schoolEntry.Teacher = new List<Teacher>();
                dict.Add(schoolEntry.Id, schoolEntry);
            }
            // On the LEFT JOIN a school with no teachers maps its teacher side to null, which is
            // left out so that such a school lists none.
            if (teacher != null) schoolEntry.Teacher.Add(teacher);
            return schoolEntry;
            }, splitOn: "Id").Distinct().ToList();

            return View(schools);
        }
    }

    public IActionResult Create()
    {
        return View();
    }

    [HttpPost]
    public IActionResult Create(School school)
    {
        if(ModelState.IsValid)
        {
            string cn = cs.Value.DefaultConnection;

            string q = "Insert into School(Name, City) values (@Name, @City)";

            using (SqlConnection c = new SqlConnection(cn))
            {
                // Only Name and City are sent; Id is not part of the insert.
                int rowCount = c.Execute(q, new {school.Name, school.City});
                // no need to return anything
            }
            return RedirectToAction("ReadSSD");
        }
        else
        {
            return View();
        }
    }

    public IActionResult Update(int id)
    {
        string cn = cs.Value.DefaultConnection;

        string q = "SELECT * FROM School Where Id=@Id";

        School school = new School();

        using (SqlConnection c = new SqlConnection(cn))
        {
            // When no row has this id, FirstOrDefault replaces the new School with null, and the
            // view receives null.
            school = c.Query<School>(q, new {Id = id}).FirstOrDefault();
        }

        return View(school);
    }

    [HttpPost]
    public IActionResult Update(School school)
    {
        if(ModelState.IsValid)
        {
            string cn = cs.Value.DefaultConnection;

            string q = "Update School SET Name=@Name, City=@City WHERE Id=@Id";

            using (SqlConnection c = new SqlConnection(cn))
            {
                int rowCount = c.Execute(q, new {school.Name, school.City, school.Id});
            }
            return RedirectToAction("ReadSSD");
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

        string q1 = "Delete From SchoolDetail Where SchoolId = @Id";
        string q2 = "Delete From Teacher Where SchoolId = @Id";
        string q3 = "Delete From School Where Id = @Id";

        // The dependent SchoolDetail and Teacher rows go first, so no row with this SchoolId is
        // left in either table when the School row is removed.
        using (SqlConnection c = new SqlConnection(cn))
        {
            c.Execute(q1, new {Id = id});
            c.Execute(q2, new {Id = id});
            c.Execute(q3, new {Id = id});
        }

        return RedirectToAction("ReadSSD");
    }
}
