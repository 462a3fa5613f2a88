/*
 * Shows one tenant's details, or a create form when no Code is given, building its render tree by
 * hand instead of from markup. An error banner comes first, then one of the following: the create
 * form, a loading placeholder, or a card that switches between read-only rows and an inline
 * TenantEditor, followed by the data store and event store lists. Tenant data is fetched after the
 * first render through LoadTenantData, which sets the tenant, its inactive flag and its parent
 * code. The editor's Created, Saved and Error callbacks update this state and reload it. Failures
 * are logged and their message is put in the banner.
 */
using TELTATRO.Common;
using TELTATRO.Common.Logging;
using TELTATRO.Common.OtherExtensions;
using TELTATRO.Common.Repositories.Exceptions;
using TELTATRO.Common.Tenancy;
using TELTATRO.Tenancy.DataAccess.Queries;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.Tenancy.UI.Components;

public class TenantDetailView : ComponentBase
{
    [Parameter]
    public string? Code { get; set; }

    [Parameter]
    public EventCallback<TenantCreatedArgs> TenantCreated { get; set; }

    [Parameter]
    public bool HideEventStores { get; set; }

    [Parameter]
    public string? DefaultDataStoreType { get; set; }

    /// <summary>
    /// An empty value means no banner is shown. Load failures, editor errors and the handlers below
    /// all write to it.
    /// </summary>
    private string errorMessage = string.Empty;

    [Inject]
    private IErrorLogger ErrorLogger { get; set; } = null!;

    [Inject]
    private ITenantQueries TenantQueryClient { get; set; } = null!;

    /// <summary>
    /// Stays null until LoadTenantData finds the tenant. Until then the render shows a placeholder.
    /// </summary>
    private Tenant? tenant;
    private string? parentCode;
    /// <summary>
    /// Only updated when a tenant is found, so a failed lookup keeps the previous value.
    /// </summary>
    private bool tenantIsInactive;

    /// <summary>
    /// Flipped by the header button and reset by OnTenantSaved.
    /// </summary>
    private bool editingTenant;
    /// <summary>
    /// Once set, the create form is replaced by the detail card, even though IsCreateMode is also
    /// false by then.
    /// </summary>
    private bool createCompleted;

    // References
    private DataStoreConfigList? dataStoreConfigListRef;
    private EventStoreConfigList? eventStoreConfigListRef;

