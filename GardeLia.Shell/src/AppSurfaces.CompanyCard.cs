using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GardeLia.Kernel;

namespace GardeLia.Shell;

/// <summary>The small tabs that join the four main areas: register, leases, journal and reports,
/// documents, settings and archive, and the printed reports behind each year-end position.</summary>
public static partial class AppSurfaces
{
    // ----- company tab -----

    /// <param name="onChanged">Invoked once per save, after the card has changed, so the shell
    /// can write the settings file.</param>
    public static FrameworkElement CompanyCard(CompanyCardVm card, System.Action refresh, System.Action<string, System.Action?> ask, System.Action? onChanged = null, System.Action? unsaved = null)
    {
        StatusView status = StatusArea();
        System.Action changed = () => onChanged?.Invoke();
        StackPanel holder = new() { MaxWidth = WizardFieldW, HorizontalAlignment = HorizontalAlignment.Center };
        string? said = null;
        bool refused = false;

        // Rebuilt from scratch on every edit, because switching the entity type switches the
        // controls themselves: from a single number to a registration date, from one money
        // box to two.
        void Build()
        {
            holder.Children.Clear();
            foreach (WizardField field in CompanyFields(card))
            {
                StackPanel row = new() { Margin = new Thickness(0, 0, 0, 8), MaxWidth = WizardFieldW, HorizontalAlignment = HorizontalAlignment.Left };
                row.Children.Add(new System.Windows.Controls.TextBlock { Text = field.Label, FontFamily = Surfaces.Body, FontSize = 11, Foreground = Surfaces.InkSoftBrush });
                // Editing the entity type rebuilds the register and the field offer. The VM
                // saves on every change, so each callback sees the card as it is now.
                bool held = field.Label == card.RegisteredFromLabel
                    || field.Label == "Standard rate (%)" || field.Label == card.CorrectFromLabel;
                WizardField bound = field.Set == null ? field : field with
                {
                    Set = v =>
                    {
                        // The shape key is read before the setter runs, so a change to it shows
                        // that the set of fields must change, for example when the entity type is
                        // switched.
                        string key = card.ShapeKey;
                        field.Set?.Invoke(v);
                        // Held fields are the registration date, the standard rate and the
                        // correction date. Their edits only take effect through the Register or
                        // Correct buttons, so they do not trigger a settings save or mark the card
                        // unsaved.
                        if (!held)
                        {
                            changed();
                            unsaved?.Invoke();
                        }
                        if (card.ShapeKey != key)
                        {
                            // The rebuild is queued on the dispatcher rather than run at once,
                            // because it clears the panel that holds the control whose setter is
                            // still running.
                            holder.Dispatcher.BeginInvoke(Build);
                        }
                    }
                };
                row.Children.Add(WizardControl(bound));
                // A rule under the field it is about.
                if (field.Rule != null)
                {
                    row.Children.Add(Surfaces.Hint(field.Rule, WizardFieldW));
                }
                holder.Children.Add(row);
            }
            if (card.RegistrationPending)
            {
                holder.Children.Add(Surfaces.Hint(card.RegisterSays, WizardFieldW));
                Button button = Button(card.RegisterLabel, primary: true, () =>
                {
                    (bool saved, string problem) = card.Register();
                    // The outcome of the last Register or Correct is kept outside Build, so it is
                    // still shown after the rebuild that follows. A refusal is drawn with the flag
                    // tint, while a success gets a transparent background.
                    said = problem;
                    refused = !saved;
                    if (saved)
                    {
                        // The refresh happens only after a success. A refusal leaves the card
                        // marked unsaved, so the person's entries stay pending.
                        refresh();
                    }
                    else
                    {
                        unsaved?.Invoke();
                    }
                    // The card is rebuilt whether or not the step succeeded. After a success,
                    // RegistrationPending or CanCorrectDate may have changed and the button may
                    // need to go.
                    holder.Dispatcher.BeginInvoke(Build);
                });
                button.HorizontalAlignment = HorizontalAlignment.Left;
                button.Margin = new Thickness(0, 4, 0, 6);
                holder.Children.Add(button);
            }
            if (card.CanCorrectDate)
            {
                holder.Children.Add(Surfaces.Hint(card.CorrectSays, WizardFieldW));
                Button button = Button("Correct the date", primary: false, () =>
                {
                    (bool done, string problem) = card.CorrectDate();
                    said = problem;
                    refused = !done;
                    if (done)
                    {
                        refresh();
                    }
                    else
                    {
                        unsaved?.Invoke();
                    }
                    holder.Dispatcher.BeginInvoke(Build);
                });
                button.HorizontalAlignment = HorizontalAlignment.Left;
                button.Margin = new Thickness(0, 4, 0, 6);
                holder.Children.Add(button);
            }
            if (said != null)
            {
                holder.Children.Add(Surfaces.Line(said, refused ? Surfaces.FlagTint : System.Windows.Media.Colors.Transparent));
            }
            // The status view is added again at the end on every rebuild, so the card's current
            // problem always sits below the buttons.
            holder.Children.Add(status.View);
            status.Show(card.Problem());
        }
        Build();

        return new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Children = { holder } };
    }
}

