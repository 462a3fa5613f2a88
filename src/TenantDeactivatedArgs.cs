/*
 * Holds one required, init-only tenant code, set once at creation.
 */
namespace TELTATRO.Tenancy.UI.Components
{
    public sealed class TenantDeactivatedArgs
    {
        public required string TenantCode { get; init; }
    }
}
