/*
 * Holds one required, init-only Tenant, set once at creation.
 */
using TELTATRO.Common.Tenancy;

namespace TELTATRO.Tenancy.UI.Components
{
    public sealed class TenantCreatedArgs
    {
        public required Tenant Tenant { get; init; }
    }
}
