using System.Web.Mvc;

namespace bratalix.Controllers
{
    public partial class HomeController : Controller
    {
    }
}
