using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using TorviRo.Common.Configuration;
using TorviRo.Common.TimeLimits;

namespace TorviRo.UI;

/// <summary>
/// Modal dialog for creating or editing a per-target daily time limit.
/// Returns a <see cref="LimitResult"/> on Save (or null on Cancel).
/// </summary>
public partial class AddLimitDialog : Window
{
    /// <summary>
    /// Read by the Loaded handler to decide whether the dropdown gets focus.
    /// </summary>
    private readonly bool _isEdit;

    /// <summary>Result of the dialog. Null if cancelled.</summary>
    public LimitResult? Result { get; private set; }

    /// <summary>
    /// Creates a dialog for adding a new limit or editing an existing one.
    /// </summary>
    /// <param name="websiteOptions">Candidate website domains.</param>
    /// <param name="appOptions">Candidate apps, identified by exe name.</param>
    /// <param name="categoryOptions">Candidate app categories.</param>
    /// <param name="existingRule">When non-null, the dialog is in edit mode — all fields are pre-populated.</param>
    /// <param name="preselectAppExeName">When non-null and <paramref name="existingRule"/> is null, opens with App type pre-selected and that app highlighted.</param>
    /// <param name="preselectCategoryId">When non-null and <paramref name="existingRule"/> is null, opens with Category type pre-selected and that category highlighted.</param>
    public AddLimitDialog(
        IReadOnlyList<TimeLimitsTab.LimitTargetOption> websiteOptions,
        IReadOnlyList<TimeLimitsTab.LimitTargetOption> appOptions,
        IReadOnlyList<TimeLimitsTab.LimitTargetOption> categoryOptions,
        TimeLimitRule? existingRule = null,
        string? preselectAppExeName = null,
        string? preselectCategoryId = null)
    {
        InitializeComponent();

        // Blank Ids are dropped and case-insensitive duplicates collapse to the first, so each
        // combo lists a target once.
        var distinctWebsites = Dedupe(websiteOptions);
        var distinctApps = Dedupe(appOptions);
        var distinctCategories = Dedupe(categoryOptions);

        WebsiteCombo.ItemsSource = distinctWebsites;
        AppCombo.ItemsSource = distinctApps;
        CategoryCombo.ItemsSource = distinctCategories;

        if (existingRule is not null)
        {
            _isEdit = true;
            HeaderText.Text = "Edit daily time limit";
            SaveButton.Content = "Save limit 🔒";

            if (existingRule.IsCategory)
            {
                CategoryRadio.IsChecked = true;
                CategoryCombo.SelectedItem = distinctCategories.FirstOrDefault(o =>
                    string.Equals(o.Id, existingRule.Target, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                var websiteDomain = WebsiteLimitTarget.TryDecode(existingRule.Target);
                // A target that decodes to a domain is treated as a website; anything that doesn't
                // is treated as an app exe name.
                if (websiteDomain is not null)
                {
                    WebsiteRadio.IsChecked = true;
                    WebsiteCombo.SelectedItem = distinctWebsites.FirstOrDefault(o =>
                        string.Equals(o.Id, websiteDomain, StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    AppRadio.IsChecked = true;
                    AppCombo.SelectedItem = distinctApps.FirstOrDefault(o =>
                        string.Equals(o.Id, existingRule.Target, StringComparison.OrdinalIgnoreCase));
                }
            }

            // In edit mode the target type/value are immutable — only hours/minutes/days can change.
            WebsiteRadio.IsEnabled = false;
            AppRadio.IsEnabled = false;
            CategoryRadio.IsEnabled = false;
            WebsiteCombo.IsEnabled = false;
            AppCombo.IsEnabled = false;
            CategoryCombo.IsEnabled = false;

            // The stored minutes are split back into the two fields, e.g. 95 becomes "1" hours and
            // "35" minutes.
            HoursInput.Text = (existingRule.DailyMinutes / 60).ToString();
            MinutesInput.Text = (existingRule.DailyMinutes % 60).ToString("00");
            // An empty Days array turns all seven toggles on.
            SetDayToggles(existingRule.Days);
        }
        else if (preselectCategoryId is not null)
        {
            // A category preselect wins when both a category and an app preselect are passed.
            CategoryRadio.IsChecked = true;
            CategoryCombo.SelectedItem = distinctCategories.FirstOrDefault(o =>
                string.Equals(o.Id, preselectCategoryId, StringComparison.OrdinalIgnoreCase));
        }
        else if (preselectAppExeName is not null)
        {
            AppRadio.IsChecked = true;
            AppCombo.SelectedItem = distinctApps.FirstOrDefault(o =>
                string.Equals(o.Id, preselectAppExeName, StringComparison.OrdinalIgnoreCase));
        }
        else
        {
            // With nothing to pre-select, the dialog opens on Website.
            WebsiteRadio.IsChecked = true;
        }

        // The radios were checked above before any handler was attached, so the combo visibility
        // has to be set explicitly here.
        UpdateTargetVisibility();

        // Only Checked is handled: checking one radio in the group unchecks the others, and the
        // newly checked one triggers the update.
        WebsiteRadio.Checked += (_, _) => UpdateTargetVisibility();
        AppRadio.Checked += (_, _) => UpdateTargetVisibility();
        CategoryRadio.Checked += (_, _) => UpdateTargetVisibility();

        Loaded += (_, _) =>
        {
            // On Add, focus goes straight to the visible dropdown — the cursor belongs there.
            // On Edit, the dropdowns are disabled so leave focus alone.
            if (!_isEdit)
            {
                (CategoryRadio.IsChecked == true ? CategoryCombo : AppRadio.IsChecked == true ? AppCombo : WebsiteCombo).Focus();
            }
        };
    }

    /// <summary>Removes duplicate Id values (case-insensitive), keeping the first of each.</summary>
    private static IReadOnlyList<TimeLimitsTab.LimitTargetOption> Dedupe(
        IReadOnlyList<TimeLimitsTab.LimitTargetOption> options)
        => options
            .Where(o => !string.IsNullOrWhiteSpace(o.Id))
            .GroupBy(o => o.Id, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

    /// <summary>Shows exactly the target panel matching the selected target type, hides the rest.</summary>
    private void UpdateTargetVisibility()
    {
        WebsiteCombo.Visibility = WebsiteRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        AppCombo.Visibility = AppRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        CategoryCombo.Visibility = CategoryRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Sets which day toggles are checked. An empty array means all days.</summary>
    private void SetDayToggles(DayOfWeek[] days)
    {
        // An empty array stands for every day, matching what CollectSelectedDays produces for
        // seven days.
        var all = days.Length == 0;
        var set = new HashSet<DayOfWeek>(days);

        MonToggle.IsChecked = all || set.Contains(DayOfWeek.Monday);
        TueToggle.IsChecked = all || set.Contains(DayOfWeek.Tuesday);
        WedToggle.IsChecked = all || set.Contains(DayOfWeek.Wednesday);
        ThuToggle.IsChecked = all || set.Contains(DayOfWeek.Thursday);
        FriToggle.IsChecked = all || set.Contains(DayOfWeek.Friday);
        SatToggle.IsChecked = all || set.Contains(DayOfWeek.Saturday);
        SunToggle.IsChecked = all || set.Contains(DayOfWeek.Sunday);
    }

    /// <summary>
    /// Returns the enabled day set for the result object.
    /// Returns an empty array if all seven days are checked (meaning "every day").
    /// </summary>
    private DayOfWeek[] CollectSelectedDays()
    {
        // Days are collected in Monday-to-Sunday order.
        var list = new List<DayOfWeek>();
        if (MonToggle.IsChecked == true)
        {
            list.Add(DayOfWeek.Monday);
        }

        if (TueToggle.IsChecked == true)
        {
            list.Add(DayOfWeek.Tuesday);
        }

        if (WedToggle.IsChecked == true)
        {
            list.Add(DayOfWeek.Wednesday);
        }

        if (ThuToggle.IsChecked == true)
        {
            list.Add(DayOfWeek.Thursday);
        }

        if (FriToggle.IsChecked == true)
        {
            list.Add(DayOfWeek.Friday);
        }

        if (SatToggle.IsChecked == true)
        {
            list.Add(DayOfWeek.Saturday);
        }

        if (SunToggle.IsChecked == true)
        {
            list.Add(DayOfWeek.Sunday);
        }

        // All seven days = treat as empty (matches storage convention).
        return list.Count == 7 ? [] : [.. list];
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // Validate hours.
        if (!int.TryParse(HoursInput.Text, out var hours) || hours < 0 || hours > 23)
        {
            // With hours capped at 23 and minutes at 59, the largest allowance is 23h 59m = 1439
            // minutes.
            ShowError("Enter a whole number of hours between 0 and 23.");
            return;
        }

        if (!int.TryParse(MinutesInput.Text, out var minutes) || minutes < 0 || minutes > 59)
        {
            ShowError("Enter a whole number of minutes between 0 and 59.");
            return;
        }

        // E.g. 1h 30m gives 90 minutes.
        var totalMinutes = (hours * 60) + minutes;
        // 0h 00m passes both range checks but is rejected here.
        if (totalMinutes <= 0)
        {
            ShowError("Enter a daily allowance greater than zero.");
            return;
        }

        // This check must run before CollectSelectedDays: with no day selected it would return an
        // empty array, which is read as every day.
        if (MonToggle.IsChecked != true && TueToggle.IsChecked != true && WedToggle.IsChecked != true
            && ThuToggle.IsChecked != true && FriToggle.IsChecked != true && SatToggle.IsChecked != true
            && SunToggle.IsChecked != true)
        {
            ShowError("Select at least one day.");
            return;
        }

        var days = CollectSelectedDays();
        var isWebsite = WebsiteRadio.IsChecked == true;
        var isCategory = CategoryRadio.IsChecked == true;
        // The combo is chosen by the checked radio, with App as the fallback when neither Website
        // nor Category is checked.
        var selectedOption = (isCategory ? CategoryCombo : isWebsite ? WebsiteCombo : AppCombo).SelectedItem
            as TimeLimitsTab.LimitTargetOption;

        if (selectedOption is null)
        {
            var fieldLabel = isCategory ? "a category" : isWebsite ? "a website" : "an app";
            ShowError($"Choose {fieldLabel}.");
            return;
        }

        // Result is only set once every check has passed, so a cancelled or failed save leaves it
        // null.
        Result = new LimitResult
        {
            // A website target is encoded; app and category targets are the plain Id.
            Target = isWebsite ? WebsiteLimitTarget.Encode(selectedOption.Id) : selectedOption.Id,
            IsCategory = isCategory,
            IsWebsite = isWebsite,
            Category = isWebsite || isCategory ? null : selectedOption.Category,
            DailyMinutes = totalMinutes,
            Days = days,
        };

        // Setting DialogResult requires the window to have been opened with ShowDialog.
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
        // The message stays visible until another error replaces it.
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Carries the values the dialog collected from the user back to the caller.
    /// </summary>
    public sealed record LimitResult
    {
        /// <summary>
        /// The exe name for an app target, a category id for a category target,
        /// or the encoded domain for a website target.
        /// </summary>
        public required string Target { get; init; }

        /// <summary>Whether <see cref="Target"/> is a category id rather than an exe name or domain.</summary>
        public required bool IsCategory { get; init; }

        /// <summary>Whether <see cref="Target"/> is an encoded domain rather than an app or category.</summary>
        public bool IsWebsite { get; init; }

        /// <summary>The app target's category; null for website and category targets.</summary>
        public string? Category { get; init; }

        /// <summary>The daily allowance in whole minutes.</summary>
        public required int DailyMinutes { get; init; }

        /// <summary>The days the limit applies; empty means every day.</summary>
        public required DayOfWeek[] Days { get; init; }
    }
}
