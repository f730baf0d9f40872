/*
 * Builds small modal dialogs in code with Avalonia: an OK-only message, a yes/no confirmation and
 * a single-line text prompt. Each public method creates a fixed-width window through MakeWindow
 * and adds buttons from MakeButton. It then binds clicks and keys to closing the window, usually
 * with a result value, and awaits ShowDialog on the owner. The awaited task resolves with whatever
 * value was passed to Close.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Integra7Control.App.Views;

/// <summary>Simple modal message/confirm/text-input dialogs, kept code-behind-light.</summary>
public static class Dialogs
{
    /// <summary>Shows a simple OK-only message window.</summary>
    public static async Task ShowMessage(Window owner, string title, string text)
    {
        var w = MakeWindow(title, width: 460);
        var ok = MakeButton("OK", accent: true);
        ok.Click += (_, _) => w.Close();
        w.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Children =
            {
                MakeText(text),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { ok },
                },
            },
        };
        // Both Escape and Enter dismiss the message, since there is no choice to make and no value
        // to return.
        w.KeyDown += (_, e) => { if (e.Key is Key.Escape or Key.Enter) w.Close(); };
        await w.ShowDialog(owner);
    }

    /// <summary>Shows a yes/no confirm dialog; returns true for Yes.</summary>
    public static async Task<bool> Confirm(Window owner, string title, string text, string yes = "Yes", string no = "No")
    {
        var w = MakeWindow(title, width: 460);
        var yesBtn = MakeButton(yes, accent: true);
        var noBtn = MakeButton(no, accent: false);
        yesBtn.Click += (_, _) => w.Close(true);
        noBtn.Click += (_, _) => w.Close(false);
        w.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Children =
            {
                MakeText(text),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { yesBtn, noBtn },
                },
            },
        };
        // Only Escape is bound here, and it counts as No, so Enter does not pick either answer.
        w.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                w.Close(false);
            }
        };
        // ConfigureAwait(true) resumes on the captured UI context, so callers can touch controls
        // right after awaiting.
        return await w.ShowDialog<bool>(owner).ConfigureAwait(true);
    }

    /// <summary>Shows a single-line text input; resolves with the trimmed input or null when cancelled.</summary>
    public static async Task<string?> PromptText(Window owner, string title, string prompt, string initial)
    {
        var w = MakeWindow(title, width: 480);
        var box = new TextBox { Text = initial, Margin = new Thickness(0, 0, 0, 16) };
        var ok = MakeButton("OK", accent: true);
        var cancel = MakeButton("Cancel", accent: false);
        // A null Text becomes an empty string, so OK with blank or whitespace-only input returns
        // "" rather than null.
        ok.Click += (_, _) => w.Close((box.Text ?? "").Trim());
        // Null is the cancel signal, kept apart from an empty answer; for example, a prompt
        // cleared and confirmed gives "", while Cancel gives null.
        cancel.Click += (_, _) => w.Close((string?)null);
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                w.Close((box.Text ?? "").Trim());
                // Marking the key handled stops the Enter press from being processed further after
                // the window is closing.
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                w.Close((string?)null);
                e.Handled = true;
            }
        };

        w.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Children =
            {
                new TextBlock { Text = prompt, Margin = new Thickness(0, 0, 0, 8) },
                box,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { ok, cancel },
                },
            },
        };
        // Focus and selection wait until the window has opened. That way the user can type
        // straight away and replace the whole initial value.
        w.Opened += (_, _) =>
        {
            box.Focus();
            box.SelectAll();
        };
        return await w.ShowDialog<string?>(owner).ConfigureAwait(true);
    }

    /// <summary>
    /// Width is fixed and SizeToContent.Height lets the height follow the wrapped text. CenterOwner
    /// places the window over the owner passed to ShowDialog.
    /// </summary>
    private static Window MakeWindow(string title, double width) => new()
    {
        Title = title,
        Width = width,
        SizeToContent = SizeToContent.Height,
        CanResize = false,
        ShowInTaskbar = false,
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
        FontFamily = Theme.ThemeManager.UiFont,
    };

    private static Button MakeButton(string text, bool accent)
    {
        var button = new Button { Content = text, MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        if (accent)
        {
            // The "accent" style class lets styles pick out the primary action in each dialog.
            button.Classes.Add("accent");
        }
        return button;
    }

    /// <summary>
    /// Wrapping keeps long messages inside the fixed window width, and the bottom margin spaces the
    /// text from the button row.
    /// </summary>
    private static TextBlock MakeText(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) };
}
