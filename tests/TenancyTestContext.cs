using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Stubs;
using TELTATRO.Common.Logging;
using TELTATRO.Tenancy.DataAccess.Models;

namespace Tests;

/// <summary>
/// Registers the services the way the example's Program.cs does: one in-memory store under the
/// seven client interfaces, and a logger that records what it is given.
/// </summary>
public abstract class TenancyTestContext : BunitContext
{
    protected readonly InMemoryTenantStore Store = new();
    protected readonly RecordingErrorLogger Logger = new();

    protected TenancyTestContext()
    {
        Services.AddInMemoryTenantStore(Store);
        Services.AddSingleton<IErrorLogger>(Logger);
    }

    /// <summary>The answer the browser's confirm gives.</summary>
    protected void AnswerConfirm(bool answer)
    {
        JSInterop.Setup<bool>("confirm", _ => true).SetResult(answer);
    }

    protected async Task AddTenant(string code, string name, string? parentCode = null)
    {
        await Store.UpsertTenant(new UpsertTenantRequest { TenantCode = code, Name = name, Area = "Area " + code, Domain = code + ".test", License = "L-" + code });
        if (parentCode != null)
        {
            await Store.SetParentTenant(code, parentCode);
        }
    }

    protected Task AddDataStore(string tenantCode, string name, string type)
    {
        return Store.UpsertDataStoreConfiguration(new UpsertDataStoreConfigurationRequest { TenantCode = tenantCode, Name = name, Type = type, ConnectionString = "cs-" + name });
    }

    protected Task AddEventStore(string tenantCode, string name)
    {
        return Store.UpsertEventStoreConfiguration(new UpsertEventStoreConfigurationRequest { TenantCode = tenantCode, Name = name, Type = "Kafka", ConnectionString = "cs-" + name });
    }

    /// <summary>The card whose heading is that text, for example "DataStore Configurations".</summary>
    protected static IElement Card<T>(IRenderedComponent<T> cut, string heading) where T : IComponent
    {
        return cut.FindAll(".card").Last(card => card.QuerySelector("h5")?.TextContent == heading);
    }

    protected static IElement Button(IElement scope, string text)
    {
        return scope.QuerySelectorAll("button").First(button => button.TextContent.Trim() == text);
    }

    /// <summary>The input or select that follows the label with that text.</summary>
    protected static IElement Field(IElement scope, string label)
    {
        return scope.QuerySelectorAll("label").First(l => l.TextContent.Trim() == label).NextElementSibling!;
    }

    protected static string[] Cells(IElement row)
    {
        return row.QuerySelectorAll("td").Select(cell => cell.TextContent.Trim()).ToArray();
    }
}

public class RecordingErrorLogger : IErrorLogger
{
    public List<Exception> Exceptions { get; } = new();

    public void AddToErrorLog(Exception exception, LogMetaData metaData)
    {
        Exceptions.Add(exception);
    }
}
