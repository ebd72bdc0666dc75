/*
 * Runs queued async steps strictly one after another. Build starts an empty chain, each Task call
 * appends a step and returns the same chain, and Run awaits the steps in the order they were
 * added. A step's delegate is only invoked when its turn comes. An exception stops Run, and later
 * steps do not run.
 */
namespace BusXplorer.Utils;

internal interface IChainItem
{
    Task Execute();
}

internal class ChainItem : IChainItem
{
    private readonly Func<Task> taskFactory;

    public ChainItem(Func<Task> task)
    {
        taskFactory = task;
    }

    public async Task Execute()
    {
        await taskFactory();
    }
}

internal class ChainItem<T> : IChainItem
{
    private readonly Func<Task<T>> taskFactory; // 返回T的Task
    private readonly Action<T> resultHandler; // 接收T参数的Action

    public ChainItem(Func<Task<T>> task, Action<T> action)
    {
        taskFactory = task;
        resultHandler = action;
    }

    public async Task Execute()
    {
        // The handler receives the result before the next step starts, so later steps can rely on
        // what it stored.
        var result = await taskFactory();
        resultHandler(result);
    }
}

public class TaskChain
{
    private readonly List<IChainItem> chainItems = new();

    private TaskChain()
    {
    }

    public static TaskChain Build()
    {
        return new TaskChain();
    }

    public TaskChain Task<T>(Func<Task<T>> task, Action<T> action)
    {
        chainItems.Add(new ChainItem<T>(task, action));
        return this;
    }

    public TaskChain Task(Func<Task> task)
    {
        chainItems.Add(new ChainItem(task));
        return this;
    }

    public async Task Run()
    {
        foreach (var item in chainItems)
        {
            await item.Execute();
        }
    }
}
