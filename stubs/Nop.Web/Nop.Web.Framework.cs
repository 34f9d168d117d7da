// Stand-in for the host's Nop.Web.Framework: only the members that the plug-in uses. Sign-in and
// permissions are not rebuilt: the filters are plain attributes, and every request counts as the
// store's administrator.
using Microsoft.AspNetCore.Mvc;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BasePluginController : Controller
    {
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel;
}

namespace Nop.Web.Framework.Mvc.Filters
{
    public sealed class AuthorizeAdminAttribute : Attribute
    {
    }

    public sealed class CheckPermissionAttribute : Attribute
    {
        public CheckPermissionAttribute(string permissionSystemName)
        {
        }
    }
}
