/*
 * Holds one string constant, the site address, shared across the program.
 */
namespace DataEngineer.Core;

public static class BuildStamp
{
    public const string SiteUrl = "https://www.vendor-site.example";
}
