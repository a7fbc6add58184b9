namespace CytaNia.App.Services;

/// <summary>
/// A service address: the built-in one unless its environment variable points elsewhere, such as
/// a server on this machine in test runs.
/// </summary>
internal static class ServiceEndpoint
{
    public static string Resolve(string variable, string builtIn) =>
        Environment.GetEnvironmentVariable(variable) is { Length: > 0 } value ? value : builtIn;
}
