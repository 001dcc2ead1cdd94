/*
 * Modal prompt that returns the typed engineering password, or null when the user cancels or
 * closes the window.
 */
using System.Windows;
using SDM.UI.Foundation;
using SDM.UI.Foundation.Localization;

namespace Plugin.Platform.OperationGovernance.Views;

public partial class EngineeringPasswordDialog : ThemedWindow
{
    public EngineeringPasswordDialog()
    {
        InitializeComponent();
        Loaded += (_, _) => PasswordBox.Focus();
    }

    public string? EnteredPassword { get; private set; }

    public static string? Prompt(Window? owner)
    {
        var dialog = new EngineeringPasswordDialog();
        if (owner != null) dialog.Owner = owner;
        // ShowDialog returns true only after OnConfirmClick sets DialogResult to true. Every other
        // way of closing yields null.
        return dialog.ShowDialog() == true ? dialog.EnteredPassword : null;
    }

    private void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        var password = PasswordBox.Password;
        // An empty entry keeps the dialog open and shows an inline error.
        if (string.IsNullOrEmpty(password))
        {
            ErrorText.Text = Loc.T("OperationGovernance.EngineeringPassword.Required", "请输入工程密码。");
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        EnteredPassword = password;
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) => DialogResult = false;
}
