/*
 * Drives the operation-mode settings page: it switches between Production, Maintenance and
 * Engineering through IOperationGate and manages the engineering password. Mode state is never
 * cached and is read live from the gate. RefreshModeState therefore has to be called after any
 * switch so that bindings and command states update. Entering Engineering goes through an admin
 * bypass or a password prompt, and every outcome is reported as a toast over the event aggregator.
 */
using Prism.Events;
using SDM.UI.Foundation.Mvvm;
using System.Windows;
using System.Windows.Input;
using SDM.Core.Abstractions;
using SDM.Equipment.Operation;
using SDM.Plugin.SDK;
using SDM.UI.Foundation.Localization;

using SDM.Core.Events;
using Plugin.Platform.OperationGovernance.Views;

namespace Plugin.Platform.OperationGovernance.ViewModels;

public sealed class OperationModeSettingsViewModel : SettingsEditorViewModelBase
{
    private readonly IOperationGate _operationGate;
    private readonly IEngineeringPasswordService _engineeringPasswordService;
    private readonly ISecurityService _securityService;
    private readonly IEventAggregator _events;

    private readonly RelayCommand _enterEngineeringCommand;
    private readonly RelayCommand _exitToProductionCommand;
    private readonly RelayCommand _exitToMaintenanceCommand;
    private readonly RelayCommand _changePasswordCommand;

    /// <summary>
    /// The password fields start empty, so the change-password command is disabled until input
    /// arrives.
    /// </summary>
    private string _oldPassword = string.Empty;
    private string _newPassword = string.Empty;
    private string _confirmPassword = string.Empty;

    public OperationModeSettingsViewModel(
        IOperationGate operationGate,
        IEngineeringPasswordService engineeringPasswordService,
        ISecurityService securityService,
        IEventAggregator events)
    {
        _operationGate = operationGate ?? throw new ArgumentNullException(nameof(operationGate));
        _engineeringPasswordService = engineeringPasswordService ?? throw new ArgumentNullException(nameof(engineeringPasswordService));
        _securityService = securityService;
        _events = events;

        // Engineering can be entered from either other mode, but it can only be left to Production
        // or Maintenance. These predicates read the gate's current mode each time they are
        // evaluated.
        _enterEngineeringCommand = new RelayCommand(EnterEngineering, () => CurrentMode != OperationMode.Engineering);
        _exitToProductionCommand = new RelayCommand(() => SwitchMode(OperationMode.Production), () => CurrentMode == OperationMode.Engineering);
        _exitToMaintenanceCommand = new RelayCommand(() => SwitchMode(OperationMode.Maintenance), () => CurrentMode == OperationMode.Engineering);
        _changePasswordCommand = new RelayCommand(ChangePassword, CanChangePassword);
    }

    public OperationMode CurrentMode => _operationGate.CurrentMode;
    public string CurrentModeDisplay => FormatMode(CurrentMode);
    public bool IsEngineeringMode => CurrentMode == OperationMode.Engineering;
    public bool CanEnterEngineering => CurrentMode != OperationMode.Engineering;
    public bool IsPasswordConfigured => _engineeringPasswordService.IsConfigured;
    /// <summary>
    /// The role is queried on every read. No property-change notification is raised for it.
    /// </summary>
    public bool IsAdmin => _securityService.HasRole("Admin");

    public string OldPassword
    {
        get => _oldPassword;
        // SetProperty returns true only when the value actually changed. The command's enabled
        // state is re-evaluated just on real edits.
        set { if (SetProperty(ref _oldPassword, value)) _changePasswordCommand.RaiseCanExecuteChanged(); }
    }

    public string NewPassword
    {
        get => _newPassword;
        set { if (SetProperty(ref _newPassword, value)) _changePasswordCommand.RaiseCanExecuteChanged(); }
    }

    public string ConfirmPassword
    {
        get => _confirmPassword;
        set { if (SetProperty(ref _confirmPassword, value)) _changePasswordCommand.RaiseCanExecuteChanged(); }
    }

    public string StatusMessage
    {
        get => StatusText;
        private set => StatusText = value;
    }

    public ICommand EnterEngineeringCommand => _enterEngineeringCommand;
    public ICommand ExitToProductionCommand => _exitToProductionCommand;
    public ICommand ExitToMaintenanceCommand => _exitToMaintenanceCommand;
    public ICommand ChangePasswordCommand => _changePasswordCommand;

