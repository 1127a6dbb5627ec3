using System.Collections;
using System.Threading.Tasks;

/**可调度的下载任务：协程方式或异步Task方式开始*/
public interface IDispatchableTask {
    /// <summary>
    /// 协程开始方法
    /// </summary>
    IEnumerator Start();

    /// <summary>
    /// 异步Task开始方法
    /// </summary>
    Task StartInTask();
}
