/*
 * Renders a hand-built Blazor form that creates a tenant when Code is empty, or edits the tenant
 * whose code matches Code. On the first render it loads the active tenants once. That single list
 * fills the edit fields, supplies the current parent, and builds the parent choices, leaving out
 * the tenant itself and its whole subtree. A valid submit upserts the tenant data and then sets
 * the parent in a separate command, then raises Created (new tenants only) and Saved. Failures
 * appear in an alert, are logged, and are passed to Error.
 */
using System.Linq.Expressions;
using TELTATRO.Common.Logging;
using TELTATRO.Common.OtherExtensions;
using TELTATRO.Common.Tenancy;
using TELTATRO.Tenancy.DataAccess.Commands;
using TELTATRO.Tenancy.DataAccess.Models;
using TELTATRO.Tenancy.DataAccess.Queries;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;

namespace TELTATRO.Tenancy.UI.Components;

public class TenantEditor: ComponentBase
{
    /// <summary>
    /// True while HandleValidSubmit awaits its commands; it disables the submit button and switches
    /// its label to the progress text.
    /// </summary>
    private bool isSubmitting;
    /// <summary>
    /// True only during the first-render load; while set, the render shows a placeholder instead of
    /// the form.
    /// </summary>
    private bool isLoadingParents;
    /// <summary>
    /// The EditForm model, replaced with a new instance when an existing tenant loads, so the form
    /// binds to the loaded values.
    /// </summary>
    private UpsertTenantRequest tenantRequest = new();
    private string errorMessage = string.Empty;
    /// <summary>
    /// Held outside the request because the parent is saved through its own command; null or blank
    /// means no parent.
    /// </summary>
    private string? selectedParentCode;
    /// <summary>
    /// Options for the parent select; it stays empty until loading finishes, or if loading fails.
    /// </summary>
    private Tenant[] availableParents = Array.Empty<Tenant>();

    [Inject]
    private IErrorLogger ErrorLogger { get; set; } = default!;

    [Inject]
    private ITenantCommands TenantCommandClient { get; set; } = default!;

    [Inject]
    private ITenantQueries TenantQueryClient { get; set; } = default!;

    /// <summary>
    /// Null or empty means create mode; any other value means edit mode, which makes the tenant
    /// code field read-only and changes the button labels to Update.
    /// </summary>
    [Parameter]
    public string? Code { get; set; }

    [Parameter]
    public EventCallback Saved { get; set; }

    /// <summary>
    /// Receives the newly created tenant code; raised only in create mode.
    /// </summary>
    [Parameter]
    public EventCallback<string> Created { get; set; }

