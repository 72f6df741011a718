/*
 * Shows a modal, topmost dialog that lays out the receipt text for a fetched recipe request and
 * returns the user's choice. The text comes from ReceiptText.Body and is fixed before the window
 * is built. The Install button is disabled when the profile choice holds no profile, and its click
 * is the only place that sets an install answer and closes with OK. Any other way of closing,
 * whether Cancel, Esc or the close box, returns Cancel.
 */
namespace Jalranor.BrowserTray;

/// <summary>
/// Kvitteringen: dialogen der viser brugeren præcis hvad en webside beder trayen om at gøre, før noget sker.
///
/// <para>Teksten kommer fra <see cref="ReceiptText.Body"/> og vises skrivebeskyttet i monospace. Brugeren
/// kan kopiere den, åbne siden, installere (og eventuelt køre) eller annullere.</para>
/// </summary>
public static class Receipt
{
    /// <param name="choice">profilvalget; uden profil kan der ikke installeres.</param>
    /// <param name="replaces">der ligger allerede en opskrift med samme navn.</param>
    /// <param name="deliverTo">hvor resultatet skal sendes hen, eller <c>null</c>.</param>
    public static ReceiptAnswer Show(FetchedRecipe fetched, ProfileChoice choice,
                                     bool replaces, DeliveryTarget? deliverTo = null)
    {
        // wantsRun is true only for the Run action and picks the title, heading and button label.
        var wantsRun = fetched.Request.Action == ProtocolAction.Run;
        var canInstall = choice.Profile != null;
        // Each line end in body (AppendLine writes Environment.NewLine) is later made one
        // Environment.NewLine, which the multiline TextBox needs before it will break lines.
        var body = ReceiptText.Body(fetched, choice, replaces, deliverTo);

        using var window = new Form
        {
            Text = wantsRun ? "Kør browseropskrift?" : "Installér browseropskrift?",
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.Sizable,
            MinimizeBox = false, MaximizeBox = false,
            ClientSize = new Size(660, 420), MinimumSize = new Size(520, 320),
            TopMost = true, ShowInTaskbar = true,
        };

        var heading = new Label
        {
            Dock = DockStyle.Top, Height = 52, Padding = new Padding(12, 12, 12, 0),
            Text = wantsRun
                ? "En webside beder trayen om at køre en opskrift i en browser hvor du er logget ind."
                : "En webside beder trayen om at lægge en opskrift i din opskriftsmappe.",
            Font = new Font(SystemFonts.MessageBoxFont?.FontFamily ?? FontFamily.GenericSansSerif, 9.5f,
                            FontStyle.Bold),
        };

        // Selve kvitteringen: skrivebeskyttet og monospace, så tegn og indrykning står som de er.
        var text = new TextBox
        {
            Multiline = true, ReadOnly = true, TabStop = true,
            ScrollBars = ScrollBars.Vertical, WordWrap = false,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font(FontFamily.GenericMonospace, 9f),
            Dock = DockStyle.Fill,
            Text = body.Replace("\r\n", "\n").Replace("\n", Environment.NewLine),
        };

        // answer stays Cancel unless the go button is clicked; the final return also checks for
        // OK, so a close without OK never yields an install.
        var answer = ReceiptAnswer.Cancel;
        var buttons = new Panel { Dock = DockStyle.Bottom, Height = 48 };
        // Its DialogResult of Cancel closes the dialog without touching answer, and CancelButton
        // below also maps Esc to it.
        var cancel = new Button { Text = "Annullér", Width = 100, Top = 10, DialogResult = DialogResult.Cancel };
        var go = new Button
        {
            Text = wantsRun ? "Installér og kør" : "Installér",
            Width = 150, Top = 10,
            Enabled = canInstall,
        };
        // Setting DialogResult on a modal form closes it, so ShowDialog returns OK with answer
        // already set.
        go.Click += (_, _) => { answer = wantsRun ? ReceiptAnswer.InstallAndRun : ReceiptAnswer.Install; window.DialogResult = DialogResult.OK; };

        var copy = new Button { Text = "Kopiér", Width = 100, Top = 10 };
        // Clipboard errors are caught and shown on the button label instead of escaping the click
        // handler.
        copy.Click += (_, _) => { try { Clipboard.SetText(text.Text); copy.Text = "Kopieret"; } catch (Exception) { copy.Text = "Kunne ikke"; } };

        var page = new Button { Text = "Åbn siden", Width = 110, Top = 10 };
        page.Click += (_, _) =>
        {
            // UseShellExecute hands the page URL to its default handler instead of starting it as
            // a program.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(fetched.Request.PageUrl) { UseShellExecute = true }); }
            catch (Exception) { page.Text = "Kunne ikke"; }
        };

        // Cancel and go are right-aligned with gaps of 12 and 8 px, while page and copy run from
        // the left. Example: a 660 px wide panel puts cancel at 548 and go at 390.
        void LayOut()
        {
            cancel.Left = buttons.ClientSize.Width - cancel.Width - 12;
            go.Left = cancel.Left - go.Width - 8;
            page.Left = 12;
            copy.Left = page.Left + page.Width + 8;
        }
        // Running this on every resize keeps the right-aligned buttons following the panel width;
        // the direct call below sets positions before the window is first shown.
        buttons.Resize += (_, _) => LayOut();
        buttons.Controls.AddRange(new Control[] { page, copy, go, cancel });
        LayOut();

        // Tekstfeltet tilføjes først: WinForms docker i omvendt rækkefølge af `Controls`, så Fill-feltet
        // formes sidst og får pladsen mellem overskriften og knapperne.
        window.Controls.Add(text);
        window.Controls.Add(heading);
        window.Controls.Add(buttons);
        window.CancelButton = cancel;
        // Markøren øverst i teksten, fokus på Annullér.
        window.Shown += (_, _) => { window.Activate(); text.Select(0, 0); cancel.Focus(); };

        // The using declaration disposes the window once ShowDialog returns and the method exits.
        return window.ShowDialog() == DialogResult.OK ? answer : ReceiptAnswer.Cancel;
    }
}
