/*
 * Stands in for the ZENNEBEX licence server that LicenseService.ActivateAsync calls with
 * POST /api/activate. Only the maker's server can sign a licence, so this stand-in activates
 * nothing: it reads each activation request and refuses it in the JSON shape ActivateAsync reads
 * (success false and a message naming the refused code). The program's licence check stays in force.
 */
var app = WebApplication.Create(args);

app.MapPost("/api/activate", (ActivateRequest request) =>
    Results.Json(new
    {
        success = false,
        message = $"Code {request.Code} was not activated: this licence stand-in activates no licence. Only the maker's licence server can activate ZENNEBEX."
    }, statusCode: StatusCodes.Status403Forbidden));

app.Run();

/// <summary>The body ActivateAsync posts: the redemption code, the machine hash and the product name.</summary>
record ActivateRequest(string? Code, string? MachineId, string? AppVersion);
