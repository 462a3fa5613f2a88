/*
 * Each test seeds the shared store through the context's helpers and renders TenantList. It then
 * clicks and types through the rendered markup the way a user would, and checks both the markup
 * and the store. RenderList's handlers copy every TenantCreated and TenantDeactivated event into
 * the two lists, so a test can also count the events its clicks raised. xUnit builds a new
 * instance for each test, so both lists start empty and hold only that test's events.
 */
using Bunit;
using TELTATRO.Tenancy.UI.Components;
using Xunit;

namespace Tests;

/// <summary>One test a job, each driven from TenantList through its rendered buttons and fields.</summary>
public class JobTests : TenancyTestContext
{
    /// <summary>
    /// Filled only by the TenantCreated handler that RenderList passes, so Assert.Single here
    /// proves the component raised the event exactly once.
    /// </summary>
    private readonly List<TenantCreatedArgs> created = new();
    private readonly List<TenantDeactivatedArgs> deactivated = new();

    /// <summary>
    /// Only the two event callbacks are set. Every other TenantList parameter keeps its default, so
    /// event stores stay on and the list uses the component's own default data store type.
    /// </summary>
    private IRenderedComponent<TenantList> RenderList()
    {
        return Render<TenantList>(parameters => parameters
            .Add(list => list.TenantCreated, (TenantCreatedArgs args) => created.Add(args))
            .Add(list => list.TenantDeactivated, (TenantDeactivatedArgs args) => deactivated.Add(args)));
    }

    /// <summary>
    /// Matches on the link text, not on the row's first cell. A subtenant's cell reads "A-&gt;B"
    /// while its link reads "B", so OpenDetail(cut, "B") still finds it. If no link matches, First
    /// throws and the test fails at this step.
    /// </summary>
    private static void OpenDetail(IRenderedComponent<TenantList> cut, string code)
    {
        cut.FindAll("tbody a").First(link => link.TextContent == code).Click();
    }

    [Fact]
    public async Task Browse_ShowsTenantsAsATreeWithTheirDataStores()
    {
        // The tenants are seeded in the order C, B, A. The expected order A, A->B, C therefore
        // checks that rows are ordered by the tree and by code, not by when they were added. It
        // also checks that a child comes right after its parent, labelled with the parent's path.
        await AddTenant("C", "Gamma");
        await AddTenant("B", "Beta");
        await AddTenant("A", "Alpha");
        await Store.SetParentTenant("B", "A");
        await AddDataStore("A", "Main", "SQL");

        var rows = RenderList().FindAll("tbody tr");

        Assert.Equal(new[] { "A", "A->B", "C" }, rows.Select(row => Cells(row)[0]));
        Assert.Equal("B", rows[1].QuerySelector("a")!.TextContent);
        // Column 5 lists the data store names, or "(none)" when there are none. B shows "(none)"
        // although its parent A has "Main", so a parent's stores are not shown on its children's
        // rows.
        Assert.Equal(new[] { "Main", "(none)", "(none)" }, rows.Select(row => Cells(row)[5]));
    }

    [Fact]
    public async Task Create_StoresTheTenantUnderItsParentAndRaisesTenantCreated()
    {
        await AddTenant("A", "Alpha");
        var cut = RenderList();

        Button(cut.Find("div"), "Create New Tenant").Click();
        Field(cut.Find("form"), "Tenant Code").Change("NEW");
        Field(cut.Find("form"), "Name").Change("Newcomer");
        Field(cut.Find("form"), "Parent Tenant").Change("A");
        // The submit label tells which mode the shared editor form is in. The Edit test expects
        // "Update Tenant" for the same button.
        Assert.Equal("Create Tenant", cut.Find("form button[type=submit]").TextContent);
        cut.Find("form").Submit();

        // Read back through the store, not the markup, so the test proves that both the upsert and
        // the SetParentTenant call reached the client.
        Assert.Equal("Newcomer", (await Store.GetByCode("NEW"))!.Name);
        Assert.Equal("A", (await Store.GetParentTenant("NEW"))!.Code);
        Assert.Equal("NEW", Assert.Single(created).Tenant.Code);
        // After creating, the detail heading is expected to name the new tenant, so the view moves
        // on to the tenant just stored.
        Assert.Equal("Tenant NEW", cut.Find("h5.p-3").TextContent);
    }

