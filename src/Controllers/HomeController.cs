/*
 * Serves the landing page that every other action redirects to.
 */
using DapperStart.Models;
using Microsoft.AspNetCore.Mvc;

namespace DapperStart.Controllers
{
    public class HomeController : Controller
    {
        public IActionResult Index()
        {
            return View();
        }
    }
}
