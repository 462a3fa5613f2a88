/*
 * Each test renders a single component against the context's store, or against a client that
 * fails, and checks one rule, branch or error path. The jobs in JobTests rest on these. Failures
 * come from two sources: the store's RepositoryException for an unknown or taken code, and
 * UnreachableServer, whose calls all throw. The tests check the alert text shown and, where they
 * count them, the entries in Logger.Exceptions.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Stubs;
using TELTATRO.Common.Tenancy;
using TELTATRO.Tenancy.DataAccess.Commands;
using TELTATRO.Tenancy.DataAccess.Queries;
using TELTATRO.Tenancy.UI.Components;
using Xunit;

namespace Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests : TenancyTestContext
{
    [Fact]
    public void TenantList_CanManageFalseShowsNotSupportedAndNoTable()
    {
        // Microsoft DI resolves the last registration of a service type. This fresh, empty store
        // with canManage false therefore takes the place of any store registered earlier for all
        // seven interfaces.
        Services.AddInMemoryTenantStore(new InMemoryTenantStore(canManage: false));

        var cut = Render<TenantList>();

        Assert.Contains("Not Supported", cut.Markup);
        Assert.Empty(cut.FindAll("table"));
    }

    [Fact]
    public async Task TenantList_TurnOffEventStoresDropsTheColumnAndTheDetailList()
    {
        await AddTenant("A", "Alpha");

        // With TurnOffEventStoresConfiguration true, two things must go: the EventStores column in
        // the header and the EventStore card in the detail view. The DataStore card must still
        // appear exactly once.
        var cut = Render<TenantList>(parameters => parameters.Add(list => list.TurnOffEventStoresConfiguration, true));
        Assert.DoesNotContain("EventStores", cut.Find("thead").TextContent);
        cut.Find("tbody a").Click();

        Assert.Single(cut.FindAll(".card h5"), h5 => h5.TextContent == "DataStore Configurations");
        Assert.DoesNotContain(cut.FindAll(".card h5"), h5 => h5.TextContent == "EventStore Configurations");
    }

    [Fact]
    public async Task DetailModal_InactiveTenantShowsTheWarningAndNoConfigurationLists()
    {
        await AddTenant("A", "Alpha");
        await Store.DeactivateTenant("A");
        var cut = Render<TenantDetailModal>();

        // Show changes the component's state, so it is run through the renderer's dispatcher with
        // InvokeAsync instead of being called directly.
        await cut.InvokeAsync(() => cut.Instance.Show("A"));

        Assert.Contains("Inactive Tenant", cut.Markup);
        Assert.Contains("No", cut.FindAll("dd").Select(dd => dd.TextContent));
        // The one card left is the tenant's information. An inactive tenant gets neither
        // configuration list.
        Assert.Single(cut.FindAll(".card"));
    }

    [Fact]
    public async Task Editor_ParentChoicesLeaveOutTheTenantAndItsDescendantsEvenInALoop()
    {
        await AddTenant("A", "Alpha");
        await AddTenant("B", "Beta");
        await AddTenant("C", "Gamma", parentCode: "B");
        await AddTenant("D", "Delta", parentCode: "C");
        // B under C closes the loop B -> C -> B.
        await Store.SetParentTenant("B", "C");

        // Worked case: B's descendants are C, D and, through the loop, B again. Leaving out B and
        // those descendants leaves only the empty "no parent" choice and A. The test ending at all
        // shows that the walk over descendants stops when it meets the loop.
        var cut = Render<TenantEditor>(parameters => parameters.Add(editor => editor.Code, "B"));

        Assert.Equal(new[] { "", "A" }, cut.FindAll("#parentSelect option").Select(option => option.GetAttribute("value")));
    }

    [Fact]
    public async Task Editor_EmptyCodeOrNameShowsValidationAndStoresNothing()
    {
        var cut = Render<TenantEditor>();

        // With both fields empty, the [Required] attributes on UpsertTenantRequest give
        // DataAnnotations' default messages, which use the property names TenantCode and Name. The
        // store stays empty because the invalid form is never sent.
        cut.Find("form").Submit();

        Assert.Contains("The TenantCode field is required.", cut.Markup);
        Assert.Contains("The Name field is required.", cut.Markup);
        Assert.Empty(await Store.GetActiveTenants());
    }

    [Fact]
    public async Task DataStoreList_RequiredFieldsMsSqlMappingAndDefaultType()
    {
        await AddTenant("A", "Alpha");
        await AddDataStore("A", "Main", "SQL");
        var cut = Render<DataStoreConfigList>(parameters => parameters
            .Add(list => list.TenantCode, "A")
            .Add(list => list.DefaultType, "MySQL"));

        // Type "SQL" is shown as "MsSQL" in the table, but the editor's select still holds "SQL".
        // The mapping therefore changes only the display, not the stored value.
        Assert.Equal("MsSQL", Cells(cut.Find("tbody tr"))[1]);
        Button(cut.Find(".card"), "Edit").Click();
        Assert.Equal("SQL", cut.Find("select").GetAttribute("value"));

        Button(cut.Find(".card"), "+ Add").Click();
        // A new row starts with the DefaultType parameter. Saving it with no name or connection
        // string shows the list's own message, and the store keeps its single entry.
        Assert.Equal("MySQL", cut.Find("select").GetAttribute("value"));
        Button(cut.Find(".card"), "Save").Click();
        Assert.Contains("Name, Type, and ConnectionString are required for DataStore.", cut.Find(".alert-danger").TextContent);
        Assert.Single(await Store.GetDataStores("A"));
    }

    [Fact]
    public async Task CopyDialog_BlankFieldsAndATakenCodeShowTheirMessages()
    {
        await AddTenant("A", "Alpha");
        await AddTenant("B", "Beta");
        var cut = Render<TenantList>();
        Button(cut.Find("tbody tr"), "Copy").Click();

        Button(cut.Find(".e-dialog"), "Copy Tenant").Click();
        // Both fields are blank, so the dialog's own check fails before any call reaches the
        // store.
        Assert.Equal("Both Tenant Code and Name are required.", cut.Find(".e-dialog .alert-danger").TextContent);

        Field(cut.Find(".e-dialog"), "New Tenant Code").Change("B");
        Field(cut.Find(".e-dialog"), "New Tenant Name").Change("Another Beta");
        Button(cut.Find(".e-dialog"), "Copy Tenant").Click();
        // The RepositoryException that CopyTenant throws for a taken code is shown word for word
        // and logged once, and B keeps its old name.
        Assert.Equal("Tenant code 'B' is already taken.", cut.Find(".e-dialog .alert-danger").TextContent);
        Assert.Equal("Tenant code 'B' is already taken.", Assert.Single(Logger.Exceptions).Message);
        Assert.Equal("Beta", (await Store.GetByCode("B"))!.Name);
    }

    [Fact]
    public async Task DecliningTheConfirm_ChangesNothing()
    {
        await AddTenant("A", "Alpha");
        await AddDataStore("A", "Main", "SQL");
        await AddEventStore("A", "Events");
        var deactivated = new List<TenantDeactivatedArgs>();
        var cut = Render<TenantList>(parameters => parameters
            .Add(list => list.TenantDeactivated, (TenantDeactivatedArgs args) => deactivated.Add(args)));
        // One false answer covers all three confirmations below. The Deactivate, DataStore Del and
        // EventStore Del clicks must each leave the store unchanged.
        AnswerConfirm(false);

        Button(cut.Find("tbody tr"), "Deactivate").Click();
        cut.Find("tbody a").Click();
        Button(Card(cut, "DataStore Configurations"), "Del").Click();
        Button(Card(cut, "EventStore Configurations"), "Del").Click();

        Assert.True((await Store.GetByCode("A"))!.IsActive);
        Assert.Empty(deactivated);
        Assert.Single(await Store.GetDataStores("A"));
        Assert.Single(await Store.GetEventStores("A"));
    }

    [Fact]
    public void FailingQuery_ShowsItsMessageAndIsLogged()
    {
        // "NOPE" is an unknown code, so each list's first load makes the store throw. No click is
        // needed: each list shows the message and logs it, two log entries in all.
        var dataStores = Render<DataStoreConfigList>(parameters => parameters.Add(list => list.TenantCode, "NOPE"));
        var eventStores = Render<EventStoreConfigList>(parameters => parameters.Add(list => list.TenantCode, "NOPE"));

        Assert.Contains("Tenant 'NOPE' does not exist.", dataStores.Find(".alert-danger").TextContent);
        Assert.Contains("Tenant 'NOPE' does not exist.", eventStores.Find(".alert-danger").TextContent);
        Assert.Equal(2, Logger.Exceptions.Count);
    }

    [Theory]
    [InlineData(typeof(ITenantManagement))]
    [InlineData(typeof(ITenantQueries))]
    public void TenantList_AFailedFirstLoadShowsItsError(Type failingClient)
    {
        // Only one client is swapped for the failing one, and the other clients still come from
        // the context. The theory therefore checks that a failure in either first call shows the
        // error, not "Not Supported", and does not leave the list stuck on "Loading".
        Services.AddSingleton(failingClient, new UnreachableServer());

        var cut = Render<TenantList>();

        Assert.Contains("Server unreachable.", cut.Find(".alert-danger").TextContent);
        Assert.DoesNotContain("Not Supported", cut.Markup);
        Assert.DoesNotContain("Loading", cut.Markup);
    }

    [Fact]
    public async Task DataStoreList_AFailedReloadShowsItsError()
    {
        await AddTenant("A", "Alpha");
        var cut = Render<DataStoreConfigList>(parameters => parameters.Add(list => list.TenantCode, "A"));
        // The re-render only changes TenantCode. The explicit ReloadAsync below is what runs the
        // query for "NOPE".
        cut.Render(parameters => parameters.Add(list => list.TenantCode, "NOPE"));

        await cut.InvokeAsync(() => cut.Instance.ReloadAsync());

        Assert.Contains("Tenant 'NOPE' does not exist.", cut.Find(".alert-danger").TextContent);
    }

    /// <summary>Every call fails, as when the tenancy server can't be reached.</summary>
    private class UnreachableServer : ITenantManagement, ITenantQueries
    {
        /// <summary>
        /// Each call throws at the call itself rather than returning a faulted task. Awaited inside
        /// a try, both forms reach the same catch.
        /// </summary>
        public Task<bool> CanManage() => throw new InvalidOperationException("Server unreachable.");
        public Task CopyTenant(string sourceTenantCode, string newTenantCode, string newTenantName) => throw new InvalidOperationException("Server unreachable.");
        public Task<Tenant?> GetByCode(string tenantCode) => throw new InvalidOperationException("Server unreachable.");
        public Task<Tenant?> GetParentTenant(string tenantCode) => throw new InvalidOperationException("Server unreachable.");
        public Task<Tenant[]> GetActiveTenants() => throw new InvalidOperationException("Server unreachable.");
    }
}