    /// <summary>
    /// Every mode-derived property is computed from the gate, so each needs an explicit
    /// notification. The three mode commands also re-query their predicates here.
    /// </summary>
    public void RefreshModeState()
    {
        OnPropertyChanged(nameof(CurrentMode));
        OnPropertyChanged(nameof(CurrentModeDisplay));
        OnPropertyChanged(nameof(IsEngineeringMode));
        OnPropertyChanged(nameof(CanEnterEngineering));
        OnPropertyChanged(nameof(IsPasswordConfigured));

        _enterEngineeringCommand.RaiseCanExecuteChanged();
        _exitToProductionCommand.RaiseCanExecuteChanged();
        _exitToMaintenanceCommand.RaiseCanExecuteChanged();
    }

    private void EnterEngineering()
    {
        // Admins switch without a password. Other users need a configured password and a
        // successful Verify. A null prompt result means the dialog was cancelled or closed, and
        // then nothing happens.
        if (IsAdmin) { SwitchMode(OperationMode.Engineering); return; }
        if (!_engineeringPasswordService.IsConfigured)
        {
            ShowToast(Loc.T("OperationGovernance.OperationMode.PasswordNotConfigured", "尚未配置工程密码，请管理员先在下方设置。"), ToastLevel.Warning);
            return;
        }
        var input = EngineeringPasswordDialog.Prompt(Application.Current?.MainWindow);
        if (input == null) return;
        if (!_engineeringPasswordService.Verify(input)) { ShowToast(Loc.T("OperationGovernance.EngineeringPassword.Invalid", "工程密码错误。"), ToastLevel.Warning); return; }
        SwitchMode(OperationMode.Engineering);
    }

    /// <summary>
    /// The gate can refuse a switch. A refusal shows the gate's message as a warning and leaves the
    /// displayed state alone. An exception is shown as an error toast instead of propagating to the
    /// command.
    /// </summary>
    private void SwitchMode(OperationMode target)
    {
        try
        {
            var decision = _operationGate.SwitchMode(target);
            if (decision.Allowed)
            {
                RefreshModeState();
                ShowToast(decision.Message, ToastLevel.Information);
            }
            else
            {
                ShowToast(decision.Message, ToastLevel.Warning);
            }
        }
        catch (Exception ex)
        {
            ShowToast(string.Format(Loc.T("OperationGovernance.OperationMode.SwitchFailedFormat", "模式切换失败：{0}"), ex.Message), ToastLevel.Error);
        }
    }

    /// <summary>
    /// An admin must enter a non-empty new password that matches the confirmation. The old password
    /// is required only once a password exists. For example, with none configured, new "a", confirm
    /// "a" and old empty gives true; after configuration, the same input gives false.
    /// </summary>
    private bool CanChangePassword()
    {
        if (!IsAdmin || string.IsNullOrEmpty(NewPassword) || NewPassword != ConfirmPassword) return false;
        return !IsPasswordConfigured || !string.IsNullOrEmpty(OldPassword);
    }

    private void ChangePassword()
    {
        // Mismatch is checked again, because Execute can be invoked without CanExecute being
        // consulted.
        if (NewPassword != ConfirmPassword)
        {
            StatusMessage = Loc.T("OperationGovernance.OperationMode.PasswordMismatch", "两次输入的新密码不一致。");
            return;
        }

        // Null is passed as the old password when none is configured yet.
        if (!_engineeringPasswordService.TryChangePassword(IsPasswordConfigured ? OldPassword : null, NewPassword))
        {
            StatusMessage = Loc.T("OperationGovernance.OperationMode.ChangePasswordFailed", "修改失败：旧密码错误或新密码无效。");
            return;
        }

        OldPassword = string.Empty;
        NewPassword = string.Empty;
        ConfirmPassword = string.Empty;
        // A first successful set flips IsPasswordConfigured from false to true.
        OnPropertyChanged(nameof(IsPasswordConfigured));
        StatusMessage = Loc.T("OperationGovernance.OperationMode.ChangePasswordSuccess", "工程密码已更新。");
        ShowToast(StatusMessage, ToastLevel.Information);
    }

    private void ShowToast(string message, ToastLevel level)
        => ToastNotificationPublisher.PublishToast(_events, message, level, 3000);

    /// <summary>
    /// Unknown enum values fall back to their raw name.
    /// </summary>
    private static string FormatMode(OperationMode mode) => mode switch
    {
        OperationMode.Production => Loc.T("Main.Mode.Production", "生产"),
        OperationMode.Maintenance => Loc.T("Main.Mode.Maintenance", "维护"),
        OperationMode.Engineering => Loc.T("Main.Mode.Engineering", "工程"),
        _ => mode.ToString()
    };
}
