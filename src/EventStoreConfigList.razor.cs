/*
 * Shows a tenant's EventStore configurations in a card, with an inline form to add or edit one and
 * per-row Edit and Del buttons. The list is fetched after the first render and again when a parent
 * calls ReloadAsync, but only while TenantCode is non-empty. Add and Edit fill the form fields and
 * show the form. Save checks the required fields, sends an upsert command, hides the form and
 * re-queries the list. Delete asks the browser for confirmation, sends a delete command and
 * re-queries. Results appear in a dismissible alert, and successes are also passed to the parent
 * through Message.
 */
using TELTATRO.Common.Logging;
using TELTATRO.Common.OtherExtensions;
using TELTATRO.Common.Tenancy;
using TELTATRO.Tenancy.DataAccess.Commands;
using TELTATRO.Tenancy.DataAccess.Models;
using TELTATRO.Tenancy.DataAccess.Queries;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace TELTATRO.Tenancy.UI.Components
{
    /// <summary>
    /// The markup is built by hand in BuildRenderTree, so layout changes are made here and not in a
    /// .razor template.
    /// </summary>
    public class EventStoreConfigList : ComponentBase
    {
        [Inject] private IErrorLogger ErrorLogger { get; set; } = null!;
        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
        [Inject] private IEventStoreCommands EventStoreCommandClient { get; set; } = null!;
        [Inject] private IEventStoreQueries EventStoreQueryClient { get; set; } = null!;

        /// <summary>
        /// Identifies the tenant for every query and command; while it is empty, LoadEventStores
        /// fetches nothing.
        /// </summary>
        [Parameter] public string TenantCode { get; set; } = string.Empty;
        /// <summary>
        /// Receives only success texts from SaveEventStore and DeleteEventStore; errors stay in
        /// this component's own alert.
        /// </summary>
        [Parameter] public EventCallback<string> Message { get; set; }

        /// <summary>
        /// Null until the first successful load; both null and an empty array render the "No
        /// EventStore configurations." paragraph.
        /// </summary>
        private EventStoreConfiguration[]? eventStores;
        /// <summary>
        /// An empty value hides the alert, so clearing it is how the alert is dismissed.
        /// </summary>
        private string componentMessage = string.Empty;
        /// <summary>
        /// Chooses between the alert-danger and alert-success classes for the alert.
        /// </summary>
        private bool componentMessageIsError = false;

        // EventStore inline form
        private bool showEventStoreForm = false;
        /// <summary>
        /// Null means the form is in add mode; otherwise it holds the name of the row being edited,
        /// which locks the Name input and changes the heading to "Edit".
        /// </summary>
        private string? editingEventStoreName = null;
        private string esFormName = string.Empty;
        private string esFormType = string.Empty;
        private string esFormConnectionString = string.Empty;
        private string esFormTags = string.Empty;
        /// <summary>
        /// True while SaveEventStore awaits its calls; it disables the Save button and replaces its
        /// label with a spinner.
        /// </summary>
        private bool isSavingEventStore = false;

        /// <summary>
        /// The literal sequence numbers are what Blazor's diff uses to match output between
        /// renders, so each call site needs its own constant number; reuse an unused number when
        /// inserting elements rather than renumbering.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card mb-4");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "card-header d-flex justify-content-between align-items-center");
            builder.AddMarkupContent(4, "<h5 class=\"mb-0\">EventStore Configurations</h5>\n        ");
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "class", "btn btn-sm btn-outline-success");
            // Opens an empty form in add mode through StartAddEventStore.
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartAddEventStore));
            builder.AddContent(8, "+ Add");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(9, "\n    ");

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "card-body");

            if (!string.IsNullOrEmpty(componentMessage))
            {
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "alert " + (componentMessageIsError ? "alert-danger" : "alert-success") + " alert-dismissible");
                builder.AddAttribute(14, "role", "alert");
                builder.AddContent(15, componentMessage);
                builder.AddMarkupContent(16, "\n                ");
                builder.OpenElement(17, "button");
                builder.AddAttribute(18, "type", "button");
                builder.AddAttribute(19, "class", "close");
                // Clearing the message through an EventCallback triggers a re-render, which drops
                // the alert because the message is now empty.
                builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { componentMessage = string.Empty; }));
                builder.AddContent(21, "×");
                builder.CloseElement();
                builder.CloseElement();
            }

            if (showEventStoreForm)
            {
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "border rounded p-3 mb-3 bg-light");
                builder.OpenElement(24, "h6");
                builder.AddContent(25, editingEventStoreName != null ? "Edit" : "Add");
                builder.AddContent(26, " EventStore Configuration");
                builder.CloseElement();
                builder.AddMarkupContent(27, "\n                ");

                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "form-row");

                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "col-md-3");
                builder.AddMarkupContent(32, "<label class=\"form-label\">Name</label>\n                        ");
                builder.OpenElement(33, "input");
                builder.AddAttribute(34, "type", "text");
                builder.AddAttribute(35, "class", "form-control");
                // In edit mode the name cannot be changed, so a save writes the same name that
                // StartEditEventStore loaded.
                builder.AddAttribute(36, "readonly", editingEventStoreName != null);
                builder.AddAttribute(37, "value", BindConverter.FormatValue(esFormName));
                // The binder writes the field on the change event, not on every keystroke;
                // SetUpdatesAttributeName tells the renderer that this binding keeps the value
                // attribute up to date.
                builder.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => esFormName = value, esFormName));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(39, "\n                    ");

                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "col-md-2");
                builder.AddMarkupContent(42, "<label class=\"form-label\">Type</label>\n                        ");
                builder.OpenElement(43, "input");
                builder.AddAttribute(44, "type", "text");
                builder.AddAttribute(45, "class", "form-control");
                builder.AddAttribute(46, "value", BindConverter.FormatValue(esFormType));
                builder.AddAttribute(47, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => esFormType = value, esFormType));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(48, "\n                    ");

                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", "col-md-4");
                builder.AddMarkupContent(51, "<label class=\"form-label\">ConnectionString</label>\n                        ");
                builder.OpenElement(52, "input");
                builder.AddAttribute(53, "type", "text");
                builder.AddAttribute(54, "class", "form-control");
                builder.AddAttribute(55, "value", BindConverter.FormatValue(esFormConnectionString));
                builder.AddAttribute(56, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => esFormConnectionString = value, esFormConnectionString));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(57, "\n                    ");

                builder.OpenElement(58, "div");
                builder.AddAttribute(59, "class", "col-md-3");
                builder.AddMarkupContent(60, "<label class=\"form-label\">Tags (comma separated)</label>\n                        ");
                builder.OpenElement(61, "input");
                builder.AddAttribute(62, "type", "text");
                builder.AddAttribute(63, "class", "form-control");
                builder.AddAttribute(64, "value", BindConverter.FormatValue(esFormTags));
                builder.AddAttribute(65, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => esFormTags = value, esFormTags));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.AddMarkupContent(66, "\n                ");

                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "mt-2");
                builder.OpenElement(69, "button");
                builder.AddAttribute(70, "class", "btn btn-sm btn-primary");
                builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveEventStore));
                // Disabling the button while a save is running blocks a second submit of the same
                // form.
                builder.AddAttribute(72, "disabled", isSavingEventStore);
                if (isSavingEventStore)
                {
                    builder.AddMarkupContent(73, "<span class=\"spinner-border spinner-border-sm\"></span>");
                }
                else
                {
                    builder.AddContent(74, "Save");
                }
                builder.CloseElement();
                builder.AddMarkupContent(75, "\n                    ");
                builder.OpenElement(76, "button");
                builder.AddAttribute(77, "class", "btn btn-sm btn-secondary ml-1");
                builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEventStoreForm));
                builder.AddContent(79, "Cancel");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            // Also shown before the first load completes, because eventStores is still null at
            // that point.
            if (eventStores == null || !eventStores.Any())
            {
                builder.AddMarkupContent(80, "<p class=\"text-muted\">No EventStore configurations.</p>");
            }
            else
            {
                builder.OpenElement(81, "table");
                builder.AddAttribute(82, "class", "table table-sm table-bordered mb-0");
                builder.AddMarkupContent(83, "<thead><tr><th>Name</th><th>Type</th><th>ConnectionString</th><th>Tags</th><th style=\"width: 120px;\">Actions</th></tr></thead>\n                ");
                builder.OpenElement(84, "tbody");
                // Every row reuses the same sequence numbers and has no key, so rows are matched
                // to their previous render by position.
                foreach (var es in eventStores)
                {
                    builder.OpenElement(85, "tr");

                    builder.OpenElement(86, "td");
                    builder.AddContent(87, es.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(88, "\n                            ");

                    builder.OpenElement(89, "td");
                    builder.AddContent(90, es.Type);
                    builder.CloseElement();
                    builder.AddMarkupContent(91, "\n                            ");

                    builder.OpenElement(92, "td");
                    builder.AddAttribute(93, "class", "text-break small");
                    builder.AddContent(94, es.ConnectionString);
                    builder.CloseElement();
                    builder.AddMarkupContent(95, "\n                            ");

                    builder.OpenElement(96, "td");
                    builder.AddContent(97, es.Tags);
                    builder.CloseElement();
                    builder.AddMarkupContent(98, "\n                            ");

                    builder.OpenElement(99, "td");
                    builder.OpenElement(100, "button");
                    builder.AddAttribute(101, "class", "btn btn-sm btn-outline-primary");
                    // The foreach variable is a new variable on each iteration, so each row's
                    // lambda edits its own configuration.
                    builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartEditEventStore(es)));
                    builder.AddContent(103, "Edit");
                    builder.CloseElement();
                    builder.AddMarkupContent(104, "\n                                ");
                    builder.OpenElement(105, "button");
                    builder.AddAttribute(106, "class", "btn btn-sm btn-outline-danger ml-1");
                    // Only the name is passed; DeleteEventStore sends the name and TenantCode as
                    // the delete request.
                    builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteEventStore(es.Name)));
                    builder.AddContent(108, "Del");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Loading happens after the first render, so the first paint shows the empty-list text.
        /// StateHasChanged in the finally block is needed because OnAfterRenderAsync does not
        /// re-render on its own, and it must run after a success and after an error.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                try
                {
                    await LoadEventStores();
                }
                catch (Exception ex)
                {
                    SetComponentMessage(ex.GetBestRelevantMessage(true), true);
                    // The log entry is tagged with the operation name and the tenant code.
                    ErrorLogger.AddToErrorLog(ex, LogMetaData.Create("", "", new[] { "OnAfterRenderAsync: " + TenantCode }));
                }
                finally
                {
                    StateHasChanged();
                }
            }
        }

        /// <summary>
        /// Public so that a parent holding a reference to this component can refresh the list. A
        /// failure is shown in the alert and logged instead of being passed to the caller.
        /// </summary>
        public async Task ReloadAsync()
        {
            try
            {
                await LoadEventStores();
                StateHasChanged();
            }
            catch (Exception ex)
            {
                SetComponentMessage(ex.GetBestRelevantMessage(true), true);
                ErrorLogger.AddToErrorLog(ex, LogMetaData.Create("", "", new[] { "ReloadAsync: " + TenantCode }));
                StateHasChanged();
            }
        }

        private async Task LoadEventStores()
        {
            // With an empty TenantCode, eventStores keeps whatever value it already had.
            if (!string.IsNullOrEmpty(TenantCode))
            {
                eventStores = await EventStoreQueryClient.GetEventStores(TenantCode);
            }
        }

        private void SetComponentMessage(string? message, bool isError)
        {
            // A null message becomes empty, which hides the alert.
            componentMessage = message ?? string.Empty;
            componentMessageIsError = isError;
        }

        // ── EventStore management ──

        private void StartAddEventStore()
        {
            // Clearing the edit name puts the form in add mode; every field is reset, so nothing
            // is left over from an earlier edit.
            editingEventStoreName = null;
            esFormName = string.Empty;
            esFormType = string.Empty;
            esFormConnectionString = string.Empty;
            esFormTags = string.Empty;
            showEventStoreForm = true;
        }

        private void StartEditEventStore(EventStoreConfiguration es)
        {
            editingEventStoreName = es.Name;
            esFormName = es.Name;
            esFormType = es.Type;
            esFormConnectionString = es.ConnectionString;
            // Tags may be null on a stored configuration, and the text box needs a non-null
            // string.
            esFormTags = es.Tags ?? string.Empty;
            showEventStoreForm = true;
        }

        private void CancelEventStoreForm()
        {
            // Only hides the form. The field values stay, but the next Add or Edit overwrites all
            // of them.
            showEventStoreForm = false;
        }

        private async Task SaveEventStore()
        {
            // Tags are optional. On a failed check the form stays open with its input, and no
            // request is sent.
            if (string.IsNullOrWhiteSpace(esFormName) || string.IsNullOrWhiteSpace(esFormType) || string.IsNullOrWhiteSpace(esFormConnectionString))
            {
                SetComponentMessage("Name, Type, and ConnectionString are required for EventStore.", true);
                return;
            }

            // Set before the first await, so the render that happens when the handler yields
            // already shows the disabled button and spinner.
            isSavingEventStore = true;
            try
            {
                // Values are trimmed. Tags are split on commas, each entry is trimmed, and entries
                // that end up empty are dropped: "a, b,,c " becomes ["a","b","c"], and " , "
                // becomes an empty array.
                var request = new UpsertEventStoreConfigurationRequest
                {
                    TenantCode = TenantCode,
                    Name = esFormName.Trim(),
                    Type = esFormType.Trim(),
                    ConnectionString = esFormConnectionString.Trim(),
                    Tags = string.IsNullOrWhiteSpace(esFormTags)
                        ? Array.Empty<string>()
                        : esFormTags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                };

                await EventStoreCommandClient.UpsertEventStoreConfiguration(request);
                // The form is hidden only after the upsert succeeds; on an exception it stays open
                // with the entered values.
                showEventStoreForm = false;
                // Queries directly rather than through LoadEventStores, so TenantCode is not
                // checked for emptiness here.
                eventStores = await EventStoreQueryClient.GetEventStores(TenantCode);
                // Uses the untrimmed esFormName, so the message shows the name as typed.
                SetComponentMessage("EventStore '" + esFormName + "' saved.", false);
                // An exception from the parent's handler is caught below and replaces the success
                // alert with an error.
                await Message.InvokeAsync("EventStore '" + esFormName + "' saved.");
            }
            catch (Exception ex)
            {
                SetComponentMessage(ex.GetBestRelevantMessage(true), true);
                ErrorLogger.AddToErrorLog(ex, LogMetaData.Create("", "", new[] { $"{nameof(SaveEventStore)}: {TenantCode}/{esFormName}" }));
            }
            finally
            {
                // Runs on every outcome; the re-render after the handler finishes re-enables the
                // Save button.
                isSavingEventStore = false;
            }
        }

        private async Task DeleteEventStore(string name)
        {
            // Uses the browser's confirm dialog through JS interop; if the user cancels, nothing
            // changes and no message is shown.
            if (!await JSRuntime.InvokeAsync<bool>("confirm", "Delete EventStore configuration '" + name + "'?"))
                return;

            try
            {
                await EventStoreCommandClient.DeleteEventStoreConfiguration(new DeleteEventStoreConfigurationRequest
                {
                    TenantCode = TenantCode,
                    Name = name
                });
                // Re-queries the whole list rather than removing the row locally, so the table
                // matches the server after the delete.
                eventStores = await EventStoreQueryClient.GetEventStores(TenantCode);
                SetComponentMessage("EventStore '" + name + "' deleted.", false);
                await Message.InvokeAsync("EventStore '" + name + "' deleted.");
            }
            catch (Exception ex)
            {
                SetComponentMessage(ex.GetBestRelevantMessage(true), true);
                ErrorLogger.AddToErrorLog(ex, LogMetaData.Create("", "", new[] { $"{nameof(DeleteEventStore)}: {TenantCode}/{name}" }));
            }
        }
    }
}