    /// <summary>
    /// True for both null and empty Code. It becomes false after HandleTenantCreated assigns the
    /// new code.
    /// </summary>
    private bool IsCreateMode => string.IsNullOrEmpty(Code);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Rendered ahead of every branch, so errors appear above the create form, the placeholder
        // and the details alike.
        if (!string.IsNullOrEmpty(errorMessage))
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "alert alert-danger");
            builder.AddAttribute(2, "role", "alert");
            builder.AddContent(3, errorMessage);
            builder.CloseElement();
        }

        if (IsCreateMode && !createCompleted)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "card mb-4");
            builder.AddMarkupContent(6, "<div class=\"card-header\"><h5 class=\"mb-0\">Tenant Information</h5></div>");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "card-body");
            builder.OpenComponent<TenantEditor>(9);
            // In create mode both Created and Saved are wired. If the editor fires both, the
            // tenant is loaded twice.
            builder.AddComponentParameter(10, "Created", EventCallback.Factory.Create<string>(this, HandleTenantCreated));
            builder.AddComponentParameter(11, "Saved", EventCallback.Factory.Create(this, OnTenantSaved));
            builder.AddComponentParameter(12, "Error", EventCallback.Factory.Create<string>(this, OnTenantEditorError));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // Shown while a code is set but the tenant is not loaded yet.
        if (tenant is null && !IsCreateMode)
        {
            builder.AddMarkupContent(13, "<p>Loading...</p>");
            return;
        }

        // Only reached after a create whose reload left tenant null. Then nothing but the banner
        // renders.
        if (tenant is null)
        {
            return;
        }

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "card mb-4");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "card-header d-flex justify-content-between align-items-center");
        builder.AddMarkupContent(18, "<h5 class=\"mb-0\">Tenant Information</h5>");
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "class", "btn btn-sm btn-outline-primary");
        // A callback built with this component as receiver re-renders it after the toggle, which
        // swaps the button text and the card body.
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { editingTenant = !editingTenant; }));
        builder.AddContent(22, editingTenant ? "Cancel" : "Edit");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "card-body");
        if (editingTenant)
        {
            builder.OpenComponent<TenantEditor>(26);
            builder.AddComponentParameter(27, "Code", Code);
            builder.AddComponentParameter(28, "Saved", EventCallback.Factory.Create(this, OnTenantSaved));
            builder.AddComponentParameter(29, "Error", EventCallback.Factory.Create<string>(this, OnTenantEditorError));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(30, "dl");
            builder.AddAttribute(31, "class", "row mb-0");
            // Each row takes four sequence numbers, sequence to sequence+3, so calls are spaced by
            // five. For example, Code uses 32–35 and Name starts at 37.
            AddDetailRow(builder, 32, "Code", tenant.Code);
            AddDetailRow(builder, 37, "Name", tenant.Name);
            AddDetailRow(builder, 42, "Area", tenant.Area);
            AddDetailRow(builder, 47, "Domain", tenant.Domain);
            AddDetailRow(builder, 52, "Parent", parentCode ?? "None");
            AddDetailRow(builder, 57, "License", tenant.License);
            AddDetailRow(builder, 62, "Active", tenant.IsActive ? "Yes" : "No");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Inactive tenants get a warning and return early, so neither config list is created or
        // captured.
        if (tenantIsInactive)
        {
            builder.AddMarkupContent(66, "<div class=\"alert alert-warning mt-3\"><h5>Inactive Tenant</h5>\n            <p>This tenant is inactive. DataStore and EventStore configurations are not available.</p></div>");
            return;
        }

        builder.OpenComponent<DataStoreConfigList>(67);
        builder.AddComponentParameter(68, "TenantCode", Code);
        builder.AddComponentParameter(69, "DefaultType", DefaultDataStoreType);
        // Re-captured whenever the component instance is created.
        builder.AddComponentReferenceCapture(70, value => dataStoreConfigListRef = (DataStoreConfigList)value);
        builder.CloseComponent();

        if (!HideEventStores)
        {
            builder.OpenComponent<EventStoreConfigList>(71);
            builder.AddComponentParameter(72, "TenantCode", Code);
            builder.AddComponentReferenceCapture(73, value => eventStoreConfigListRef = (EventStoreConfigList)value);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// The label goes in as raw markup, so it must be trusted HTML. Only literals are passed here.
    /// The value goes through AddContent, which the renderer HTML-encodes.
    /// </summary>
    private static void AddDetailRow(RenderTreeBuilder builder, int sequence, string label, object? value)
    {
        builder.AddMarkupContent(sequence, $"<dt class=\"col-sm-3\">{label}</dt>");
        builder.OpenElement(sequence + 1, "dd");
        builder.AddAttribute(sequence + 2, "class", "col-sm-9");
        builder.AddContent(sequence + 3, value);
        builder.CloseElement();
    }

    /// <summary>
    /// Loading runs after the first render, so the placeholder is visible during the queries.
    /// Blazor does not re-render after this method on its own, so the finally block calls
    /// StateHasChanged to show the data or the error. In create mode it just re-renders once.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try
            {
                if (!string.IsNullOrEmpty(Code))
                {
                    await LoadTenantData();
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.GetBestRelevantMessage(true);
                ErrorLogger.AddToErrorLog(ex, LogMetaData.Create("", "", new[] { "OnAfterRenderAsync" }));
            }
            finally
            {
                StateHasChanged();
            }
        }
    }

    /// <summary>
    /// Requires a non-empty Code. The two queries run one after the other, and the parent is only
    /// looked up for an existing tenant. Exceptions are not caught here and reach the calling
    /// handler.
    /// </summary>
    private async Task LoadTenantData()
    {
        tenant = await TenantQueryClient.GetByCode(Code!);
        if (tenant is not null)
        {
            tenantIsInactive = !tenant.IsActive;

            var parentTenant = await TenantQueryClient.GetParentTenant(Code!);

            parentCode = parentTenant?.Code;
        }
        else
        {
            // Clears the parent code so a missing tenant does not show an earlier tenant's parent.
            parentCode = null;
        }
    }

    private async Task HandleTenantCreated(string newTenantCode)
    {
        try
        {
            // A banner from an earlier failed attempt is cleared.
            errorMessage = string.Empty;
            // Assigning Code turns IsCreateMode off, so the detail card and config lists use the
            // new tenant.
            Code = newTenantCode;
            createCompleted = true;

            // Reload the tenant data so the detail view can show config sections
            await LoadTenantData();

            if (TenantCreated.HasDelegate)
            {
                // If the reload found no tenant, the throw is caught below and shown as the
                // banner, and the parent is not notified.
                var args = new TenantCreatedArgs
                {
                    Tenant = tenant ?? throw new InvalidOperationException("Tenant data was not loaded after creation.")
                };
                // Awaited so that a failure in the parent's handler is also caught and shown here.
                await TenantCreated.InvokeAsync(args);
            }
        }
        catch (Exception ex)
        {
            errorMessage = ex.GetBestRelevantMessage(true);
            ErrorLogger.AddToErrorLog(ex, LogMetaData.Create("", "", new[] { $"HandleTenantCreated: {newTenantCode}" }));
        }
    }

    private async Task OnTenantSaved()
    {
        try
        {
            // The editor is closed before reloading, so the refreshed read-only rows show even if
            // the reload fails and the banner appears.
            // An edit's save clears an earlier banner. In create mode HandleTenantCreated has
            // already cleared it, and may have set a new one.
            if (editingTenant)
            {
                errorMessage = string.Empty;
            }
            editingTenant = false;
            // The component re-renders when this callback completes, whether the reload succeeded
            // or failed.
            await LoadTenantData();
        }
        catch (Exception ex)
        {
            errorMessage = ex.GetBestRelevantMessage(true);
            ErrorLogger.AddToErrorLog(ex, LogMetaData.Create("", "", new[] { $"OnTenantSaved: {Code}" }));
        }
    }

    /// <summary>
    /// The editor's message replaces any current banner. No logging happens here.
    /// </summary>
    private void OnTenantEditorError(string error)
    {
        errorMessage = error;
    }
}
