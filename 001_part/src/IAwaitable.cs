using System.Runtime.CompilerServices;

/**可等待的任务：await得到任务的结果*/
public interface IAwaitable<T> {
    /// <summary>
    /// 等待任务结束
    /// </summary>
    TaskAwaiter<T> GetAwaiter();
}
