using System;

namespace BusXplorer.Utils;

public static class BoolExtensions
{
    /// <summary>
    /// 如果条件为真，执行括号内的代码
    /// </summary>
    /// <param name="condition">布尔条件</param>
    /// <param name="action">The action to execute.</param>
    public static void IfTrue(this bool condition, Action action)
    {
        // The action runs only when the condition is true.
        if (condition)
        {
            action();
        }
    }
}
