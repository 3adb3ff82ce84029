/*
 * Test helpers that find open dialogs and answer them from the test thread. Wait polls the open
 * forms until a visible one matches. Answer and Cancel record the form in Answered before posting
 * its clicks, so Next skips it while it is still closing.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Answers open dialogs as a person would: types into the enabled box and presses the enabled
/// button that is not Cancel.
/// </summary>
static class Dialogs
{
    public static T Wait<T>(Func<T, bool> match = null, int seconds = 20) where T : Form
    {
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed.TotalSeconds < seconds)
        {
            T form = null;
            // If enumerating the open forms throws InvalidOperationException, this poll finds
            // nothing and the next one, 50 ms later, tries again.
            try { form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && f.IsHandleCreated && (match == null || match(f))); } catch (InvalidOperationException) { }
            if (form != null) return form;
            Thread.Sleep(50);
        }
        throw new TimeoutException("No dialog " + typeof(T).Name);
    }

    /// <summary>
    /// Entries are never removed, so a form handled once is never returned by Next again.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<Form> Answered = new System.Collections.Generic.HashSet<Form>();

    /// <summary>The next sign-in dialog not answered yet.</summary>
    public static Form Next() => Wait<Telegram.FormUserAuthorized>(f => !Answered.Contains(f));

    public static void Answer(Form form, string text)
    {
        Answered.Add(form);
        // BeginInvoke runs the edits on the form's UI thread and returns at once, without waiting
        // for the click to finish.
        form.BeginInvoke(new Action(() =>
        {
            form.Controls.OfType<TextBox>().First(t => t.Enabled).Text = text;
            form.Controls.OfType<Button>().First(b => b.Enabled && b != form.CancelButton).PerformClick();
        }));
    }

    public static void Cancel(Form form)
    {
        Answered.Add(form);
        form.BeginInvoke(new Action(() => ((Button)form.CancelButton).PerformClick()));
    }
}
