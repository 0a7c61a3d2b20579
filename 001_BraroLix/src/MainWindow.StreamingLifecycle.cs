/*
 * Declares the stream key, generated when the window is created, and a gate that admits one holder
 * at a time.
 */

namespace BraroLix;

public partial class MainWindow
{
    private string _streamKey = StreamLinks.NewKey();
    /// <summary>
    /// With an initial count of 1 and a maximum of 1, only one holder at a time gets past Wait or
    /// WaitAsync.
    /// </summary>
    private readonly SemaphoreSlim _streamGate = new(1, 1);
}
