using System.Runtime.ExceptionServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CommonUI.Tests;

/// <summary>Drives the modal dialogs the library opens: each step runs on the dialog on top, one
/// timer tick after the other, while the dialog's own message loop runs. A step is posted rather
/// than run in the tick, because Mono holds a timer's ticks while one runs, and a step may open a
/// dialog of its own.</summary>
internal static class Ui
{
    public static T Drive<T>(Func<T> open, params Action<Form>[] steps)
    {
        var before = new HashSet<Form>(Application.OpenForms.Cast<Form>());
        int next = 0, idle = 0;
        bool busy = false;
        ExceptionDispatchInfo? failure = null;
        using var timer = new Timer { Interval = 60 };
        timer.Tick += (_, _) =>
        {
            Form? dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && !before.Contains(f));
            if (dialog == null || busy) return;
            if (next == steps.Length && ++idle < 50) return;
            busy = true;
            dialog.BeginInvoke(new Action(() =>
            {
                try
                {
                    busy = false;
                    if (next == steps.Length) throw new InvalidOperationException("The dialog stayed open after the last step.");
                    steps[next++](dialog);
                }
                catch (Exception ex)
                {
                    failure ??= ExceptionDispatchInfo.Capture(ex);
                    foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => !before.Contains(f)).ToList())
                        open.DialogResult = DialogResult.Cancel;
                }
            }));
        };
        timer.Start();
        T result = open();
        timer.Stop();
        failure?.Throw();
        Assert.Equal(steps.Length, next);
        return result;
    }

    public static void Drive(Action open, params Action<Form>[] steps) => Drive(() => { open(); return 0; }, steps);

    public static T Find<T>(Control parent, string name) where T : Control => (T)parent.Controls.Find(name, true).Single();

    public static IEnumerable<T> All<T>(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => (c is T t ? [t] : Enumerable.Empty<T>()).Concat(All<T>(c)));

    public static Button ButtonLabelled(Control parent, string text) => All<Button>(parent).Single(b => b.Text == text);

    /// <summary>Shows the control in a form of its own, as a program would.</summary>
    public static Form Show(Control control)
    {
        var form = new Form { ClientSize = new Size(500, 300) };
        form.Controls.Add(control);
        form.Show();
        Application.DoEvents();
        return form;
    }

    /// <summary>Runs the message loop for the given time, so timers and posted calls run.</summary>
    public static void Pump(int milliseconds)
    {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (DateTime.UtcNow < until)
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(10);
        }
    }
}
