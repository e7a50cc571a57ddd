namespace ServiceLib.Services.ZalbeLorCabinet;

/// <summary>A non-success reply of the cabinet.</summary>
public class CabinetException(int statusCode, string? body)
    : Exception(CabinetErrorText.Describe(statusCode, body))
{
    public int StatusCode { get; } = statusCode;
    public string? Body { get; } = body;
}
