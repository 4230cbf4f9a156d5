using System.Windows;
using KeyFloat.Core.Models;
using KeyFloat.Win.Services;

namespace KeyFloat.Win.Views;

public partial class ActivationDialog : Window
{
    private readonly LicenseStore _license;
    private readonly bool _zh;

    public ActivationDialog(LicenseStore license, AppLanguage language)
    {
        InitializeComponent();
        _license = license;
        _zh = language == AppLanguage.Chinese;
        TitleText.Text = _zh ? "请输入激活码以开始使用 KeyFloat" : "Enter your activation code to start using KeyFloat";
        CodeLabel.Text = _zh ? "激活码" : "Activation code";
        ActivateButton.Content = _zh ? "激活" : "Activate";
        Loaded += (_, _) => CodeTextBox.Focus();
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        var result = _license.Activate(CodeTextBox.Text);
        if (result == LicenseActivationResult.Activated)
        {
            DialogResult = true;
            return;
        }

        MessageText.Text = result switch
        {
            LicenseActivationResult.EmptyCode => _zh ? "请输入激活码" : "Enter an activation code",
            LicenseActivationResult.InvalidCode => _zh ? "激活码无效，请检查后重试" : "This activation code is not valid",
            _ => _zh ? "无法保存激活信息，请稍后重试" : "KeyFloat could not save the activation. Try again."
        };
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            DialogResult = false;
            e.Handled = true;
        }
    }
}
