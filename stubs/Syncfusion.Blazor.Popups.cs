// Stand-in for the dialog package Syncfusion.Blazor.Popups, which no registry here serves and which
// needs a paid licence. SfDialog renders its ChildContent in a box of the given Width only while it
// is shown, and removes it when hidden, so the content is created afresh each time it opens.
// ShowCloseIcon is taken and not drawn: the components pass false.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Syncfusion.Blazor.Popups
{
    public class SfDialog : ComponentBase
    {
        private bool shown;

        /// <summary>
        /// Only the starting state: a parent's re-render does not close an open dialog.
        /// </summary>
        [Parameter] public bool Visible { get; set; } = true;
        [Parameter] public bool IsModal { get; set; }
        [Parameter] public bool ShowCloseIcon { get; set; }
        [Parameter] public string? Width { get; set; }
        [Parameter] public RenderFragment? ChildContent { get; set; }

        protected override void OnInitialized()
        {
            shown = Visible;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (!shown)
            {
                return;
            }

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "e-dialog");
            builder.AddAttribute(2, "role", "dialog");
            builder.AddAttribute(3, "aria-modal", IsModal);
            builder.AddAttribute(4, "style", $"width: {Width}");
            builder.AddContent(5, ChildContent);
            builder.CloseElement();
        }

        /// <summary>isFullScreen is taken and ignored.</summary>
        public Task ShowAsync(bool? isFullScreen = null)
        {
            return InvokeAsync(() => { shown = true; StateHasChanged(); });
        }

        public Task HideAsync()
        {
            return InvokeAsync(() => { shown = false; StateHasChanged(); });
        }
    }

    /// <summary>
    /// The dialog's header and content, rendered header above content.
    /// </summary>
    public class DialogTemplates : ComponentBase
    {
        [Parameter] public RenderFragment? Header { get; set; }
        [Parameter] public RenderFragment? Content { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "e-dlg-header");
            builder.AddContent(2, Header);
            builder.CloseElement();
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "e-dlg-content");
            builder.AddContent(5, Content);
            builder.CloseElement();
        }
    }
}
