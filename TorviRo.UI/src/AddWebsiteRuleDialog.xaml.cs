using System.Windows;
using TorviRo.Common.Configuration;
using TorviRo.Common.WebsiteBlocking;

namespace TorviRo.UI;

/// <summary>
/// Modal dialog for adding or editing a single <see cref="WebsiteRule"/>.
/// Returns the rule on Save (or null on Cancel).
/// </summary>
public partial class AddWebsiteRuleDialog : Window
{
    /// <summary>Set only in edit mode — the domain key of the rule being edited, before any change.</summary>
    public string? OriginalDomain { get; }

    /// <summary>Result of the dialog. Null if cancelled.</summary>
    public WebsiteRule? Result { get; private set; }

    /// <summary>
    /// Creates a dialog for adding a new rule or editing an existing one.
    /// </summary>
    /// <param name="existingRule">When non-null, the dialog is in edit mode — fields are pre-populated and the save button reads "Save".</param>
    /// <param name="defaultToAllow">Opens with the Allow action pre-selected; ignored when <paramref name="existingRule"/> is set (edit mode keeps that rule's own action).</param>
    public AddWebsiteRuleDialog(WebsiteRule? existingRule = null, bool defaultToAllow = false)
    {
        InitializeComponent();

        if (existingRule is not null)
        {
            // Kept separately from Result so the caller can find the rule being edited even after
            // its domain has been changed.
            OriginalDomain = existingRule.Domain;
            HeaderText.Text = "Edit website rule";
            SaveButtonLabel.Text = "Save";
            DomainInput.Text = existingRule.Domain;
            // Both radios are set so the group reflects the rule's action rather than the XAML
            // default of Block.
            BlockRadio.IsChecked = existingRule.Action == RuleAction.Block;
            AllowRadio.IsChecked = existingRule.Action == RuleAction.Allow;
            SubdomainsCheckbox.IsChecked = existingRule.IncludeSubdomains;
        }
        else if (defaultToAllow)
        {
            // Block is checked by default in the XAML, so both radios are set here.
            AllowRadio.IsChecked = true;
            BlockRadio.IsChecked = false;
        }

        Loaded += (_, _) =>
        {
            DomainInput.Focus();
            // Selecting the text lets typing replace a pre-filled domain in edit mode.
            DomainInput.SelectAll();
        };
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        var validation = DomainValidator.Validate(DomainInput.Text);
        if (!validation.IsValid)
        {
            ShowError(validation.ErrorMessage);
            return;
        }

        var action = AllowRadio.IsChecked == true ? RuleAction.Allow : RuleAction.Block;

        // The rule stores the validator's normalized domain, not the raw text; the null-forgiving
        // operator relies on a valid result always carrying it.
        Result = new WebsiteRule
        {
            Domain = validation.NormalizedDomain!,
            IncludeSubdomains = SubdomainsCheckbox.IsChecked == true,
            Action = action,
        };

        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = System.Windows.Visibility.Visible;
    }
}
