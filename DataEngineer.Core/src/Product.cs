/*
 * Gathers the product's fixed display name, identifier, tab label, feedback contact and license
 * service endpoint as shared constants.
 */
namespace DataEngineer.Core;

public static class Product
{
    public const string Name = "Data Engineer";
    public const string Id = "DataEngineer";
    public const string TabLabel = "Data Engineer";
    public const string FeedbackTo = "feedback@support.example";
    public const string LicenseApiUrl = "https://www.license-service.example";
}
