using System.Diagnostics.CodeAnalysis;

namespace PellaRen.Windows.Services
{
    public interface IRusServiceControllerFactory
    {
        IRusServiceController Create(string name);

        bool TryGetByName(string name, [MaybeNullWhen(false)] out IRusServiceController controller);
    }

    public interface IRusServiceControllerFactory<T> where T : IRusServiceController
    {
        T Create(string name);

        bool TryGetByName(string name, [MaybeNullWhen(false)] out T controller);
    }
}
