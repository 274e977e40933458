/*
 * Builds the account switcher popup and runs the sign-in and linking flows behind it. Build lists
 * every stored account as a menu button with its own remove button and ends with an add button.
 * Show hosts that list in a flyout and passes a close callback, which every click handler calls
 * first. Adding an account goes through AddMicrosoftAsync, which uses an embedded window, the
 * paste-the-address card from RunSignInAsync, or a browser sign-in, then stores and selects the
 * result. LinkOnPlay polls the services backend in the background, and on success ApplyLink
 * creates or updates a linked account on the UI thread.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Midnight.Launcher.Accounts;
using Midnight.Launcher.Services;
using Midnight.Launcher.Instances;
using MidnightLauncher.Ui;
using static MidnightLauncher.Design.Tokens;
using static MidnightLauncher.Ui.Ui;

namespace MidnightLauncher;

/// <summary>
/// The account switcher dropdown.
/// </summary>
public static class AccountMenu
{
    public static void Show(Control anchor)
    {
        var flyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedRight,
            ShowMode = FlyoutShowMode.Standard,
        };
        // The lambda captures the flyout so that actions inside the built content can hide the
        // same flyout that hosts them.
        flyout.Content = Build(() => flyout.Hide());
        flyout.ShowAt(anchor);
    }

    /// <summary>
    /// Reads the account list once per call, so the rows are a snapshot and later changes show only
    /// when the menu is built again.
    /// </summary>
    public static Control Build(Action close)
    {
        var app = App.State;
        var panel = Col(4);
        panel.Width = 290;
        panel.Children.Add(Ui.Ui.Margin(T(Tr.Accounts, Eyebrow), 8, 4, 8, 6));

        var current = app.Account;
        foreach (var account in app.Core.Accounts.All)
        {
            var selected = account.Uuid == current?.Uuid;
            // Needing sign-in takes priority over the account kind. Microsoft accounts read Active
            // only on the selected row, and every other kind, linked accounts included, reads
            // Offline.
            var status = account.NeedsSignIn ? Tr.SignInRequired :
                account.Kind == AccountKind.Microsoft
                    ? (selected ? Tr.Active : Tr.Minecraft)
                    : Tr.Offline;

            var name = new TextBlock
            {
                Text = account.Name,
                MaxWidth = 150,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            var text = Col(2, name, T(status, account.NeedsSignIn ? Warning : Muted, TextSmall));
            text.VerticalAlignment = VerticalAlignment.Center;

            var remove = IconBtn(Icons.Close, Tr.Remove, classes: [Ghost, TextSmall]);
            remove.VerticalAlignment = VerticalAlignment.Center;
            remove.Click += async (_, e) =>
            {
                // The click stops here, so the row's own button doesn't switch to the account being removed.
                e.Handled = true;
                // The menu closes before the confirmation is awaited, and a declined confirmation
                // leaves everything unchanged.
                close();
                if (!await Overlay.Current.Confirm(Tr.Remove,
                    Tr.RemoveAccountPrompt + account.Name + Tr.RemoveAccountSuffix, Tr.Remove, confirmDestructive: true)) return;

                // Best-effort sign-out of the Services token, if we have one.
                if (account.ServicesToken is not null && app.Core.ServicesConfigured)
                    _ = new ServicesClient(app.Core.Settings.ServicesUrl, account.ServicesToken).LogoutAsync()
                        .ContinueWith(_ => { });

                // The logout above is fire-and-forget, and its ContinueWith absorbs any failure,
                // so removal never waits on the network or fails because of it.
                app.Core.Accounts.Remove(account.Uuid);
                // The selected value was captured when the row was built. When the active account
                // is removed, the first remaining account becomes selected and is saved; if none
                // are left, SwitchAccount receives an empty string.
                if (selected)
                {
                    var next = app.Core.Accounts.All.FirstOrDefault();
                    app.Core.Settings.SelectedAccount = next?.Uuid;
                    app.Core.SaveSettings();
                    app.SwitchAccount(next?.Uuid ?? "");
                }
            };

            // Unselected rows pass a null checkmark into the third Auto column, so the remove
            // button still sits in the last column.
            var checkmark = selected ? Icons.Themed(Icons.Check, Success, 14, 2) : null;
            if (checkmark is not null)
                checkmark.VerticalAlignment = VerticalAlignment.Center;

            var avatar = Avatars.Head(account.Uuid, 32, Round(6));
            avatar.VerticalAlignment = VerticalAlignment.Center;
            var row = Cols("Auto,*,Auto,Auto", avatar, text, checkmark, remove);
            row.ColumnSpacing = 10;
            row.Margin = new Avalonia.Thickness(4, 4);

            var button = Ui.Ui.Classes(new Button { Content = row }, Ui.Ui.MenuItem);
            if (selected) button.Classes.Add(MenuSelected);
            button.Click += (_, _) =>
            {
                close();
                // An account that needs sign-in starts a fresh Microsoft sign-in instead of
                // becoming the active account.
                if (account.NeedsSignIn)
                {
                    _ = AddMicrosoftAsync();
                    return;
                }

                // Clicking the row that is already active only closes the menu.
                if (!selected)
                {
                    app.SwitchAccount(account.Uuid);
                    Overlay.Current.Toast(Tr.SwitchedTo + account.Name);
                }
            };
            panel.Children.Add(button);
        }

        if (app.Core.Accounts.All.Count == 0)
            panel.Children.Add(Ui.Ui.Margin(P(Tr.NoAccountsHint, Muted, TextSmall), 6, 0, 6, 6));

        panel.Children.Add(Btn(app.Core.Accounts.All.Count == 0 ? Tr.AddMicrosoft : Tr.AddAnother,
            Icons.Add, () =>
        {
            close();
            _ = AddMicrosoftAsync();
        }, Ui.Ui.MenuItem));
        // Btn's result isn't kept, so the last child is cast back to Button to adjust it. This
        // only works while the add button is the last child added.
        var add = (Button)panel.Children[^1];
        add.Padding = new Avalonia.Thickness(8, 0);
        add.Height = 34;
        add.Margin = new Avalonia.Thickness(0, 4, 0, 0);
        add.HorizontalContentAlignment = HorizontalAlignment.Left;

        return panel;
    }

    /// <summary>Starts a Microsoft sign-in and stores the resulting account.</summary>
    public static async Task AddMicrosoftAsync()
    {
        var app = App.State;
        var auth = app.Core.Microsoft;
        // Cancelled from the status overlay's continuation when the user presses Cancel or the
        // overlay is dismissed with no result.
        var cancel = new CancellationTokenSource();

        // Receives the overlay's close callback once ShowCore supplies it. Each exit after that
        // point calls it with Submit to close the overlay, and the null check covers exits that
        // happen before the overlay exists.
        Action<string>? status = null;
        var statusLabel = Row(10, Spinner(), T(Tr.WaitingForMicrosoft, Muted));

        try
        {
            // The embedded browser is the first choice on both supported desktop runtimes.
            string? url = null;
            MicrosoftAuth.SignInRequest? request = null;
            var embedded = false;
            // If the window reports Failed, embedded stays false and the later branches try other
            // routes. A null URL without failure means the user closed the window, so the method
            // returns.
            if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
            {
                request = auth.CreateRequest(auth.EmbeddedRedirect);
                var window = new SignInWindow(request);
                window.Show(MainWindow.Instance);
                url = await window.Result;
                embedded = !window.Failed;
                if (embedded && url is null) return;
            }

            // Runs only off Windows when the redirect is an http address. A null result from the
            // paste card counts as a cancel.
            if (!embedded && !OperatingSystem.IsWindows() && auth.EmbeddedRedirect.StartsWith("http"))
            {
                request = auth.CreateRequest(auth.EmbeddedRedirect);
                url = await RunSignInAsync(request);
                if (url is null) return;
                embedded = true;
            }

            // This branch is reached only on Windows after the embedded window failed with an http
            // redirect. In that case no sign-in happens; the user gets a message and a help page.
            if (!embedded && auth.EmbeddedRedirect.StartsWith("http"))
            {
                Overlay.Current.Message(Tr.MicrosoftCouldntFinish, Tr.RedirectPageTitle);
                Files.Open(Tr.RedirectPageUrl);
                return;
            }

            // ShowCore isn't awaited. Its continuation cancels the token on Cancel or a null
            // result, while the Submit sent through status after success leaves the token alone.
            _ = Overlay.Current.ShowCore(Tr.SignInWithMicrosoft, Col(12,
                    P(embedded ? Tr.SigningIn : Tr.RedirectWaitToFinish, Muted),
                    statusLabel),
                setStatus => status = setStatus,
                new[] { (Tr.Cancel, Tr.CancelResult, "") })
                .ContinueWith(t =>
                {
                    if (t.Result == Tr.CancelResult || t.Result is null) cancel.Cancel();
                });

            // Writes progress text into the label beside the spinner, which is child 1 of the
            // status row.
            var progress = new Progress<string>(s => ((TextBlock)statusLabel.Children[1]).Text = s);
            // A captured embedded redirect is redeemed directly, and every other case runs the
            // full browser sign-in.
            var signedIn = embedded && url is not null && request is not null
                ? await auth.RedeemAsync(request, url, progress, cancel.Token)
                : await auth.SignInAsync(MicrosoftAuth.OpenInBrowser, progress, cancel.Token);

            app.Core.Accounts.Put(signedIn);
            app.ForgetSkin(signedIn.Uuid);
            status?.Invoke(Tr.Submit);
            app.SwitchAccount(signedIn.Uuid);
            Overlay.Current.Toast(Tr.SignedInAs + signedIn.Name);
        }
        catch (OperationCanceledException)
        {
            status?.Invoke(Tr.Submit);
        }
        catch (Midnight.Launcher.LauncherException ex)
        {
            status?.Invoke(Tr.Submit);
            Overlay.Current.Message(Tr.SignInFailed, ex.Message);
        }
        catch (HttpRequestException)
        {
            status?.Invoke(Tr.Submit);
            Overlay.Current.Message(Tr.SignInFailed, Tr.CouldntReachMicrosoft);
        }
    }

    /// <summary>
    /// Shows a sign-in card with a paste box; the user signs in on Microsoft's
    /// page and pastes back the address they end up on. Returns the code, or
    /// null when cancelled.
    /// </summary>
    internal static async Task<string?> RunSignInAsync(MicrosoftAuth.SignInRequest request, bool open = true)
    {
        // Callers that have already opened the page pass false so it isn't opened twice.
        if (open) MicrosoftAuth.OpenInBrowser(request.Url);

        var input = new TextBox { Watermark = Tr.PasteAddressHere, MaxLength = 4000 };
        var problem = T(Tr.ThatAddressDoesntMatch, Warning, TextSmall);
        problem.IsVisible = false;
        string? code = null;
        Action<string?>? close = null;

        // A null code from CodeFrom means the pasted address doesn't match and the warning is
        // shown. An OperationCanceledException closes the card as cancelled.
        void CheckCode()
        {
            try { code = MicrosoftAuth.CodeFrom(request, input.Text?.Trim() ?? ""); }
            catch (OperationCanceledException) { close?.Invoke(null); return; }

            if (code is null) problem.IsVisible = true;
            else close?.Invoke(Tr.Submit);
        }

        var actions = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        actions.Children.Add(Btn(Tr.Cancel, null, () => close?.Invoke(null)));
        actions.Children.Add(Btn(Tr.Continue, null, CheckCode, Secondary));

        input.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) CheckCode(); };
        // Any edit hides the mismatch warning until the next check.
        input.TextChanged += (_, _) => problem.IsVisible = false;

        var openInBrowser = Btn(Tr.OpenInBrowser, Icons.Open, () => MicrosoftAuth.OpenInBrowser(request.Url),
            classes: [TextSmall, Ghost]);
        openInBrowser.HorizontalAlignment = HorizontalAlignment.Left;

        var card = Col(10,
            P(Tr.AfterAddressBar, Muted),
            input,
            problem,
            Cols(Trailing, openInBrowser, actions));

        // No built-in actions are passed, so the card closes only through the close callback.
        // Submit is sent only by CheckCode after it has set a non-null code.
        var outcome = await Overlay.Current.ShowCore(Tr.SignInWithMicrosoft, card,
            setClose => close = setClose,
            Array.Empty<(string, string, string)>());

        return outcome == Tr.Submit ? code : null;
    }

    /// <summary>
    /// Either branch only shows a message and returns an already completed task.
    /// </summary>
    public static Task LinkAsync()
    {
        var app = App.State;
        if (!app.Core.ServicesConfigured)
        {
            Overlay.Current.Message(Tr.LinkTitle, Tr.LinkNeedsDirectory);
            return Task.CompletedTask;
        }

        Overlay.Current.Message(Tr.LinkTitle, Tr.LinkNeedsAccount);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Links the launcher with ZalraVia in the background for a
    /// Midnight Client launch.
    /// </summary>
    public static void LinkOnPlay(Instance instance)
    {
        var app = App.State;
        // Runs only for Midnight Client instances when services are configured and no services
        // user is known yet.
        if (!instance.MidnightClient || !app.Core.ServicesConfigured || app.ServicesUser is not null)
            return;

        _ = Task.Run(async () =>
        {
            var client = new ServicesClient(app.Core.Settings.ServicesUrl);
            var pending = Path.Combine(instance.MidnightDir, ".link");

            try
            {
                var start = await client.StartLinkAsync();
                Directory.CreateDirectory(instance.MidnightDir);
                // ExpiresAt is forced to UTC whatever its Kind is and written as Unix milliseconds
                // next to the code.
                await File.WriteAllTextAsync(pending, System.Text.Json.JsonSerializer.Serialize(new
                {
                    code = start.Code,
                    expiresAt = new DateTimeOffset(DateTime.SpecifyKind(start.ExpiresAt, DateTimeKind.Utc))
                        .ToUnixTimeMilliseconds(),
                }));

                // Polls every 2 seconds for up to 10 minutes, which is about 300 polls. Only a
                // linked status carrying both user and token, or an expired status, ends the loop
                // early; any other status, including linked without a token, keeps it polling.
                var deadline = DateTime.UtcNow.AddMinutes(10);
                while (DateTime.UtcNow < deadline)
                {
                    await Task.Delay(2000);
                    var poll = await client.PollLinkAsync(start.PollToken);
                    switch (poll.Status)
                    {
                    case "linked" when poll.User is not null && poll.Token is not null:
                        // ApplyLink changes app state, so it runs on the UI thread and the
                        // background task awaits it there.
                        await Dispatcher.UIThread.InvokeAsync(() => ApplyLink(poll));
                        return;
                    case "expired":
                        return;
                    }
                }
                return;
            }
            catch (Exception)
            {
                // Any failure in starting, writing or polling ends the attempt silently.
                return;
            }
            finally
            {
                // The pending file is removed on every outcome, and an IOException during deletion
                // is ignored.
                try { File.Delete(pending); } catch (IOException) { }
            }
        });
    }

    static async Task ApplyLink(LinkPoll poll)
    {
        var app = App.State;
        // The services UUID is converted with Account.Dashed so the lookup can match an account
        // that is already stored.
        var uuid = Account.Dashed(poll.User!.Uuid);
        var account = app.Core.Accounts.Get(uuid);
        if (account is null)
        {
            // A failed skin lookup falls back to no skin and a non-slim model instead of throwing.
            var (skin, slim, _) = await Skins.LookupAsync(poll.User.Uuid, CancellationToken.None)
                .ContinueWith(t => t.IsCompletedSuccessfully ? t.Result : (null, false, null));
            account = new Account
            {
                Uuid = uuid,
                Name = poll.User.Name,
                Kind = AccountKind.Linked,
                SkinUrl = skin,
                SlimSkin = slim,
            };
        }

        account.ServicesToken = poll.Token;
        // When the backend gives no expiry, the token is treated as valid for 30 days from now.
        account.ServicesTokenExpires = poll.ExpiresAt ?? DateTime.UtcNow.AddDays(30);
        app.Core.Accounts.Put(account);

        var current = app.Account;
        // Switches only when nothing is active or the linked account is already the active one;
        // otherwise the user's current choice is kept.
        if (current is null || current.Uuid == uuid) app.SwitchAccount(uuid);
        app.Toast(Tr.LinkedWithServices + account.Name + Tr.WithServices);
    }
}
