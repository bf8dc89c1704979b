using System.Reflection;

namespace TipiDV.Tests;

/// <summary>
/// Answers the modal dialogs that the code under test opens: each step waits for the first visible form that it
/// matches, then acts on it. Steps run in order, on the UI thread, while the dialogs' own loops run.
/// </summary>
internal sealed class DialogDriver : IDisposable
{
    private readonly Queue<(Func<Form, bool> Match, Action<Form> Act)> _steps = new();
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };
    private Exception? _error;

    public DialogDriver()
    {
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
    }

    public List<string> Seen { get; } = [];

    public bool Done => _steps.Count == 0;

    /// <summary>
    /// Only modal forms match. The ready check lets a step wait until the form reaches a given
    /// state.
    /// </summary>
    public DialogDriver On<TForm>(Action<TForm> act, Func<TForm, bool>? ready = null) where TForm : Form =>
        Add(f => f is TForm form && f.Modal && (ready is null || ready(form)), f => act((TForm)f));

    /// <summary>A message box (Mono's MessageBoxForm), answered with <paramref name="answer"/>.</summary>
    public DialogDriver Message(DialogResult answer) =>
        Add(f => f.GetType().Name == "MessageBoxForm", f => f.DialogResult = answer);

    private DialogDriver Add(Func<Form, bool> match, Action<Form> act)
    {
        _steps.Enqueue((match, act));
        return this;
    }

    private void Tick()
    {
        if (_steps.Count == 0)
        {
            return;
        }

        var (match, act) = _steps.Peek();
        // The last match is taken as the most recently opened form. A created handle is required
        // so that BeginInvoke can post to it.
        var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.IsHandleCreated && match(f));
        if (form is null)
        {
            return;
        }

        // The step is removed before its action runs, so it fires only once and Done turns true
        // before the action has run.
        _steps.Dequeue();
        Seen.Add(DialogText(form));
        // Mono does not tick a timer again while its handler runs: act from the message loop instead.
        form.BeginInvoke(new Action(() =>
        {
            try
            {
                act(form);
            }
            catch (Exception ex)
            {
                // Only the first failure is kept, and Dispose rethrows it. Catching it here keeps
                // it out of the dialog's own loop.
                _error ??= ex;
            }
        }));
    }

    /// <summary>The form's title and, for a message box, its message.</summary>
    public static string DialogText(Form form) =>
        string.Join(" | ", new[] { form.Text }.Concat(form.GetType()
            .GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
            .Where(f => f.FieldType == typeof(string) && form.GetType().Name == "MessageBoxForm")
            .Select(f => f.GetValue(form) as string)
            .OfType<string>()));

    public void Dispose()
    {
        _timer.Stop();
        _timer.Dispose();
        if (_error is not null)
        {
            throw new InvalidOperationException("A dialog step failed.", _error);
        }
    }
}

internal static class Ui
{
    public static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;

    public static object? Call(object target, string name, params object?[] arguments) =>
        target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
            .First(m => m.Name == name && m.GetParameters().Length == arguments.Length).Invoke(target, arguments);

    public static Task CallAsync(object target, string name, params object?[] arguments) =>
        (Task)Call(target, name, arguments)!;

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public static T Find<T>(Control root, string text) where T : Control =>
        All(root).OfType<T>().Single(c => c.Text == text);

    public static async Task WaitUntil(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        // The condition is checked before the deadline, so it is always tried at least once.
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("The expected state never came.");
            }

            await Task.Delay(50);
        }
    }
}