    [Fact]
    public async Task View_ShowsTheTenantsDetails()
    {
        await AddTenant("A", "Alpha");
        await AddTenant("B", "Beta", parentCode: "A");
        var cut = RenderList();

        OpenDetail(cut, "B");

        var labels = cut.FindAll("dt").Select(dt => dt.TextContent);
        var values = cut.FindAll("dd").Select(dd => dd.TextContent);
        Assert.Equal(new[] { "Code", "Name", "Area", "Domain", "Parent", "License", "Active" }, labels);
        // Only the code, name and parent are passed to AddTenant, so these values also pin down
        // what AddTenant fills in from the code: "Area B", "B.test" and "L-B". "Yes" is the Active
        // flag of a tenant that was never deactivated.
        Assert.Equal(new[] { "B", "Beta", "Area B", "B.test", "A", "L-B", "Yes" }, values);
    }

    [Fact]
    public async Task Edit_SavesTheNewName()
    {
        await AddTenant("A", "Alpha");
        var cut = RenderList();
        OpenDetail(cut, "A");

        // Scoped to the Tenant Information card because the configuration cards in the same detail
        // view carry their own Edit buttons, as the DataStores test shows.
        Button(Card(cut, "Tenant Information"), "Edit").Click();
        Field(cut.Find("form"), "Name").Change("Alpha Renamed");
        Assert.Equal("Update Tenant", cut.Find("form button[type=submit]").TextContent);
        cut.Find("form").Submit();

        // Checked in both places: the detail's values must refresh after saving, and the store
        // must hold the new name.
        Assert.Contains("Alpha Renamed", cut.FindAll("dd").Select(dd => dd.TextContent));
        Assert.Equal("Alpha Renamed", (await Store.GetByCode("A"))!.Name);
    }

    [Fact]
    public async Task DataStores_AddEditAndDelete()
    {
        await AddTenant("A", "Alpha");
        var cut = RenderList();
        OpenDetail(cut, "A");

        Button(Card(cut, "DataStore Configurations"), "+ Add").Click();
        Field(Card(cut, "DataStore Configurations"), "Name").Change("Main");
        Field(Card(cut, "DataStore Configurations"), "Type").Change("MySQL");
        Field(Card(cut, "DataStore Configurations"), "ConnectionString").Change("cs1");
        // Worked case: " a, ,b " is split at commas, trimmed, and the blank entry is dropped,
        // which gives ["a","b"]. The store joins that array back into "a,b", the value both
        // asserts below expect.
        Field(Card(cut, "DataStore Configurations"), "Tags (comma separated)").Change(" a, ,b ");
        Button(Card(cut, "DataStore Configurations"), "Save").Click();

        // Only the first four cells are compared (name, type, connection string, tags). "MySQL"
        // stays as typed, unlike "SQL", which the list shows as "MsSQL".
        Assert.Equal(new[] { "Main", "MySQL", "cs1", "a,b" }, Cells(Card(cut, "DataStore Configurations").QuerySelector("tbody tr")!).Take(4));
        Assert.Equal("a,b", Assert.Single(await Store.GetDataStores("A")).Tags);

        // Only the connection string changes and the name stays "Main". The save is therefore an
        // upsert on the same name, and Assert.Single confirms that no second configuration was
        // added.
        Button(Card(cut, "DataStore Configurations"), "Edit").Click();
        Field(Card(cut, "DataStore Configurations"), "ConnectionString").Change("cs2");
        Button(Card(cut, "DataStore Configurations"), "Save").Click();
        Assert.Equal("cs2", Assert.Single(await Store.GetDataStores("A")).ConnectionString);

        // Set before the Del click, whose confirmation it answers. With a false answer nothing is
        // deleted, as RuleTests checks.
        AnswerConfirm(true);
        Button(Card(cut, "DataStore Configurations"), "Del").Click();
        Assert.Empty(await Store.GetDataStores("A"));
        Assert.Contains("No DataStore configurations.", Card(cut, "DataStore Configurations").TextContent);
    }

