/*
 * Serves the MVC home page and the error page. Error tags its view model with the current
 * request's identifier so that a failure can be matched to log entries.
 */
using System;
using System.Diagnostics;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using svc.Models;

namespace svc.Controllers
{
    public class HomeController : Controller
    {
        private readonly ILogger<HomeController> _logger;
        private IWebHostEnvironment hostingEnv;
        public HomeController(ILogger<HomeController> logger, IWebHostEnvironment env)
        {
            _logger = logger;
            hostingEnv = env;
        }

        public IActionResult Index()
        {
            return View();
        }

        public IActionResult Error()
        {
            // Uses the ambient Activity ID, and falls back to the ASP.NET Core trace identifier
            // when no activity is running.
            return View(new ErrorViewModel { RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier });
        }
    }
}