/// <summary>"Restore" plus which backup it puts back: the person backs a date out of their
/// books, and choosing <see cref="ConfirmAction"/> is the restore. Nothing is erased either
/// way: the books as they are now are kept under another name, so the restore itself can be
/// restored.</summary>
public sealed class BackupRestoreVm
{
    public const string Title = "Restore from a backup";
    public const string PickLabel = "Backup to restore";
    public const string RestoreAction = "Restore this backup";
    public const string ConfirmAction = "Restore";
    public const string CancelAction = "Cancel";
    public const string Explainer =
        "Restoring puts a backup in place of the books you have open. The books as they are now " +
        "are not deleted: they are kept in the same folder, named with \"replaced\" and today's " +
        "date and time, and Open another opens them. Anything entered since the backup was taken " +
        "is in that copy, not in the restored books.";

    public const string BackupPasswordLabel = "This backup's password";
    public const string BackupPasswordHint = "The password these books had when this backup was taken";
    public const string BackupPasswordWhy = "This backup was made before the password changed: enter the password it was made with, in This backup's password, then choose Restore this backup again. The restored books open with that password.";

    private readonly Func<string, string?, string> _restore;
    private readonly Func<string, string?, bool>? _opens;
    private readonly Action<string>? _done;
    private readonly DisplayFormat _format;
    private string? _chosen;

    public BackupRestoreVm(string booksPath, string? folder, DisplayFormat format, Func<string, string?, string> restore, Action<string>? done = null, string? notice = null, Func<string, string?, bool>? opens = null)
    {
        _format = format;
        _restore = restore;
        _opens = opens;
        _done = done;
        Choices = Backups.List(booksPath, folder);
        // The first choice is the newest backup, because the list comes newest first. With no
        // backups, Chosen stays null and Ask explains why.
        Chosen = Choices.Count == 0 ? null : Choices[0].Folder;
        Notice = notice;
    }

    /// <summary>The backups on offer, newest first.</summary>
    public IReadOnlyList<(string Folder, DateTime Taken)> Choices { get; }

    /// <summary>The backup to restore, by folder name: a location, like everywhere else.</summary>
    public string? Chosen
    {
        get => _chosen;
        set
        {
            // Switching to another backup drops any password asked for the previous one, since it
            // proves nothing about the new choice. Setting the same value again keeps what was
            // typed.
            if (value != _chosen)
            {
                _chosen = value;
                NeedsBackupPassword = false;
                BackupPassword = null;
            }
        }
    }

    /// <summary>True once the books accepted the open password but not the chosen backup: the
    /// backup predates the last password change. The dialog then asks for the password the
    /// backup was taken with, in <see cref="BackupPassword"/>.</summary>
    public bool NeedsBackupPassword { get; private set; }

    /// <summary>The password the chosen backup opens with, once it proved to be another one
    /// than the books now have. Never pre-filled: the books' own password may also fit (a
    /// restore before the change keeps the books' own password), so trying it first keeps the
    /// forgotten one off the person's screen.</summary>
    public string? BackupPassword { get; set; }

    /// <summary>A backup in words, local time: a date, then the seconds, so two backups of
    /// one day read apart.</summary>
    public string ChoiceText((string Folder, DateTime Taken) backup)
    {
        // Taken is converted with ToLocalTime, so the time shown follows the machine's zone. Two
        // backups from the same day are told apart by their seconds, for example "… 14:03:27".
        DateTime local = backup.Taken.ToLocalTime();
        return $"{_format.Date(DateOnly.FromDateTime(local))} {local:HH:mm:ss}";
    }