    /// <summary>
    /// Receives the same message that is shown in the alert.
    /// </summary>
    [Parameter]
    public EventCallback<string> Error { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!string.IsNullOrEmpty(errorMessage))
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "alert alert-danger");
            builder.AddAttribute(2, "role", "alert");
            builder.AddContent(3, errorMessage);
            builder.CloseElement();
        }

        // Because && binds tighter than ||, the placeholder shows whenever isLoadingParents is
        // set, in either mode.
        if (tenantRequest == null && !string.IsNullOrEmpty(Code) || isLoadingParents)
        {
            builder.AddMarkupContent(4, "<p>Loading...</p>");
            return;
        }

        // HandleValidSubmit runs only after the DataAnnotationsValidator below finds no errors on
        // tenantRequest.
        builder.OpenComponent<EditForm>(5);
        builder.AddComponentParameter(6, "Model", tenantRequest);
        builder.AddComponentParameter(7, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleValidSubmit));
        builder.AddAttribute(8, "ChildContent", (RenderFragment<EditContext>)(context => formBuilder =>
        {
            formBuilder.OpenComponent<DataAnnotationsValidator>(9);
            formBuilder.CloseComponent();
            formBuilder.OpenComponent<ValidationSummary>(11);
            formBuilder.CloseComponent();

            // Each text field uses ten sequence numbers from its base, so the bases step by 10
            // (13, 23 … 53 uses 53–62), and the select starts after them at 64. Only this field
            // passes a read-only flag; in create mode it is false.
            AddTextField(formBuilder, 13, "tenantCode", "Tenant Code", tenantRequest.TenantCode,
                value => tenantRequest.TenantCode = value!, () => tenantRequest.TenantCode, !string.IsNullOrEmpty(Code));
            AddTextField(formBuilder, 23, "name", "Name", tenantRequest.Name,
                value => tenantRequest.Name = value!, () => tenantRequest.Name);
            AddTextField(formBuilder, 33, "area", "Area", tenantRequest.Area,
                value => tenantRequest.Area = value!, () => tenantRequest.Area);
            AddTextField(formBuilder, 43, "domain", "Domain", tenantRequest.Domain,
                value => tenantRequest.Domain = value!, () => tenantRequest.Domain);
            AddTextField(formBuilder, 53, "license", "License", tenantRequest.License,
                value => tenantRequest.License = value!, () => tenantRequest.License);

            formBuilder.OpenElement(64, "div");
            formBuilder.AddAttribute(65, "class", "mb-3");
            formBuilder.AddMarkupContent(66, "<label for=\"parentSelect\" class=\"form-label\">Parent Tenant</label>\n            ");
            // Bound to selectedParentCode rather than to the model, so data-annotation validation
            // does not cover the parent choice.
            formBuilder.OpenComponent<InputSelect<string?>>(67);
            formBuilder.AddComponentParameter(68, "id", "parentSelect");
            formBuilder.AddComponentParameter(69, "class", "form-control");
            formBuilder.AddComponentParameter(70, "Value", selectedParentCode);
            formBuilder.AddComponentParameter(71, "ValueChanged", EventCallback.Factory.Create<string?>(this, value => selectedParentCode = value));
            formBuilder.AddComponentParameter(72, "ValueExpression", (Expression<Func<string?>>)(() => selectedParentCode));
            formBuilder.AddComponentParameter(73, "ChildContent", (RenderFragment)(optionsBuilder =>
            {
                // The None option has an empty value, which HandleValidSubmit sends as a null
                // parent.
                optionsBuilder.AddMarkupContent(74, "<option value>None</option>");
                foreach (var parent in availableParents)
                {
                    // Each option shows "code - name" and submits the code, for example "ACME -
                    // Acme Ltd" with value ACME.
                    optionsBuilder.OpenElement(75, "option");
                    optionsBuilder.AddAttribute(76, "value", parent.Code);
                    optionsBuilder.AddContent(77, parent.Code);
                    optionsBuilder.AddContent(78, " - ");
                    optionsBuilder.AddContent(79, parent.Name);
                    optionsBuilder.CloseElement();
                }
            }));
            formBuilder.CloseComponent();
            formBuilder.CloseElement();

            formBuilder.OpenElement(81, "button");
            formBuilder.AddAttribute(82, "type", "submit");
            formBuilder.AddAttribute(83, "class", "btn btn-primary");
            // Disabling the button while submitting blocks a second submit until the first one
            // finishes.
            formBuilder.AddAttribute(84, "disabled", isSubmitting);
            if (isSubmitting)
            {
                formBuilder.AddMarkupContent(85, "<span class=\"spinner-border spinner-border-sm\" role=\"status\" aria-hidden=\"true\"></span>");
                formBuilder.AddContent(86, string.IsNullOrEmpty(Code) ? "Creating..." : "Updating...");
            }
            else
            {
                formBuilder.AddContent(87, string.IsNullOrEmpty(Code) ? "Create Tenant" : "Update Tenant");
            }
            formBuilder.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits a div holding a label and an InputText, using sequence through sequence+9. The
    /// sequence+6 slot is used only when isReadOnly has a value, so fields without the flag get no
    /// readonly attribute. ValueChanged writes back through setValue, and valueExpression
    /// identifies the field for validation messages.
    /// </summary>
    private void AddTextField(RenderTreeBuilder builder, int sequence, string id, string label, string? value,
        Action<string?> setValue, Expression<Func<string?>> valueExpression, bool? isReadOnly = null)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "mb-3");
        builder.AddMarkupContent(sequence + 2, $"<label for=\"{id}\" class=\"form-label\">{label}</label>\n            ");
        builder.OpenComponent<InputText>(sequence + 3);
        builder.AddComponentParameter(sequence + 4, "id", id);
        builder.AddComponentParameter(sequence + 5, "class", "form-control");
        if (isReadOnly.HasValue)
        {
            builder.AddComponentParameter(sequence + 6, "readonly", isReadOnly.Value);
        }
        builder.AddComponentParameter(sequence + 7, "Value", value);
        builder.AddComponentParameter(sequence + 8, "ValueChanged", EventCallback.Factory.Create<string?>(this, setValue));
        builder.AddComponentParameter(sequence + 9, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Loading runs after the first render, which has already shown the form. The first
    /// StateHasChanged swaps in the placeholder before awaiting, and the finally block clears the
    /// flag and re-renders whether loading succeeded or failed.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try
            {
                isLoadingParents = true;
                StateHasChanged();

                // Get all tenants to find available parents
                var allTenants = await TenantQueryClient.GetActiveTenants();
                
                // All code comparisons here are case-insensitive, so a Code of "acme" finds tenant
                // "ACME".
                if (!string.IsNullOrEmpty(Code))
                {
                    // Load existing tenant data
                    var existingTenant = allTenants.FirstOrDefault(t => string.Equals(t.Code, Code, StringComparison.OrdinalIgnoreCase));
                    if (existingTenant != null)
                    {
                        tenantRequest = new UpsertTenantRequest
                        {
                            TenantCode = existingTenant.Code,
                            Name = existingTenant.Name,
                            Area = existingTenant.Area,
                            Domain = existingTenant.Domain,
                            License = existingTenant.License
                        };

                        // The parent comes from a separate query; a null result leaves the
                        // selection at None.
                        var parentTenant = await TenantQueryClient.GetParentTenant(existingTenant.Code);
                        selectedParentCode = parentTenant?.Code;
                    }
                    else
                    {
                        // The form still renders with the empty request, and the parent list is
                        // still built below.
                        errorMessage = "Tenant not found.";
                        if (Error.HasDelegate)
                        {
                            await Error.InvokeAsync(errorMessage);
                        }
                    }
                }

                // Filter out tenants that would create circular references
                availableParents = allTenants
                    .Where(t => !string.Equals(t.Code, Code, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(t => t.Code)
                    .ToArray();

                // If editing, also filter out descendants to prevent circular references
                if (!string.IsNullOrEmpty(Code))
                {
                    // Example: if A has child B and B has child C, editing A removes A (above), B
                    // and C from the list, so A cannot be placed under its own subtree.
                    var descendantCodes = GetAllDescendantCodes(allTenants, Code);
                    if (descendantCodes.Count > 0)
                    {
                        availableParents = availableParents
                            .Where(t => !descendantCodes.Contains(t.Code))
                            .ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers failures in either query; availableParents may stay empty, leaving only
                // None.
                errorMessage = ex.GetBestRelevantMessage(true);
                ErrorLogger.AddToErrorLog(ex, LogMetaData.Create("", "", nameof(OnAfterRenderAsync)));
                if (Error.HasDelegate)
                {
                    await Error.InvokeAsync(errorMessage);
                }
            }
            finally
            {
                isLoadingParents = false;
                StateHasChanged();
            }
        }
    }

    /// <summary>
    /// Returns an empty set when the tenant is not found or has no subtenants. The set ignores
    /// case, so the caller's Contains check matches codes regardless of case.
    /// </summary>
    private static HashSet<string> GetAllDescendantCodes(Tenant[] tenants, string tenantCode)
    {
        var descendants = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var tenant = tenants.FirstOrDefault(t => string.Equals(t.Code, tenantCode, StringComparison.OrdinalIgnoreCase));
        
        if (tenant?.SubtenantCodes != null && tenant.SubtenantCodes.Length > 0)
        {
            CollectDescendants(tenants, tenant.SubtenantCodes, descendants);
        }

        return descendants;
    }

    /// <summary>
    /// Walks the tree depth-first. Add returns false for a code already collected, so repeated
    /// codes or cycles in SubtenantCodes are not expanded twice. Child codes with no matching
    /// tenant are still added but have nothing to expand.
    /// </summary>
    private static void CollectDescendants(Tenant[] tenants, string[] directChildren, HashSet<string> descendants)
    {
        foreach (var childCode in directChildren)
        {
            if (descendants.Add(childCode))
            {
                var childTenant = tenants.FirstOrDefault(t => string.Equals(t.Code, childCode, StringComparison.OrdinalIgnoreCase));
                if (childTenant?.SubtenantCodes != null && childTenant.SubtenantCodes.Length > 0)
                {
                    CollectDescendants(tenants, childTenant.SubtenantCodes, descendants);
                }
            }
        }
    }

    /// <summary>
    /// The upsert runs first so the tenant exists before its parent link is set. If SetParentTenant
    /// throws, this method does not undo the upsert that already completed.
    /// </summary>
    private async Task HandleValidSubmit()
    {
        isSubmitting = true;
        errorMessage = string.Empty;
        try
        {
            await TenantCommandClient.UpsertTenant(tenantRequest);

            // Update parent relationship separately
            var tenantCode = tenantRequest.TenantCode;
            // An empty selection from None, or a blank code, is sent as null.
            var parentTenantCode = string.IsNullOrWhiteSpace(selectedParentCode) ? null : selectedParentCode;
            await TenantCommandClient.SetParentTenant(tenantCode, parentTenantCode);

            // Created fires only in create mode, while Saved fires after every successful save in
            // both modes.
            if (string.IsNullOrEmpty(Code) && Created.HasDelegate)
            {
                await Created.InvokeAsync(tenantCode);
            }

            await Saved.InvokeAsync();
        }
        catch (Exception ex)
        {
            errorMessage = ex.GetBestRelevantMessage(true);
            ErrorLogger.AddToErrorLog(ex, LogMetaData.Create("", "", $"{nameof(HandleValidSubmit)}: {tenantRequest.TenantCode}"));
            if (Error.HasDelegate)
            {
                await Error.InvokeAsync(errorMessage);
            }
        }
        finally
        {
            // Reset in finally so the button is enabled again after a failure too; the component
            // re-renders when this EventCallback-bound handler completes.
            isSubmitting = false;
        }
    }
}
