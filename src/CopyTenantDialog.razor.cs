/*
 * Runs a dialog that copies an existing tenant under a new code and name. A parent calls Show with
 * the source tenant, which clears the form and opens the dialog. ExecuteCopy checks the entered
 * values and calls TenantManagement.CopyTenant with trimmed values, then reports the new code
 * through CopyCompleted. Failures stay in the dialog as copyErrorMessage and are logged, and
 * cancelling clears the form and raises Cancel.
 */
using TELTATRO.Common.Logging;
using TELTATRO.Common.OtherExtensions;
using TELTATRO.Common.Tenancy;
using TELTATRO.Tenancy.DataAccess.Commands;
using Microsoft.AspNetCore.Components;
using Syncfusion.Blazor.Popups;

namespace TELTATRO.Tenancy.UI.Components
{
    public partial class CopyTenantDialog
    {
        #region CONST & DATA

        string copyNewCode = string.Empty;
        string copyNewName = string.Empty;
        string copyErrorMessage = string.Empty;
        /// <summary>
        /// True while CopyTenant is awaited; it is cleared both in ExecuteCopy's finally block and
        /// by ResetState.
        /// </summary>
        bool isCopying;
        SfDialog? DialogRef;

        #endregion

        #region PARAM

        [Parameter]
        public EventCallback Cancel { get; set; }

        [Parameter]
        public EventCallback<string> CopyCompleted { get; set; }

        #endregion

        #region PROPERTY

        [Inject]
        IErrorLogger ErrorLogger { get; set; } = null!;

        [Inject]
        ITenantManagement TenantManagement { get; set; } = null!;

        private Tenant? SourceTenant { get; set; }

        #endregion

        #region METHOD

        public async Task Show(Tenant sourceTenant)
        {
            // Clearing the form before assigning the source and re-rendering keeps the dialog from
            // opening with values left over from an earlier copy.
            ResetState();
            SourceTenant = sourceTenant;
            StateHasChanged();
            await DialogRef!.ShowAsync();
        }

        public async Task Hide()
        {
            await DialogRef!.HideAsync();
        }

        private async Task HandleCancel()
        {
            ResetState();
            await Cancel.InvokeAsync();
        }

        private async Task ExecuteCopy()
        {
            copyErrorMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(copyNewCode) || string.IsNullOrWhiteSpace(copyNewName))
            {
                copyErrorMessage = "Both Tenant Code and Name are required.";
                return;
            }

            isCopying = true;

            try
            {
                // SourceTenant is set only by Show, so this assumes Show ran before the copy was
                // started.
                await TenantManagement.CopyTenant(SourceTenant!.Code, copyNewCode.Trim(), copyNewName.Trim());
                // This is captured before ResetState empties copyNewCode, so for input "  ABC "
                // both CopyTenant and CopyCompleted receive "ABC".
                var newCode = copyNewCode.Trim();
                ResetState();
                await CopyCompleted.InvokeAsync(newCode);
            }
            catch (Exception exception)
            {
                copyErrorMessage = exception.GetBestRelevantMessage(true);
                ErrorLogger.AddToErrorLog(exception, LogMetaData.Create("", "", $"{nameof(ExecuteCopy)}: {SourceTenant?.Code} -> {copyNewCode}"));
            }
            finally
            {
                isCopying = false;
            }
        }

        private void ResetState()
        {
            copyNewCode = string.Empty;
            copyNewName = string.Empty;
            copyErrorMessage = string.Empty;
            isCopying = false;
        }

        #endregion
    }
}
