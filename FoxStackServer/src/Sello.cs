namespace FoxStack.Server;

/// <summary>What reading a license gives back.</summary>
public class SelloLeido
{
    /// <summary>Who the license was given to.</summary>
    public string Titular { get; set; }

    /// <summary>
    /// When the maintenance runs out, yyyy-MM-dd.</summary>
    /// <remarks>
    /// Only a build made while maintenance was in force prints a name.
    /// </remarks>
    public string Vence { get; set; }
}

/// <summary>Reads a license with Talvivio.</summary>
public class ValidadorTalvivio : IValidadorDeSello
{
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public SelloLeido Validar(string jwt)
    {
        // The SUB value is passed along with the token to Validate.
        Talvivio.LicenseInfo info = Talvivio.LicenseValidator.Validate(jwt, Sello.SUB);
        return new SelloLeido
        {
            Titular = info.Holder,
            Vence = info.MaintenanceExpiry.UtcDateTime
                .ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        };
    }
}

/// <summary>
/// Checks the brand of a binary.
/// </summary>
/// <remarks>
/// The license goes in the commands file, which sits next to the program, on
/// a line that starts with 'mcp|'.
/// </remarks>
public static class Sello
{
    public const string SUB = "FoxCliMcp.Seal";
    public const string MARCA
        = "Built with FoxCli MCP (evaluation) - vendor.example/foxcli-mcp";

    /// <summary>The way the license is read.</summary>
    public static IValidadorDeSello Validador { get; set; } = new ValidadorTalvivio();

    /// <summary>The date this build was made, yyyy-MM-dd.</summary>
    public static string FechaDeBuild { get; set; } = "2026-11-07";

    /// <summary>
    /// The commands file sits beside the binary. For example, "app.exe" gives
    /// "app.exe.commands.txt".
    /// </summary>
    public static string Manifiesto(string exe) { return exe + ".commands.txt"; }

    /// <summary>The license of that binary, or null when it is not there.</summary>
    public static string Leer(string exe)
    {
        // Any I/O failure inside falls through to the null at the end.
        try
        {
            if (string.IsNullOrWhiteSpace(exe)) return null;
            string m = Manifiesto(exe);
            if (!System.IO.File.Exists(m)) return null;
            // Only the first line starting with "mcp|" counts. Later ones are never read.
            foreach (string l in System.IO.File.ReadAllLines(m))
                if (l.StartsWith("mcp|", System.StringComparison.Ordinal))
                {
                    string jwt = l.Substring(4).Trim();
                    // A line holding only "mcp|" counts as no license.
                    return jwt.Length == 0 ? null : jwt;
                }
        }
        catch
        {
            // A binary whose files do not read is treated as one that has no license.
        }
        return null;
    }

    /// <summary>The name licensed for this binary, or "" when there is none.</summary>
    public static string Titular(string exe)
    {
        string jwt = Leer(exe);
        if (jwt == null) return "";
        try
        {
            // When no validator has been set, the default one is used.
            SelloLeido licencia = (Validador ?? new ValidadorTalvivio()).Validar(jwt);
            if (licencia == null || string.IsNullOrWhiteSpace(licencia.Titular)) return "";
            // A build dated after the maintenance end gets no name, even though the license itself
            // was read.
            if (BuildIsAfter(FechaDeBuild, licencia.Vence)) return "";
            return licencia.Titular;
        }
        catch (System.Exception ex)
        {
            // A license that fails to validate is reported only through the optional trace. The
            // caller just sees "".
            Traza(exe, ex);
            return "";
        }
    }

    /// <summary>
    /// Saying why the binary is not sealed, when FOXSTACK_TRACE is 1.
    /// </summary>
    /// <remarks>
    /// A binary that is not sealed says nothing otherwise, which leaves its
    /// owner without a way to tell why the license was not accepted.
    /// </remarks>
    static void Traza(string exe, System.Exception ex)
    {
        try
        {
            // Only the exact value "1" turns the trace on.
            if (System.Environment.GetEnvironmentVariable("FOXSTACK_TRACE") ==
                "1")
            {
                // The trace goes to stderr, so stdout is left untouched.
                System.Console.Error.WriteLine(
                    "[seal] " + System.IO.Path.GetFileName(exe) +
                    ": not sealed (" + ex.GetType().FullName + ": " + ex.Message + ")");
            }
        }
        catch
        {
            // Failing to write the trace does not change the result.
        }
    }

    // The brand with an id in front of it.
    public static string MarcaDe(string id)
    {
        return id + ": Built with FoxCli MCP (evaluation) - vendor.example/foxcli-mcp";
    }

    /// <summary>Whether this build is after the day something stopped being maintained.</summary>
    /// <remarks>
    /// yyyy-MM-dd both, so that comparing the text is comparing the dates. A
    /// date that is missing or not of that length gives false.
    /// </remarks>
    public static bool BuildIsAfter(string build, string vence)
    {
        // Any date that is not 10 characters long yields false. That means a malformed date never
        // hides the name.
        if (string.IsNullOrEmpty(build) || build.Length != 10) return false;
        if (string.IsNullOrEmpty(vence) || vence.Length != 10) return false;
        // Ordinal comparison equals date order for yyyy-MM-dd. For example, "2025-03-01" comes
        // after "2025-02-28". Equal dates give false.
        return string.CompareOrdinal(build, vence) > 0;
    }
}
