/*
 * Blazor component that lists active tenants in a table ordered by their parent-child hierarchy,
 * with actions to create, view, copy and deactivate tenants. After the first render it checks
 * whether management is allowed, loads the active tenants, and builds a child-to-parent map.
 * GetFullPath walks that map to produce paths such as "Root->Child->Own", which are used both for
 * sorting and for the Code column. Creating and viewing go through a captured TenantDetailModal,
 * and copying goes through a captured CopyTenantDialog. After the detail modal closes, a copy
 * completes or a deactivation runs, the tenant array is reloaded and the map is rebuilt. Failures
 * are logged and shown in a dismissible alert.
 */
using TELTATRO.Common.Logging;
using TELTATRO.Common.OtherExtensions;
using TELTATRO.Tenancy.DataAccess.Commands;
using TELTATRO.Tenancy.DataAccess.Queries;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TELTATRO.Tenancy.UI.Components
{
    public class TenantList : ComponentBase
    {
        /// <summary>
        /// Starts true, so the first render shows only the loading text. OnAfterRenderAsync clears
        /// it in its finally block whether or not loading succeeded.
        /// </summary>
        private bool isLoading = true;
        private bool canManage;
        private TELTATRO.Common.Tenancy.Tenant[] tenants;
        /// <summary>
        /// Holds the codes of tenants whose deactivation is in progress, compared
        /// case-insensitively. Each row checks this set to disable its Deactivate button and show a
        /// spinner.
        /// </summary>
        private HashSet<string> deactivatingTenantCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string errorMessage = string.Empty;
        private string successMessage = string.Empty;
        /// <summary>
        /// Both dialog references are filled by reference capture at the end of BuildRenderTree,
        /// and they stay null until that part of the tree has rendered. Every handler that opens or
        /// hides a dialog therefore checks for null first and does nothing if it is null.
        /// </summary>
        private TenantDetailModal tenantDetailModalRef;
        private CopyTenantDialog copyTenantDialogRef;
        /// <summary>
        /// Maps each subtenant code to the code of the tenant whose SubtenantCodes lists it. Keys
        /// use the default case-sensitive comparer. If two tenants list the same child, the one
        /// later in the array wins.
        /// </summary>
        private Dictionary<string, string> _parentMap = new();

        [Inject] private IErrorLogger ErrorLogger { get; set; }
        [Inject] private IJSRuntime JSRuntime { get; set; }
        [Inject] private ITenantManagement TenantManagement { get; set; }
        [Inject] private ITenantCommands TenantCommandClient { get; set; }
        [Inject] private ITenantQueries TenantQueryClient { get; set; }
        [Parameter] public EventCallback<TenantCreatedArgs> TenantCreated { get; set; }
        [Parameter] public EventCallback<TenantDeactivatedArgs> TenantDeactivated { get; set; }
        /// <summary>
        /// When true, the EventStores column is left out of both the header and the rows, and the
        /// detail modal receives HideEventStores.
        /// </summary>
        [Parameter] public bool TurnOffEventStoresConfiguration { get; set; }

        /// <summary>
        /// Default datastore type key to pre-select in the tenant detail modal.
        /// </summary>
        [Parameter] public string DefaultDataStoreType { get; set; }

        /// <summary>
        /// Sorts by the full ancestor path so that each child follows its parent. For example, if
        /// tenant A lists B as a subtenant, the keys are "A" and "A-&gt;B", which sort A first and
        /// then B. The comparison is the default string comparer, and a null array yields an empty
        /// sequence.
        /// </summary>
        private IEnumerable<TELTATRO.Common.Tenancy.Tenant> filteredTenants => tenants?.OrderBy(t => GetFullPath(t.Code)) ?? Enumerable.Empty<TELTATRO.Common.Tenancy.Tenant>();

        /// <summary>
        /// The branches are checked in priority order: the initial loading text, then the
        /// not-supported warning, then the tenants-loading text. Only past those early returns do
        /// the alerts, create button, table and both dialogs render.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (isLoading)
            {
                builder.AddMarkupContent(0, "<p>Loading...</p>");
                return;
            }

            // A failed first load falls through to the error alert below instead.
            if (!canManage && string.IsNullOrEmpty(errorMessage))
            {
                builder.AddMarkupContent(1, "<div class=\"alert alert-warning mt-3\"><h4>Not Supported</h4>\n        <p>Tenant management is not supported for the current TenantRepositoryConfiguration.</p></div>");
                return;
            }

            // Reached when management is allowed but no tenant array has been set and no error is
            // stored.
            if (tenants == null && string.IsNullOrEmpty(errorMessage))
            {
                builder.AddMarkupContent(2, "<p>Loading tenants...</p>");
                return;
            }

            // Clicking the close button only clears the message. Because the callback is bound to
            // this component, the component re-renders after the click.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "alert alert-danger alert-dismissible");
                builder.AddAttribute(5, "role", "alert");
                builder.AddContent(6, errorMessage);
                builder.AddMarkupContent(7, "\n            ");
                builder.OpenElement(8, "button");
                builder.AddAttribute(9, "type", "button");
                builder.AddAttribute(10, "class", "close");
                builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { errorMessage = string.Empty; }));
                builder.AddContent(12, "×");
                builder.CloseElement();
                builder.CloseElement();
            }

            if (!string.IsNullOrEmpty(successMessage))
            {
                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "alert alert-success alert-dismissible");
                builder.AddAttribute(15, "role", "alert");
                builder.AddContent(16, successMessage);
                builder.AddMarkupContent(17, "\n            ");
                builder.OpenElement(18, "button");
                builder.AddAttribute(19, "type", "button");
                builder.AddAttribute(20, "class", "close");
                builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { successMessage = string.Empty; }));
                builder.AddContent(22, "×");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "d-flex justify-content-between align-items-center mb-2");
            builder.OpenElement(25, "div");
            builder.OpenElement(26, "button");
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateModal));
            builder.AddAttribute(28, "class", "btn btn-primary");
            builder.AddContent(29, "Create New Tenant");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "table-responsive");
            builder.OpenElement(32, "table");
            builder.AddAttribute(33, "class", "table table-striped table-hover");
            builder.OpenElement(34, "thead");
            builder.OpenElement(35, "tr");
            builder.AddMarkupContent(36, "<th>Code</th>\n                    ");
            builder.AddMarkupContent(37, "<th>Name</th>\n                    ");
            builder.AddMarkupContent(38, "<th>Area</th>\n                    ");
            builder.AddMarkupContent(39, "<th>Domain</th>\n                    ");
            builder.AddMarkupContent(40, "<th>License</th>\n                    ");
            builder.AddMarkupContent(41, "<th>DataStores</th>");
            // The header cell and each row's EventStores cell test the same flag, so the column
            // counts stay aligned.
            if (!TurnOffEventStoresConfiguration)
            {
                builder.AddMarkupContent(42, "<th>EventStores</th>");
            }
            builder.AddMarkupContent(43, "<th style=\"min-width: 220px;\">Actions</th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(44, "\n            ");

            builder.OpenElement(45, "tbody");
            foreach (var tenant in filteredTenants)
            {
                builder.OpenElement(46, "tr");

                // For example, the path "A->B->C" splits into ["A","B","C"]. A and B render as
                // plain spans, each followed by "->", and C becomes the clickable link. A root
                // tenant yields one part, so no spans are rendered.
                string[] pathParts = GetFullPath(tenant.Code).Split("->", StringSplitOptions.None);
                string ownCode = pathParts[pathParts.Length - 1];

                builder.OpenElement(47, "td");
                for (int i = 0; i < pathParts.Length - 1; i++)
                {
                    builder.OpenElement(48, "span");
                    builder.AddAttribute(49, "style", "white-space: nowrap;");
                    builder.AddContent(50, pathParts[i]);
                    builder.AddMarkupContent(51, "->");
                    builder.CloseElement();
                }
                builder.OpenElement(52, "a");
                builder.AddAttribute(53, "href", "javascript:void(0)");
                builder.AddAttribute(54, "class", "text-primary");
                builder.AddAttribute(55, "style", "white-space: nowrap; text-decoration: underline");
                // The lambda captures the per-iteration tenant variable, so each link opens the
                // detail modal for its own row's code.
                builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDetailsModal(tenant.Code)));
                builder.AddContent(57, ownCode);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(58, "\n                        ");

                builder.OpenElement(59, "td");
                builder.AddContent(60, tenant.Name);
                builder.CloseElement();
                builder.AddMarkupContent(61, "\n                        ");

                builder.OpenElement(62, "td");
                builder.AddContent(63, tenant.Area);
                builder.CloseElement();
                builder.AddMarkupContent(64, "\n                        ");

                builder.OpenElement(65, "td");
                builder.AddContent(66, tenant.Domain);
                builder.CloseElement();
                builder.AddMarkupContent(67, "\n                        ");

                builder.OpenElement(68, "td");
                builder.AddContent(69, tenant.License);
                builder.CloseElement();
                builder.AddMarkupContent(70, "\n                        ");

                builder.OpenElement(71, "td");
                builder.AddAttribute(72, "class", "text-muted small");
                builder.AddContent(73, FormatConfigNames(tenant.DataStoreConfigurations));
                builder.CloseElement();

                if (!TurnOffEventStoresConfiguration)
                {
                    builder.OpenElement(74, "td");
                    builder.AddAttribute(75, "class", "text-muted small");
                    builder.AddContent(76, FormatConfigNames(tenant.EventStoreConfigurations));
                    builder.CloseElement();
                }

                builder.OpenElement(77, "td");
                // Stops clicks on the actions cell from propagating to enclosing elements.
                builder.AddEventStopPropagationAttribute(78, "onclick", true);
                builder.OpenElement(79, "button");
                builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenCopyDialog(tenant)));
                builder.AddAttribute(81, "class", "btn btn-sm btn-outline-info");
                builder.AddAttribute(82, "title", "Copy Tenant to...");
                builder.AddContent(83, "Copy");
                builder.CloseElement();

                // Only active tenants get a Deactivate button. While the tenant's code is in
                // deactivatingTenantCodes, the button is disabled and shows a spinner.
                if (tenant.IsActive)
                {
                    bool isDeactivating = deactivatingTenantCodes.Contains(tenant.Code);
                    builder.OpenElement(84, "button");
                    builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeactivateTenant(tenant.Code)));
                    builder.AddAttribute(86, "class", "btn btn-sm btn-outline-danger ml-1");
                    builder.AddAttribute(87, "disabled", isDeactivating);
                    if (isDeactivating)
                    {
                        builder.AddMarkupContent(88, "<span class=\"spinner-border spinner-border-sm\" role=\"status\" aria-hidden=\"true\"></span>");
                        builder.AddContent(89, "Deactivating...");
                    }
                    else
                    {
                        builder.AddContent(90, "Deactivate");
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Both dialogs are rendered after the table on every render that gets past the early
            // returns. Their captured references are what the Show and Hide calls below use.
            builder.OpenComponent<CopyTenantDialog>(91);
            builder.AddComponentParameter(92, "Cancel", EventCallback.Factory.Create(this, HandleCopyCancel));
            builder.AddComponentParameter(93, "CopyCompleted", EventCallback.Factory.Create<string>(this, HandleCopyCompleted));
            builder.AddComponentReferenceCapture(94, value => copyTenantDialogRef = (CopyTenantDialog)value);
            builder.CloseComponent();

            builder.OpenComponent<TenantDetailModal>(95);
            builder.AddComponentParameter(96, "Close", EventCallback.Factory.Create(this, CloseDetailsModal));
            builder.AddComponentParameter(97, "TenantCreated", EventCallback.Factory.Create<TenantCreatedArgs>(this, HandleTenantCreated));
            builder.AddComponentParameter(98, "HideEventStores", TurnOffEventStoresConfiguration);
            builder.AddComponentParameter(99, "DefaultDataStoreType", DefaultDataStoreType);
            builder.AddComponentReferenceCapture(100, value => tenantDetailModalRef = (TenantDetailModal)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Data loads only on the first render. CanManage is awaited first, and tenants are queried
        /// only when management is allowed; otherwise tenants stays null and the not-supported
        /// branch renders. The finally block calls StateHasChanged because nothing else re-renders
        /// the component after this method completes.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                try
                {
                    canManage = await TenantManagement.CanManage();
                    if (canManage)
                    {
                        tenants = await TenantQueryClient.GetActiveTenants();
                        RebuildParentMap();
                    }
                }
                catch (Exception exc)
                {
                    // If CanManage throws, canManage stays false, but because errorMessage is now
                    // set, BuildRenderTree skips the not-supported warning.
                    errorMessage = exc.GetBestRelevantMessage();
                    ErrorLogger.AddToErrorLog(exc, TELTATRO.Common.Logging.LogMetaData.Create("", "", "OnAfterRenderAsync"));
                }
                finally
                {
                    isLoading = false;
                    StateHasChanged();
                }
            }
        }

        /// <summary>
        /// Opens the detail modal for an existing tenant code. OpenCreateModal below passes null
        /// instead of a code.
        /// </summary>
        private async Task OpenDetailsModal(string tenantCode)
        {
            if (tenantDetailModalRef != null)
            {
                await tenantDetailModalRef.Show(tenantCode);
            }
        }


        private async Task OpenCreateModal()
        {
            if (tenantDetailModalRef != null)
            {
                await tenantDetailModalRef.Show(null);
            }
        }

        /// <summary>
        /// Bound to the modal's Close callback. It hides the modal, then reloads the active tenants
        /// and rebuilds the parent map. If Hide throws, the reload is skipped and the error is
        /// shown instead.
        /// </summary>
        private async Task CloseDetailsModal()
        {
            try
            {
                if (tenantDetailModalRef != null)
                {
                    await tenantDetailModalRef.Hide();
                }
                tenants = await TenantQueryClient.GetActiveTenants();
                RebuildParentMap();
            }
            catch (Exception ex)
            {
                errorMessage = ex.GetBestRelevantMessage();
                ErrorLogger.AddToErrorLog(ex, TELTATRO.Common.Logging.LogMetaData.Create("", "", "CloseDetailsModal"));
            }
        }
        /// <summary>
        /// Walks child-to-parent links upward, inserting each parent at the front. For example,
        /// with the map {C→B, B→A} and code "C", parts grows from [C] to [B,C] to [A,B,C], and the
        /// method returns "A-&gt;B-&gt;C". A code with no parent returns itself unchanged.
        /// </summary>
        private string GetFullPath(string code)
        {
            List<string> parts = new List<string> { code };
            string current = code;
            while (_parentMap.TryGetValue(current, out string parent))
            {
                parts.Insert(0, parent);
                current = parent;
            }
            return string.Join("->", parts);
        }

        private void RebuildParentMap()
        {
            // The map is cleared first, so links from tenants no longer in the array do not
            // remain. It must be rebuilt after every assignment to tenants, before the next render
            // sorts the rows.
            _parentMap.Clear();

            if (tenants == null)
            {
                return;
            }

            foreach (var tenant in tenants)
            {
                if (tenant.SubtenantCodes == null)
                {
                    continue;
                }

                foreach (var child in tenant.SubtenantCodes)
                {
                    _parentMap[child] = tenant.Code;
                }
            }
        }

        /// <summary>
        /// Joins the dictionary keys in enumeration order; for example, keys "Sql" and "Blob" give
        /// "Sql, Blob". A null or empty dictionary gives "(none)".
        /// </summary>
        private string FormatConfigNames<T>(IDictionary<string, T> configs)
        {
            if (configs == null || !configs.Any())
            {
                return "(none)";
            }
            return string.Join(", ", configs.Keys);
        }
        /// <summary>
        /// Asks for confirmation through the browser's confirm function over JS interop. Cancelling
        /// returns before any state changes.
        /// </summary>
        private async Task DeactivateTenant(string tenantCode)
        {
            bool confirmed = await JSRuntime.InvokeAsync<bool>(
                "confirm",
                $"Are you sure you want to deactivate tenant '{tenantCode}'?");

            if (!confirmed)
            {
                return;
            }

            // The code is added and the component re-rendered before the command is awaited, so
            // the spinner shows while the deactivation runs.
            deactivatingTenantCodes.Add(tenantCode);
            StateHasChanged();

            try
            {
                await TenantCommandClient.DeactivateTenant(tenantCode);
                tenants = await TenantQueryClient.GetActiveTenants();
                RebuildParentMap();
                if (TenantDeactivated.HasDelegate)
                {
                    // The parent is notified only after both the command and the reload succeed.
                    // If either throws, no event is raised.
                    await TenantDeactivated.InvokeAsync(new TenantDeactivatedArgs { TenantCode = tenantCode });
                }
            }
            catch (Exception exc)
            {
                errorMessage = exc.GetBestRelevantMessage();
                ErrorLogger.AddToErrorLog(exc, TELTATRO.Common.Logging.LogMetaData.Create("", "", $"DeactivateTenant: {tenantCode}"));
            }
            finally
            {
                // Runs on success and on failure, so the button never stays stuck in the
                // deactivating state.
                deactivatingTenantCodes.Remove(tenantCode);
                StateHasChanged();
            }
        }

        private async Task OpenCopyDialog(TELTATRO.Common.Tenancy.Tenant tenant)
        {
            if (copyTenantDialogRef != null)
            {
                await copyTenantDialogRef.Show(tenant);
            }
        }

        private async Task HandleCopyCancel()
        {
            if (copyTenantDialogRef != null)
            {
                await copyTenantDialogRef.Hide();
            }
        }

        /// <summary>
        /// Bound to the copy dialog's CopyCompleted callback, which passes the new tenant's code.
        /// </summary>
        private async Task HandleCopyCompleted(string newTenantCode)
        {
            try
            {
                if (copyTenantDialogRef != null)
                {
                    await copyTenantDialogRef.Hide();
                }

                // Set before the reload, so if the reload fails, the success and error alerts both
                // show.
                successMessage = $"Tenant '{newTenantCode}' created as a copy.";
                tenants = await TenantQueryClient.GetActiveTenants();
                RebuildParentMap();

                if (TenantCreated.HasDelegate)
                {
                    // Looks up the new tenant by exact, case-sensitive code among the reloaded
                    // active tenants. If no match is found, TenantCreated is not raised.
                    var createdTenant = tenants?.FirstOrDefault(t => t.Code == newTenantCode);
                    if (createdTenant != null)
                    {
                        await TenantCreated.InvokeAsync(new TenantCreatedArgs { Tenant = createdTenant });
                    }
                }
            }
            catch (Exception exc)
            {
                errorMessage = exc.GetBestRelevantMessage();
                ErrorLogger.AddToErrorLog(exc, TELTATRO.Common.Logging.LogMetaData.Create(
                    "", "", $"HandleCopyCompleted: {newTenantCode}"));
            }
        }

        /// <summary>
        /// Forwards the detail modal's TenantCreated event to this component's parent unchanged.
        /// This handler does not reload the list.
        /// </summary>
        private async Task HandleTenantCreated(TenantCreatedArgs args)
        {
            if (TenantCreated.HasDelegate)
            {
                await TenantCreated.InvokeAsync(args);
            }
        }
    }
}
