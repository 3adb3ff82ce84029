/*
 * Runs FormUserAuthorized's phone step on its own STA thread, which WinForms dialogs need.
 * Meanwhile the test thread finds the open form with Dialogs.Wait and types into it with
 * Dialogs.Answer. Show passes the dialog result and the entered phone to a callback once
 * ShowDialogPhone returns.
 */
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Telegram;
using Xunit;

public class FormTests
{
    private static Thread Show(int timeout, System.Action<DialogResult, string> done)
    {
        var thread = new Thread(() =>
        {
            using var form = new FormUserAuthorized();
            done(form.ShowDialogPhone(timeout), form.user_phone);
        });
        // A background thread does not keep the test process alive if a dialog is left open.
        thread.IsBackground = true;
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread;
    }

    [Fact]
    public void PhoneStepChecksInputAndReturnsDigits()
    {
        DialogResult result = DialogResult.None;
        string phone = null;
        var thread = Show(0, (r, p) => { result = r; phone = p; });
        var form = Dialogs.Wait<FormUserAuthorized>();
        Assert.Equal("Telegram authorization", form.Text);
        Assert.Equal(new[] { "Cancel", "Confirm", "Send code", "Sign in" }, form.Controls.OfType<Button>().Select(b => b.Text).OrderBy(t => t));
        Assert.Equal(3, form.Controls.OfType<TextBox>().Select(t => t.Location.Y).Distinct().Count());
        Assert.Single(form.Controls.OfType<TextBox>(), t => t.Enabled);
        Assert.Equal(3, form.Controls.OfType<Label>().Count(l => l.Text != "" && l.Height >= l.PreferredHeight));

        // Blank input opens a separate error form and leaves the phone dialog open; the error form
        // is closed through BeginInvoke because it belongs to the dialog's thread.
        Dialogs.Answer(form, "  ");
        var error = Dialogs.Wait<Form>(f => !(f is FormUserAuthorized));
        Assert.True(thread.IsAlive);
        error.BeginInvoke(new System.Action(error.Close));

        Dialogs.Answer(form, "+1 (555) 010-2");
        Assert.True(thread.Join(10000));
        Assert.Equal(DialogResult.OK, result);
        // Spaces and punctuation are stripped: "+1 (555) 010-2" becomes 15550102.
        Assert.Equal("15550102", phone);
    }

    [Fact]
    public void CountdownCancels()
    {
        DialogResult result = DialogResult.None;
        // With a timeout of 1 and no input, the dialog closes by itself with Cancel.
        var thread = Show(1, (r, p) => result = r);
        Assert.True(thread.Join(15000));
        Assert.Equal(DialogResult.Cancel, result);
    }
}
