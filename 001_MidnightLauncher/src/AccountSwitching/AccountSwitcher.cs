/*
 * Shows a sheet that tries to get the PC's Xbox sign-in to match a requested account before play,
 * and returns true only when the sheet closes with the Switched result. Local functions swap
 * content into three shared slots, and every button reports through ResultCallback, which the
 * overlay sets when it opens the sheet. Opening XboxApp enters a waiting state where
 * BedrockPlay.SwitchAsync and a one-second poll of the app run side by side. The shared
 * IsSwitchPending flag decides which of them acts and silences the other. On close, the timer is
 * stopped and any pending switch is cancelled.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Midnight.Bedrock;
using Midnight.Launcher.Accounts;
using MidnightLauncher;
using static MidnightLauncher.App;
using MidnightLauncher.Pages;
using MidnightLauncher.Ui;

namespace AccountSwitching;

internal static class AccountSwitcher
{
    // Guided account selection, as a Sheet: asks for the requested Xbox account and offers the library account
    // that matches the account on this PC. Opening the Xbox app waits for the switch. True once switched.
    public static async Task<bool> RunAccountSwitch(BedrockPlay.Wanted Request, (string, string) pc)
    {
        // The lookup happens only when Request.Follows is set, and it takes the first library
        // account whose XboxUserId compares Same with the PC's id in pc.Item2. A null result
        // removes the alternate button and narrows the sheet from 700 to 520.
        Account? MatchedAccount = Request.Follows
            ? State.Core.Accounts.All.FirstOrDefault(account => XboxAccount.Compare(account.XboxUserId, pc.Item2) == XboxMatch.Same) : null;

        ContentControl SheetHost = new();
        ContentControl MessageSlot = new();
        ContentControl ButtonSlot = new();
        // This stays null until Sheet hands over its setter, so clicks before then do nothing.
        // Passing Platform.Switched means success, and passing null means cancel.
        Action<string>? ResultCallback = null;
        // This is true only while waiting. Both WaitForSwitchAsync and the poll tick check it, so
        // a late outcome after a cancel or a fallback is ignored.
        bool IsSwitchPending = false;
        DispatcherTimer? PollTimer = null;

        void ShowMessage(string text)
        {
            TextBlock message = Ui.Text(text, "error");
            message.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
            SheetHost.Content = new Grid { MinHeight = 30, Children = { message } };
        }

        Button BuildSwitchButton() => Ui.Tip(Ui.Btn(Ui.Title(Platform.Open) + Platform.Path + pc.Item1, Platform.OpenIcon,
            () => ResultCallback?.Invoke(Platform.Switched)), Platform.OpenTip + pc.Item1);

        void ShowAccountPrompt(string? notice = null)
        {
            ShowMessage(Ui.Title(Platform.Narrow));
            MessageSlot.Content = Ui.Col(10,
                Ui.Paragraph(Platform.Enlisted + pc.Item1 + Platform.By + Request.Gamertag + Platform.Instead),
                Ui.Paragraph(Platform.Visit, "muted"),
                notice is null ? null : DialogParts.Notice(notice, Platform.NoticeKind));

            Button agree = Ui.Btn("Cancel", null, () => ResultCallback?.Invoke(null));
            // Switches the launcher to the matched library account and closes the sheet as
            // switched, without changing the PC sign-in.
            Button? alternate = MatchedAccount is null ? null : Ui.Tip(Ui.Btn(
                $"{Ui.Title(Platform.Use)}{Platform.Path}{MatchedAccount.Name}{Platform.Path}{Ui.Title(Platform.Instead2)}", Platform.UseIcon,
                () => { State.SwitchAccount(MatchedAccount.Uuid); ResultCallback?.Invoke(Platform.Switched); }),
                Platform.UseTip + MatchedAccount.Name + Platform.UseTip2);
            Button openApp = Ui.Btn(Ui.Title(Platform.Account), "learn-more", TryOpenXboxApp, "default");

            ButtonSlot.Content = new SplitRow(Ui.Row(8, agree, alternate), Ui.Row(8, BuildSwitchButton(), openApp));
        }

        void TryOpenXboxApp()
        {
            // When the app cannot be opened, the prompt is redrawn with the OpenFailed notice and
            // waiting never starts.
            if (!XboxApp.OpenAccountPlace())
            {
                ShowAccountPrompt(Platform.OpenFailed);
                return;
            }
            ShowWaitingState();
        }

        void ShowWaitingState()
        {
            IsSwitchPending = true;
            ShowMessage(Ui.Title(Platform.Opening) + Platform.Path + Request.Gamertag);
            Control spin = Ui.Spinner(16);
            spin.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
            TextBlock hint = Ui.Paragraph(Platform.OpeningHint + Request.Gamertag + Platform.BeforeLaunching, "muted");
            hint.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;

            Grid columns = Ui.Cols(Platform.Layout, spin, hint);
            columns.ColumnSpacing = 10;
            MessageSlot.Content = columns;
            Button cancel = Ui.Btn("Cancel", null, () => ResultCallback?.Invoke(null));
            ButtonSlot.Content = new SplitRow(new Border(), cancel);

            // The switch wait is started and not awaited. Its result comes back through
            // IsSwitchPending and ResultCallback.
            _ = WaitForSwitchAsync();

            // This latch makes a close count only after the app has been seen running once, so a
            // slow start is not read as closing. Example: polls false, false, true, false fire on
            // the fourth tick.
            bool EverRunning = false;
            PollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            PollTimer.Tick += (_, _) =>
            {
                bool running = XboxApp.Running();
                EverRunning |= running;
                if (EverRunning && !running && IsSwitchPending)
                {
                    // The timer is stopped before the sign-in is read, so this fires once. If the
                    // PC now shows Request.Xuid, nothing is drawn and SwitchAsync is left to close
                    // the sheet.
                    PollTimer!.Stop();
                    (string, string)? after = XboxAccount.OnThisPc();
                    if (XboxAccount.Compare(Request.Xuid, after?.Item2) != XboxMatch.Same) ShowFallbackChoice(after?.Item1);
                }
            };
            PollTimer.Start();
        }

        async Task WaitForSwitchAsync()
        {
            if (await BedrockPlay.SwitchAsync(Request.Xuid, Request.Gamertag))
            {
                // A success that arrives after a cancel or after the fallback choice leaves the
                // sheet as the user has it.
                if (!IsSwitchPending) return;
                IsSwitchPending = false; PollTimer?.Stop();
                ResultCallback?.Invoke(Platform.Switched);
            }
            else if (IsSwitchPending)
            {
                IsSwitchPending = false; PollTimer?.Stop();
                // Names the account now signed in, falling back to the original pc.Item1 when
                // OnThisPc returns null.
                ShowAccountPrompt($"{Request.Gamertag}" + Platform.SignedIn + (XboxAccount.OnThisPc()?.Item1 ?? pc.Item1) + Platform.BeforeLaunching);
            }
        }

        void ShowFallbackChoice(string? onPc)
        {
            // Clearing the flag before CancelSwitch makes any later SwitchAsync outcome a no-op.
            IsSwitchPending = false;
            BedrockPlay.CancelSwitch();
            string name = onPc ?? pc.Item1;
            ShowMessage(Ui.Title(Platform.Signin) + Platform.Path + name);
            MessageSlot.Content = Ui.Paragraph($"{Platform.Fallback}{name}{Platform.Instead3}{name}{Platform.BeforeLaunching}", "muted");

            Button agree = Ui.Btn("Cancel", null, () => ResultCallback?.Invoke(null));
            // Re-enters TryOpenXboxApp, which starts a new wait and a new timer.
            Button library = Ui.Btn(Ui.Title(Platform.Account), "learn-more", TryOpenXboxApp);
            Button confirm = Ui.Btn(Ui.Title(Platform.Open) + Platform.Path + name, Platform.OpenIcon,
                () => ResultCallback?.Invoke(Platform.Switched), "default");
            ButtonSlot.Content = new SplitRow(agree, Ui.Row(8, library, confirm));
        }

        ShowAccountPrompt();

        // Awaits until some button invokes the callback and closes the sheet.
        string? result = await Overlay.Current.Sheet(SheetHost, MessageSlot, ButtonSlot, MatchedAccount is null ? 520 : 700,
            set => ResultCallback = set);
        // Stops whatever the waiting state started, so no timer or switch outlives the sheet.
        PollTimer?.Stop();
        if (IsSwitchPending)
        {
            IsSwitchPending = false;
            BedrockPlay.CancelSwitch();
        }
        // Only Switched yields true. A cancel, which passes null, yields false.
        return result == Platform.Switched;
    }

    // Sheet strings, kept in one place.
    private static class Platform
    {
        /// <summary>
        /// Each property calls Tr.Say on every read, so the text follows the current language.
        /// </summary>
        public static string Narrow => Tr.Say("home.play.narrow");
        public static string Enlisted => Tr.Say("home.play.enlisted");
        public static string By => Tr.Say("home.play.by");
        public static string Instead => Tr.Say("home.play.instead");
        public static string Visit => Tr.Say("home.play.visit");
        public static string Opening => Tr.Say("home.play.opening");
        public static string OpeningHint => Tr.Say("home.play.openingHint");
        public static string BeforeLaunching => Tr.Say("home.play.beforeLaunching");
        public static string SignedIn => Tr.Say("home.play.signedIn");
        public static string Fallback => Tr.Say("home.play.fallback");
        public static string Signin => Tr.Say("home.play.signin");
        public static string Instead3 => Tr.Say("home.play.instead3");
        public static string Open => Tr.Say("home.play.open2");
        public static string OpenIcon => Tr.Say("home.play.openIcon");
        public static string Path => Tr.Say("home.play.path");
        public static string Use => Tr.Say("home.play.use");
        public static string UseIcon => Tr.Say("home.play.useIcon");
        public static string Instead2 => Tr.Say("home.play.instead2");
        public static string OpenTip => Tr.Say("home.play.openTip");
        public static string UseTip => Tr.Say("home.play.useTip");
        public static string UseTip2 => Tr.Say("home.play.useTip2");
        public static string Account => Tr.Say("home.play.account");
        public static string OpenFailed => Tr.Say("home.play.openFailed");
        public static string NoticeKind => Tr.Say("home.play.noticeKind");
        /// <summary>
        /// This value is not translated because it is compared as the result marker, both here and
        /// by BedrockPlay.
        /// </summary>
        public static string Switched => BedrockPlay.Switched;
        public static string Layout => Tr.Say("home.play.layout");
    }
}
