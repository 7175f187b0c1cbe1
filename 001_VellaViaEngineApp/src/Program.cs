/*
 * Process entry point: runs Program.RunEngine on a single-threaded COM apartment thread.
 */
using VellaVia;

namespace VellaVia.EngineApp;

internal static class EngineProgram
{
    [STAThread]
    static void Main() => Program.RunEngine();
}
