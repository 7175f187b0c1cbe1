namespace VellaVia;

/// <summary>
/// Runs work from network and device threads on a control's UI thread (the WinForms
/// <see cref="IUiDispatcher"/>). Work posted before the control has a handle, or after it is
/// gone, is dropped.
/// </summary>
public sealed class ControlDispatcher : IUiDispatcher
{
    private readonly Control _control;

    public ControlDispatcher(Control control) => _control = control;

    public bool IsAvailable => _control.IsHandleCreated && !_control.IsDisposed;

    public void Post(Action action)
    {
        if (!IsAvailable) return;
        // The handle can still go between the check and BeginInvoke.
        try { _control.BeginInvoke(action); }
        catch (InvalidOperationException) { }
    }
}
