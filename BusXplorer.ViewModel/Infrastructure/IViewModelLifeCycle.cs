/*
 * Declares load and unload hooks for a view model's life cycle.
 */
namespace BusXplorer.ViewModel.Infrastructure;

/// <summary>
/// 视图模型生命周期
/// </summary>
public interface IViewModelLifeCycle
{
    void OnLoaded();

    void OnUnloaded();
}
