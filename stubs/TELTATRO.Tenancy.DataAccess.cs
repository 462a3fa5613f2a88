// Stand-in for the maker's tenancy data-access package, which no registry here serves: the request
// models and the client interfaces that the components call.
using System.ComponentModel.DataAnnotations;
using TELTATRO.Common.Tenancy;
using TELTATRO.Tenancy.DataAccess.Models;

namespace TELTATRO.Tenancy.DataAccess.Models
{
    public class UpsertTenantRequest
    {
        [Required]
        public string TenantCode { get; set; } = string.Empty;
        [Required]
        public string Name { get; set; } = string.Empty;
        public string? Area { get; set; }
        public string? Domain { get; set; }
        public string? License { get; set; }
    }

    public class UpsertDataStoreConfigurationRequest
    {
        public string TenantCode { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string ConnectionString { get; set; } = string.Empty;
        public string[] Tags { get; set; } = Array.Empty<string>();
    }

    public class DeleteDataStoreConfigurationRequest
    {
        public string TenantCode { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }

    public class UpsertEventStoreConfigurationRequest
    {
        public string TenantCode { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string ConnectionString { get; set; } = string.Empty;
        public string[] Tags { get; set; } = Array.Empty<string>();
    }

    public class DeleteEventStoreConfigurationRequest
    {
        public string TenantCode { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }
}

namespace TELTATRO.Tenancy.DataAccess.Commands
{
    public interface ITenantCommands
    {
        Task UpsertTenant(UpsertTenantRequest request);
        /// <summary>A null parentTenantCode leaves the tenant without a parent.</summary>
        Task SetParentTenant(string tenantCode, string? parentTenantCode);
        Task DeactivateTenant(string tenantCode);
    }

    public interface ITenantManagement
    {
        Task<bool> CanManage();
        Task CopyTenant(string sourceTenantCode, string newTenantCode, string newTenantName);
    }

    public interface IDataStoreCommands
    {
        Task UpsertDataStoreConfiguration(UpsertDataStoreConfigurationRequest request);
        Task DeleteDataStoreConfiguration(DeleteDataStoreConfigurationRequest request);
    }

    public interface IEventStoreCommands
    {
        Task UpsertEventStoreConfiguration(UpsertEventStoreConfigurationRequest request);
        Task DeleteEventStoreConfiguration(DeleteEventStoreConfigurationRequest request);
    }
}

namespace TELTATRO.Tenancy.DataAccess.Queries
{
    public interface ITenantQueries
    {
        Task<Tenant?> GetByCode(string tenantCode);
        Task<Tenant?> GetParentTenant(string tenantCode);
        Task<Tenant[]> GetActiveTenants();
    }

    public interface IDataStoreQueries
    {
        Task<DataStoreConfiguration[]> GetDataStores(string tenantCode);
    }

    public interface IEventStoreQueries
    {
        Task<EventStoreConfiguration[]> GetEventStores(string tenantCode);
    }
}
