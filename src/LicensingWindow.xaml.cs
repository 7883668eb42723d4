/*
 * Code-behind for the window that shows trial usage and lets the user activate or remove a
 * licence. An entered key is routed by its format to one of three paths: local validation of a
 * commercial key, local validation of a developer key, or online activation through
 * LemonSqueezyActivationService. Each path saves the credential before calling
 * LicensingManager.SetLicensedState and then RefreshLicenseInformation. Deactivation branches on
 * LicensingManager.LicenseSource the same way. The three fields carry the online activation
 * between activate, deactivate and close, and the Closing handler uses them to refuse closing
 * while an activation exists that was never saved.
 */
using System.Windows;

namespace VELSANOR;

public partial class LicensingWindow : Window
{
    /// <summary>
    /// True only once the activation held in _licenseKey and _instanceId is known to be stored.
    /// While it is false and _instanceId is not blank, LicensingWindow_Closing cancels the close.
    /// </summary>
    private bool _activationPersisted;
    private string _licenseKey = string.Empty;
    /// <summary>
    /// Instance ID returned by the online activation. DeactivateButton_Click sends it with
    /// _licenseKey to release the slot, so clearing it too early would leave nothing to deactivate.
    /// </summary>
    private string _instanceId = string.Empty;

    public LicensingWindow()
    {
        InitializeComponent();
        RefreshLicenseInformation();
    }

    /// <summary>
    /// Recomputes every status text from LicensingManager and the current event count. Callers must
    /// update LicensingManager first, because the licensed or trial panel is chosen from IsLicensed
    /// at call time. The count is the length of the full list from DatabaseManager.GetAllEvents.
    /// </summary>
    private void RefreshLicenseInformation()
    {
        int currentRecordCount = DatabaseManager.GetAllEvents().Count;

        if (LicensingManager.IsLicensed)
        {
            LicenseStatusText.Text = "License Status: Licensed / Activated";
            RecordLimitText.Text = "Record Limit: Unlimited";
            CurrentRecordsText.Text = $"Current Records: {currentRecordCount:N0}";
            RemainingCapacityText.Text = "Remaining Capacity: Unlimited";

            ThankYouText.Visibility = Visibility.Visible;
            InformationText.Visibility = Visibility.Collapsed;
            TrialActivationPanel.Visibility = Visibility.Collapsed;
            LicensedActivationPanel.Visibility = Visibility.Visible;
            UpdateLicensedPanel();
            return;
        }

        ThankYouText.Visibility = Visibility.Collapsed;
        InformationText.Visibility = Visibility.Visible;
        TrialActivationPanel.Visibility = Visibility.Visible;
        LicensedActivationPanel.Visibility = Visibility.Collapsed;

        // Same clamp as in LicensingManager: 35 records shows 0, not -5.
        int remainingCapacity = Math.Max(0, LicensingManager.TrialRecordLimit - currentRecordCount);

        LicenseStatusText.Text = "License Status: Trial / Unlicensed";
        RecordLimitText.Text = $"Trial Limit: {LicensingManager.TrialRecordLimit:N0} records";
        CurrentRecordsText.Text = $"Current Records: {currentRecordCount:N0}";
        RemainingCapacityText.Text = $"Remaining Capacity: {remainingCapacity:N0} records";

        // Over 30 records while unlicensed gets its own text. It explains that existing records
        // stay usable while EnsureCanAddRecords blocks any further addition.
        InformationText.Text = currentRecordCount > LicensingManager.TrialRecordLimit
            ? "This database contains records that existed before the trial limit was applied. You may continue to view, search, edit and delete them, but no additional records can be added while VELSANOR is unlicensed."
            : "You may use all normal VELSANOR features while remaining within the trial record limit.";
    }