    [Fact]
    public async Task EventStores_AddEditAndDelete()
    {
        await AddTenant("A", "Alpha");
        var cut = RenderList();
        OpenDetail(cut, "A");

        Button(Card(cut, "EventStore Configurations"), "+ Add").Click();
        Field(Card(cut, "EventStore Configurations"), "Name").Change("Events");
        Field(Card(cut, "EventStore Configurations"), "Type").Change("Kafka");
        Field(Card(cut, "EventStore Configurations"), "ConnectionString").Change("k1");
        Button(Card(cut, "EventStore Configurations"), "Save").Click();
        // No tags were typed, so the empty array is stored as an empty joined string and the
        // fourth cell is "".
        Assert.Equal(new[] { "Events", "Kafka", "k1", "" }, Cells(Card(cut, "EventStore Configurations").QuerySelector("tbody tr")!).Take(4));

        Button(Card(cut, "EventStore Configurations"), "Edit").Click();
        Field(Card(cut, "EventStore Configurations"), "ConnectionString").Change("k2");
        Button(Card(cut, "EventStore Configurations"), "Save").Click();
        Assert.Equal("k2", Assert.Single(await Store.GetEventStores("A")).ConnectionString);

        AnswerConfirm(true);
        Button(Card(cut, "EventStore Configurations"), "Del").Click();
        Assert.Empty(await Store.GetEventStores("A"));
        Assert.Contains("No EventStore configurations.", Card(cut, "EventStore Configurations").TextContent);
    }

    [Fact]
    public async Task Copy_AddsTheCopyWithTheSourcesConfigurations()
    {
        await AddTenant("A", "Alpha");
        await AddDataStore("A", "Main", "SQL");
        await AddEventStore("A", "Events");
        var cut = RenderList();

        // A is the only tenant, so the first body row is A's. The dialog is found by its e-dialog
        // class, which exists in the markup only while the dialog is shown.
        Button(cut.Find("tbody tr"), "Copy").Click();
        Field(cut.Find(".e-dialog"), "New Tenant Code").Change("A2");
        Field(cut.Find(".e-dialog"), "New Tenant Name").Change("Alpha Two");
        Button(cut.Find(".e-dialog"), "Copy Tenant").Click();

        Assert.Contains("Tenant 'A2' created as a copy.", cut.Find(".alert-success").TextContent);
        // Both links are expected, so the list reloads after the copy and the copy is an active
        // tenant.
        Assert.Equal(new[] { "A", "A2" }, cut.FindAll("tbody a").Select(link => link.TextContent));
        var copy = (await Store.GetByCode("A2"))!;
        Assert.Equal("Alpha Two", copy.Name);
        // The copy carries the source's configuration names, checked by key only.
        Assert.Equal(new[] { "Main" }, copy.DataStoreConfigurations.Keys);
        Assert.Equal(new[] { "Events" }, copy.EventStoreConfigurations.Keys);
        // Copying raises TenantCreated too, once, with the new code.
        Assert.Equal("A2", Assert.Single(created).Tenant.Code);
    }

    [Fact]
    public async Task Deactivate_RemovesTheRowAndRaisesTenantDeactivated()
    {
        await AddTenant("A", "Alpha");
        await AddTenant("B", "Beta");
        var cut = RenderList();

        AnswerConfirm(true);
        // Row 1 is B's, after A's. Declining the confirmation would leave both rows, as RuleTests
        // checks.
        Button(cut.FindAll("tbody tr")[1], "Deactivate").Click();

        // B's row is gone while B still exists in the store as inactive, so the list shows only
        // active tenants.
        Assert.Equal(new[] { "A" }, cut.FindAll("tbody a").Select(link => link.TextContent));
        Assert.False((await Store.GetByCode("B"))!.IsActive);
        Assert.Equal("B", Assert.Single(deactivated).TenantCode);
    }
}
