// Stand-in for the 3DEXPERIENCE platform: 3DSpace under /3dspace (see PlatformStandIn.cs).
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public partial class PlatformStandIn
    {
        private void HandleSpace(Call call)
        {
            var path = call.Path.Substring("/3dspace".Length);
            if (path == "/resources/v1/application/CSRF")
            {
                call.Json(new JObject { ["success"] = true, ["csrf"] = new JObject { ["name"] = "ENO_CSRF_TOKEN", ["value"] = NewId("ENO-") } });
            }
            else if (path == "/ticket/get")
            {
                call.Json(new JObject { ["ticket"] = NewId("LTK-") });
            }
            else
            {
                throw new StandInException(404, "Unknown resource " + call.Path);
            }
        }
    }
}