    /// <summary>
    /// Restores the controls for whichever credential is saved, checking in the same order as
    /// LicensingManager.InitializeAsync. Keys are re-read from storage here rather than taken from
    /// LicensingManager.
    /// </summary>
    private void LicensingWindow_Loaded(object sender, RoutedEventArgs e)
    {
        InstallationIdTextBox.Text = DeveloperLicenseService.GetInstallationId();

        // Loading the saved activation restores the key and instance ID that Deactivate needs.
        // Marking it persisted keeps the Closing handler from blocking.
        if (LicenseActivationStore.TryLoad(out var savedActivation, out var storageError))
        {
            _licenseKey = savedActivation.LicenseKey;
            _instanceId = savedActivation.InstanceId;
            _activationPersisted = true;

            LicenseKeyTextBox.Clear();
            LicenseKeyTextBox.IsEnabled = false;
            ActivateButton.IsEnabled = false;
            DeactivateButton.IsEnabled = true;
            UpdateLicensedPanel();

            // A saved record can exist while unlicensed, for example when startup validation
            // rejected it and deleting the file then failed.
            ActivationResultText.Text = LicensingManager.IsLicensed
                ? "The saved VELSANOR activation is active on this computer." +
                  Environment.NewLine +
                  "Instance ID: " + _instanceId
                : "A saved activation record exists, but VELSANOR is currently in Trial mode.";
            return;
        }

        // A storage error only sets the message; the later branches may overwrite it with their
        // own result.
        if (!string.IsNullOrWhiteSpace(storageError))
        {
            ActivationResultText.Text =
                "Saved activation could not be recovered: " + storageError;
        }

        // A commercial key that fails validation sets no message here and falls through to the
        // developer key check.
        if (CommercialLicenseStore.TryLoad(out var permanentLicenseKey, out var permanentStorageError))
        {
            if (CommercialLicenseService.TryValidate(
                    permanentLicenseKey,
                    out var licenceId,
                    out _))
            {
                DeactivateButton.IsEnabled = true;
                UpdateLicensedPanel();
                ActivationResultText.Text =
                    "Saved perpetual commercial licence is active. Licence ID: " + licenceId;
                return;
            }
        }
        else if (!string.IsNullOrWhiteSpace(permanentStorageError))
        {
            ActivationResultText.Text =
                "Saved commercial licence could not be recovered: " + permanentStorageError;
        }

        if (DeveloperLicenseStore.TryLoad(out var developerLicenseKey, out var developerStorageError))
        {
            if (DeveloperLicenseService.TryValidate(
                    developerLicenseKey,
                    out var details,
                    out var validationError))
            {
                DeactivateButton.IsEnabled = true;
                UpdateLicensedPanel();
                ActivationResultText.Text =
                    "The saved DorveTra Software licence is active on this computer." +
                    Environment.NewLine +
                    "Issued to: " + details.IssuedTo;
            }
            else
            {
                ActivationResultText.Text =
                    "Saved DorveTra Software licence is not valid: " + validationError;
            }
        }
        else if (!string.IsNullOrWhiteSpace(developerStorageError))
        {
            ActivationResultText.Text =
                "Saved DorveTra Software licence could not be recovered: " + developerStorageError;
        }
    }

