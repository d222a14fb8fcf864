using System.Windows.Forms;
using RalmeRex.Core.Security;
using RalmeRex.Host.Ui;

namespace RalmeRex.Host;

/// <summary>
/// Bridges IUserPrompt (called from task-pool threads) onto the UI thread with one dialog at a time.
/// </summary>
internal sealed class PromptService : IUserPrompt, IDisposable
{
    private readonly SynchronizationContext _ui;
    private readonly Func<Icon?> _icon;
    private readonly SemaphoreSlim _one = new(1, 1);

    public PromptService(SynchronizationContext ui, Func<Icon?> icon)
    {
        _ui = ui;
        _icon = icon;
    }

    public void Dispose() => _one.Dispose();

    public async Task<PromptResult> AskAsync(PromptRequest request, CancellationToken ct)
    {
        // Only one prompt is shown at a time; later callers wait here. Cancelling while waiting
        // throws OperationCanceledException from WaitAsync.
        await _one.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // RunContinuationsAsynchronously stops the awaiting code from running inline on the UI
            // thread when the result is set.
            var tcs = new TaskCompletionSource<PromptResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            PromptDialog? open = null;
            // Post does not block the pool thread while the modal dialog is open.
            _ui.Post(_ =>
            {
                try
                {
                    using var dialog = open = new PromptDialog(request, _icon());
                    dialog.ShowDialog();
                    tcs.TrySetResult(new PromptResult(dialog.Allowed, dialog.Remember));
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            }, null);

            // Cancellation resolves to deny without remembering and closes the dialog, queued behind
            // it on the UI thread. Both sides use TrySetResult, so whichever finishes first wins.
            using var registration = ct.Register(() =>
            {
                tcs.TrySetResult(new PromptResult(false, false));
                _ui.Post(_ => open?.Close(), null);
            });
            return await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            _one.Release();
        }
    }
}
