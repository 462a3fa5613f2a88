// Stand-in for the tenancy data store behind the maker's data-access clients, which can't be had
// here. It keeps tenants in memory, with no seeded data, and answers all seven client interfaces, so
// a host registers one instance under each (AddInMemoryTenantStore). Queries hand out copies, so
// what a caller holds does not change under it.
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Common.Repositories.Exceptions;
using TELTATRO.Common.Tenancy;
using TELTATRO.Tenancy.DataAccess.Commands;
using TELTATRO.Tenancy.DataAccess.Models;
using TELTATRO.Tenancy.DataAccess.Queries;

namespace Stubs
{
    public class InMemoryTenantStore : ITenantQueries, ITenantCommands, ITenantManagement,
        IDataStoreQueries, IDataStoreCommands, IEventStoreQueries, IEventStoreCommands
    {
        #region CONST & DATA

        /// <summary>Stands in for the tenant repository configuration that allows management.</summary>
        private readonly bool canManage;
        /// <summary>Keyed by tenant code. Also the lock that every call takes.</summary>
        private readonly Dictionary<string, Tenant> tenants = new();

        #endregion

        public InMemoryTenantStore(bool canManage = true)
        {
            this.canManage = canManage;
        }

        #region TENANTS

        public Task<Tenant[]> GetActiveTenants()
        {
            return Locked(() => tenants.Values.Where(t => t.IsActive).Select(Copy).ToArray());
        }

        /// <summary>The tenant with that code, active or not, else null.</summary>
        public Task<Tenant?> GetByCode(string tenantCode)
        {
            return Locked(() => tenants.TryGetValue(tenantCode, out var tenant) ? Copy(tenant) : null);
        }

        /// <summary>The tenant whose SubtenantCodes hold the code, else null.</summary>
        public Task<Tenant?> GetParentTenant(string tenantCode)
        {
            return Locked(() =>
            {
                var parent = tenants.Values.FirstOrDefault(t => t.SubtenantCodes.Contains(tenantCode));
                return parent == null ? null : Copy(parent);
            });
        }

        /// <summary>Adds an active tenant, or updates the one with that code.</summary>
        public Task UpsertTenant(UpsertTenantRequest request)
        {
            return Locked(() =>
            {
                if (!tenants.TryGetValue(request.TenantCode, out var tenant))
                {
                    tenant = new Tenant { Code = request.TenantCode, IsActive = true };
                    tenants.Add(tenant.Code, tenant);
                }
                tenant.Name = request.Name;
                tenant.Area = request.Area;
                tenant.Domain = request.Domain;
                tenant.License = request.License;
            });
        }

        /// <summary>Moves the code from its old parent's SubtenantCodes to the new parent's.</summary>
        public Task SetParentTenant(string tenantCode, string? parentTenantCode)
        {
            return Locked(() =>
            {
                Find(tenantCode);
                var parent = parentTenantCode == null ? null : Find(parentTenantCode);
                foreach (var tenant in tenants.Values)
                {
                    tenant.SubtenantCodes = tenant.SubtenantCodes.Where(code => code != tenantCode).ToArray();
                }
                if (parent != null)
                {
                    parent.SubtenantCodes = parent.SubtenantCodes.Append(tenantCode).ToArray();
                }
            });
        }

        public Task DeactivateTenant(string tenantCode)
        {
            return Locked(() => { Find(tenantCode).IsActive = false; });
        }

        #endregion

        #region MANAGEMENT

        public Task<bool> CanManage()
        {
            return Task.FromResult(canManage);
        }

        /// <summary>
        /// Adds an active tenant with the source's Area, Domain, License and copies of its
        /// configurations, without subtenants.
        /// </summary>
        public Task CopyTenant(string sourceTenantCode, string newTenantCode, string newTenantName)
        {
            return Locked(() =>
            {
                var copy = Copy(Find(sourceTenantCode));
                if (tenants.ContainsKey(newTenantCode))
                {
                    throw new RepositoryException($"Tenant code '{newTenantCode}' is already taken.");
                }
                copy.Code = newTenantCode;
                copy.Name = newTenantName;
                copy.IsActive = true;
                copy.SubtenantCodes = Array.Empty<string>();
                tenants.Add(newTenantCode, copy);
            });
        }

        #endregion

        #region DATASTORES & EVENTSTORES

        public Task<DataStoreConfiguration[]> GetDataStores(string tenantCode)
        {
            return Locked(() => Find(tenantCode).DataStoreConfigurations.Values.Select(Copy).ToArray());
        }

        /// <summary>Stores the Tags joined with commas: ["a","b"] gives "a,b".</summary>
        public Task UpsertDataStoreConfiguration(UpsertDataStoreConfigurationRequest request)
        {
            return Locked(() =>
            {
                Find(request.TenantCode).DataStoreConfigurations[request.Name] = new DataStoreConfiguration
                {
                    Name = request.Name,
                    Type = request.Type,
                    ConnectionString = request.ConnectionString,
                    Tags = string.Join(",", request.Tags)
                };
            });
        }

        public Task DeleteDataStoreConfiguration(DeleteDataStoreConfigurationRequest request)
        {
            return Locked(() => { Find(request.TenantCode).DataStoreConfigurations.Remove(request.Name); });
        }

        public Task<EventStoreConfiguration[]> GetEventStores(string tenantCode)
        {
            return Locked(() => Find(tenantCode).EventStoreConfigurations.Values.Select(Copy).ToArray());
        }

        /// <summary>Stores the Tags joined with commas: ["a","b"] gives "a,b".</summary>
        public Task UpsertEventStoreConfiguration(UpsertEventStoreConfigurationRequest request)
        {
            return Locked(() =>
            {
                Find(request.TenantCode).EventStoreConfigurations[request.Name] = new EventStoreConfiguration
                {
                    Name = request.Name,
                    Type = request.Type,
                    ConnectionString = request.ConnectionString,
                    Tags = string.Join(",", request.Tags)
                };
            });
        }

        public Task DeleteEventStoreConfiguration(DeleteEventStoreConfigurationRequest request)
        {
            return Locked(() => { Find(request.TenantCode).EventStoreConfigurations.Remove(request.Name); });
        }

        #endregion

        #region METHOD

        private Tenant Find(string tenantCode)
        {
            return tenants.TryGetValue(tenantCode, out var tenant)
                ? tenant
                : throw new RepositoryException($"Tenant '{tenantCode}' does not exist.");
        }

        private Task<T> Locked<T>(Func<T> work)
        {
            lock (tenants)
            {
                return Task.FromResult(work());
            }
        }

        private Task Locked(Action work)
        {
            lock (tenants)
            {
                work();
            }
            return Task.CompletedTask;
        }

        private static Tenant Copy(Tenant tenant)
        {
            return new Tenant
            {
                Code = tenant.Code,
                Name = tenant.Name,
                Area = tenant.Area,
                Domain = tenant.Domain,
                License = tenant.License,
                IsActive = tenant.IsActive,
                SubtenantCodes = tenant.SubtenantCodes.ToArray(),
                DataStoreConfigurations = tenant.DataStoreConfigurations.ToDictionary(pair => pair.Key, pair => Copy(pair.Value)),
                EventStoreConfigurations = tenant.EventStoreConfigurations.ToDictionary(pair => pair.Key, pair => Copy(pair.Value))
            };
        }

        private static DataStoreConfiguration Copy(DataStoreConfiguration configuration)
        {
            return new DataStoreConfiguration { Name = configuration.Name, Type = configuration.Type, ConnectionString = configuration.ConnectionString, Tags = configuration.Tags };
        }

        private static EventStoreConfiguration Copy(EventStoreConfiguration configuration)
        {
            return new EventStoreConfiguration { Name = configuration.Name, Type = configuration.Type, ConnectionString = configuration.ConnectionString, Tags = configuration.Tags };
        }

        #endregion
    }

    public static class InMemoryTenantStoreRegistration
    {
        /// <summary>Registers the one store under all seven client interfaces.</summary>
        public static IServiceCollection AddInMemoryTenantStore(this IServiceCollection services, InMemoryTenantStore store)
        {
            return services
                .AddSingleton<ITenantQueries>(store)
                .AddSingleton<ITenantCommands>(store)
                .AddSingleton<ITenantManagement>(store)
                .AddSingleton<IDataStoreQueries>(store)
                .AddSingleton<IDataStoreCommands>(store)
                .AddSingleton<IEventStoreQueries>(store)
                .AddSingleton<IEventStoreCommands>(store);
        }
    }
}
