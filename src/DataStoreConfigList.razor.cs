/*
 * Lists a tenant's data store configurations and lets the user add, edit and delete them. The list
 * is fetched after the first render through IDataStoreQueries. It is fetched again after each
 * successful save or delete, or when a parent calls ReloadAsync. One form serves both adding and
 * editing: StartAddDataStore and StartEditDataStore fill the ds-prefixed fields and open it, and
 * SaveDataStore sends them as an upsert. Results and errors go to componentMessage, successes are
 * also raised through the Message callback, and exceptions are logged.
 */
using TELTATRO.Common.Logging;
using TELTATRO.Common.OtherExtensions;
using TELTATRO.Common.Tenancy;
using TELTATRO.Tenancy.DataAccess.Commands;
using TELTATRO.Tenancy.DataAccess.Models;
using TELTATRO.Tenancy.DataAccess.Queries;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace TELTATRO.Tenancy.UI.Components
{
    public partial class DataStoreConfigList
    {
        #region CONST & DATA

        /// <summary>
        /// Stays null until a load succeeds with a non-empty TenantCode.
        /// </summary>
        DataStoreConfiguration[]? dataStores;
        string componentMessage = string.Empty;
        bool componentMessageIsError;

        // DataStore edit state
        bool showDataStoreForm;
        string? editingDataStoreName; // null = adding new
        string dsFormName = string.Empty;
        string dsFormType = string.Empty;
        string dsFormConnectionString = string.Empty;
        /// <summary>
        /// Holds the comma-separated tags as typed; SaveDataStore splits them into an array.
        /// </summary>
        string dsFormTags = string.Empty;
        bool isSavingDataStore;

        #endregion

        #region PARAM

        [Parameter]
        public string TenantCode { get; set; } = string.Empty;

        [Parameter]
        public EventCallback<string> Message { get; set; }

        /// <summary>Default DataStoreType when adding new configs. "SQL" for SQL Server, "MySQL" for MySQL.</summary>
        [Parameter]
        public string? DefaultType { get; set; }

        #endregion

        #region PROPERTY

        [Inject]
        IErrorLogger ErrorLogger { get; set; } = null!;

        [Inject]
        IJSRuntime JSRuntime { get; set; } = null!;

        [Inject]
        IDataStoreCommands DataStoreCommandClient { get; set; } = null!;

        [Inject]
        IDataStoreQueries DataStoreQueryClient { get; set; } = null!;

        #endregion

        #region INIT
        /// <summary>
        /// Loading runs after the first render. Changes made in OnAfterRenderAsync do not trigger a
        /// re-render on their own, so the StateHasChanged in finally is needed to show either the
        /// list or the error message.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                try
                {
                    await LoadDataStores();
                }
                catch (Exception exception)
                {
                    SetComponentMessage(exception.GetBestRelevantMessage(true), true);
                    ErrorLogger.AddToErrorLog(exception, LogMetaData.Create("", "", $"{nameof(OnAfterRenderAsync)}: {TenantCode}"));
                }
                finally
                {
                    StateHasChanged();
                }
            }
        }

        /// <summary>Reloads the DataStore configurations of the tenant.</summary>
        public async Task ReloadAsync()
        {
            // Each path calls StateHasChanged itself, because a call from a parent is not an event
            // of this component and brings no automatic re-render.
            try
            {
                await LoadDataStores();
                StateHasChanged();
            }
            catch (Exception exception)
            {
                SetComponentMessage(exception.GetBestRelevantMessage(true), true);
                ErrorLogger.AddToErrorLog(exception, LogMetaData.Create("", "", $"{nameof(ReloadAsync)}: {TenantCode}"));
                StateHasChanged();
            }
        }

        private async Task LoadDataStores()
        {
            // With an empty TenantCode nothing is fetched, and dataStores keeps its previous
            // value.
            if (!string.IsNullOrEmpty(TenantCode))
            {
                dataStores = await DataStoreQueryClient.GetDataStores(TenantCode);
            }
        }

        #endregion

        #region METHOD

        private void SetComponentMessage(string message, bool isError)
        {
            componentMessage = message;
            componentMessageIsError = isError;
        }

        private void StartAddDataStore()
        {
            editingDataStoreName = null;
            dsFormName = string.Empty;
            // A null DefaultType leaves the type empty, and SaveDataStore rejects an empty type
            // until the user fills it in.
            dsFormType = DefaultType ?? string.Empty;
            dsFormConnectionString = string.Empty;
            dsFormTags = string.Empty;
            showDataStoreForm = true;
        }

        private void StartEditDataStore(DataStoreConfiguration ds)
        {
            editingDataStoreName = ds.Name;
            dsFormName = ds.Name;
            // Configurations for which IsMsSQL is true are shown with the type "SQL"; others keep
            // their stored Type.
            dsFormType = ds.IsMsSQL() ? "SQL" : ds.Type;
            dsFormConnectionString = ds.ConnectionString;
            dsFormTags = ds.Tags ?? string.Empty;
            showDataStoreForm = true;
        }

        private void CancelDataStoreForm()
        {
            showDataStoreForm = false;
        }

        private async Task SaveDataStore()
        {
            // A failed check leaves the form open and the entered values untouched.
            if (string.IsNullOrWhiteSpace(dsFormName) || string.IsNullOrWhiteSpace(dsFormType) || string.IsNullOrWhiteSpace(dsFormConnectionString))
            {
                SetComponentMessage("Name, Type, and ConnectionString are required for DataStore.", true);
                return;
            }

            isSavingDataStore = true;

            try
            {
                // Name, Type and ConnectionString are trimmed. Tags are split on commas, with
                // blanks dropped and each entry trimmed, so " a, b,,c " becomes ["a", "b", "c"],
                // and an empty field becomes an empty array.
                var request = new UpsertDataStoreConfigurationRequest
                {
                    TenantCode = TenantCode,
                    Name = dsFormName.Trim(),
                    Type = dsFormType.Trim(),
                    ConnectionString = dsFormConnectionString.Trim(),
                    Tags = string.IsNullOrWhiteSpace(dsFormTags)
                        ? Array.Empty<string>()
                        : dsFormTags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                };

                // The same upsert serves both new and edited configurations.
                await DataStoreCommandClient.UpsertDataStoreConfiguration(request);

                // The form closes only after the upsert has returned; if the upsert throws, the
                // form stays open for a retry.
                showDataStoreForm = false;
                // Refetched directly, without the TenantCode check that LoadDataStores makes.
                dataStores = await DataStoreQueryClient.GetDataStores(TenantCode);
                SetComponentMessage($"DataStore '{dsFormName}' saved.", false);
                await Message.InvokeAsync($"DataStore '{dsFormName}' saved.");
            }
            catch (Exception exception)
            {
                SetComponentMessage(exception.GetBestRelevantMessage(true), true);
                ErrorLogger.AddToErrorLog(exception, LogMetaData.Create("", "", $"{nameof(SaveDataStore)}: {TenantCode}/{dsFormName}"));
            }
            finally
            {
                isSavingDataStore = false;
            }
        }

        private async Task DeleteDataStore(string name)
        {
            // Uses the browser's confirm prompt; declining returns without a message and without
            // calling the command client.
            if (!await JSRuntime.InvokeAsync<bool>("confirm", $"Delete DataStore configuration '{name}'?"))
            {
                return;
            }

            try
            {
                await DataStoreCommandClient.DeleteDataStoreConfiguration(new DeleteDataStoreConfigurationRequest { TenantCode = TenantCode, Name = name });
                // Refreshed only after the delete call returns, so a failed delete leaves the list
                // as it was.
                dataStores = await DataStoreQueryClient.GetDataStores(TenantCode);
                SetComponentMessage($"DataStore '{name}' deleted.", false);
                await Message.InvokeAsync($"DataStore '{name}' deleted.");
            }
            catch (Exception exception)
            {
                SetComponentMessage(exception.GetBestRelevantMessage(true), true);
                ErrorLogger.AddToErrorLog(exception, LogMetaData.Create("", "", $"{nameof(DeleteDataStore)}: {TenantCode}/{name}"));
            }
        }

        #endregion
    }
}
