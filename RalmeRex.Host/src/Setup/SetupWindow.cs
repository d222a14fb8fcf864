/*
 * Runs the installer dialog as three steps, and each step clears and rebuilds the window's
 * controls: an intro describing the payload and any existing installs, a progress step, and a
 * result step. The payload is held for the window's life and its portal origins and certificate
 * authorities feed both the intro text and the SelfInstaller calls. Installing tries the
 * machine-wide install first when asked and falls back to the current Windows account. The outcome
 * reached is stored so that Run can return it once the dialog closes, and closing before
 * installing leaves it null.
 */
using System.Drawing;
using System.Windows.Forms;
using RalmeRex.Core.Protocol;
using RalmeRex.Host.Ui;
using RalmeRex.Host.Ui.Controls;

namespace RalmeRex.Host.Setup;

/// <summary>
/// A small installer window. It is a form rather than silent: the pharmacy's security rules decide who
/// is allowed to print to its printers, which is important enough that nobody should have to find out
/// after the fact.
/// </summary>
internal sealed class SetupWindow : ThemedDialog
{
    private readonly SetupPayload _payload;
    private readonly IReadOnlyList<InstallTarget> _existing;
    /// <summary>
    /// Stays null until Start finishes, so a null return from Run means the user closed the window
    /// without installing.
    /// </summary>
    private InstallOutcome? _outcome;

    private SetupWindow(SetupPayload payload)
        : base("Set up RalmeRex", minDialogWidth: 560)
    {
        _payload = payload;
        // Existing installs are read once here. A retry through ShowIntro reuses this same list
        // rather than looking again.
        _existing = SelfInstaller.Existing(InstallRoots.System);
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;

        ShowIntro();
    }

    /// <summary>
    /// Blocks until the dialog closes. The outcome is read after ShowDialog returns and before the
    /// using statement disposes the window.
    /// </summary>
    public static InstallOutcome? Run(SetupPayload payload)
    {
        using var window = new SetupWindow(payload);
        window.ShowDialog();
        return window._outcome;
    }

    private void ShowIntro()
    {
        ClearStep();
        // True when any existing install was found. It switches both the intro wording and the
        // primary button label from Install to Update.
        bool update = _existing.Count > 0;

        Intro = update
            ? $"This will update RalmeRex on this computer to version {ProtocolInfo.AgentVersion}."
            : $"RalmeRex lets the pharmacy portal print labels straight to your printers, with no print dialog. It replaces QZ Tray. This will install version {ProtocolInfo.AgentVersion} on this computer.";

        AddWide<Label>(Paragraph(string.Join(Environment.NewLine, Lines())));

        // IsComplete needs both a policy and at least one certificate authority. Missing either
        // only adds this warning, and the install buttons stay available.
        if (!_payload.IsComplete)
        {
            AddWide<Label>(Paragraph(
                "This copy of the installer is missing part of its setup " +
                "(the pharmacy's security policy or its certificate authority). It will still " +
                "install, but printing may not work until IT replaces it. Please tell IT which " +
                "file you downloaded.",
                ThemeRole.Warn));
        }

        Button install = AddButton(update ? "Update" : "Install", ButtonKind.Primary);
        // Both buttons lead into Start and differ only in whether the machine-wide install is
        // tried first.
        install.Click += (_, _) => Start(preferMachine: true);

        Button justMe = AddButton("Install for just me", ButtonKind.Secondary, DialogResult.None, true);
        justMe.Click += (_, _) => Start(preferMachine: false);

        Button cancel = AddButton("Cancel", ButtonKind.Ghost, DialogResult.Cancel);
        cancel.Click += (_, _) => Close();

        ThemeNewControls();
    }

    private IEnumerable<string> Lines()
    {
        yield return "What happens next:";
        yield return "   • Windows may ask for permission (“Do you want to allow this app to make changes?”). " +
                     "Choose Yes if you can — that installs it for everyone who uses this computer.";
        yield return "   • If you cannot, it installs for your Windows account only, which also works.";
        yield return "   • It starts by itself each time you sign in, and sits in the notification area by the clock.";
        // The portal and certificate lines appear only when the payload actually carries origins
        // or roots, so an empty payload makes no such promise.
        if (_payload.PortalOrigins.Count > 0)
        {
            yield return "   • The pharmacy portal (" + string.Join(", ", _payload.PortalOrigins) +
                         ") is allowed to use it.";
        }
        if (_payload.Roots.Count > 0)
        {
            yield return "   • Only websites with the pharmacy's own certificate can print. Nothing else can.";
        }
        yield return "   • QZ Tray is left exactly as it is.";

        if (_existing.Count > 0)
        {
            yield return "";
            foreach (InstallTarget target in _existing)
            {
                // InstalledVersion can return null, and that is shown as "unknown version" rather
                // than left blank.
                string version = SelfInstaller.InstalledVersion(target) ?? "unknown version";
                yield return $"Already installed: {version} in {target.Directory}";
            }
        }
    }

