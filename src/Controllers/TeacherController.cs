/*
 * Creates, edits and deletes Teacher rows, then returns to the School controller's ReadST page,
 * which lists schools with their teachers. The route id means different things per action: the
 * owning school's id in Create, and the teacher's own id in Update and Delete. Each action opens
 * and disposes its own connection from DefaultConnection.
 */
using System.Linq;
using Dapper;
using System.Data.SqlClient;
using DapperStart.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Options;
using System.ComponentModel.DataAnnotations;

namespace DapperStart.Controllers;

public class TeacherController : Controller
{
    private IOptions<Connections> cs;

    public TeacherController(IOptions<Connections> cs)
    {
        this.cs=cs;
    }

    public IActionResult Read()
    {
        return View();
    }

    public IActionResult Create()
    {
        return View();
    }

    [HttpPost]
    public IActionResult Create(Teacher teacher, int id)
    {
        if(ModelState.IsValid)
        {
            string cn = cs.Value.DefaultConnection;

            string q = "Insert into Teacher(SchoolId, Name, Address, Qualification, Salary) values (@SchoolId, @Name, @Address, @Qualification, @Salary)";

            using (SqlConnection c = new SqlConnection(cn))
            {
                // SchoolId is taken from the route id rather than from the posted teacher, which
                // ties the new teacher to that school.
                int rowCount = c.Execute(q, new {SchoolId=id, teacher.Name, teacher.Address, teacher.Qualification, teacher.Salary});
            }
            return RedirectToAction("ReadST", "School");
        }
        else
        {
            return View();
        }
    }

    public IActionResult Update(int id)
    {
        string cn = cs.Value.DefaultConnection;

        string q = "SELECT * FROM Teacher Where Id=@Id";

        Teacher teacher = new Teacher();

        using (SqlConnection c = new SqlConnection(cn))
        {
            // When no teacher matches, FirstOrDefault returns null, and that null is what the view
            // receives.
            teacher = c.Query<Teacher>(q, new {Id = id}).FirstOrDefault();
        }

        return View(teacher);
    }

    [HttpPost]
    public IActionResult Update(Teacher teacher, int id)
    {
        if(ModelState.IsValid)
        {
            string cn = cs.Value.DefaultConnection;

            string q = "Update Teacher SET Name=@Name, Address=@Address, Qualification=@Qualification, Salary=@Salary WHERE Id=@Id";

            using (SqlConnection c = new SqlConnection(cn))
            {
                // @Id is bound from the route id, not from teacher.Id, and the teacher's SchoolId
                // is left unchanged.
                int rowCount = c.Execute(q, new {teacher.Name, teacher.Address, teacher.Qualification, teacher.Salary, id});
            }
            return RedirectToAction("ReadST", "School");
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

        string q = "Delete From Teacher Where Id = @Id";

        using (SqlConnection c = new SqlConnection(cn))
        {
            // Removes only this one teacher row; the school and its other teachers stay.
            int rowCount = c.Execute(q, new {Id = id});
        }

        return RedirectToAction("ReadST", "School");
    }
}
