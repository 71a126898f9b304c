/*
 * Builds the License page in code: an account card whose sign-in, sign-out and manage actions
 * appear from view-model flags, three plan cards in equal columns, and notes. When a
 * LicenseViewModel is set, its OpenRequested links open through the top level's launcher. A price
 * refresh also starts without being awaited.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using NorlaRix.Desktop.ViewModels.Pages;
using Projektanker.Icons.Avalonia;

using static NorlaRix.Desktop.Views.ViewParts;

namespace NorlaRix.Desktop.Views.Pages;

/// <summary>The License page, built in code: the account card, the three plans and the notes.</summary>
public partial class LicenseView
{
    /// <summary>
    /// Each data-context change subscribes again and starts another refresh without waiting for it.
    /// </summary>
    private void InitializeComponent()
    {
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not LicenseViewModel vm) return;
            vm.OpenRequested += uri => TopLevel.GetTopLevel(this)?.Launcher.LaunchUriAsync(uri);
            _ = vm.RefreshPricesAsync();
        };

        var root = new StackPanel { Margin = new Thickness(32, 28), Spacing = 18, MaxWidth = 1100, HorizontalAlignment = HorizontalAlignment.Stretch };
        root.Children.Add(new StackPanel { Spacing = 3, Children = { Text("License_Title", "h1"), Text("License_Subtitle", "muted") } });

        var account = new StackPanel { Spacing = 8 };
        var tier = new Border { Classes = { "tag" }, HorizontalAlignment = HorizontalAlignment.Left };
        tier[!Border.BackgroundProperty] = new DynamicResourceExtension("AccentSoftBrush");
        tier.Child = Bound("TierText", "label");
        var accountText = Bound("AccountText", null);
        accountText.VerticalAlignment = VerticalAlignment.Center;
        account.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { tier, accountText } });
        account.Children.Add(Bound("UsageText", "muted"));
        account.Children.Add(Visible(Text("License_AtLimit", "muted"), "IsAtLimit"));
        var status = Visible(Bound("Status", null), "HasStatus");
        status[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ErrorBrush");
        account.Children.Add(status);
        account.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                Visible(Action("License_SignIn", "SignInCommand", true), "CanSignIn"),
                Visible(Text("License_SigningIn", "muted"), "IsSigningIn"),
                Visible(Action("License_Cancel", "CancelSignInCommand", false), "IsSigningIn"),
                Visible(Action("License_SignOut", "SignOutCommand", false), "IsSignedIn"),
                Visible(Action("License_Manage", "ManageCommand", false), "IsPro"),
            },
        });
        root.Children.Add(Card(account));

        var plans = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*") };
        plans.Children.Add(Plan(0, "License_Free_Name", "License_Free_Tag", null, null, "FreeFeatures", null));
        plans.Children.Add(Plan(1, "License_Pro_Name", "License_Pro_Tag", "MonthlyPrice", "AnnualPrice", "ProFeatures",
            Action("License_GetPro", "SeePricingCommand", true)));
        var founder = Plan(2, "License_Perpetual_Name", "License_Perpetual_Tag", "FounderPrice", null, "FounderFeatures",
            Action("License_BuyOnce", "SeePricingCommand", true));
        plans.Children.Add(Visible(founder, "HasFounder"));
        root.Children.Add(plans);
        root.Children.Add(Text("License_PaymentProvider", "muted"));

        root.Children.Add(Card(new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Text("License_Notes_Heading", "label"),
                Text("License_Note_Offline_Title", "h3"), Text("License_Note_Offline_Subscription", "muted"),
                Text("License_Note_Keep_Title", "h3"), Text("License_Note_Keep_Body", "muted"),
            },
        }));
        root.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { Action("License_SeePricing", "SeePricingCommand", false), Action("License_RevealLogs", "RevealLogsCommand", false), Action("License_Privacy", "PrivacyCommand", false) },
        });

        Content = new ScrollViewer { Content = root };
    }

    private static Border Plan(int column, string nameKey, string tagKey, string? pricePath, string? secondPricePath, string featuresPath, Button? action)
    {
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(Text(nameKey, "h2"));
        body.Children.Add(Text(tagKey, "muted"));
        if (pricePath is not null) body.Children.Add(Bound(pricePath, "h3"));
        // A second price also brings the AnnualNote line, so only plans given secondPricePath show
        // that note.
        if (secondPricePath is not null)
        {
            body.Children.Add(Bound(secondPricePath, "h3"));
            body.Children.Add(Bound("AnnualNote", "muted"));
        }
        var features = new ItemsControl();
        features.Bind(ItemsControl.ItemsSourceProperty, new Binding(featuresPath));
        // Each feature is a plain string; the empty Binding shows the item itself beside a check
        // icon.
        features.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<string>((_, _) =>
        {
            var check = new Icon { Value = "fa-solid fa-check", FontSize = 11, Margin = new Thickness(0, 3, 8, 0), VerticalAlignment = VerticalAlignment.Top };
            check[!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("SuccessBrush");
            var text = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
            text.Bind(TextBlock.TextProperty, new Binding());
            Grid.SetColumn(text, 1);
            return new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(0, 2), Children = { check, text } };
        });
        body.Children.Add(features);
        if (action is not null) body.Children.Add(action);
        var card = Card(body);
        // Outer edges get no margin and inner edges 8px: column 0 gets (0, 8), column 1 (8, 8) and
        // column 2 (8, 0), leaving a 16px gap between neighbouring cards.
        card.Margin = new Thickness(column == 0 ? 0 : 8, 0, column == 2 ? 0 : 8, 0);
        Grid.SetColumn(card, column);
        return card;
    }

    private static Border Card(Control body) => new() { Classes = { "card" }, Child = body };

}
