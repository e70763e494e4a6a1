/*
 * Immutable record grouping customer, user, license and hardware identifiers together.
 */
namespace ParakendeTakip.Services
{
    public sealed record DesktopActivityIdentity(
        int CustomerId,
        int UserId,
        int LicenseId,
        string HardwareId,
        string HardwareHash);
}
