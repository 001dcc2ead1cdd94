/*
 * Code-behind for the mode settings page. It forwards PasswordBox text into the view model one way
 * and refreshes mode state on load and whenever an OperationModeChangedEvent arrives. The
 * subscription exists only when an event bus is supplied.
 */
using System.Windows;
using SDM.UI.Foundation;
using Plugin.Platform.OperationGovernance.ViewModels;
using Prism.Events;
using SDM.Plugin.SDK;

namespace Plugin.Platform.OperationGovernance.Views;

public partial class OperationModeSettingsView : ThemedUserControl
{
    private readonly OperationModeSettingsViewModel _viewModel;
    private readonly IDisposable? _modeSubscription;

    public OperationModeSettingsView(OperationModeSettingsViewModel viewModel, IEventAggregator? eventBus = null)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        InitializeComponent();
        DataContext = _viewModel;

        // PasswordBox 不支持数据绑定，事件驱动同步 ViewModel
        OldPasswordBox.PasswordChanged += (_, _) => _viewModel.OldPassword = OldPasswordBox.Password;
        NewPasswordBox.PasswordChanged += (_, _) => _viewModel.NewPassword = NewPasswordBox.Password;
        ConfirmPasswordBox.PasswordChanged += (_, _) => _viewModel.ConfirmPassword = ConfirmPasswordBox.Password;

        if (eventBus is not null)
        {
            // The handler is queued onto this view's Dispatcher, so the refresh runs on the UI
            // thread whichever thread published the event.
            _modeSubscription = eventBus.GetEvent<PubSubEvent<OperationModeChangedEvent>>()
                .Subscribe(_ => Dispatcher.BeginInvoke(_viewModel.RefreshModeState));
        }

        Loaded += (_, _) => _viewModel.RefreshModeState();
        // Disposing the Prism subscription token unsubscribes when the view leaves the visual
        // tree.
        Unloaded += (_, _) => _modeSubscription?.Dispose();
    }
}