    /// <summary>
    /// Key format decides the route. Commercial and developer keys are checked locally and never
    /// reach the online service; any other key goes to LemonSqueezyActivationService.ActivateAsync.
    /// </summary>
    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        var licenseKey = LicenseKeyTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            ActivationResultText.Text = "Enter your VELSANOR licence key first.";
            return;
        }

        if (CommercialLicenseService.IsCommercialLicenseKey(licenseKey))
        {
            ActivateCommercialLicense(licenseKey);
            return;
        }

        if (DeveloperLicenseService.IsDeveloperLicenseKey(licenseKey))
        {
            ActivateDeveloperLicense(licenseKey);
            return;
        }

        // Controls stay disabled across the await, so a second click cannot start another
        // activation.
        SetActivationControlsEnabled(false);
        ActivationResultText.Text = "Contacting Lemon Squeezy...";

        // The instance name includes the machine name and is stored with the activation.
        var instanceName = "VELSANOR - " + Environment.MachineName;
        var result = await LemonSqueezyActivationService.ActivateAsync(licenseKey, instanceName);

        if (!result.Success)
        {
            ActivationResultText.Text = "Activation failed: " + result.Message;
            SetActivationControlsEnabled(true);
            return;
        }

        _licenseKey = licenseKey;
        _instanceId = result.InstanceId;
        // From here until Save succeeds, the window holds an online activation that exists only in
        // memory. The Closing handler refuses to close in that state.
        _activationPersisted = false;

        try
        {
            LicenseActivationStore.Save(_licenseKey, _instanceId, instanceName);
            _activationPersisted = true;
        }
        catch (Exception exception)
        {
            // When saving fails, the new instance is deactivated online so that no slot stays
            // taken by an instance the app cannot remember after a restart.
            var rollback = await LemonSqueezyActivationService.DeactivateAsync(
                _licenseKey,
                _instanceId);

            if (rollback.Success)
            {
                _licenseKey = string.Empty;
                _instanceId = string.Empty;
                LicenseKeyTextBox.Clear();
                SetActivationControlsEnabled(true);

                ActivationResultText.Text =
                    "Lemon Squeezy activated the licence, but VELSANOR could not save the activation securely. " +
                    "The new Lemon Squeezy instance was automatically deactivated, so no activation slot was left in use. " +
                    exception.Message;
            }
            else
            {
                // When the rollback also fails, the key and instance ID are kept and only
                // Deactivate stays enabled, so the user can retry the release. The window cannot
                // close until that succeeds.
                LicenseKeyTextBox.IsEnabled = false;
                ActivateButton.IsEnabled = false;
                DeactivateButton.IsEnabled = true;

                ActivationResultText.Text =
                    "VELSANOR could not save the activation securely, and automatic cleanup also failed. " +
                    "Do not close VELSANOR or activate again. Use 'Deactivate VELSANOR' now. " +
                    "Save error: " + exception.Message +
                    " Cleanup error: " + rollback.Message;
            }

            return;
        }

        // Licensed state is set only after the save, so a failed save never leaves the app
        // licensed.
        LicensingManager.SetLicensedState(
            true,
            VELSANORLicenseSource.LemonSqueezy);
        RefreshLicenseInformation();

        LicenseKeyTextBox.IsEnabled = false;
        ActivateButton.IsEnabled = false;
        DeactivateButton.IsEnabled = true;

        ActivationResultText.Text =
            "VELSANOR activation succeeded and has been securely saved for future starts.";
    }

    /// <summary>
    /// Validates the key locally, saves it, and only then marks the app licensed. If validation or
    /// saving fails, nothing changes and the controls are re-enabled for another try.
    /// </summary>
    private void ActivateCommercialLicense(string licenseKey)
    {
        SetActivationControlsEnabled(false);

        if (!CommercialLicenseService.TryValidate(
                licenseKey,
                out var licenceId,
                out var validationError))
        {
            ActivationResultText.Text = "Activation failed: " + validationError;
            SetActivationControlsEnabled(true);
            return;
        }

        try
        {
            CommercialLicenseStore.Save(licenseKey);
        }
        catch (Exception exception)
        {
            ActivationResultText.Text =
                "The licence is valid but could not be saved securely. " + exception.Message;
            SetActivationControlsEnabled(true);
            return;
        }

        LicensingManager.SetLicensedState(
            true,
            VELSANORLicenseSource.DorveTraCommercial);
        RefreshLicenseInformation();

        LicenseKeyTextBox.Clear();
        LicenseKeyTextBox.IsEnabled = false;
        ActivateButton.IsEnabled = false;
        DeactivateButton.IsEnabled = true;

        ActivationResultText.Text =
            "Perpetual commercial licence accepted and securely saved. Licence ID: " + licenceId;
    }

    /// <summary>
    /// Same sequence as ActivateCommercialLicense, with a progress message during the check and
    /// holder and expiry details in the result.
    /// </summary>
    private void ActivateDeveloperLicense(string licenseKey)
    {
        SetActivationControlsEnabled(false);
        ActivationResultText.Text = "Verifying DorveTra Software licence...";

        if (!DeveloperLicenseService.TryValidate(
                licenseKey,
                out var details,
                out var validationError))
        {
            ActivationResultText.Text = "Activation failed: " + validationError;
            SetActivationControlsEnabled(true);
            return;
        }

        try
        {
            DeveloperLicenseStore.Save(licenseKey);
        }
        catch (Exception exception)
        {
            ActivationResultText.Text =
                "The licence is valid, but VELSANOR could not save it securely. " + exception.Message;
            SetActivationControlsEnabled(true);
            return;
        }

        LicensingManager.SetLicensedState(
            true,
            VELSANORLicenseSource.DorveTraDeveloper);
        RefreshLicenseInformation();

        LicenseKeyTextBox.Clear();
        LicenseKeyTextBox.IsEnabled = false;
        ActivateButton.IsEnabled = false;
        DeactivateButton.IsEnabled = true;

        // A null ExpiresUtc means the licence does not expire. Otherwise the UTC value is shown as
        // a short date in local time.
        var expiryText = details.ExpiresUtc is null
            ? " This licence does not expire."
            : $" Expires: {details.ExpiresUtc.Value.LocalDateTime:d}.";

        ActivationResultText.Text =
            "DorveTra Software licence accepted and securely saved." +
            Environment.NewLine +
            "Issued to: " + details.IssuedTo + "." + expiryText;
    }

    /// <summary>
    /// Branches on LicenseSource. Local licences are removed by deleting their stored key, while an
    /// online activation must first be released by DeactivateAsync using the key and instance ID
    /// held in the fields.
    /// </summary>
    private async void DeactivateButton_Click(object sender, RoutedEventArgs e)
    {
        if (LicensingManager.LicenseSource == VELSANORLicenseSource.DorveTraCommercial)
        {
            try
            {
                CommercialLicenseStore.Delete();
            }
            catch (Exception exception)
            {
                ActivationResultText.Text =
                    "Could not remove saved commercial licence. " + exception.Message;
                return;
            }

            LicensingManager.SetLicensedState(false);
            RefreshLicenseInformation();

            LicenseKeyTextBox.Clear();
            LicenseKeyTextBox.IsEnabled = true;
            ActivateButton.IsEnabled = true;
            DeactivateButton.IsEnabled = false;

            ActivationResultText.Text =
                "Commercial licence removed from this Windows user. Keep your original key for future reinstallation.";
            return;
        }

        if (LicensingManager.LicenseSource == VELSANORLicenseSource.DorveTraDeveloper)
        {
            DeactivateDeveloperLicense();
            return;
        }

        // Both buttons are off during the call, so the release cannot be sent twice.
        ActivateButton.IsEnabled = false;
        DeactivateButton.IsEnabled = false;
        ActivationResultText.Text = "Deactivating VELSANOR on this computer...";

        var result = await LemonSqueezyActivationService.DeactivateAsync(_licenseKey, _instanceId);

        // On failure the fields and the saved file are kept, so a retry uses the same instance ID.
        if (!result.Success)
        {
            ActivationResultText.Text =
                "Deactivation failed: " + result.Message +
                Environment.NewLine +
                "Do not repeat activation until this instance has been accounted for.";

            DeactivateButton.IsEnabled = true;
            return;
        }

        // Trial mode is set as soon as the service confirms the release and before the file is
        // deleted, so a deletion error cannot leave the app licensed.
        LicensingManager.SetLicensedState(false);
        RefreshLicenseInformation();

        try
        {
            LicenseActivationStore.Delete();
        }
        catch (Exception exception)
        {
            // The fields are cleared even though the delete failed, because the online instance is
            // already released. The Closing handler then no longer blocks.
            _licenseKey = string.Empty;
            _instanceId = string.Empty;
            _activationPersisted = false;

            ActivationResultText.Text =
                result.Message + Environment.NewLine +
                "VELSANOR is now in Trial mode, but it could not remove the obsolete local activation file. " +
                "Do not activate again yet. " + exception.Message;
            return;
        }

        _licenseKey = string.Empty;
        _instanceId = string.Empty;
        _activationPersisted = false;
        LicenseKeyTextBox.Clear();
        LicenseKeyTextBox.IsEnabled = true;
        ActivateButton.IsEnabled = true;
        DeactivateButton.IsEnabled = false;

        ActivationResultText.Text =
            "VELSANOR was successfully deactivated and has returned to Trial mode." +
            Environment.NewLine +
            "The activation slot was released and the saved local activation was removed.";
    }

    /// <summary>
    /// The stored key is deleted first. If that throws, the app stays licensed and the controls are
    /// left as they were.
    /// </summary>
    private void DeactivateDeveloperLicense()
    {
        try
        {
            DeveloperLicenseStore.Delete();
        }
        catch (Exception exception)
        {
            ActivationResultText.Text =
                "VELSANOR could not remove the local DorveTra Software licence. " + exception.Message;
            return;
        }

        LicensingManager.SetLicensedState(false);
        RefreshLicenseInformation();
        LicenseKeyTextBox.Clear();
        LicenseKeyTextBox.IsEnabled = true;
        ActivateButton.IsEnabled = true;
        DeactivateButton.IsEnabled = false;
        ActivationResultText.Text =
            "The DorveTra Software licence was removed from this computer. VELSANOR has returned to Trial mode.";
    }

    /// <summary>
    /// Fills the licensed panel according to LicenseSource. ActivationAvailabilityText is made
    /// visible first because the commercial branch collapses it and the other branches reuse it.
    /// </summary>
    private void UpdateLicensedPanel()
    {
        ActivationAvailabilityText.Visibility = Visibility.Visible;

        if (LicensingManager.LicenseSource == VELSANORLicenseSource.DorveTraCommercial)
        {
            LicensedActivationHeadingText.Text = "VELSANOR is commercially licensed";
            LicensedActivationDescriptionText.Text =
                "Your perpetual VELSANOR licence is verified locally; no Internet activation is required.";
            ActivationAvailabilityText.Visibility = Visibility.Collapsed;
            return;
        }

        if (LicensingManager.LicenseSource == VELSANORLicenseSource.DorveTraDeveloper)
        {
            LicensedActivationHeadingText.Text = "VELSANOR is licensed on this computer";
            LicensedActivationDescriptionText.Text =
                "This copy of VELSANOR is licensed directly by DorveTra Software.";

            // Re-reads and re-validates the stored developer key to show its holder and expiry. If
            // either step fails, a generic line is shown instead.
            if (DeveloperLicenseStore.TryLoad(out var storedKey, out _) &&
                DeveloperLicenseService.TryValidate(storedKey, out var details, out _))
            {
                ActivationAvailabilityText.Text = details.ExpiresUtc is null
                    ? "Issued to " + details.IssuedTo + ". This complimentary licence does not expire."
                    : $"Issued to {details.IssuedTo}. Valid until {details.ExpiresUtc.Value.LocalDateTime:d}.";
            }
            else
            {
                ActivationAvailabilityText.Text =
                    "DorveTra Software complimentary licence.";
            }

            return;
        }

        LicensedActivationHeadingText.Text = "VELSANOR is activated on this computer";
        LicensedActivationDescriptionText.Text =
            "Your copy of VELSANOR is activated and licensed on this machine.";
        UpdateActivationAvailabilityText();
    }

    /// <summary>
    /// Uses the counts LemonSqueezyActivationService kept from its last response. Remaining
    /// activations take priority over the total limit, and a fixed sentence is used when neither is
    /// known. Example: 1 remaining gives the singular wording, and 3 gives "You have 3 activations
    /// remaining."
    /// </summary>
    private void UpdateActivationAvailabilityText()
    {
        var remainingActivations = LemonSqueezyActivationService.LastRemainingActivations;
        var activationLimit = LemonSqueezyActivationService.LastActivationLimit;

        if (remainingActivations is not null)
        {
            ActivationAvailabilityText.Text = remainingActivations == 1
                ? "You have 1 activation remaining."
                : $"You have {remainingActivations.Value:N0} activations remaining.";
            return;
        }

        if (activationLimit is not null)
        {
            ActivationAvailabilityText.Text =
                $"Your licence allows activation on up to {activationLimit.Value:N0} computers.";
            return;
        }

        ActivationAvailabilityText.Text =
            "Your VELSANOR licence is active on this computer.";
    }

    /// <summary>
    /// Deactivate is disabled here whatever the argument, so callers that need it re-enable it
    /// themselves.
    /// </summary>
    private void SetActivationControlsEnabled(bool enabled)
    {
        LicenseKeyTextBox.IsEnabled = enabled;
        ActivateButton.IsEnabled = enabled;
        DeactivateButton.IsEnabled = false;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Cancels only while an online instance ID is held but not saved. That happens after a failed
    /// save, both while the rollback call runs and after it fails.
    /// </summary>
    private void LicensingWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_instanceId) || _activationPersisted)
        {
            return;
        }

        e.Cancel = true;

        MessageBox.Show(
            "A Lemon Squeezy activation is active but was not safely persisted. " +
            "Deactivate the instance before closing this window so the activation slot is released.",
            "Unsaved Activation",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }
}