    /// <summary>Held while the question is open: is this really the backup to restore?</summary>
    public string? Confirmation { get; private set; }

    /// <summary>Held while the question is open: one sentence about why that cannot happen.</summary>
    public string? Problem { get; private set; }

    /// <summary>Held while the question is open: what is done, once it is.</summary>
    public string? Notice { get; private set; }

    /// <summary>
    /// This stays null when Chosen names no listed backup. That covers both a null choice and a
    /// folder that is not in the list.
    /// </summary>
    private (string Folder, DateTime Taken)? Picked =>
        Choices.Where(c => c.Folder == Chosen).Select(c => (ValueTuple<string, DateTime>?)c).FirstOrDefault();

    /// <summary>Asks whether to restore the chosen backup, once more first when the books
    /// would replace the restored ones; true means <see cref="Restore"/> will go ahead,
    /// false means <see cref="Problem"/> says why it cannot.</summary>
    public bool Ask()
    {
        // All three messages are cleared first, so only the outcome of this call is shown.
        Confirmation = null;
        Notice = null;
        Problem = null;
        if (Picked is not (string folder, DateTime taken))
        {
            Problem = Choices.Count == 0
                ? "There is no backup of these books yet. One is taken each time the books close, if Settings says so."
                : "Pick the backup to restore.";
            return false;
        }

        // Proving the chosen backup's password before asking: if the books open with the
        // password in the new-password box but the backup needs the old one (it predates the
        // change), the dialog asks for it here too, rather than failing after a "yes".
        if (_opens != null)
        {
            // Asks with no password first, so the books' current password is tried before the
            // person is asked for anything. A backup taken before a password change fails this
            // try, and the dialog then asks for the older password.
            if (!NeedsBackupPassword && !_opens(folder, null))
            {
                NeedsBackupPassword = true;
                Problem = BackupPasswordWhy;
                return false;
            }
            if (NeedsBackupPassword)
            {
                // Once a backup password is needed, an empty box never counts as an answer. The
                // question is asked again without trying to open the backup, so an empty password
                // never reaches the opener.
                if (string.IsNullOrEmpty(BackupPassword) || !_opens(folder, BackupPassword))
                {
                    Problem = string.IsNullOrEmpty(BackupPassword)
                        ? BackupPasswordWhy
                        : "That password does not open this backup either. Type the password these books had when the backup was taken (the eye shows what you typed), then choose Restore this backup again. Nothing was restored.";
                    return false;
                }
            }
        }

        Confirmation = "Replace the open books with the backup taken " + ChoiceText((folder, taken)) + "? " +
            "The books as they are now are kept in the same folder, and anything entered since then is in that copy." +
            (NeedsBackupPassword ? " The restored books open with the password that backup was made with." : "");
        return true;
    }

    /// <summary>The person climbs out: nothing is restored.</summary>
    public void Cancel()
    {
        Confirmation = null;
        Problem = null;
        Notice = "Nothing was restored.";
    }

    /// <summary>Replaces the open books with the chosen backup, once the person has said yes.</summary>
    public bool Restore()
    {
        Confirmation = null;
        if (Picked is not (string folder, DateTime taken))
        {
            Problem = "Pick the backup to restore.";
            return false;
        }

        string kept;
        // Null means the restore uses the books' current password. A backup password is passed
        // only when Ask found the current one would not open the backup.
        string? backupPassword = NeedsBackupPassword ? BackupPassword : null;
        try
        {
            kept = _restore(folder, backupPassword);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            Problem = "Nothing was restored, and the books you had open are still open: " + error.Message;
            return false;
        }
        Notice = "Restored the backup taken " + ChoiceText((folder, taken)) + ". The books you had open are kept as " +
            Path.GetFileName(kept) + "." +
            (backupPassword != null ? " These books now open with the password that backup was made with; the books you had open keep theirs." : "");
        // After a restore, the password state is reset, so the next restore starts by trying the
        // books' current password again.
        NeedsBackupPassword = false;
        BackupPassword = null;
        // The caller hears the same notice the dialog shows, and only after a successful restore.
        _done?.Invoke(Notice);
        return true;
    }
}
