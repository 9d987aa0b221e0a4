/*
 * Drives a license card from LicenseService. Each command calls the service, rereads its current
 * status and passes it to Apply, which recomputes the bound text and flags; completed operations
 * then invoke the onChanged callback. Deactivate and reset use a two-click pattern: the first
 * click sets its Confirm flag, swaps the button label and returns without calling the service or
 * the callback, and the second click does the work. Arming reset disarms deactivate, and
 * activation clears both pending confirmations before calling the service.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ShopQuote.Core.Licensing;

namespace ShopQuote.ViewModels
{
    /// <summary>License card: activate and deactivate this PC.</summary>
    public partial class LicenseViewModel : ViewModelBase
    {
        private readonly LicenseService _license;
        private readonly Action _onChanged;

        public LicenseViewModel(LicenseService license, Action onChanged)
        {
            _license = license;
            _onChanged = onChanged;
            // Renders the starting state with no message, so HasStatus starts false.
            Apply(license.Current());
        }

        [ObservableProperty]
        private string _licenseKey = "";

        [ObservableProperty]
        private string _headline = "";

        [ObservableProperty]
        private string _detail = "";

        [ObservableProperty]
        private string _statusMessage = "";

        [ObservableProperty]
        private bool _statusIsError;

        [ObservableProperty]
        private bool _hasStatus;

        [ObservableProperty]
        private bool _canActivate;

        [ObservableProperty]
        private bool _canDeactivate;

        [ObservableProperty]
        private bool _confirmDeactivate;

        [ObservableProperty]
        private bool _confirmReset;

        // Text that the button is currently using.
        [ObservableProperty]
        private string _deactivateLabel = "Deactivate this PC";

        // Text that the button is currently using.
        [ObservableProperty]
        private string _resetLabel = "Reset this PC";

        [RelayCommand]
        private async Task ActivateAsync()
        {
            // Drops any armed deactivate or reset so an activation attempt never leaves a
            // confirmation pending.
            ConfirmDeactivate = false;
            ConfirmReset = false;

            var error = await _license.ActivateAsync(LicenseKey);
            // Status is reread after the await whether or not activation failed, so the headline
            // and the enabled buttons reflect whatever state the service ended in.
            var status = _license.Current();

            if (error == null)
            {
                // The typed key is cleared only on success, so after an error the user can correct
                // it in place.
                LicenseKey = "";
                Apply(status, "This PC is activated. Quoting keeps working offline.");
            }
            else
            {
                Apply(status, error, isError: true);
            }

            _onChanged();
        }

        [RelayCommand]
        private async Task DeactivateAsync()
        {
            // First click only arms the confirmation and explains what deactivation does; no
            // service call happens until the second click.
            if (!ConfirmDeactivate)
            {
                ConfirmDeactivate = true;
                ConfirmReset = false;
                DeactivateLabel = "Confirm deactivate";
                Apply(_license.Current(),
                    "Deactivate frees this seat so the key can be used on another PC.");
                return;
            }

            var error = await _license.DeactivateAsync();
            ConfirmDeactivate = false;
            DeactivateLabel = "Deactivate this PC";
            var status = _license.Current();

            // A non-null error becomes the red status text; null means success and shows the
            // confirmation message instead.
            Apply(status, error ?? "This PC is deactivated. The seat is free.", isError: error != null);
            _onChanged();
        }

        [RelayCommand]
        private async Task ResetAsync()
        {
            // First click only arms the warning. Second click clears local data.
            if (!ConfirmReset)
            {
                ConfirmReset = true;
                ConfirmDeactivate = false;
                DeactivateLabel = "Deactivate this PC";
                ResetLabel = "Confirm reset";
                Apply(_license.Current(),
                    "Reset clears the license stored on this PC. The trial clock stays. " +
                    "The seat is freed when the license server can be reached.");
                return;
            }

            // Unlike activation and deactivation, no error value is read here, so the cleared
            // message follows whenever the call completes without throwing.
            await _license.ResetThisPcAsync();
            ConfirmReset = false;
            ResetLabel = "Reset this PC";
            Apply(_license.Current(), "The license on this PC was cleared.");
            _onChanged();
        }

        /// <summary>
        /// Central refresh used by every path. HasStatus is false for a null or whitespace message.
        /// CanActivate and CanDeactivate are complements, so exactly one is true. When the PC is
        /// not licensed, an armed deactivate confirmation is dropped and its label restored.
        /// </summary>
        private void Apply(LicenseStatus status, string? message = null, bool isError = false)
        {
            StatusMessage = message ?? "";
            StatusIsError = isError;
            HasStatus = !string.IsNullOrWhiteSpace(message);
            CanDeactivate = status.Phase == LicensePhase.Licensed;
            CanActivate = status.Phase != LicensePhase.Licensed;
            if (!CanDeactivate)
            {
                ConfirmDeactivate = false;
                DeactivateLabel = "Deactivate this PC";
            }

            // TrialDaysLeft 1 gives "Trial · 1 day left" and 5 gives "Trial · 5 days left"; any
            // phase other than Trial or Licensed falls to "Trial ended".
            Headline = status.Phase switch
            {
                LicensePhase.Trial when status.TrialDaysLeft == 1 => $"Trial · 1 day left",
                LicensePhase.Trial => $"Trial · {status.TrialDaysLeft} days left",
                LicensePhase.Licensed when status.CheckOverdue => "License check needed",
                LicensePhase.Licensed => "Licensed on this PC",
                _ => "Trial ended"
            };

            // The overdue-check arm comes before the plain Licensed arm, so an overdue check
            // replaces the key-hint text even though the phase is still Licensed.
            Detail = status.Phase switch
            {
                LicensePhase.Licensed when status.CheckOverdue =>
                    "Quote Guru could not reach the license server before the grace period ended. " +
                    "Connect this PC to keep quoting. The saved key is still on this PC.",
                LicensePhase.Licensed =>
                    "Key ending in " + status.KeyHint +
                    ". One key covers one computer. Deactivate this PC to free its seat.",
                LicensePhase.Trial =>
                    "The trial is tied to this PC. Quoting, PDF export, and Import/Export " +
                    "stay open until it ends.",
                _ =>
                    "Saved quotes stay available. A license key is required to create a " +
                    "quote or export a PDF."
            };
        }
    }
}
