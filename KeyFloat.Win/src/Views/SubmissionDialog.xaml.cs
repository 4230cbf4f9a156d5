using System;
using System.Windows;
using KeyFloat.Core.Models;

namespace KeyFloat.Win.Views;

public partial class SubmissionDialog : Window
{
    /// <summary>
    /// Callback that receives the trimmed main text and the trimmed contact text; Submit_Click only
    /// invokes it once the main text is non-empty.
    /// </summary>
    private readonly Action<string, string> _onSubmit;

    /// <summary>
    /// The constructor is private, so instances come only from the two factory methods, which fill
    /// in the labels before returning.
    /// </summary>
    private SubmissionDialog(Action<string, string> onSubmit)
    {
        InitializeComponent();
        _onSubmit = onSubmit;
        // Focus is set on Loaded so the main text box has keyboard focus once the window is
        // displayed.
        Loaded += (_, _) => MainTextBox.Focus();
    }

    /// <summary>
    /// Only AppLanguage.Chinese selects the Chinese strings; every other language value gets
    /// English.
    /// </summary>
    public static SubmissionDialog ForSoftwareRequest(AppLanguage language, string group, Action<string, string> onSubmit)
    {
        var dialog = new SubmissionDialog(onSubmit);
        var zh = language == AppLanguage.Chinese;

        dialog.TitleText.Text = zh ? "输入您想要的产品名称，我们会尽快补充上架" : "Tell us which product you need. We’ll add it as soon as possible.";
        dialog.MainLabel.Text = zh ? "软件名称" : "Software name";
        dialog.MainPlaceholder.Text = zh ? "请输入软件名称" : "Enter the software name";
        dialog.ContactLabel.Text = zh ? "联系方式（非必填）" : "Contact details (optional)";
        dialog.ContactPlaceholder.Text = zh ? "请留下您的联系方式，微信/手机号/邮箱，我们会向您提供反馈结果"
                                            : "Leave your WeChat, phone number, or email so we can share the result";
        dialog.SubmitButton.Content = zh ? "提交" : "Submit";

        return dialog;
    }

    public static SubmissionDialog ForFeedback(AppLanguage language, Action<string, string> onSubmit)
    {
        var dialog = new SubmissionDialog(onSubmit);
        var zh = language == AppLanguage.Chinese;

        dialog.TitleText.Text = zh ? "感谢你的反馈，帮助我们持续改进" : "Thanks for helping us improve KeyFloat";
        dialog.MainLabel.Text = zh ? "问题与建议" : "Issue or suggestion";
        dialog.MainPlaceholder.Text = zh ? "请描述遇到的问题或改进建议，必要时可补充复现步骤" : "Describe the issue or suggestion, including steps to reproduce when helpful";
        // The feedback form makes the main box taller for longer descriptions.
        dialog.MainTextBox.MinHeight = 82;
        dialog.ContactLabel.Text = zh ? "联系方式（非必填）" : "Contact details (optional)";
        dialog.ContactPlaceholder.Text = zh ? "留下微信、手机号或邮箱，便于我们反馈处理结果" : "Leave your WeChat, phone number, or email so we can follow up";
        dialog.SubmitButton.Content = zh ? "提交反馈" : "Send feedback";

        return dialog;
    }

    private void Submit_Click(object sender, RoutedEventArgs e)
    {
        // Input is trimmed first, so "   " becomes "" and the method returns without calling the
        // callback or closing the dialog.
        var main = MainTextBox.Text.Trim();
        if (main.Length == 0)
        {
            return;
        }

        _onSubmit(main, ContactTextBox.Text.Trim());
        // The callback runs before DialogResult is set; setting it closes the modal window and
        // makes ShowDialog return true.
        DialogResult = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void MainTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // These null checks guard against the handler running before the named elements are
        // connected.
        if (SubmitButton is not null)
        {
            // The button checks for whitespace but the placeholder checks for empty text, so a box
            // of spaces hides the placeholder while Submit stays disabled.
            SubmitButton.IsEnabled = !string.IsNullOrWhiteSpace(MainTextBox.Text);
        }

        if (MainPlaceholder is not null)
        {
            MainPlaceholder.Visibility = string.IsNullOrEmpty(MainTextBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void ContactTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (ContactPlaceholder is not null)
        {
            ContactPlaceholder.Visibility = string.IsNullOrEmpty(ContactTextBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// PreviewKeyDown runs at window level before the text boxes handle keys; Escape cancels with a
    /// false result.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            DialogResult = false;
            e.Handled = true;
            return;
        }

        // Only Ctrl alone with Enter submits, and it goes through Submit_Click only while the
        // button is enabled.
        if (e.Key == System.Windows.Input.Key.Enter
            && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control
            && SubmitButton.IsEnabled)
        {
            Submit_Click(this, new RoutedEventArgs());
            e.Handled = true;
        }
    }
}
