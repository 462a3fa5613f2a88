/*
 * Opens TenantDetailView inside a modal Syncfusion dialog, either to create a new tenant or to
 * view an existing one. A parent calls Show with a tenant code, or with none to enter create mode;
 * Show resets the state and opens the dialog, and Hide closes it. The header title and the Code
 * passed to the view both come from ResolvedCode, so once the view reports a created tenant, the
 * dialog switches from create mode to showing that tenant. The back link only raises Close and
 * does not hide the dialog itself.
 */
using TELTATRO.Common.Logging;
using TELTATRO.Common.OtherExtensions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Popups;

namespace TELTATRO.Tenancy.UI.Components
{
    public class TenantDetailModal : ComponentBase
    {
        [Inject]
        private IErrorLogger ErrorLogger { get; set; } = null!;

        /// <summary>
        /// Assigned by the reference capture during the first render, so Show and Hide work only
        /// after this component has rendered.
        /// </summary>
        private SfDialog DialogRef = null!;

        /// <summary>
        /// Hide EventStore management in the tenant detail view.
        /// </summary>
        [Parameter] public bool HideEventStores { get; set; }

        /// <summary>
        /// Default DataStore type passed to the tenant detail view.
        /// </summary>
        [Parameter] public string? DefaultDataStoreType { get; set; }

        /// <summary>
        /// Fired when a tenant is successfully created.
        /// </summary>
        [Parameter] public EventCallback<TenantCreatedArgs> TenantCreated { get; set; }

        /// <summary>
        /// Fired when the user closes the modal via the back action.
        /// </summary>
        [Parameter] public EventCallback Close { get; set; }

        /// <summary>
        /// Set by Show; null or empty selects create mode.
        /// </summary>
        private string? _currentTenantCode;
        /// <summary>
        /// Set when the view reports a new tenant, and cleared by every Show so that a new opening
        /// starts from the code passed in.
        /// </summary>
        private string? _createdTenantCode;

        /// <summary>
        /// A created code takes precedence: after Show(null) and the creation of "T1", this yields
        /// "T1".
        /// </summary>
        private string? ResolvedCode => _createdTenantCode ?? _currentTenantCode;
        /// <summary>
        /// True only when no tenant has been created and no code was passed; after Show("A") it is
        /// false, and the header reads "Tenant A".
        /// </summary>
        private bool IsCreateMode => _createdTenantCode == null && string.IsNullOrEmpty(_currentTenantCode);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<SfDialog>(0);
            // Starts hidden; the dialog is opened only through ShowAsync in Show.
            builder.AddComponentParameter(1, "Visible", false);
            builder.AddComponentParameter(2, "IsModal", true);
            builder.AddComponentParameter(3, "ShowCloseIcon", false);
            builder.AddComponentParameter(4, "Width", "950px");
            // The fragments run at render time, so the header and Code always reflect the current
            // field values.
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(dialogContent =>
            {
                dialogContent.OpenComponent<DialogTemplates>(6);
                dialogContent.AddAttribute(7, "Header", (RenderFragment)(header =>
                {
                    header.OpenElement(8, "div");
                    header.AddAttribute(9, "class", "d-flex align-items-center");
                    header.OpenElement(10, "a");
                    header.AddAttribute(11, "href", "javascript:void(0)");
                    header.AddAttribute(12, "class", "btn btn-link p-0 border-right rounded-0 p-3");
                    header.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClose));
                    header.AddContent(14, "← Back to list");
                    header.CloseElement();
                    header.AddMarkupContent(15, "\n                ");
                    header.OpenElement(16, "h5");
                    header.AddAttribute(17, "class", "mb-0 p-3");
                    header.AddContent(18, IsCreateMode ? "Create New Tenant" : "Tenant " + ResolvedCode);
                    header.CloseElement();
                    header.CloseElement();
                }));
                dialogContent.AddAttribute(19, "Content", (RenderFragment)(content =>
                {
                    content.OpenComponent<TenantDetailView>(20);
                    content.AddComponentParameter(21, "Code", ResolvedCode);
                    // Routes creation through HandleTenantCreated, which records the new code
                    // before notifying the parent.
                    content.AddComponentParameter(22, "TenantCreated", EventCallback.Factory.Create<TenantCreatedArgs>(this, HandleTenantCreated));
                    content.AddComponentParameter(23, "HideEventStores", HideEventStores);
                    content.AddComponentParameter(24, "DefaultDataStoreType", DefaultDataStoreType);
                    content.CloseComponent();
                }));
                dialogContent.CloseComponent();
            }));
            builder.AddComponentReferenceCapture(25, value => DialogRef = (SfDialog)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Open the modal. Pass null/empty tenantCode for create mode.
        /// </summary>
        public async Task Show(string? tenantCode = null)
        {
            _currentTenantCode = tenantCode;
            _createdTenantCode = null;
            // Queues a render so the title and the view's Code reflect the new tenant code when
            // the dialog opens.
            StateHasChanged();
            await DialogRef.ShowAsync(true);
        }

        /// <summary>
        /// Close the modal programmatically.
        /// </summary>
        public async Task Hide()
        {
            await DialogRef.HideAsync();
        }

        private async Task HandleClose()
        {
            // Without a Close handler, the back link does nothing and the dialog stays open.
            if (Close.HasDelegate)
                await Close.InvokeAsync();
        }

        private async Task HandleTenantCreated(TenantCreatedArgs args)
        {
            try
            {
                // Recorded before the parent is notified, so the next render shows the new tenant
                // even if the parent's handler fails.
                _createdTenantCode = args.Tenant.Code;
                if (TenantCreated.HasDelegate)
                    await TenantCreated.InvokeAsync(args);
            }
            catch (Exception ex)
            {
                // A failure in the parent's handler is only logged; the user sees no message about
                // it.
                ErrorLogger.AddToErrorLog(ex, LogMetaData.Create("", "", new[] { "HandleTenantCreated: " + args.Tenant.Code }));
            }
        }
    }
}
