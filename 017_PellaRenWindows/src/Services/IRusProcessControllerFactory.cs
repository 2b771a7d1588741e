using System.Collections.Generic;

namespace PellaRen.Windows.Services
{
    public interface IRusProcessControllerFactory
    {
        IReadOnlyList<IRusProcessController> GetProcessesByPath(string path);

        IRusProcessController Start(string path, string arguments = null);
    }

    public interface IRusProcessControllerFactory<T> where T : IRusProcessController
    {
        IReadOnlyList<T> GetProcessesByPath(string path);

        T Start(string path, string arguments = null);
    }
}