    /// <summary>
    /// This is async void because it is used as a click handler. Every exception is caught inside,
    /// so none escapes to the message loop.
    /// </summary>
    private async void Start(bool preferMachine)
    {
        ClearStep();
        Intro = "Installing. This takes a few seconds.";
        Label status = AddWide<Label>(Paragraph("Copying the program…"));
        ThemeNewControls();
        // Lets the cleared window and its status label paint before the first install call starts.
        Application.DoEvents();

        InstallOutcome? outcome = null;
        try
        {
            // Try the install for everyone first; null means it could not be done, so fall back to
            // this Windows account.
            if (preferMachine)
            {
                outcome = await SelfInstaller.RequestMachineInstallAsync(
                    _payload, _payload.PortalOrigins, true);
                if (outcome is null)
                {
                    status.Text = "Installing for your Windows account instead…";
                    // Repaints the changed status text before the fallback install begins.
                    Application.DoEvents();
                }
            }

            if (outcome is null)
            {
                // Task.Run keeps the per-account install off the UI thread, so the window stays
                // responsive while files are copied.
                outcome = await Task.Run(() =>
                    SelfInstaller.Install(InstallScope.User, _payload, _payload.PortalOrigins, null, true));
            }
        }
        catch (Exception ex)
        {
            // Turns any exception into a failed outcome so that ShowResult always has something to
            // show. Scope follows the user's choice, but the plan is built for User scope with the
            // system roots. For example, a throw with preferMachine true gives Scope Machine with
            // a User plan.
            outcome = new InstallOutcome(
                preferMachine ? InstallScope.Machine : InstallScope.User,
                InstallPlan.For(InstallScope.User, InstallRoots.System, false, SelfInstaller.Sealed),
                Succeeded: false) { Failure = ex.Message };
        }

        // Stored before ShowResult, so even a failed attempt is what Run returns.
        _outcome = outcome;
        ShowResult(outcome);
    }

    private void ShowResult(InstallOutcome outcome)
    {
        ClearStep();

        // On failure, "Try again" goes back to ShowIntro, which rebuilds the intro from the same
        // payload and the same existing list.
        if (!outcome.Succeeded)
        {
            Intro = "The install did not finish.";
            AddWide<Label>(Paragraph(outcome.Failure ?? "Something went wrong.", ThemeRole.Bad));
            AddWide<Label>(Paragraph(
                "Nothing is broken: QZ Tray still works. Please send this message to IT, " +
                "or try again after signing out and in. If Windows asked for permission and you chose No, " +
                "try “Install for just me”.",
                ThemeRole.Muted));

            Button retry = AddButton("Try again", ButtonKind.Primary);
            retry.Click += (_, _) => ShowIntro();
            Button close = AddButton("Close", ButtonKind.Ghost, DialogResult.Cancel);
            close.Click += (_, _) => Close();
            ThemeNewControls();
            return;
        }

        // Anything other than Machine scope is reported as a per-account install and gets the
        // extra warning below.
        bool machine = outcome.Scope == InstallScope.Machine;
        Intro = machine
            ? "Installed for everyone who uses this computer."
            : "Installed for your Windows account only.";

        var notes = new List<string> { "Program folder: " + outcome.Target.Directory };

        // Any owner other than the two named ones shows only the policy file path, with no note
        // about who may change it.
        notes.Add(outcome.Target.Policy switch
        {
            PolicyOwner.BuiltIntoProgram => "Security rules: built into the program, so only the pharmacy's own portals can use it.",
            PolicyOwner.Administrator => "Security rules: " + outcome.Target.PolicyFile + " (only an administrator can change it)",
            _ => "Security rules: " + outcome.Target.PolicyFile,
        });

        notes.Add("It starts automatically next time you sign in.");
        notes.Add("");
        notes.Add("To check it: click the RalmeRex icon by the clock. The Status page should say “Ready to print”.");

        AddWide<Label>(Paragraph(string.Join(Environment.NewLine, notes)));

        if (!machine)
        {
            // The wording depends on SealedBuild. Sealed builds carry their website rules inside
            // the program, so only the program file itself is exposed. Other builds leave both the
            // folder and the trusted certificate list changeable.
            AddWide<Label>(Paragraph(
                outcome.Target.SealedBuild
                    ? "Because this install is only for your account, the program is kept in your own user " +
                      "folder and only you get it. Which websites may use it is built into the program, so " +
                      "that part is the same as an administrator's install - but anything running as you " +
                      "could replace the program itself. Ask IT to re-install it with administrator rights " +
                      "when they can."
                    : "Because this install is only for your account, it is kept in your own user folder. " +
                      "That folder, and the list of certificate authorities it trusts, can be changed by " +
                      "anything running as you, so it is less protected than an install done by an " +
                      "administrator. Ask IT to re-install it with administrator rights when they can.",
                ThemeRole.Warn));
        }

        if (outcome.Warnings.Count > 0)
        {
            AddWide<Label>(Paragraph(
                string.Join(Environment.NewLine, outcome.Warnings.Select(w => "• " + w)),
                ThemeRole.Warn));
        }

        // Keep the detailed log, tucked behind the friendly text.
        var log = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Height = 110,
            Width = 540,
            Text = string.Join(Environment.NewLine, outcome.Steps),
            BorderStyle = BorderStyle.FixedSingle,
        };
        // The full step log is kept in a small-font box below the friendly summary.
        AddWide<TextBox>(log).Font = Theme.Small;

        Button open = AddButton("Open it now", ButtonKind.Primary);
        open.Click += (_, _) =>
        {
            // "Open it now" passes true and reports a refused start. The window then closes
            // whether or not the start succeeded.
            if (!SelfInstaller.StartAgent(outcome.Target, true))
            {
                Warn("Windows would not start it. Sign out and in, or start “RalmeRex” from the Start menu.");
            }
            Close();
        };

        Button finish = AddButton("Finish", ButtonKind.Secondary, DialogResult.OK);
        finish.Click += (_, _) =>
        {
            // Finish passes false and ignores the result, so a refused start shows no message
            // here.
            SelfInstaller.StartAgent(outcome.Target, false);
            Close();
        };

        ThemeNewControls();
    }

    /// <summary>
    /// MaximumSize with height 0 caps the width at 540 so the text wraps, while the height can grow
    /// freely. The role is kept in Tag and is null for ordinary text.
    /// </summary>
    private static Label Paragraph(string text, ThemeRole? role = null) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(540, 0),
        Tag = role,
    };
}
