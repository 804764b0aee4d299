/*
 * Serves place lookups over three GET routes that all forward to PlaceService.GetPlace and return
 * its PlaceResult unchanged. The routes differ only in whether ownerId and sysId come from the
 * route, and whichever is absent is passed as null. Radius and paging fall back to radius 5000,
 * pageIndex 1 and pageSize 400 when the query omits them.
 */
using Microsoft.AspNetCore.Mvc;
using CYTANIX.BS.Dev.Services;
using CYTANIX.PF.Abstractions.Entity;
using CYTANIX.PF.Utilities.Services;
using CYTANIX.PF.Web.Controllers;

namespace CYTANIX.BS.Dev.Controller;

[ApiController]
[Route("bs/api/v3/dev/map/place")]
public class PlaceController(PlaceService locationService, IConfigurationBuilderProvider configurationBuilderService) : BaseController
{
    public readonly IConfigurationBuilderProvider _configurationBuilderService = configurationBuilderService;

    private readonly PlaceService _locationService = locationService;

    [HttpGet]
    public PlaceResult GetPlaceProvider([FromQuery] string query, [FromQuery] double lng, [FromQuery] double lat, [FromQuery] string coord, [FromQuery] int radius = 5000, [FromQuery] int pageIndex = 1, [FromQuery] int pageSize = 400)
    {
        // Neither an owner nor a system is given here, so both scope arguments to GetPlace are
        // null.
        return _locationService.GetPlace(query, lng, lat, coord, null, null, radius, pageIndex, pageSize);
    }

    [HttpGet("{ownerId}")]
    public PlaceResult GetPlaceProviderByOwnerId(string ownerId, [FromQuery] string query, [FromQuery] double lng, [FromQuery] double lat, [FromQuery] string coord, [FromQuery] int radius = 5000, [FromQuery] int pageIndex = 1, [FromQuery] int pageSize = 400)
    {
        return _locationService.GetPlace(query, lng, lat, coord, ownerId, null, radius, pageIndex, pageSize);
    }

    [HttpGet("{ownerId}/{sysId}")]
    public PlaceResult GetPlaceProviderBySysId(string ownerId, string sysId, [FromQuery] string query, [FromQuery] double lng, [FromQuery] double lat, [FromQuery] string coord, [FromQuery] int radius = 5000, [FromQuery] int pageIndex = 1, [FromQuery] int pageSize = 400)
    {
        // The full route supplies both scope ids, passed in the same argument order that the other
        // two actions use.
        return _locationService.GetPlace(query, lng, lat, coord, ownerId, sysId, radius, pageIndex, pageSize);
    }
}
